// Stand-in for UnityEngine.SceneManagement: Scene, SceneManager, LoadSceneMode. Loading a scene by name destroys
// what isn't DontDestroyOnLoad, lets EngineHost.BuildScene fill the new scene, then fires sceneLoaded and
// activeSceneChanged; the async form returns a finished operation.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        public int handle => m_Handle;
        public string name => SceneManager.Data(m_Handle)?.Name ?? (m_Handle == 0 ? null : "");
        public bool isLoaded => IsValid();
        public bool IsValid() => SceneManager.Data(m_Handle) != null;

        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Name;
        }

        private static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        private static int s_NextHandle;
        private static int s_Active;
        private static int s_DontDestroy;

        static SceneManager() { ResetAll(); }

        internal static void ResetAll()
        {
            s_Scenes.Clear();
            s_NextHandle = 0;
            s_DontDestroy = Add("DontDestroyOnLoad").Handle;
            s_Active = Add("Init").Handle;
        }

        private static SceneData Add(string name)
        {
            var d = new SceneData { Handle = ++s_NextHandle, Name = name };
            s_Scenes[d.Handle] = d;
            return d;
        }

        internal static SceneData Data(int handle) => s_Scenes.TryGetValue(handle, out SceneData d) ? d : null;
        internal static int ActiveHandle => s_Active;
        internal static int DontDestroyHandle => s_DontDestroy;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => new Scene(s_Active);

        public static void LoadScene(string sceneName) => EngineHost.RequestScene(sceneName, null);

        /// <summary>The old scenes (but DontDestroyOnLoad) are unloaded and a new scene of that name becomes active.</summary>
        internal static Scene Open(string name)
        {
            foreach (SceneData d in new List<SceneData>(s_Scenes.Values))
                if (d.Handle != s_DontDestroy) s_Scenes.Remove(d.Handle);
            SceneData n = Add(name);
            s_Active = n.Handle;
            return new Scene(n.Handle);
        }

        internal static void FireLoaded(Scene scene, Scene old)
        {
            // Every load is reported as Single, the only kind Open performs; Unity passes the mode
            // that the load was started with.
            try { sceneLoaded?.Invoke(scene, LoadSceneMode.Single); } catch (Exception e) { Debug.LogException(e); }
            try { activeSceneChanged?.Invoke(old, scene); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
