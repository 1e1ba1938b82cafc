// Stand-in for UnityEngine.SceneManagement: one active scene holding the root objects.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handleValue;
        internal string nameValue;

        public string name
        {
            get => nameValue;
            set => nameValue = value;
        }

        public int handle => handleValue;
        /// <summary>
        /// The path is always Assets/Scenes/ plus the name plus .unity, unlike Unity, which gives
        /// the scene's actual asset path.
        /// </summary>
        public string path => "Assets/Scenes/" + nameValue + ".unity";

        public static bool operator ==(Scene a, Scene b) => a.handleValue == b.handleValue;
        public static bool operator !=(Scene a, Scene b) => a.handleValue != b.handleValue;
        public override bool Equals(object o) => o is Scene s && s.handleValue == handleValue;
        public override int GetHashCode() => handleValue;
    }

    public static class SceneManager
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static Scene activeScene = new Scene { handleValue = 1, nameValue = "title" };

        internal static void RegisterRoot(GameObject go)
        {
            if (!roots.Contains(go)) roots.Add(go);
        }

        internal static void UnregisterRoot(GameObject go) => roots.Remove(go);

        public static Scene GetActiveScene() => activeScene;
    }
}
