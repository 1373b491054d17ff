// A plain stand-in of Unity's scene loading (UnityEngine.SceneManagement): one scene at a time, with no
// scene files; loading one clears the old scene and the host fills the new one.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene { }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Destroys every root object not kept by DontDestroyOnLoad, then raises sceneLoaded.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject root in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.transform.parent == null && !Object.Kept.Contains(g)))
                Object.Destroy(root);
            sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single);
        }
    }
}
