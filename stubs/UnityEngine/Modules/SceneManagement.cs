// Stand-in for Unity's UnityEngine.SceneManagement (SceneManager, Scene): not the real engine. There are no scene
// files: loading a scene by name destroys the objects of the scene before (those not kept by DontDestroyOnLoad) on the
// next frame, makes the named scene active and raises activeSceneChanged and sceneLoaded, which is where the game's
// stand-in builds what the scene holds.
using System.Collections;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene
    {
        private readonly int handle;

        private readonly string sceneName;

        internal Scene(int handle, string sceneName)
        {
            this.handle = handle;
            this.sceneName = sceneName;
        }

        public string name => sceneName;

        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        private static int lastHandle;

        private static Scene active = new Scene(++lastHandle, "Main");

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName)
        {
            var loader = new GameObject("SceneLoader " + sceneName).AddComponent<SceneLoader>();
            Object.DontDestroyOnLoad(loader.gameObject);
            loader.StartCoroutine(loader.Load(sceneName));
        }

        private sealed class SceneLoader : MonoBehaviour
        {
            internal IEnumerator Load(string sceneName)
            {
                yield return null;
                Engine.UnloadSceneObjects();
                Time.LevelLoaded();
                var previous = active;
                active = new Scene(++lastHandle, sceneName);
                activeSceneChanged?.Invoke(previous, active);
                sceneLoaded?.Invoke(active, LoadSceneMode.Single);
                Object.Destroy(gameObject);
            }
        }
    }
}
