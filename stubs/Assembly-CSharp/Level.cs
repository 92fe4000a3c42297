// Stand-in for the game's code (Assembly-CSharp), namespace Level: not the real game, only the members this project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Characters;
using UnityEngine;

namespace Level
{
    /// <summary>A chapter of the game: the castle, a stage of a run, the Dark Mirror's chapters.</summary>
    public partial class Chapter : ScriptableObject
    {
        /// <summary>Chapter1–5 and HardmodeChapter1–5, HardmodeTrueEnding are contiguous.</summary>
        public enum Type
        {
            Test,
            Tutorial,
            Castle,
            Chapter1,
            Chapter2,
            Chapter3,
            Chapter4,
            Chapter5,
            HardmodeCastle,
            HardmodeChapter1,
            HardmodeChapter2,
            HardmodeChapter3,
            HardmodeChapter4,
            HardmodeChapter5,
            HardmodeTrueEnding,
        }

        public Type type;
        public int stageIndex;
        public IStageInfo[] stages = new IStageInfo[0];
        public IStageInfo currentStage;
        /// <summary>The map being played in this chapter.</summary>
        public Map map;

        /// <summary>The stage's name in the game's language.</summary>
        public string stageName => currentStage == null ? string.Empty
            : GameResources.Localization.TryGetLocalizedString("map/" + type + "/" + stageIndex, out string name) ? name : currentStage.name;

        public void Enter(int stageIndex, int pathIndex, int nodeIndex)
        {
            this.stageIndex = stageIndex;
            if (currentStage != null)
            {
                currentStage.pathIndex = pathIndex;
                currentStage.nodeIndex = (NodeIndex)nodeIndex;
            }
        }

        public void Enter(int stageIndex, int pathIndex)
        {
            Enter(stageIndex, pathIndex, 0);
        }
    }

    /// <summary>A stage of a chapter and where the player is on its path.</summary>
    public partial class IStageInfo : ScriptableObject
    {
        public int pathIndex;
        public NodeIndex nodeIndex;
        public GameResources.MapReference[] maps;
    }

    public partial class StageInfo : IStageInfo
    {
        public (PathNode, PathNode)[] _path;

        /// <summary>The stage's rooms: in chapter 1 a fight and a choice of two quiet rooms; in chapter 2 its boss, whose reward is an item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void GeneratePath()
        {
            _path = LevelManager.LastChapter(Singletons.Singleton<Services.Service>.Instance.levelManager.currentChapter.type)
                ? new[] { (BossNode(), BossNode()) }
                : new[]
                {
                    (new PathNode(null, MapReward.Type.None, Gate.Type.FIGHT), new PathNode(null, MapReward.Type.None, Gate.Type.FIGHT)),
                    (new PathNode(null, MapReward.Type.Item, Gate.Type.ITEMS), new PathNode(null, MapReward.Type.Gold, Gate.Type.COINS)),
                };
        }

        /// <summary>A door to the boss room, whose reward is an item (also the last room's exits, set before the next
        /// chapter makes its path).</summary>
        internal static PathNode BossNode() => new PathNode(null, MapReward.Type.Item, Gate.Type.Boss);
    }

