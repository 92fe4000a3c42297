// Stand-in for the game's code (Assembly-CSharp), types of the global namespace: not the real game, only the members this project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>How rare a gear is.</summary>
public enum Rarity
{
    Common,
    Rare,
    Unique,
    Legendary,
}

/// <summary>True while at least one key is attached.</summary>
public partial class TrueOnlyLogicalSumList
{
#if GAME_BUILD
    private readonly List<object> _list = new List<object>();
#else
    public readonly List<object> _list = new List<object>();
#endif

    public bool value => _list.Count > 0;

    public void Attach(object key)
    {
        if (!_list.Contains(key)) _list.Add(key);
    }

    public bool Detach(object key) => _list.Remove(key);
}

/// <summary>A clock whose time scale is the product of the scales attached to it.</summary>
public partial class ChronometerBase
{
    public readonly Dictionary<object, float> _timeScales = new Dictionary<object, float>();

    public float timeScale
    {
        get
        {
            float scale = 1f;
            foreach (float s in _timeScales.Values) scale *= s;
            return scale;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachTimeScale(object key, float timeScale)
    {
        _timeScales[key] = timeScale;
        OnTimeScaleChanged();
    }

    /// <summary>Attaches the scale for <paramref name="duration"/> seconds of real time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachTimeScale(object key, float timeScale, float duration)
    {
        AttachTimeScale(key, timeScale);
        Chronometer.Runner.StartCoroutine(CDetachLater(key, duration));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DetachTimeScale(object key)
    {
        if (_timeScales.Remove(key)) OnTimeScaleChanged();
    }

    public IEnumerator WaitForSeconds(float seconds)
    {
        float waited = 0f;
        while (waited < seconds)
        {
            yield return null;
            waited += Time.unscaledDeltaTime * timeScale;
        }
    }

    private IEnumerator CDetachLater(object key, float duration)
    {
        yield return new WaitForSecondsRealtime(duration);
        DetachTimeScale(key);
    }

    public virtual void OnTimeScaleChanged()
    {
    }
}

/// <summary>The game's clocks; <see cref="global"/> drives the engine's time scale.</summary>
public partial class Chronometer : ChronometerBase
{
    public static readonly Chronometer global = new Chronometer(true);

    public readonly bool _isGlobal;

    public Chronometer()
    {
    }

    public Chronometer(bool isGlobal)
    {
        _isGlobal = isGlobal;
    }

    public override void OnTimeScaleChanged()
    {
        if (_isGlobal) Time.timeScale = timeScale;
    }

    private static ChronometerRunner _runner;

    /// <summary>Runs the clocks' timed detaches.</summary>
    public static ChronometerRunner Runner
    {
        get
        {
            if (_runner == null)
            {
                _runner = new GameObject("Chronometer").AddComponent<ChronometerRunner>();
                UnityEngine.Object.DontDestroyOnLoad(_runner.gameObject);
            }
            return _runner;
        }
    }
}

public partial class ChronometerRunner : MonoBehaviour
{
}

/// <summary>An animation curve with multipliers for its value and its duration.</summary>
[Serializable]
public partial class Curve
{
    public static readonly Curve empty = new Curve(new AnimationCurve(), 0f, 0f);

    public AnimationCurve _curve;
    public float _valueMultiplier;
    public float _durationMultiplier;

    public Curve(AnimationCurve curve, float valueMultiplier, float durationMultiplier)
    {
        _curve = curve;
        _valueMultiplier = valueMultiplier;
        _durationMultiplier = durationMultiplier;
    }

    public float duration => _durationMultiplier;

    public float Evaluate(float time) => _curve == null ? 0f : _curve.Evaluate(time) * _valueMultiplier;
}

/// <summary>An object of a pool: spawned from its prefab, despawned back.</summary>
public partial class PoolObject : MonoBehaviour
{
    public static readonly List<PoolObject> _spawned = new List<PoolObject>();

    public int _poolIndex;

    public PoolObject Spawn(bool setActive)
    {
        PoolObject spawned = Instantiate(this);
        spawned.gameObject.SetActive(setActive);
        _spawned.Add(spawned);
        return spawned;
    }

    public PoolObject Spawn(Vector3 position, bool setActive)
    {
        PoolObject spawned = Spawn(setActive);
        spawned.transform.position = position;
        return spawned;
    }

    public void Despawn()
    {
        _spawned.Remove(this);
        Destroy(gameObject);
    }

    public static void DespawnAll()
    {
        foreach (PoolObject o in _spawned.ToArray()) if (o != null) o.Despawn();
        _spawned.Clear();
    }

    public static void Clear()
    {
        _spawned.Clear();
    }
}

/// <summary>The game's helper extensions.</summary>
public static partial class ExtensionMethods
{
    public static void Shuffle<T>(this IList<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            T swap = list[i];
            list[i] = list[j];
            list[j] = swap;
        }
    }
}

/// <summary>The camera that follows a target within a zone.</summary>
public partial class CameraController : MonoBehaviour
{
    public Transform _targetToTrack;
    public Vector3 _position;
    public Vector3 _offset;
    public Vector3 _delta;
    public Camera _camera;
    public bool pause;
    public CameraZone zone;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartTrack(Transform target)
    {
        _targetToTrack = target;
    }

    public void Move(Vector3 position)
    {
        _position = position;
        transform.position = position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (pause || _targetToTrack == null) return;
        Vector3 desired = _targetToTrack.position + _offset;
        desired.z = _position.z;
        Vector3 next = zone != null ? zone.GetClampedPosition(_camera, desired) : desired;
        _delta = next - _position;
        _position = next;
        transform.position = _position;
    }
}

/// <summary>The bounds the camera stays within.</summary>
public partial class CameraZone : MonoBehaviour
{
    public Bounds bounds;

    /// <summary>The position, moved so the camera's centre stays within the zone.</summary>
    public Vector3 GetClampedPosition(Camera camera, Vector3 position)
    {
        if (bounds.size == Vector3.zero) return position;
        position.x = Mathf.Clamp(position.x, bounds.min.x, bounds.max.x);
        position.y = Mathf.Clamp(position.y, bounds.min.y, bounds.max.y);
        return position;
    }
}

/// <summary>Switches the map's camera zone when the player walks in.</summary>
public partial class CameraZoneChanger : MonoBehaviour
{
    public CameraZone _cameraZone;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter2D(Collider2D collision)
    {
    }
}

/// <summary>The castle's camera: inside the castle, or outside at the exit.</summary>
public partial class CastleCameraController : MonoBehaviour
{
    public enum State
    {
        Inside,
        Outside,
    }

    public State _state;
    public Color _outsideLightColor;
    public float _outsideLightIntensity;
    public float _lightColorTransitionTime;
    public CameraController _cameraController;
    public CameraZone _outsideCameraZone;
    public Collider2D _portal;

    /// <summary>Outside: the camera's zone and light, and a player in the portal leaves the castle for the run's first chapter.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator CTransitionToOutside(Vector3 playerPosition)
    {
        _state = State.Outside;
        Level.Map.Instance?.ChangeLight(_outsideLightColor, _outsideLightIntensity, _lightColorTransitionTime);
        _cameraController.zone = _outsideCameraZone;
        if (!_portal.bounds.Contains(playerPosition)) yield break;
        Level.LevelManager levels = Singletons.Singleton<Services.Service>.Instance.levelManager;
        levels.Load(levels.currentChapter.type == Level.Chapter.Type.HardmodeCastle ? Level.Chapter.Type.HardmodeChapter1 : Level.Chapter.Type.Chapter1);
    }
}

/// <summary>The mirror that takes the player to the Dark Mirror's castle.</summary>
public partial class HardmodeMagicMirror : Level.InteractiveObject
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void InteractWith(Characters.Character character)
    {
    }
}

/// <summary>Frees a player stuck in the terrain.</summary>
public partial class StuckResolver : MonoBehaviour
{
    public TrueOnlyLogicalSumList stop = new TrueOnlyLogicalSumList();
}

/// <summary>Shows the cursor while a window that needs it is open.</summary>
public partial class CursorManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}

