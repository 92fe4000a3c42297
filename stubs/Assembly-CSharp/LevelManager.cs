// Stand-in for the game's code (Assembly-CSharp), Level.LevelManager: not the real game, only the members this project calls.
using System;
using System.Runtime.CompilerServices;
using Characters;
using Characters.Gear.Quintessences;
using Characters.Gear.Weapons;
using Data;
using GameResources;
using UnityEngine;

namespace Level
{
    /// <summary>Loads chapters and maps, holds the player and drops loot.</summary>
    public partial class LevelManager : MonoBehaviour
    {
        public Character player;
        public Chapter currentChapter;

        /// <summary>Raised when the map has changed.</summary>
        public event Action<Map, Map> onMapChanged;
        /// <summary>Raised when the map has changed and the screen has faded in (the stand-in has no fade).</summary>
        public event Action<Map, Map> onMapChangedAndFadedIn;

        public Map _previousMap;
        public int _currentChapterIndex = -1;

        /// <summary>Ends the run's state (events, map) for a new start.</summary>
        public void Reset()
        {
            _previousMap = null;
        }

        public void DestroyPlayer()
        {
            if (player != null) Destroy(player.gameObject);
            player = null;
        }

        /// <summary>Goes on to the chapter's next stage.</summary>
        public void LoadNextStage()
        {
            if (currentChapter != null) currentChapter.Enter(currentChapter.stageIndex + 1, 0, 0);
            InvokeOnMapChanged();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InvokeOnMapChanged()
        {
            SaveRun();
            Map current = Map.Instance;
            onMapChanged?.Invoke(_previousMap, current);
            onMapChangedAndFadedIn?.Invoke(_previousMap, current);
            _previousMap = current;
        }

        /// <summary>Continues the saved run in its room with its gear; without one the player is in the castle.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadGame()
        {
            GameData.Save save = GameData.Save.instance;
            if (!save.hasSave)
            {
                Load(Chapter.Type.Castle);
                return;
            }
            RestoreGear(save);
            Load((Chapter.Type)save.chapterIndex, save.pathIndex);
        }

        /// <summary>Loads a chapter: a run's chapter starts in its stage's first room; the castle's map is the one the
        /// game's start builds (GameBoot).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(Chapter.Type chapter)
        {
            Load(chapter, 0);
        }

        private void Load(Chapter.Type chapter, int pathIndex)
        {
            if (currentChapter == null) currentChapter = ScriptableObject.CreateInstance<Chapter>();
            currentChapter.type = chapter;
            currentChapter.stageIndex = 0;
            if (chapter != Chapter.Type.Castle && chapter != Chapter.Type.HardmodeCastle)
            {
                IStageInfo stage = ScriptableObject.CreateInstance<IStageInfo>();
                stage.name = chapter + " stage 1";
                currentChapter.stages = new[] { stage };
                currentChapter.currentStage = stage;
                LoadRoom(pathIndex, NodeIndex.Node1);
            }
            InvokeOnMapChanged();
        }

        /// <summary>
        /// The stand-in's room at a path index, in place of the map before it: the stage's first room is a fight (one
        /// enemy in a wave, its door shut while the fight lasts); the others are quiet, with two open doors.
        /// </summary>
        private void LoadRoom(int pathIndex, NodeIndex nodeIndex)
        {
            currentChapter.Enter(currentChapter.stageIndex, pathIndex, (int)nodeIndex);
            if (Map.Instance != null) Destroy(Map.Instance.gameObject);
            Map map = new GameObject("Room " + (pathIndex + 1)).AddComponent<Map>();
            map.bounds = new Bounds(Vector3.zero, new Vector3(60f, 20f, 1f));
            currentChapter.map = map;
            bool fight = pathIndex == 0;
            map._gate1 = Door(map, NodeIndex.Node1, Gate.Type.ITEMS, 24f, !fight);
            if (!fight)
            {
                map._gate2 = Door(map, NodeIndex.Node2, Gate.Type.COINS, 28f, true);
                return;
            }
            map.waveContainer = new GameObject("EnemyWaveContainer").AddComponent<EnemyWaveContainer>();
            map.waveContainer.transform.SetParent(map.transform, false);
            map.waveContainer.state = EnemyWaveContainer.State.Waiting;
            EnemyWave wave = new GameObject("Wave 1").AddComponent<EnemyWave>();
            wave.transform.SetParent(map.waveContainer.transform, false);
            wave.state = Wave.State.Spawned;
            map.waveContainer.enemyWaves = new[] { wave };
            GameObject body = new GameObject("Enemy");
            body.transform.SetParent(wave.transform, false);
            body.transform.localPosition = new Vector3(40f, 0f, 0f);
            Character enemy = body.AddComponent<Character>();
            enemy.type = Character.Type.TrashMob;
            enemy.stat = new Stat();
            enemy.health = body.AddComponent<Health>();
            enemy.health.owner = enemy;
            enemy.health.maximumHealth = 100;
            enemy.health.currentHealth = 100;
            enemy.collider = body.AddComponent<BoxCollider2D>();
            enemy.hit = new HitReaction();
            wave.characters.Add(enemy);
        }

        private static Gate Door(Map map, NodeIndex nodeIndex, Gate.Type type, float x, bool open)
        {
            GameObject body = new GameObject("Gate" + ((int)nodeIndex + 1));
            body.transform.SetParent(map.transform, false);
            body.transform.localPosition = new Vector3(x, 0f, 0f);
            Gate gate = body.AddComponent<Gate>();
            gate._collider = body.AddComponent<BoxCollider2D>();
            gate.Set(type, nodeIndex);
            gate.activated = open;
            return gate;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetGame(Chapter.Type type)
        {
            Load(type);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadNextMap(NodeIndex nodeIndex)
        {
            IStageInfo stage = currentChapter != null ? currentChapter.currentStage : null;
            if (stage != null) LoadRoom(stage.pathIndex + 1, nodeIndex);
            InvokeOnMapChanged();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearEvents()
        {
            onMapChanged = null;
            onMapChangedAndFadedIn = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterOutTrack()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Potion DropPotion(Potion potion, Vector3 position)
        {
            if (potion == null) return null;
            Potion dropped = UnityEngine.Object.Instantiate(potion);
            OnMap(dropped, position);
            dropped.gameObject.SetActive(true);
            return dropped;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropCurrency(GameData.Currency.Type type, int amount, int count, Vector3 position)
        {
            DropCurrency(type, amount, count, position, Vector2.zero);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropCurrency(GameData.Currency.Type type, int amount, int count, Vector3 position, Vector2 force)
        {
            // The coins fly to the player at once.
            GameData.Currency.currencies[type].Earn(amount * count);
        }

        public void DropGold(int amount, int count, Vector3 position)
        {
            DropCurrency(GameData.Currency.Type.Gold, amount, count, position);
        }

        public void DropDarkQuartz(int amount, int count, Vector3 position)
        {
            DropCurrency(GameData.Currency.Type.DarkQuartz, amount, count, position);
        }

        public Weapon DropWeapon(WeaponRequest gearRequest, Vector3 position)
        {
            return Drop(gearRequest?.asset as Weapon, position);
        }

        public Characters.Gear.Items.Item DropItem(ItemRequest gearRequest, Vector3 position)
        {
            return Drop(gearRequest?.asset as Characters.Gear.Items.Item, position);
        }

        public Quintessence DropQuintessence(EssenceRequest gearRequest, Vector3 position)
        {
            return Drop(gearRequest?.asset as Quintessence, position);
        }

        public Quintessence DropQuintessence(Quintessence quintessence, Vector3 position)
        {
            return Drop(quintessence, position);
        }

        public Characters.Gear.Gear DropGear(GearRequest gearRequest, Vector3 position)
        {
            return Drop(gearRequest?.asset, position);
        }

        private static T Drop<T>(T original, Vector3 position) where T : Component
        {
            if (original == null) return null;
            T dropped = UnityEngine.Object.Instantiate(original);
            OnMap(dropped, position);
            dropped.gameObject.SetActive(true);
            Singletons.Singleton<Services.Service>.Instance.gearManager.Register(dropped as Characters.Gear.Gear);
            return dropped;
        }
    }
}