    public partial class HardmodeStageInfo : StageInfo
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void GeneratePath()
        {
            base.GeneratePath();
        }
    }

    public partial class CustomStageInfo : IStageInfo
    {
        public PathNodes _maps;

        /// <summary>The fixed rooms of the stage.</summary>
        public partial class PathNodes
        {
            public PathNode[] values;
        }
    }

    public partial class SequentialStageInfo : IStageInfo
    {
    }

    public enum NodeIndex
    {
        Node1,
        Node2,
    }

    /// <summary>One room of the stage's path: the map, its reward, its gate.</summary>
    public partial class PathNode
    {
        public GameResources.MapReference reference;
        public MapReward.Type reward;
        public Gate.Type gate;

        public PathNode(GameResources.MapReference reference, MapReward.Type reward, Gate.Type gate)
        {
            this.reference = reference;
            this.reward = reward;
            this.gate = gate;
        }
    }

    /// <summary>The map (room) being played.</summary>
    public partial class Map : MonoBehaviour
    {
        public enum Type
        {
            Normal,
            Special,
            Npc,
            Manual,
        }

        public static Map Instance;

        public Type type;
        public bool darkEnemy;
        public EnemyWaveContainer waveContainer;
        public MapReward mapReward;
        public Gate _gate1;
        public Gate _gate2;
        public Collider2D _mapRewardActivatingRange;
        public CameraZone cameraZone;
        public CameraZone _defaultCameraZone;
        public Bounds bounds;

        public bool IsInMap(Vector3 position) => bounds.Contains(position);

        /// <summary>Uses the zone set on the map, or else its default zone.</summary>
        public void SetCameraZoneOrDefault()
        {
            if (cameraZone == null) cameraZone = _defaultCameraZone;
            Scenes.GameBase scene = Scenes.Scene<Scenes.GameBase>.instance;
            if (scene != null && scene.cameraController != null) scene.cameraController.zone = cameraZone;
        }

        public virtual void Awake()
        {
            Instance = this;
        }

        public virtual void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetExits(PathNode node1, PathNode node2)
        {
            if (_gate1 != null) _gate1.Set(node1.gate, NodeIndex.Node1);
            if (_gate2 != null) _gate2.Set(node2.gate, NodeIndex.Node2);
        }

        public void ChangeLight(Color color, float intensity, float seconds)
        {
        }

        /// <summary>Once the waves are cleared and the player is in the reward's range, the reward is given.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator CCheckRewardActivating()
        {
            while (mapReward != null && !mapReward.activated)
            {
                Character player = Singletons.Singleton<Services.Service>.Instance.levelManager.player;
                if ((waveContainer == null || waveContainer.state == EnemyWaveContainer.State.Cleared) && player != null
                    && (_mapRewardActivatingRange == null || _mapRewardActivatingRange.OverlapPoint(player.transform.position)))
                    mapReward.Activate();
                yield return null;
            }
        }
    }

    /// <summary>The reward a map gives once its waves are cleared.</summary>
    public partial class MapReward : MonoBehaviour
    {
        public enum Type
        {
            None,
            Gold,
            Head,
            Item,
            Adventurer,
        }

        public Type type;
        public bool activated;
    }

    public partial class SpecialMap : MonoBehaviour
    {
        public enum Type
        {
            None,
        }
    }

    /// <summary>Something the player can interact with (a door, an orb, a dropped gear).</summary>
    public partial class InteractiveObject : MonoBehaviour
    {
        public bool activated = true;
        public Collider2D _collider;
        public FX.SoundInfo _interactSound;

        public virtual void InteractWith(Character character)
        {
        }
    }

    /// <summary>A door out of the map.</summary>
    public partial class Gate : InteractiveObject
    {
        public enum Type
        {
            None,
            Boss,
            Terminal,
            COINS,
            CURSED,
            FIGHT,
            ITEMS,
            EXIT,
            MILK,
            DIARY,
        }

        public partial class Property
        {
            public Type type;
        }

        public Property _gateProperty;
        public NodeIndex _nodeIndex;

        public void Set(Type type, NodeIndex nodeIndex)
        {
            if (_gateProperty == null) _gateProperty = new Property();
            _gateProperty.type = type;
            _nodeIndex = nodeIndex;
            activated = true;
        }

        public void ShowDestroyed(bool terminal)
        {
            activated = false;
        }

        /// <summary>Takes the player through the door.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void InteractWith(Character character)
        {
            Services.Service service = Singletons.Singleton<Services.Service>.Instance;
            if (activated && service.levelManager != null) service.levelManager.LoadNextMap(_nodeIndex);
        }
    }

    /// <summary>The waves of enemies of a map: once every wave is cleared, so is the map, and its doors open.</summary>
    public partial class EnemyWaveContainer : MonoBehaviour
    {
        public enum State
        {
            NotStarted,
            Waiting,
            Cleared,
        }

        public State state;
        public EnemyWave[] enemyWaves = new EnemyWave[0];
        public Traps.SummonWave summonWave;

        public event Action onClear;

        /// <summary>Once its waves are cleared (at once without any), the container stops.</summary>
        public void Update()
        {
            if (state == State.Waiting && Array.TrueForAll(enemyWaves, wave => wave.state == Wave.State.Cleared)) Stop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Attach(Character character)
        {
        }

        /// <summary>The waves are over: the map is cleared, its doors and its exit open.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            state = State.Cleared;
            Map map = GetComponentInParent<Map>();
            foreach (InteractiveObject way in new InteractiveObject[] { map._gate1, map._gate2, map.GetComponentInChildren<Exit>() })
                if (way != null) way.activated = true;
            onClear?.Invoke();
        }
    }

    public partial class Wave : MonoBehaviour
    {
        public enum State
        {
            Ready,
            Waiting,
            Spawned,
            Cleared,
        }

        public State state;
    }

    /// <summary>A wave of enemies: cleared once they are all dead.</summary>
    public partial class EnemyWave : Wave
    {
        public List<Character> characters = new List<Character>();

        public void Update()
        {
            if (state == State.Spawned && characters.TrueForAll(character => character == null || character.health.dead)) state = State.Cleared;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn(bool effect)
        {
            state = State.Spawned;
        }
    }

    /// <summary>A way out: the castle's, where the castle's camera goes outside and the run begins, or a room's, whose
    /// runnable (the ghost's LoadNextMap) it runs.</summary>
    public partial class Exit : InteractiveObject
    {
        public Runnables.Runnable _runnable;

        public override void InteractWith(Character character)
        {
            if (_runnable != null)
            {
                _runnable.Run();
                return;
            }
            CastleCameraController castle = GetComponentInParent<CastleCameraController>();
            castle.StartCoroutine(castle.CTransitionToOutside(character.transform.position));
        }
    }

    /// <summary>The castle's holy grail: gives a blessing through its shot, once.</summary>
    public partial class HolyGrail : InteractiveObject
    {
        public CutScenes.Shots.Events.Customs.ApplyBlessing _blessing;

        public override void InteractWith(Character character)
        {
            _blessing._target = character.GetComponent<Target>();
            _blessing.Run();
            activated = false;
        }
    }

    /// <summary>A healing orb.</summary>
    public partial class Potion : InteractiveObject
    {
        public int _healAmount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void InteractWith(Character character)
        {
            if (character != null && character.health != null)
            {
                double before = character.health.currentHealth;
                character.health.SetCurrentHealth(Math.Min(character.health.maximumHealth, character.health.currentHealth + _healAmount));
                // The run's healing counts what the player's health took.
                if (character == Singletons.Singleton<Services.Service>.Instance.levelManager.player) Data.GameData.Progress.totalHeal += (int)Math.Round(character.health.currentHealth - before);
            }
            Destroy(gameObject);
        }
    }
}

namespace Level.Traps
{
    /// <summary>The wave of the characters summoned during a map's fight.</summary>
    public partial class SummonWave : Wave
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Attach(Character character)
        {
        }
    }
}
