// Stand-in for the game's code (Assembly-CSharp), namespace Singletons: not the real game, only the members this project calls.
using UnityEngine;

namespace Singletons
{
    /// <summary>One instance per type: found in the scene, or made on first use.</summary>
    public partial class Singleton<T> : MonoBehaviour where T : Component
    {
        public static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = Object.FindObjectOfType<T>();
                    if (_instance == null) _instance = new GameObject(typeof(T).Name).AddComponent<T>();
                }
                return _instance;
            }
        }
    }

    /// <summary>A singleton that survives scene loads.</summary>
    public partial class PersistentSingleton<T> : MonoBehaviour where T : Component
    {
        public static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = Object.FindObjectOfType<T>();
                    if (_instance == null)
                    {
                        _instance = new GameObject(typeof(T).Name).AddComponent<T>();
                        Object.DontDestroyOnLoad(_instance.gameObject);
                    }
                }
                return _instance;
            }
        }
    }
}
