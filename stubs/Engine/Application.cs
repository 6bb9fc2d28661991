// Stand-in for UnityEngine's Application (folders from EngineHost, quit, focus), Debug (log lines to
// Application.logMessageReceived, or stdout when nobody listens), LogType, and Resources (FindObjectsOfTypeAll
// over the live objects).
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        public static string persistentDataPath => EngineHost.PersistentDataPath;
        public static string dataPath => EngineHost.DataPath;
        public static bool isFocused { get; private set; } = true;

        /// <summary>Sends OnApplicationQuit, fires quitting, saves PlayerPrefs and raises EngineHost.QuitRequested.</summary>
        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            if (EngineHost.QuitRequested) return;
            EngineHost.Quit();
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            PlayerPrefs.Save();
        }

        internal static void Emit(string condition, string stackTrace, LogType type)
        {
            LogCallback main = logMessageReceived;
            // Once a listener is attached, messages go only to it and nothing reaches stdout.
            // Unity writes every message to its log whether or not anyone listens.
            if (main == null)
            {
                string prefix = type == LogType.Log ? "" : type + ": ";
                Console.Out.WriteLine(prefix + condition + (type == LogType.Exception && stackTrace.Length > 0 ? "\n" + stackTrace : ""));
                return;
            }
            main(condition, stackTrace, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Emit(Text(message), "", LogType.Log);
        public static void LogWarning(object message) => Application.Emit(Text(message), "", LogType.Warning);
        public static void LogError(object message) => Application.Emit(Text(message), "", LogType.Error);

        public static void LogException(Exception exception)
        {
            if (exception == null) return;
            Application.Emit(exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }

        private static string Text(object message) => message == null ? "Null" : message.ToString();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.ToArray<T>(Object.FindAll(typeof(T), true, true));
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindAll(type, true, true).ToArray();
    }
}
