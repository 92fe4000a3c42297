// Stand-in for the game's code (Assembly-CSharp), namespace CutScenes: not the real game, only the members this project calls.
using System.Runtime.CompilerServices;
using Characters;
using UnityEngine;

namespace CutScenes
{
    /// <summary>The game's cut scenes, as keys of the save's seen-flags.</summary>
    public enum Key
    {
        Intro,
        HomeComing,
        Ending,
    }
}

namespace CutScenes.Shots.Events
{
    /// <summary>A shot's event that throws a character back from another.</summary>
    public partial class Knockback : MonoBehaviour
    {
        public Target _taker;
        public Target _giver;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Run()
        {
        }
    }
}

namespace CutScenes.Shots.Events.Customs
{
    /// <summary>A text key and the text it last resolved to.</summary>
    public partial class LocalizedStringCache
    {
        public string key;
    }

    /// <summary>One blessing of the holy grail.</summary>
    public partial class Blessing : MonoBehaviour
    {
        public AnimationClip clip;
        public string activatedNameKey;
        public string activatedChatKey;

        public void Apply(Character target)
        {
        }
    }

    /// <summary>The holy grail's shot: draws a blessing and gives it to the target.</summary>
    public partial class ApplyBlessing : MonoBehaviour
    {
        public Blessing[] _blessings = new Blessing[0];
        public Target _target;
        public Animator _holyGrailAnimator;
        public LocalizedStringCache _nameKeyCache = new LocalizedStringCache();
        public LocalizedStringCache _chatKeyCache = new LocalizedStringCache();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Run()
        {
            if (_blessings.Length == 0) return;
            Blessing chosen = Instantiate(_blessings[Random.Range(0, _blessings.Length)]);
            if (_target != null) chosen.Apply(_target.character);
            _nameKeyCache.key = chosen.activatedNameKey;
            _chatKeyCache.key = chosen.activatedChatKey;
        }
    }

    /// <summary>Shows the guide to the story's ending (and saves the progress).</summary>
    public partial class OpenStoryEndingGuide : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Run()
        {
            Data.GameData.Progress.SaveAll();
        }
    }
}
