// Stand-in for the engine's Time, Debug, Application and attributes (UnityEngine): only what OblaLin uses.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();

        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_clock.Elapsed.TotalSeconds;

        internal static void Advance()
        {
            // Each call moves every clock by exactly fixedDeltaTime, scaled by timeScale, so
            // deltaTime is not measured from real frame time as it is in Unity.
            frameCount++;
            unscaledDeltaTime = fixedDeltaTime;
            unscaledTime += unscaledDeltaTime;
            deltaTime = fixedDeltaTime * timeScale;
            time += deltaTime;
            fixedTime = time;
        }
    }

    public enum LogType
    {
        Error,
        Warning,
        Log,
        Exception
    }

    public static class Debug
    {
        static void Send(string message, string stackTrace, LogType type)
        {
            Application.Raise(message, stackTrace, type);
        }

        /// <summary>
        /// Unity passes listeners a stack trace with each message; this stub sends an empty one
        /// except for exceptions.
        /// </summary>
        public static void Log(object message) => Send(message?.ToString(), "", LogType.Log);
        public static void LogWarning(object message) => Send(message?.ToString(), "", LogType.Warning);
        public static void LogError(object message) => Send(message?.ToString(), "", LogType.Error);
        public static void LogException(Exception exception) => Send(exception.GetType().FullName + ": " + exception.Message, exception.StackTrace, LogType.Exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        public static bool isBatchMode { get; set; }
        public static bool isPlaying { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;

        public static void Quit()
        {
            quitting?.Invoke();
        }

        internal static void Raise(string message, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(message, stackTrace, type);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }
}
