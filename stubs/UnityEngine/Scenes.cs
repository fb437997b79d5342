// Stand-in for the game engine's scene management (UnityEngine.SceneManagement): scenes, build settings and loading.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    /// <summary>A scene handle. The default value is invalid.</summary>
    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal SceneManager.SceneData Data => SceneManager.Get(m_Handle);
        public int handle => m_Handle;
        public string name => Data?.name;
        public string path => Data?.path;
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data?.loaded ?? false;
        /// <summary>
        /// Always false in this stub, unlike Unity, where a scene with unsaved changes in the
        /// Editor reports true.
        /// </summary>
        public bool isDirty => false;
        public bool IsValid() => Data != null;
        public int rootCount => GetRootGameObjects().Length;
        /// <summary>The live root objects of this scene, in the order they were made.</summary>
        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            if (Data == null) return Array.Empty<GameObject>();
            return Object.registry.Values.OfType<GameObject>()
                .Where(g => !g.m_Destroyed && g.transform.m_Parent == null && g.m_Scene == h)
                .OrderBy(g => g.GetInstanceID()).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    /// <summary>
    /// Scenes. After EngineLoop.Reset there is one build scene, "Main" (build index 0), loaded and active. A host adds build
    /// scenes with AddBuildScene and loads or unloads them with LoadScene / UnloadScene; new GameObjects go to the active scene.
    /// </summary>
    public static class SceneManager
    {
        internal sealed class SceneData { public int handle; public string name, path; public int buildIndex; public bool loaded; }
        static readonly List<SceneData> scenes = new List<SceneData>();
        static readonly List<SceneData> build = new List<SceneData>();
        static int nextHandle;
        internal static int activeHandle;
        internal static int dontDestroyHandle;

        static SceneManager() { Reset(); }

        internal static void Reset()
        {
            scenes.Clear(); build.Clear(); nextHandle = 0; sceneLoaded = null; sceneUnloaded = null;
            var dd = new SceneData { handle = ++nextHandle, name = "DontDestroyOnLoad", path = "", buildIndex = -1, loaded = true };
            scenes.Add(dd); dontDestroyHandle = dd.handle;
            int main = AddBuildScene("Assets/Scenes/Main.unity");
            Get(main) .loaded = true;
            activeHandle = build[0].handle;
        }
        internal static SceneData Get(int handle) => handle == 0 ? null : scenes.FirstOrDefault(s => s.handle == handle);
        internal static Scene FromHandle(int handle) => new Scene(Get(handle) != null ? handle : 0);

        /// <summary>Host: adds a scene to the build settings (not loaded); gives its handle. Its build index is its position.</summary>
        public static int AddBuildScene(string path)
        {
            var d = new SceneData { handle = ++nextHandle, path = path, name = System.IO.Path.GetFileNameWithoutExtension(path), buildIndex = build.Count };
            build.Add(d); scenes.Add(d);
            return d.handle;
        }
        public static int sceneCountInBuildSettings => build.Count;
        public static int sceneCount => scenes.Count(s => s.loaded && s.handle != dontDestroyHandle);
        public static Scene GetActiveScene() => new Scene(activeHandle);
        public static bool SetActiveScene(Scene scene) { if (!scene.isLoaded) return false; activeHandle = scene.handle; return true; }
        public static Scene GetSceneAt(int index) => new Scene(scenes.Where(s => s.loaded && s.handle != dontDestroyHandle).ElementAt(index).handle);
        /// <summary>The scene at that build index when it is loaded; otherwise an invalid scene.</summary>
        public static Scene GetSceneByBuildIndex(int buildIndex) =>
            buildIndex >= 0 && buildIndex < build.Count && build[buildIndex].loaded ? new Scene(build[buildIndex].handle) : default;
        public static Scene GetSceneByName(string name) { var d = scenes.FirstOrDefault(s => s.loaded && s.name == name); return d != null ? new Scene(d.handle) : default; }
        public static Scene GetSceneByPath(string scenePath) { var d = scenes.FirstOrDefault(s => s.loaded && s.path == scenePath); return d != null ? new Scene(d.handle) : default; }
        public static Scene CreateScene(string sceneName)
        {
            var d = new SceneData { handle = ++nextHandle, name = sceneName, path = "", buildIndex = -1, loaded = true };
            scenes.Add(d);
            return new Scene(d.handle);
        }
        /// <summary>Marks the build scene loaded (Single also unloads the others and makes it active).</summary>
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var d = build[sceneBuildIndex];
            if (mode == LoadSceneMode.Single)
                foreach (var s in scenes.Where(s => s.loaded && s.handle != dontDestroyHandle && s != d).ToList()) Unload(s);
            d.loaded = true;
            if (mode == LoadSceneMode.Single) activeHandle = d.handle;
            // Loading finishes immediately here and sceneLoaded fires before LoadScene returns,
            // unlike Unity, where LoadScene completes on the next frame.
            sceneLoaded?.Invoke(new Scene(d.handle), mode);
        }
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // An unknown name throws here, unlike Unity, which logs an error that the scene is not
            // in the build settings.
            var d = build.FirstOrDefault(s => s.name == sceneName || s.path == sceneName) ?? throw new ArgumentException("Scene '" + sceneName + "' is not in the build settings.");
            LoadScene(d.buildIndex, mode);
        }
        /// <summary>Destroys the scene's objects and marks it unloaded.</summary>
        public static bool UnloadScene(int sceneBuildIndex) { var d = build[sceneBuildIndex]; if (!d.loaded) return false; Unload(d); return true; }
        public static bool UnloadScene(Scene scene) { var d = scene.Data; if (d == null || !d.loaded) return false; Unload(d); return true; }
        static void Unload(SceneData d)
        {
            foreach (var g in new Scene(d.handle).GetRootGameObjects()) Object.DestroyImmediate(g);
            d.loaded = false;
            if (d.buildIndex < 0) scenes.Remove(d);
            if (activeHandle == d.handle) activeHandle = scenes.FirstOrDefault(s => s.loaded && s.handle != dontDestroyHandle)?.handle ?? 0;
            sceneUnloaded?.Invoke(new Scene(d.handle));
        }
        /// <summary>
        /// A non-root object or an invalid scene is silently ignored here, unlike Unity, which
        /// reports an error.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { if (go.transform.m_Parent == null && scene.IsValid()) go.m_Scene = scene.handle; }
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
    }
}
