using UnityEngine;
using UnityEngine.EventSystems;

namespace DamageInsight.UI
{
    /// <summary>The event system the mod's windows need for clicks and scrolling.</summary>
    public static class ModEventSystem
    {
        /// <summary>Makes one, kept across scene loads, when the scene has none.</summary>
        public static void Ensure()
        {
            if (EventSystem.current != null) return;
            var go = new GameObject("DamageInsight_EventSystem");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<EventSystem>();
            go.AddComponent<StandaloneInputModule>();
        }
    }
}
