// Stand-in for UnityEngine.SceneManagement: one active scene holding the root objects; LoadScene clears it and raises the events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        internal int handleValue;
        internal string nameValue;
        internal int buildIndexValue;

        public string name
        {
            get => nameValue;
            set => nameValue = value;
        }

        public int buildIndex => buildIndexValue;
        public int handle => handleValue;
        public string path => "Assets/Scenes/" + nameValue + ".unity";
        public bool isLoaded => handleValue != 0;
        public int rootCount => GetRootGameObjects().Length;

        public bool IsValid() => handleValue != 0;

        public GameObject[] GetRootGameObjects() => handleValue == SceneManager.activeScene.handleValue ? SceneManager.roots.Where(g => !Object.IsNull(g) && !g.dontDestroyOnLoad).ToArray() : new GameObject[0];

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(GetRootGameObjects());
        }

        public static bool operator ==(Scene a, Scene b) => a.handleValue == b.handleValue;
        public static bool operator !=(Scene a, Scene b) => a.handleValue != b.handleValue;
        public override bool Equals(object o) => o is Scene s && s.handleValue == handleValue;
        public override int GetHashCode() => handleValue;
    }

    public static class SceneManager
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static Scene activeScene = new Scene { handleValue = 1, nameValue = "title", buildIndexValue = 0 };
        static int nextHandle = 2;
        static readonly List<string> buildScenes = new List<string> { "title" };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => buildScenes.Count;

        internal static void RegisterRoot(GameObject go)
        {
            if (!roots.Contains(go)) roots.Add(go);
        }

        internal static void UnregisterRoot(GameObject go) => roots.Remove(go);

        public static Scene GetActiveScene() => activeScene;

        public static Scene GetSceneAt(int index) => activeScene;

        public static Scene GetSceneByName(string name) => activeScene.name == name ? activeScene : default;

        public static bool SetActiveScene(Scene scene) => scene == activeScene;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(int buildIndex) => LoadScene(buildIndex < buildScenes.Count ? buildScenes[buildIndex] : "scene" + buildIndex, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            Scene old = activeScene;
            if (mode == LoadSceneMode.Single)
            {
                foreach (var go in roots.ToArray())
                {
                    if (!Object.IsNull(go) && !go.dontDestroyOnLoad) Object.DestroyImmediate(go);
                }
                sceneUnloaded?.Invoke(old);
            }
            int idx = buildScenes.IndexOf(sceneName);
            if (idx < 0)
            {
                buildScenes.Add(sceneName);
                idx = buildScenes.Count - 1;
            }
            activeScene = new Scene { handleValue = nextHandle++, nameValue = sceneName, buildIndexValue = idx };
            Time.timeSinceLevelLoadValue = 0f;
            sceneLoaded?.Invoke(activeScene, mode);
            activeSceneChanged?.Invoke(old, activeScene);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            LoadScene(sceneName, mode);
            return new AsyncOperation();
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => new AsyncOperation();

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
        }
    }
}
