// Stand-in for UnityEngine.SceneManagement: the scenes the host has loaded, found by build index.
using System.Collections.Generic;

namespace UnityEngine
{
    // One scene's state; Scene is a handle on it.
    internal sealed class SceneData
    {
        internal int buildIndex;
        internal string name;
        internal bool loaded = true;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(SceneData data)
        {
            Data = data;
        }

        internal SceneData Data { get; }

        public int buildIndex => Data != null ? Data.buildIndex : -1;
        public string name => Data?.name;
        public bool isLoaded => Data != null && Data.loaded;

        public bool IsValid() => Data != null;

        /// <summary>
        /// Without data behind the handle, this stub gives an empty array and never checks
        /// isLoaded; Unity throws an ArgumentException for a scene that is not valid or not loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            if (Data == null)
            {
                return roots.ToArray();
            }
            foreach (GameObject go in GameObject.All)
            {
                if (!go.IsDead && go.transform.parent == null && !go.isAsset && go.SceneData == Data)
                {
                    roots.Add(go);
                }
            }
            return roots.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.Data == b.Data;
        public static bool operator !=(Scene a, Scene b) => a.Data != b.Data;
        public override bool Equals(object obj) => obj is Scene s && s.Data == Data;
        public override int GetHashCode() => Data != null ? Data.GetHashCode() : 0;
    }

    public static class SceneManager
    {
        private static readonly List<SceneData> Scenes = new List<SceneData>();
        private static SceneData _active;

        // The loaded scene of that build index, or an invalid one.
        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            foreach (SceneData s in Scenes)
            {
                if (s.buildIndex == buildIndex && s.loaded)
                {
                    return new Scene(s);
                }
            }
            return default;
        }

        // New objects go to the active scene: the main scene (build index 0).
        public static Scene GetActiveScene()
        {
            if (_active == null)
            {
                _active = Add(0, "main").Data;
            }
            return new Scene(_active);
        }

        // Moves a root object (with its tree) to the scene.
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            // Only the parent is checked here; Unity also throws an ArgumentException when the
            // target scene is invalid or not loaded.
            if (go.transform.parent != null)
            {
                throw new System.ArgumentException("MoveGameObjectToScene: only root objects can move.");
            }
            go.MoveToScene(scene);
        }

        internal static Scene Add(int buildIndex, string name)
        {
            foreach (SceneData s in Scenes)
            {
                if (s.buildIndex == buildIndex)
                {
                    s.name = name;
                    s.loaded = true;
                    return new Scene(s);
                }
            }
            var data = new SceneData { buildIndex = buildIndex, name = name };
            Scenes.Add(data);
            return new Scene(data);
        }

        internal static void Reset()
        {
            Scenes.Clear();
            _active = null;
        }
    }
}
