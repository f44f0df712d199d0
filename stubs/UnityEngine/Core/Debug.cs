// Stand-in for UnityEngine.Debug (UnityEngine.CoreModule): log lines printed to standard output.
using System;

namespace UnityEngine
{
    /// <summary>Logging to Console.Out; warnings start with "Warning: ", errors with "Error: ".</summary>
    public static partial class Debug
    {
        /// <summary>True: the stand-in behaves as a development build.</summary>
        public static bool isDebugBuild => true;

        public static void Log(object message) => Console.Out.WriteLine(Text(message));

        public static void LogWarning(object message) => Console.Out.WriteLine("Warning: " + Text(message));

        public static void LogError(object message) => Console.Out.WriteLine("Error: " + Text(message));

        public static void LogException(Exception exception) => Console.Out.WriteLine("Error: " + exception);

        static string Text(object message) => message?.ToString() ?? "Null";
    }
}
