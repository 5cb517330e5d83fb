// Stand-in for the Unity engine: only what src/ calls.
// Time (set by the host), Debug (writes to the console), attributes, and UnityEngine.UI.
using System;

namespace UnityEngine
{
    public static class Time
    {
        static float s_time;

        /// <summary>
        /// The setters on deltaTime and frameCount let the host drive them; in Unity both are
        /// read-only and measured by the engine.
        /// </summary>
        public static float deltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; set; }

        // Setting the time also carries out the Destroy(obj, delay) calls that have come due.
        public static float time
        {
            get { return s_time; }
            set { s_time = value; Object.RunDelayedDestroys(); }
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        /// <summary>
        /// The context object is ignored here; Unity uses it to select that object when the message
        /// is clicked in the editor.
        /// </summary>
        public static void Log(object message, Object context) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogWarning(object message, Object context) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ContextMenu : Attribute
    {
        public readonly string menuItem;
        public ContextMenu(string itemName) { menuItem = itemName; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public int order { get; private set; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DisallowMultipleComponent : Attribute
    {
    }
}

namespace UnityEngine.UI
{
    // The scripts only import this namespace; a namespace needs a type to exist.
    internal static class NamespaceMarker
    {
    }
}
