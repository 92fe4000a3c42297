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
            Load((Chapter.Type)save.chapterIndex, save.pathIndex, (NodeIndex)save.nodeIndex);
        }

        /// <summary>Loads a chapter: the castle (where the player stands up again at full health), or a run's chapter, whose stage makes
        /// its path and starts in its first room. A Dark Mirror chapter sets the hardmode flag.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(Chapter.Type chapter)
        {
            Load(chapter, 0, NodeIndex.Node1);
        }

        private void Load(Chapter.Type chapter, int pathIndex, NodeIndex nodeIndex)
        {
            if (currentChapter == null) currentChapter = ScriptableObject.CreateInstance<Chapter>();
            currentChapter.type = chapter;
            currentChapter.stageIndex = 0;
            Hardmode.HardmodeManager.Instance.hardmode = chapter >= Chapter.Type.HardmodeCastle;
            if (chapter == Chapter.Type.Castle || chapter == Chapter.Type.HardmodeCastle)
            {
                currentChapter.currentStage = null;
                Map castle = NewMap("Castle");
                Exit exit = new GameObject("Exit").AddComponent<Exit>();
                exit.transform.SetParent(castle.transform, false);
                exit.transform.localPosition = new Vector3(2f, 0f, 0f);
                // The castle's camera goes outside as the player takes the exit, whose portal the player stands in.
                CastleCameraController camera = castle.gameObject.AddComponent<CastleCameraController>();
                camera._cameraController = Scenes.Scene<Scenes.GameBase>.instance.cameraController;
                BoxCollider2D portal = exit.gameObject.AddComponent<BoxCollider2D>();
                portal.size = new Vector2(8f, 4f);
                camera._portal = portal;
                StandIn.GameBoot.Grail(castle.transform, -4f);
                if (player != null)
                {
                    player.health.Revive();
                    StartingGear();
                }
                // A new start: the run's result counts and income begin again, and the game is reset for the next run (its seed).
                foreach (System.Reflection.FieldInfo count in GameData.Progress.runCounts) count.SetValue(null, 0);
                foreach (GameData.Currency currency in GameData.Currency.currencies.Values) currency.income = 0;
                GameData.Save.instance.ResetAll();
            }
            else
            {
                StageInfo stage = ScriptableObject.CreateInstance(Hardmode.HardmodeManager.Instance.hardmode ? typeof(HardmodeStageInfo) : typeof(StageInfo)) as StageInfo;
                stage.name = chapter + " stage 1";
                stage.GeneratePath();
                currentChapter.stages = new IStageInfo[] { stage };
                currentChapter.currentStage = stage;
                LoadRoom(pathIndex, nodeIndex);
            }
            InvokeOnMapChanged();
        }

        /// <summary>A new map in place of those before it, with the player at its start.</summary>
        private Map NewMap(string name)
        {
            foreach (Map old in FindObjectsOfType<Map>()) Destroy(old.gameObject);
            Map map = new GameObject(name).AddComponent<Map>();
            map.bounds = new Bounds(Vector3.zero, new Vector3(60f, 20f, 1f));
            currentChapter.map = map;
            if (player != null) player.transform.position = Vector3.zero;
            return map;
        }

        /// <summary>
        /// The room of the node taken at a path index: a fight (one enemy in a wave) or the boss room holds its enemy and
        /// keeps its doors shut until the wave is cleared; the others are quiet. The doors lead to the next path index;
        /// the stage's last room has none.
        /// </summary>
        private void LoadRoom(int pathIndex, NodeIndex nodeIndex)
        {
            currentChapter.Enter(currentChapter.stageIndex, pathIndex, (int)nodeIndex);
            // The room's draws follow from the run's seed and the room's place, so a continued run's room holds what it held.
            UnityEngine.Random.InitState(GameData.Save.instance.randomSeed + (int)currentChapter.type * 64 + pathIndex * 2 + (int)nodeIndex);
            Map map = NewMap("Room " + (pathIndex + 1));
            (PathNode, PathNode)[] path = ((StageInfo)currentChapter.currentStage)._path;
            PathNode node = nodeIndex == NodeIndex.Node1 ? path[pathIndex].Item1 : path[pathIndex].Item2;
            bool boss = node.gate == Gate.Type.Boss;
            bool fight = boss || node.gate == Gate.Type.FIGHT;
            // A chapter's last room leads into the next chapter, to its boss; the last chapter's has the exit.
            Exit exit = null;
            if (pathIndex + 1 < path.Length || !LastChapter(currentChapter.type))
            {
                map._gate1 = Door(map, NodeIndex.Node1, 24f);
                map._gate2 = Door(map, NodeIndex.Node2, 28f);
                if (pathIndex + 1 < path.Length) map.SetExits(path[pathIndex + 1].Item1, path[pathIndex + 1].Item2);
                else map.SetExits(StageInfo.BossNode(), StageInfo.BossNode());
                map._gate1.activated = map._gate2.activated = !fight;
            }
            else
            {
                // The way on: the ghost at the exit, whose LoadNextMap the interaction key runs once the boss is dead.
                GameObject ghost = new GameObject("Exit");
                ghost.transform.SetParent(map.transform, false);
                ghost.transform.localPosition = new Vector3(4f, 0f, 0f);
                ghost.AddComponent<Runnables.Customs.OpenGhostContentSelector>();
                exit = ghost.AddComponent<Exit>();
                exit.activated = false;
                exit._runnable = new GameObject("LoadNextMap").AddComponent<Runnables.Customs.LoadNextMap>();
                exit._runnable.transform.SetParent(ghost.transform, false);
            }
            if (node.reward != MapReward.Type.None)
            {
                map.mapReward = map.gameObject.AddComponent<MapReward>();
                map.mapReward.type = node.reward;
            }
            // The coins room: an adventurer stands at its far end, apart from the waves.
            if (node.gate == Gate.Type.COINS) StandIn.GameBoot.Adventurer(map.transform, 40f);
            // The coins room holds a skull (other than the one the player starts with) and a quintessence of the
            // catalogue, lying two and four steps in.
            if (node.reward == MapReward.Type.Gold)
            {
                var skulls = GearResource.instance.weapons.FindAll(r => r.name != "Skull");
                Drop(skulls[UnityEngine.Random.Range(0, skulls.Count)].asset as Weapon, new Vector3(8f, 0f, 0f));
                Drop(GearResource.instance.essences[UnityEngine.Random.Range(0, GearResource.instance.essences.Count)].asset as Quintessence, new Vector3(16f, 0f, 0f));
            }
            map.waveContainer = new GameObject("EnemyWaveContainer").AddComponent<EnemyWaveContainer>();
            map.waveContainer.transform.SetParent(map.transform, false);
            map.waveContainer.state = EnemyWaveContainer.State.Waiting;
            // A room without enemies ends its waves at once.
            if (!fight)
            {
                map.waveContainer.Stop();
                return;
            }
            EnemyWave wave = new GameObject("Wave 1").AddComponent<EnemyWave>();
            wave.transform.SetParent(map.waveContainer.transform, false);
            map.waveContainer.enemyWaves = new[] { wave };
            Character enemy = boss
                ? StandIn.GameBoot.Enemy(Key.Yggdrasil, Character.Type.Boss, 200, wave.transform, 12f)
                : StandIn.GameBoot.Enemy(Key.Soldier, Character.Type.TrashMob, 100, wave.transform, 40f);
            wave.characters.Add(enemy);
            wave.state = Wave.State.Spawned;
            // The boss's death gives its achievement and opens the room's exit.
            if (boss) enemy.health.onDiedTryCatch += () =>
            {
                Singletons.PersistentSingleton<Platforms.PlatformManager>.Instance.SetAchievement(Platforms.Achievement.Type.SavedElderEnt);
                if (exit != null) exit.activated = true;
            };
        }

        /// <summary>The run's last chapter, chapter 2, whose boss is Yggdrasil.</summary>
        public static bool LastChapter(Chapter.Type type) => type == Chapter.Type.Chapter2 || type == Chapter.Type.HardmodeChapter2;

        /// <summary>The way on from the last chapter's boss room ends the run: the stage's best time kept in the save (the
        /// run's time, if quicker) and the ending's result screen.</summary>
        private void EndRun()
        {
            Platforms.SaveFileModel data = GameData.model;
            string best = "Record/bestTime/" + currentChapter.type + "/" + currentChapter.stageIndex;
            if (GameData.Progress.playTime < data.GetInt(best, int.MaxValue)) data.SetInt(best, GameData.Progress.playTime);
            // The run is over: the save holds it no more.
            GameData.Save.instance.hasSave = false;
            GameData.Save.instance.SaveAll();
            Singletons.PersistentSingleton<Platforms.PlatformManager>.Instance.SaveDataToFile();
            Scenes.Scene<Scenes.GameBase>.instance.uiManager.gameResult.ShowEndingResult();
        }

        private static Gate Door(Map map, NodeIndex nodeIndex, float x)
        {
            GameObject body = new GameObject("Gate" + ((int)nodeIndex + 1));
            body.transform.SetParent(map.transform, false);
            body.transform.localPosition = new Vector3(x, 0f, 0f);
            Gate gate = body.AddComponent<Gate>();
            gate._collider = body.AddComponent<BoxCollider2D>();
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
            // Past the stage's last room: the next chapter, or after the last one the ending.
            if (stage is StageInfo info && stage.pathIndex + 1 >= info._path.Length)
            {
                if (LastChapter(currentChapter.type)) EndRun();
                else Load(currentChapter.type + 1);
                return;
            }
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
            // The amount in count pieces; the coins fly to the player at once.
            GameData.Currency.currencies[type].Earn(amount);
        }

        /// <summary>As the overload without force: each is a drop of its own, which the game's callers pick.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropCurrency(GameData.Currency.Type type, int amount, int count, Vector3 position, Vector2 force)
        {
            GameData.Currency.currencies[type].Earn(amount);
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

        /// <summary>A gear dropped on the map; the run meets it as it drops (unless met already: a continued run's gear
        /// given back).</summary>
        private static T Drop<T>(T original, Vector3 position, bool met = false) where T : Component
        {
            if (original == null) return null;
            T dropped = UnityEngine.Object.Instantiate(original);
            OnMap(dropped, position);
            dropped.gameObject.SetActive(true);
            if (!met)
            {
                if (dropped is Weapon) GameData.Progress.encounterWeaponCount++;
                else if (dropped is Characters.Gear.Items.Item) GameData.Progress.encounterItemCount++;
                else if (dropped is Quintessence) GameData.Progress.encounterEssenceCount++;
            }
            Singletons.Singleton<Services.Service>.Instance.gearManager.Register(dropped as Characters.Gear.Gear);
            return dropped;
        }
    }
}
