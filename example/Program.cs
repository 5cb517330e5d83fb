// dotnet run --project example -- <ScriptName>: builds that script's weapon, plays the player's part, prints what the job changed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

// Marks a scene's static void Play...(TextWriter log) as the scenario of that script.
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public class ScenarioAttribute : Attribute
{
    public readonly string Script;
    public ScenarioAttribute(string script) { Script = script; }
}

public static class Program
{
    public static SortedDictionary<string, MethodInfo> Scenarios()
    {
        SortedDictionary<string, MethodInfo> found = new SortedDictionary<string, MethodInfo>();
        foreach (Type t in typeof(Program).Assembly.GetTypes())
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                foreach (ScenarioAttribute a in m.GetCustomAttributes(typeof(ScenarioAttribute), false))
                    found[a.Script] = m;
        return found;
    }

    public static int Main(string[] args)
    {
        SortedDictionary<string, MethodInfo> scenarios = Scenarios();
        MethodInfo play;
        if (args.Length == 0 || !scenarios.TryGetValue(args[0], out play))
        {
            if (args.Length > 0) Console.WriteLine("Unknown script: " + args[0]);
            Console.WriteLine("Scripts:");
            foreach (string name in scenarios.Keys) Console.WriteLine("  " + name);
            return args.Length == 0 ? 0 : 1;
        }
        Host.Reset();
        play.Invoke(null, new object[] { Console.Out });
        return 0;
    }
}
