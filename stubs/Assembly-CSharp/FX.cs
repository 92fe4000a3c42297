// Stand-in for the game's code (Assembly-CSharp), namespace FX: not the real game, only the members this project calls.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FX
{
    /// <summary>A sound to play, with its volume and the least time between two plays.</summary>
    public partial class SoundInfo
    {
        public AudioClip audioClip;
        public float _volume = 1f;
        public float _uniqueTime;

        public SoundInfo()
        {
        }

        public SoundInfo(AudioClip audioClip)
        {
            this.audioClip = audioClip;
        }
    }

    /// <summary>A piece of background music.</summary>
    public partial class MusicInfo
    {
        public AudioClip audioClip;
        public float _volume = 1f;
    }

    /// <summary>The colour effects stacked on a character's sprite (hit flash, tint, ...).</summary>
    public partial class SpriteEffectStack : MonoBehaviour
    {
        public SpriteRenderer mainRenderer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
        }
    }

    /// <summary>Plays pooled animation effects.</summary>
    public partial class EffectPool : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public global::EffectPoolInstance Play(RuntimeAnimatorController animation, float delay, float duration, bool loop, AnimationCurve fadeOutCurve, float fadeOutDuration)
        {
            global::EffectPoolInstance instance = new GameObject(animation != null ? animation.name : "Effect").AddComponent<global::EffectPoolInstance>();
            instance.renderer = instance.gameObject.AddComponent<SpriteRenderer>();
            instance.state = global::EffectPoolInstance.State.Alive;
            return instance;
        }
    }

}

/// <summary>One effect played by the <see cref="FX.EffectPool"/> (the game keeps it outside FX).</summary>
public partial class EffectPoolInstance : MonoBehaviour
{
    public enum State
    {
        Dead,
        Alive,
    }

    public State state;
    public SpriteRenderer renderer;
}
