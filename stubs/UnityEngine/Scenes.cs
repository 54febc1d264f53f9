// Stand-in for the Unity engine's scenes (SceneManager, Scene, sceneLoaded) and UnityAction.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Events
{
    /// <summary>
    /// Imitates Unity's scene manager with scenes kept in a dictionary by handle, where loading a
    /// scene switches the active handle at once and raises sceneLoaded.
    /// </summary>
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        public string name => SceneManager.Info(handle)?.name;
        public int buildIndex => SceneManager.Info(handle)?.buildIndex ?? -1;
        public bool IsValid() => SceneManager.Info(handle) != null;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    // At start the active scene is "main" (build index 1). LoadScene of the active scene's name keeps every object;
    // another name makes a new active scene and destroys the old scene's objects (not those kept by DontDestroyOnLoad).
    public static class SceneManager
    {
        internal sealed class Data { internal string name; internal int buildIndex; }
        static readonly Dictionary<int, Data> scenes = new Dictionary<int, Data> { [1] = new Data { name = "main", buildIndex = 1 } };
        static readonly Dictionary<string, int> buildIndices = new Dictionary<string, int> { ["main"] = 1 };
        static int lastHandle = 1;
        internal static int ActiveHandle = 1;
        internal static int DontDestroyHandle => Handle("DontDestroyOnLoad", -1, ref dontDestroy);
        static int dontDestroy;

        static int Handle(string name, int index, ref int slot)
        {
            if (slot == 0) { slot = ++lastHandle; scenes[slot] = new Data { name = name, buildIndex = index }; }
            return slot;
        }
        internal static Data Info(int handle) => scenes.TryGetValue(handle, out Data d) ? d : null;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Loading here finishes inside the call and accepts any name, while Unity completes the
        /// load on the next frame and needs the scene in the build; Additive mode here also makes
        /// the new scene active, which Unity's additive loading does not.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (scenes[ActiveHandle].name != sceneName)
            {
                int old = ActiveHandle;
                if (!buildIndices.TryGetValue(sceneName, out int index)) buildIndices[sceneName] = index = buildIndices.Count + 1;
                int handle = 0;
                ActiveHandle = Handle(sceneName, index, ref handle);
                if (mode == LoadSceneMode.Single)
                {
                    foreach (GameObject go in Object.Collect<GameObject>(true))
                        if (go && !go.isAsset && go.transform.p is null && go.sceneHandle == old) Object.DestroyImmediate(go);
                    scenes.Remove(old);
                }
            }
            Internal_SceneLoaded(GetActiveScene(), mode);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Internal_SceneLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);
    }
}
