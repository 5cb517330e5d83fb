/*
 * Runs a chainsaw attachment. Its motor takes the trigger of whichever hand holds the saw
 * directly, or of the hand on the host firearm's alt grip. That input becomes a smoothed sawing
 * intensity that drives audio, blade scrolling, smoke, engine spin, rigidbody shake and periodic
 * cutting damage. FVRUpdate does most of the work each frame: it decides whether the saw runs,
 * watches an optional fixed-joint lodge in a Sosig, and about every 0.1 s sweeps a box along the
 * blade, queuing damageables in parallel buffers that are damaged and then cleared. SetMotorPower
 * and StopMotor are the shared on and off switches, and StopMotor also releases any lodge.
 * TriggerCustomLodge and BreakCustomLodge create and remove that lodge, and a fast pull-out deals
 * a tearing hit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FistVR;
using UnityEngine.UI;
using OpenScripts2;

/// <summary>
/// Underbarrel Chainsaw Attachment
/// A chainsaw attachment that can be run from its own grip or from a firearm's alt grip.
/// Deals continuous spatial sweep damage and can lodge into Sosigs with a fixed joint until ripped out.
/// </summary>
public class UnderbarrelChainsaw : AttachableMeleeWeapon
{
    /// <summary>
    /// Smoothed sawing level that chases triggerAmount in FVRUpdate. It gates the cut sweep (above
    /// 0.1) and lodging (above 0.5), and it scales damage, audio, smoke, spin, shake and noise.
    /// StopMotor resets it to 0.
    /// </summary>
    [NonSerialized]
    [HideInInspector]
    public float m_sawingIntensity;
    /// <summary>
    /// Target for m_sawingIntensity. Hand input overwrites it while held, and each running frame
    /// adds a random jitter of up to ±0.05.
    /// </summary>
    [NonSerialized]
    [HideInInspector]
    public float triggerAmount;
    /// <summary>
    /// True while a hand drives the motor. SetMotorPower and FVRUpdate set it, and only StopMotor
    /// clears it.
    /// </summary>
    [NonSerialized]
    [HideInInspector]
    public bool m_isRunning;
    /// <summary>
    /// Engine speed in 0..1. SetMotorPower ramps it up, FVRUpdate lifts it to 1 while running, and
    /// it drains at 3 per second once stopped, fading the saw and start audio.
    /// </summary>
    [NonSerialized]
    [HideInInspector]
    public float m_motorSpeed;
    public AudioSource SawAudio;
    public AudioSource StartingAudio;
    public AudioClip AudClip_Start;
    public AudioClip AudClip_Idle;
    public AudioClip AudClip_Buzzing;
    public AudioClip AudClip_Hitting;

    /// <summary>
    /// When true, Awake caches the two blade materials and FVRUpdate scrolls their _MainTexVelocity
    /// with sawing intensity.
    /// </summary>
    public bool UsesBladeSolidBits = true;
    public Renderer BladeSolid;
    public Renderer BladeBits;
    public bool UsesEngineRot = true;
    public Transform EngineRot;
    public ParticleSystem Sparks;
    public ParticleSystem EngineSmoke;
    /// <summary>
    /// Per-renderer material instances, so scroll changes affect only this saw's blade.
    /// </summary>
    private Material m_matBladeSolid;
    private Material m_matBladeBits;
    /// <summary>
    /// Reused for every spark; only position and velocity are rewritten per emit.
    /// </summary>
    private ParticleSystem.EmitParams emitParams;
    public bool ChainsawDebugMode = false;

    /// <summary>
    /// The saw's own colliders, copied into m_bladeCols so the sweep never hits itself.
    /// </summary>
    public Collider[] BladeCols;
    /// <summary>
    /// Ends of the blade segment. The sweep box, spark placement and rip-out burst are all built
    /// from them, and each is skipped if either point is unassigned.
    /// </summary>
    public Transform BladePoint1; 
    public Transform BladePoint2; 

    /// <summary>
    /// Base loudness and range reported to the scene; both are multiplied by motor speed, sawing
    /// intensity and 0.5 before use.
    /// </summary>
    public float PerceptibleEventVolume = 50f;
    public float PerceptibleEventRange = 30f;

    /// <summary>
    /// Cutting damage per tick at full intensity. At intensity 0.8 a tick deals 200 cutting plus 15
    /// blunt; a rip-out deals 1.5 times this, 375 with the default.
    /// </summary>
    public float BaseCuttingDamage = 250f;

    /// <summary>
    /// Frames left before another muzzle flash may fire. Each flash sets it to 3–6, and it counts
    /// down once per frame.
    /// </summary>
    private int framesTilFlash;
    /// <summary>
    /// Countdown to the next cut sweep: 0.2 s at first, then 0.1 s after each tick.
    /// </summary>
    private float TimeTilDamageDealing = 0.2f;
    /// <summary>
    /// Victims of the current tick. Index k here matches index k in DamageableHitPoints and
    /// DamageableHitNormals, so the three lists must grow and clear together.
    /// </summary>
    private List<IFVRDamageable> DamageablesToDo = new List<IFVRDamageable>();

    // Lodge (fixed joint) state management
    private bool m_isCustomLodged = false;
    /// <summary>
    /// Joint added to the saw's rigidbody while lodged. If it or the target body disappears,
    /// FVRUpdate drops the lodge.
    /// </summary>
    private FixedJoint m_customLodgeJoint = null;
    private Rigidbody m_customLodgeTargetRB = null;
    private SosigLink m_customLodgeLink = null;
    /// <summary>
    /// Grows by 0.1 for each tick that hits a Sosig link at intensity above 0.5. It resets after
    /// 0.2 s with no blade contact, and at 0.4 (about four such ticks) the saw lodges.
    /// </summary>
    private float m_lodgeContactTimer = 0f;
    /// <summary>
    /// Engine part angle in degrees, wrapped to 0..360 every frame.
    /// </summary>
    private float m_engineRot = 0f;

    // Persistent buffers to avoid per-tick allocations
    private HashSet<IFVRDamageable> DamageablesToDoHS = new HashSet<IFVRDamageable>();
    /// <summary>
    /// Hit point and normal for each queued damageable, parallel to DamageablesToDo.
    /// </summary>
    private List<Vector3> DamageableHitPoints = new List<Vector3>();
    private List<Vector3> DamageableHitNormals = new List<Vector3>();
    /// <summary>
    /// Hash set of the saw's own colliders for quick exclusion in the overlap loop.
    /// </summary>
    private HashSet<Collider> m_bladeCols = new HashSet<Collider>();
    /// <summary>
    /// Countdown to the next perceptible-sound report, rerolled to 0.2–0.3 s after each report.
    /// </summary>
    private float m_timeTilPerceptibleEventTick = 0.2f;

    // Cached Physics.OverlapBoxNonAlloc buffer (10 slots) to prevent heap allocations
    private Collider[] m_overlapResults = new Collider[10];
    
    // Time since the blade last touched something; selects the hitting audio clip
    private float m_timeSinceCollision = 1f;

    public override void Awake()
    {
        base.Awake();
        emitParams = new ParticleSystem.EmitParams();

        // Cache materials of the blade renderers locally
        if (UsesBladeSolidBits && BladeSolid != null && BladeBits != null)
        {
            // Renderer.materials and Renderer.material return this renderer's own instances, which
            // the SetVector calls below then change.
            m_matBladeSolid = BladeSolid.materials[0];
            m_matBladeBits = BladeBits.material;
        }

        // Cache chainsaw collider set to enable self-overlap filtering
        for (int i = 0; i < BladeCols.Length; i++)
        {
            m_bladeCols.Add(BladeCols[i]);
        }
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);
        if (hand != null)
        {
            // While the saw itself is held, each interaction update feeds the trigger to
            // SetMotorPower. That marks the motor running and plays the start sound if the engine
            // is nearly stopped.
            SetMotorPower(hand.Input.TriggerFloat);
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        // Stops the motor and releases any lodge as soon as this hand lets go, before the base
        // release runs.
        StopMotor();
        base.EndInteraction(hand);
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        // Check if mounted on a firearm whose alt grip was last grabbed on this interface and is held
        bool isRunFromAltGrip = false;
        // Alt-grip path. The saw runs when it is mounted on a firearm whose alt grip is held and
        // was last grabbed through this saw's interface, and that hand's trigger becomes
        // triggerAmount.
        if (curMount != null && curMount.Parent is FVRFireArm parentFA)
        {
            UnderbarrelChainsawInterface chainsawInterface = AttachmentInterface as UnderbarrelChainsawInterface;
            if (parentFA.AltGrip != null && parentFA.AltGrip.LastGrabbedInGrip == chainsawInterface && parentFA.AltGrip.IsHeld)
            {
                isRunFromAltGrip = true;
                m_isRunning = true;
                if (parentFA.AltGrip.m_hand != null)
                {
                    triggerAmount = parentFA.AltGrip.m_hand.Input.TriggerFloat;
                }
            }
        }

        // Directly held motor control update
        if (!isRunFromAltGrip)
        {
            // Otherwise the saw runs only while held in its own hand. Losing both holds calls
            // StopMotor once, because m_isRunning is false afterwards.
            if (IsHeld && m_hand != null)
            {
                m_isRunning = true;
                triggerAmount = m_hand.Input.TriggerFloat;
            }
            else if (m_isRunning)
            {
                StopMotor();
            }
        }

        // Manage the lodge joint and rip it out when pulled back fast
        if (m_isCustomLodged)
        {
            // A lodge whose joint or target body no longer exists is dropped quietly, with no
            // burst or damage.
            if (m_customLodgeJoint == null || m_customLodgeTargetRB == null)
            {
                BreakCustomLodge(false);
            }
            else
            {
                // Check whether the saw is being pulled backwards faster than the rip threshold
                Rigidbody activeRB = GetActiveRigidbody();
                if (activeRB != null)
                {
                    // Speed along the saw's backward axis. Moving straight back at 4 m/s gives 4,
                    // past the 3 m/s rip threshold; sideways motion gives about 0.
                    float pullSpeed = Vector3.Dot(activeRB.velocity, -transform.forward);
                    if (pullSpeed > 3.0f) // Pulled back fast: violent rip out!
                    {
                        BreakCustomLodge(true);
                    }
                }
            }
        }
        else
        {
            // Reset the lodge timer while not lodged
            if (m_timeSinceCollision >= 0.2f) m_lodgeContactTimer = 0f;
        }

        if (framesTilFlash > 0) framesTilFlash--;
        
        // Update impact audio timer tracking
        if (m_timeSinceCollision < 1f)
        {
            // Stops counting near 1, since readers only compare it with 0.2.
            m_timeSinceCollision += Time.deltaTime;
        }
        
        // Periodic blade overlap sweep and damage queuing
        if (TimeTilDamageDealing > 0f)
        {
            // The countdown also runs while the saw is off. The else branch then resets it every
            // 0.1 s, so the first sweep after starting comes within 0.1 s.
            TimeTilDamageDealing -= Time.deltaTime;
        }
        else
        {
            // The sweep runs only while the motor runs and intensity exceeds 0.1. The buffers
            // below are cleared either way.
            if (m_isRunning && m_sawingIntensity > 0.1f)
            {
                if (BladePoint1 != null && BladePoint2 != null)
                {
                    // Calculate the cut sweep box along the blade
                    Vector3 midpt = (BladePoint1.position + BladePoint2.position) * 0.5f;
                    Vector3 dir = BladePoint2.position - BladePoint1.position;
                    Quaternion rot = Quaternion.LookRotation(dir, transform.up);
                    // Box 8 cm wide, 24 cm tall and as long as the blade, aligned to the blade
                    // with the saw's up. Points 0.5 m apart give half extents (0.04, 0.12, 0.25).
                    Vector3 halfExtents = new Vector3(0.04f, 0.12f, dir.magnitude * 0.5f);

                    // Tests all layers and includes triggers. Only 10 results fit in the buffer,
                    // so any further overlaps are ignored this tick.
                    int count = Physics.OverlapBoxNonAlloc(midpt, halfExtents, m_overlapResults, rot, ~0, QueryTriggerInteraction.Collide);
                    int hitSparksEmitted = 0;

                    for (int j = 0; j < count; j++)
                    {
                        Collider col = m_overlapResults[j];
                        // Skips empty slots, the saw's own colliders, and anything that shares the
                        // saw's root transform.
                        if (col == null || m_bladeCols.Contains(col) || col.transform.root == transform.root) continue;

                        // Closest point on the collider to the blade center
                        Vector3 hitPoint = col.ClosestPoint(midpt);

                        // Emit sparks and trigger frame-throttled muzzle flash on the first two contacts
                        if (hitSparksEmitted < 2)
                        {
                            // The first two contacts per tick emit sparks and count as a
                            // collision, whether or not they are damageable; this feeds the
                            // hitting clip and the lodge timer reset.
                            m_timeSinceCollision = 0f;
                            hitSparksEmitted++;
                            // The spark starts at the blade point that GetClosestValidPoint
                            // returns for the hit. It is moved toward the hit by at most 4 cm.
                            Vector3 bladePoint = GetClosestValidPoint(BladePoint1.position, BladePoint2.position, hitPoint);
                            Vector3 sparkOffset = hitPoint - bladePoint;
                            sparkOffset = Vector3.ClampMagnitude(sparkOffset, 0.04f);
                            Vector3 pos = bladePoint + sparkOffset;

                            emitParams.position = pos;
                            // The spark flies at 1–10 m/s perpendicular to both the offset and the
                            // saw's right axis. A random scatter of 3 m/s and twice the offset are
                            // added.
                            Vector3 spawnVelocity = (Vector3.Cross(sparkOffset.normalized, transform.right) * UnityEngine.Random.Range(1f, 10f));
                            spawnVelocity += UnityEngine.Random.onUnitSphere * 3f;
                            spawnVelocity += sparkOffset * 2f;
                            emitParams.velocity = spawnVelocity;

                            if (Sparks != null)
                            {
                                Sparks.Emit(emitParams, 1);
                            }

                            if (framesTilFlash <= 0)
                            {
                                // Integer Random.Range excludes its maximum, so the next flash
                                // waits 3 to 6 frames.
                                framesTilFlash = UnityEngine.Random.Range(3, 7);
                                FXM.InitiateMuzzleFlash(pos, (transform.position - hitPoint).normalized, UnityEngine.Random.Range(0.25f, 2f), Color.white, UnityEngine.Random.Range(0.5f, 1f));
                            }
                        }

                        // Resolve IFVRDamageable components
                        IFVRDamageable damageable = col.GetComponent<IFVRDamageable>();
                        // Falls back to the collider's rigidbody, so a damageable on the parent
                        // body is still found.
                        if (damageable == null && col.attachedRigidbody != null)
                        {
                            damageable = col.attachedRigidbody.GetComponent<IFVRDamageable>();
                        }

                        // HashSet.Add is false for a damageable already queued this tick. A body
                        // with several colliders is therefore hit once, at its first collider's
                        // point.
                        if (damageable != null && DamageablesToDoHS.Add(damageable))
                        {
                            if (ChainsawDebugMode) Debug.Log("Chainsaw: Spatial contact detected with " + col.name);
                            DamageablesToDo.Add(damageable);
                            DamageableHitPoints.Add(hitPoint);
                            // The normal points from the hit point back toward the saw's origin.
                            DamageableHitNormals.Add((transform.position - hitPoint).normalized);

                            // Detect if contact is a Sosig body link to manage lodging
                            SosigLink link = col.GetComponent<SosigLink>();
                            if (link == null && col.attachedRigidbody != null)
                            {
                                link = col.attachedRigidbody.GetComponent<SosigLink>();
                            }

                            // Lodging needs a Sosig link, intensity above 0.5 and no current
                            // lodge.
                            if (link != null && m_sawingIntensity > 0.5f && !m_isCustomLodged)
                            {
                                m_lodgeContactTimer += 0.1f;
                                // Once the contact timer reaches 0.4s, lodge with a fixed joint
                                if (m_lodgeContactTimer >= 0.4f)
                                {
                                    // If the collider has no rigidbody, TriggerCustomLodge returns
                                    // without lodging, and the timer stays at or above 0.4.
                                    TriggerCustomLodge(link, col.attachedRigidbody);
                                }
                            }
                        }
                    }
                }
            }

            // Apply accumulated cutting damage to the queued damageables
            if (DamageablesToDo.Count > 0)
            {
                if (ChainsawDebugMode) Debug.Log("Chainsaw: Ticking damage on " + DamageablesToDo.Count + " victims.");

                // One Damage is shared by every victim; only the normal, point and strike
                // direction change per victim.
                Damage dCut = new Damage();
                dCut.Dam_Blunt = 15f; // Flat blunt component
                dCut.Dam_Cutting = BaseCuttingDamage * m_sawingIntensity;
                // Total kinetic is cutting plus blunt; at intensity 0.5 with defaults, 125 + 15 =
                // 140.
                dCut.Dam_TotalKinetic = dCut.Dam_Cutting + dCut.Dam_Blunt;
                dCut.Class = Damage.DamageClass.Melee;
                dCut.Source_IFF = GM.CurrentPlayerBody.GetPlayerIFF();

                for (int k = 0; k < DamageablesToDo.Count; k++)
                {
                    // The second test goes through UnityEngine.Object equality, so a destroyed
                    // component counts as null and is skipped.
                    if (DamageablesToDo[k] != null && (UnityEngine.Object)DamageablesToDo[k] != null)
                    {
                        dCut.hitNormal = DamageableHitNormals[k];
                        dCut.point = DamageableHitPoints[k];
                        // The strike points from the saw into the target, opposite the stored
                        // normal.
                        dCut.strikeDir = -dCut.hitNormal;
                        DamageablesToDo[k].Damage(dCut);
                    }
                }
            }
            
            // Reset the per-tick buffers
            DamageablesToDo.Clear();
            // Cleared after every tick, even when no sweep ran, so no victim carries over into the
            // next tick.
            DamageablesToDoHS.Clear();
            DamageableHitPoints.Clear();
            DamageableHitNormals.Clear();
            Array.Clear(m_overlapResults, 0, m_overlapResults.Length);
            // Later ticks come every 0.1 s, the step that m_lodgeContactTimer assumes when it adds
            // 0.1.
            TimeTilDamageDealing = 0.1f; // Cutting tick rate
        }

        // Visual effects, audio pitch, and blade scrolling effect controls
        if (!m_isRunning)
        {
            // Audio fades with the draining motor speed: from 1 to silent in about 0.33 s at 3 per
            // second.
            if (SawAudio != null) SawAudio.volume = m_motorSpeed * 0.7f;
            if (StartingAudio != null) StartingAudio.volume = m_motorSpeed;

            if (m_motorSpeed <= 0f && StartingAudio != null && StartingAudio.isPlaying)
            {
                // The start sound is cut only once the engine has fully stopped.
                StartingAudio.Stop();
            }

            // Keep texture scrolls stationary and engine smoke off
            if (UsesBladeSolidBits && m_matBladeSolid != null && m_matBladeBits != null)
            {
                // Blade scroll halts while stopped.
                m_matBladeSolid.SetVector("_MainTexVelocity", Vector2.zero);
                m_matBladeBits.SetVector("_MainTexVelocity", Vector2.zero);
            }

            if (EngineSmoke != null)
            {
                var particleSmoke = EngineSmoke.emission;
                ParticleSystem.MinMaxCurve curve = particleSmoke.rateOverTime;
                curve.mode = ParticleSystemCurveMode.Constant;
                // Smoke emission is forced to zero while stopped.
                curve.constantMax = 0f;
                curve.constantMin = 0f;
                particleSmoke.rateOverTime = curve;
            }
        }
        else
        {
            if (SawAudio != null && !SawAudio.isPlaying)
            {
                // Restarts the loop whenever the source is not playing, including after a clip
                // change.
                SawAudio.Play();
            }

            // Jitter trigger slightly for natural motor vibrance
            triggerAmount += UnityEngine.Random.Range(-0.05f, 0.05f);
            // Frame-rate-scaled smoothing: at 90 fps each frame closes about 5.5% of the gap to
            // the trigger.
            m_sawingIntensity = Mathf.Lerp(m_sawingIntensity, triggerAmount, Time.deltaTime * 5f);

            if (m_sawingIntensity > 0.1f)
            {
                if (SawAudio != null)
                {
                    // At full intensity: volume (0.8 + 0.5) × 0.3 = 0.39, pitch 0.6 + 0.7 = 1.3.
                    SawAudio.volume = (0.8f + (m_sawingIntensity * 0.5f)) * 0.3f;
                    SawAudio.pitch = 0.6f + (m_sawingIntensity * 0.7f);

                    // The hitting clip plays for 0.2 s after a spark contact; otherwise the
                    // buzzing clip plays. The clip is reassigned only when it changes.
                    AudioClip cutClip = (m_timeSinceCollision < 0.2f) ? AudClip_Hitting : AudClip_Buzzing;
                    if (SawAudio.clip != cutClip)
                    {
                        SawAudio.clip = cutClip;
                    }
                }

                if (UsesBladeSolidBits && m_matBladeSolid != null && m_matBladeBits != null)
                {
                    m_matBladeSolid.SetVector("_MainTexVelocity", new Vector2(m_sawingIntensity, 0f));
                    m_matBladeBits.SetVector("_MainTexVelocity", new Vector2(m_sawingIntensity, 0f));
                }
            }
            else
            {
                if (SawAudio != null)
                {
                    // Below 0.1 intensity the engine idles at fixed volume and pitch.
                    SawAudio.volume = 0.25f;
                    SawAudio.pitch = 1.0f;
                    if (SawAudio.clip != AudClip_Idle)
                    {
                        SawAudio.clip = AudClip_Idle;
                    }
                }

                if (UsesBladeSolidBits && m_matBladeSolid != null && m_matBladeBits != null)
                {
                    // Slow creep keeps the idling chain moving slightly.
                    m_matBladeSolid.SetVector("_MainTexVelocity", new Vector2(0.01f, 0f));
                    m_matBladeBits.SetVector("_MainTexVelocity", new Vector2(0.01f, 0f));
                }
            }

            if (EngineSmoke != null)
            {
                var particleSmoke = EngineSmoke.emission;
                ParticleSystem.MinMaxCurve curve = particleSmoke.rateOverTime;
                curve.mode = ParticleSystemCurveMode.Constant;
                // Smoke rate in particles per second. At motor speed 1 and intensity 0.5: 2 + 10 =
                // 12.
                curve.constantMax = (m_motorSpeed * 2f) + (m_sawingIntensity * 20f);
                curve.constantMin = (m_motorSpeed * 2f) + (m_sawingIntensity * 20f);
                particleSmoke.rateOverTime = curve;
            }
        }

        // Engine speed management
        if (m_isRunning)
        {
            if (m_motorSpeed < 1f)
            {
                // While running, speed is lifted straight to 1 here.
                m_motorSpeed = 1f;
            }
        }
        else
        {
            m_motorSpeed -= Time.deltaTime * 3f;
            // Stopped engine loses 3 per second, floored at 0.
            m_motorSpeed = Mathf.Clamp(m_motorSpeed, 0f, 1f);
        }

        // Engine assembly rotation update
        if (UsesEngineRot && EngineRot != null)
        {
            float rot = m_engineRot;
            if (m_sawingIntensity > 0f)
            {
                // Spin in degrees per second: intensity 0.5 gives 360 + 600 = 960. At zero or
                // negative intensity it spins at 360 × motor speed.
                rot += Time.deltaTime * (360 + (m_sawingIntensity * 1200f));
            }
            else
            {
                rot += Time.deltaTime * (360 * m_motorSpeed);
            }
            // Wrapping keeps the angle in 0..360 so it never grows without bound.
            rot = Mathf.Repeat(rot, 360f);
            m_engineRot = rot;
            EngineRot.localEulerAngles = new Vector3(rot, 0f, 0f);
        }

        // Enemy perceptible noise sound emitting loop
        if (m_isRunning)
        {
            m_timeTilPerceptibleEventTick -= Time.deltaTime;
            if (m_timeTilPerceptibleEventTick <= 0f)
            {
                m_timeTilPerceptibleEventTick = UnityEngine.Random.Range(0.2f, 0.3f);
                // At full speed and intensity this reports volume 25 and range 15 with defaults.
                // Zero intensity reports a silent event.
                GM.CurrentSceneSettings.OnPerceiveableSound(
                    PerceptibleEventVolume * m_motorSpeed * m_sawingIntensity * 0.5f,
                    PerceptibleEventRange * m_motorSpeed * m_sawingIntensity * 0.5f,
                    transform.position,
                    GM.CurrentPlayerBody.GetPlayerIFF(),
                    GM.CurrentPlayerBody.PlayerEntities[0]
                );
            }
        }
    }
    
    public override void FVRFixedUpdate()
    {
        base.FVRFixedUpdate();
        if (m_isRunning)
        {
            Rigidbody rb = GetActiveRigidbody();
            if (rb != null)
            {
                // Random shocks added to rigidbody velocity, scaled by sawing intensity
                float intensity = 0.1f + (m_sawingIntensity * 0.3f);
                // Each physics step while running adds a random kick of 0.1–0.4 to linear and
                // angular velocity, shaking whatever body GetActiveRigidbody returns.
                rb.velocity += UnityEngine.Random.onUnitSphere * intensity;
                rb.angularVelocity += UnityEngine.Random.onUnitSphere * intensity;
            }
        }
    }

    /// <summary>
    /// Sets the trigger target and marks the motor running. The start sound plays once when speed
    /// is at or below 0.1, and speed ramps at 3 per second.
    /// </summary>
    public void SetMotorPower(float intensity)
    {
        if (ChainsawDebugMode) Debug.Log("Chainsaw: SetMotorPower called with intensity: " + intensity);
        triggerAmount = intensity;
        m_isRunning = true;

        if (m_motorSpeed <= 0.1f && StartingAudio != null && !StartingAudio.isPlaying)
        {
            StartingAudio.Play();
        }

        m_motorSpeed += Time.deltaTime * 3f;
        m_motorSpeed = Mathf.Clamp(m_motorSpeed, 0f, 1f);
    }

    /// <summary>
    /// Full shutoff: resets trigger and intensity, empties every per-tick buffer, and releases any
    /// lodge without the tearing burst.
    /// </summary>
    public void StopMotor()
    {
        if (ChainsawDebugMode) Debug.Log("Chainsaw: StopMotor called");
        m_isRunning = false;
        triggerAmount = 0f;
        m_sawingIntensity = 0f;

        // Clear buffers completely on shutoff to prevent any stray damage ticks
        DamageablesToDo.Clear();
        DamageablesToDoHS.Clear();
        DamageableHitPoints.Clear();
        DamageableHitNormals.Clear();
        Array.Clear(m_overlapResults, 0, m_overlapResults.Length);

        // Release the lodge joint if the engine shuts down
        BreakCustomLodge(false);
    }

    /// <summary>
    /// Uses RootRigidbody when present. Otherwise it takes the first Rigidbody on this object or
    /// its parents, such as the host firearm's when mounted.
    /// </summary>
    private Rigidbody GetActiveRigidbody()
    {
        if (RootRigidbody != null) return RootRigidbody;
        return GetComponentInParent<Rigidbody>();
    }

    private void TriggerCustomLodge(SosigLink link, Rigidbody targetRB)
    {
        Rigidbody activeRB = GetActiveRigidbody();
        // No joint is made unless both bodies exist, so a failed call leaves the saw unlodged.
        if (activeRB == null || targetRB == null) return;

        m_isCustomLodged = true;
        m_customLodgeTargetRB = targetRB;
        m_customLodgeLink = link;

        // Create the lodge joint dynamically
        m_customLodgeJoint = activeRB.gameObject.AddComponent<FixedJoint>();
        // The joint lives on the saw's body and pins it to the Sosig's body; collision between the
        // two is turned off.
        m_customLodgeJoint.connectedBody = targetRB;
        m_customLodgeJoint.enableCollision = false; // Prevent physics collision with target enemy body!

        if (ChainsawDebugMode) Debug.Log("Chainsaw: Custom lodged into " + link.name);
    }

    /// <summary>
    /// Ends a lodge. With spawnBurst it sprays mustard at the blade midpoint and deals a cutting
    /// hit to the lodged link. It always clears the lodge state and contact timer.
    /// </summary>
    private void BreakCustomLodge(bool spawnBurst)
    {
        if (m_customLodgeJoint != null)
        {
            // Destroy removes the joint at the end of the frame rather than at once.
            UnityEngine.Object.Destroy(m_customLodgeJoint);
        }

        if (spawnBurst && m_customLodgeLink != null && m_customLodgeLink.S != null && BladePoint1 != null && BladePoint2 != null)
        {
            Vector3 burstPos = (BladePoint1.position + BladePoint2.position) * 0.5f;
            // Burst velocity is 5 m/s along the saw's backward axis, the direction of the pull.
            m_customLodgeLink.S.SpawnLargeMustardBurst(burstPos, -transform.forward * 5f);
            
            // Deliver tearing hit
            Damage tearDam = new Damage();
            // The tearing hit carries only cutting damage, 1.5 × BaseCuttingDamage, striking
            // backward along the pull.
            tearDam.Dam_Cutting = BaseCuttingDamage * 1.5f;
            tearDam.Class = Damage.DamageClass.Melee;
            tearDam.Source_IFF = GM.CurrentPlayerBody.GetPlayerIFF();
            tearDam.point = burstPos;
            tearDam.strikeDir = -transform.forward;
            m_customLodgeLink.Damage(tearDam);
        }

        // Always reset, so a new lodge needs another full contact count.
        m_isCustomLodged = false;
        m_customLodgeTargetRB = null;
        m_customLodgeLink = null;
        m_lodgeContactTimer = 0f;
    }
}
