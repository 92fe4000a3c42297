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
            Map current = Map.Instance;
            onMapChanged?.Invoke(_previousMap, current);
            onMapChangedAndFadedIn?.Invoke(_previousMap, current);
            _previousMap = current;
        }

        /// <summary>Continues the saved game; the stand-in has no saved run to read, so the player is in the castle.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadGame()
        {
            Load(Chapter.Type.Castle);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(Chapter.Type chapter)
        {
            if (currentChapter == null) currentChapter = ScriptableObject.CreateInstance<Chapter>();
            currentChapter.type = chapter;
            currentChapter.stageIndex = 0;
            InvokeOnMapChanged();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetGame(Chapter.Type type)
        {
            Load(type);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadNextMap(NodeIndex nodeIndex)
        {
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
            dropped.transform.position = position;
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
            dropped.transform.position = position;
            dropped.gameObject.SetActive(true);
            return dropped;
        }
    }
}