/// <summary>The camera that follows the player; renders the death picture.</summary>
public partial class PlayerCameraController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RenderDeathCamera()
    {
    }
}

/// <summary>Plays the game's sounds and music.</summary>
public partial class SoundManager : Singletons.PersistentSingleton<SoundManager>
{
    /// <summary>Nothing is heard here: each sound played is written to the game's log.</summary>
    public void PlaySound(FX.SoundInfo soundInfo, Vector3 position)
    {
        if (soundInfo?.audioClip != null) Debug.Log("Sound: " + soundInfo.audioClip.name);
    }

    public void PlayBackgroundMusic(FX.MusicInfo musicInfo)
    {
    }

    public void StopBackGroundMusic()
    {
    }
}

/// <summary>The game's physics helpers.</summary>
public static partial class PhysicsUtils
{
    /// <summary>Finds the colliders overlapping one, into a reused buffer.</summary>
    public partial class NonAllocOverlapper
    {
        public ContactFilter2D contactFilter;
        public readonly List<Collider2D> _results;

        public NonAllocOverlapper(int capacity)
        {
            _results = new List<Collider2D>(capacity);
            contactFilter = new ContactFilter2D();
        }

        public IReadOnlyList<Collider2D> results => _results;

        /// <summary>The components of type T on (or, with <paramref name="includeParents"/>, above) the colliders found.</summary>
        public List<T> GetComponents<T>(bool includeParents)
        {
            List<T> found = new List<T>();
            foreach (Collider2D collider in _results)
            {
                if (collider == null) continue;
                T component = includeParents ? collider.GetComponentInParent<T>() : collider.GetComponent<T>();
                if (component != null) found.Add(component);
            }
            return found;
        }

        public NonAllocOverlapper OverlapCollider(Collider2D collider)
        {
            _results.Clear();
            Collider2D[] buffer = new Collider2D[_results.Capacity];
            int count = collider.OverlapCollider(contactFilter, buffer);
            for (int i = 0; i < count; i++) _results.Add(buffer[i]);
            return this;
        }
    }
}

/// <summary>Runs a character's operations where it is placed (an effect, a shot of a trap).</summary>
public partial class OperationRunner : MonoBehaviour
{
}

/// <summary>Runs coroutines for objects that are not behaviours.</summary>
public partial class CoroutineProxy : MonoBehaviour
{
    public static CoroutineProxy _instance;

    public static CoroutineProxy instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new GameObject("CoroutineProxy").AddComponent<CoroutineProxy>();
                DontDestroyOnLoad(_instance.gameObject);
            }
            return _instance;
        }
    }
}

/// <summary>Loads the game's resources; preloads the gear of the saved run.</summary>
public partial class GameResourceLoader : MonoBehaviour
{
    public static GameResourceLoader instance;

    public void Awake()
    {
        instance = this;
    }

    public void PreloadSavedGear()
    {
    }
}
