// Stand-in for the game's start (Assembly-CSharp): not the real game. The host calls GameBoot.Boot to bring the
// stand-in game up plainly, as the game is once its title is passed: the services, the save data, the play scene
// with its UI (pause menu, inventory, HUD, gear popups, result screen) and a player in the castle; then, once the
// plugins are loaded, BootPlatform: the platform with its save system, and the saved run continued (or, without one,
// the game reset in the castle). It also builds the characters of the plain play (the player with its skull, the
// rooms' enemies, the summon) and the castle's grail.
using System;
using System.Reflection;
using Characters;
using Characters.Player;
using Data;
using FX;
using GameResources;
using Level;
using Platforms;
using Platforms.Steam;
using Scenes;
using Services;
using Singletons;
using TMPro;
using UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    /// <summary>Boots the stand-in game.</summary>
    public static class GameBoot
    {
        /// <summary>True once <see cref="Boot"/> has run; a second call does nothing.</summary>
        public static bool Booted { get; private set; }

        public static void Boot()
        {
            if (Booted) return;
            Booted = true;

            GameData.Initialize();
            BootResources();
            BootServices();
            // Loading the "Main" scene (back to the title) puts the title up; its StartGame comes back here.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (loaded, mode) =>
            {
                if (loaded.name == "Main") new GameObject("Main").AddComponent<Main>();
            };
            StartGame();
        }

        /// <summary>The game's start from the title (Main.StartGame): the play scene and a new player, in the castle or
        /// in the saved run's room.</summary>
        public static void StartGame()
        {
            GameBase scene = BootScene();
            Character player = BuildPlayer();

            LevelManager levels = Singleton<Service>.Instance.levelManager;
            levels.player = player;
            levels.LoadGame();
            scene.cameraController.StartTrack(player.transform);
            BuildHud(scene.uiManager, player);
        }

        /// <summary>The platform and its save, built once the plugins are loaded: BepInEx loads them before the game's
        /// first scene, where the game builds its save system and reads its data from the save.</summary>
        public static void BootPlatform()
        {
            PlatformManager platforms = PersistentSingleton<PlatformManager>.Instance;
            platforms.platform.saveSystem = new SteamSaveSystem();
            platforms.platform.data = platforms.platform.saveSystem.Load();
            GameData.Initialize();
            // As after the title's key: a run left by closing the game is continued; without one, the game is reset in
            // the castle for a new run.
            Singleton<Service>.Instance.levelManager.LoadGame();
        }

        private static CutScenes.Shots.Events.Customs.Blessing[] _blessings;

        /// <summary>The castle's holy grail: the interaction key draws one of its blessings for the player (ApplyBlessing),
        /// once a visit.</summary>
        public static void Grail(Transform castle, float x)
        {
            if (_blessings == null)
            {
                GameObject prefabs = new GameObject("Blessings");
                prefabs.SetActive(false);
                Object.DontDestroyOnLoad(prefabs);
                _blessings = Array.ConvertAll(new[] { "Health", "Power", "Speed" }, name =>
                {
                    CutScenes.Shots.Events.Customs.Blessing blessing = new GameObject(name + "Blessing").AddComponent<CutScenes.Shots.Events.Customs.Blessing>();
                    blessing.transform.SetParent(prefabs.transform, false);
                    blessing.clip = new AnimationClip { name = name };
                    blessing.activatedNameKey = "blessing/" + name + "/name";
                    blessing.activatedChatKey = "blessing/" + name + "/chat";
                    return blessing;
                });
            }
            GameObject body = new GameObject("HolyGrail");
            body.transform.SetParent(castle, false);
            body.transform.localPosition = new Vector3(x, 0f, 0f);
            HolyGrail grail = body.AddComponent<HolyGrail>();
            grail._blessing = body.AddComponent<CutScenes.Shots.Events.Customs.ApplyBlessing>();
            grail._blessing._blessings = _blessings;
            grail._blessing._holyGrailAnimator = body.AddComponent<Animator>();
        }

        private static void BootResources()
        {
            if (GearResource.instance == null)
            {
                GearResource.instance = ScriptableObject.CreateInstance<GearResource>();
                Catalogue.Fill(GearResource.instance);
            }
            if (LocalizationStringResource.instance == null) LocalizationStringResource.instance = GameTexts.Table();
            if (CommonResource.instance == null)
            {
                CommonResource common = ScriptableObject.CreateInstance<CommonResource>();
                common.smallPotion = PotionPrefab("SmallPotion", 15);
                common.mediumPotion = PotionPrefab("MediumPotion", 30);
                common.largePotion = PotionPrefab("LargePotion", 50);
                common.deathCamRenderTexture = new RenderTexture(320, 180, 0);
                // The player's prefab: itself active, as prefabs are, under a holder that keeps it out of play.
                GameObject prefabs = new GameObject("Prefabs");
                prefabs.SetActive(false);
                Object.DontDestroyOnLoad(prefabs);
                common.player = BuildPlayer();
                common.player.transform.SetParent(prefabs.transform, false);
                common.playerDieHeadParts = new GameObject("PlayerDieHeadParts").AddComponent<PlayerDieHeadParts>();
                common.playerDieHeadParts.transform.SetParent(prefabs.transform, false);
                common.playerDieHeadParts.parts = common.playerDieHeadParts.gameObject.AddComponent<DroppedParts>();
                common.playerDieHeadParts.parts.poolObject = common.playerDieHeadParts.gameObject.AddComponent<PoolObject>();
                CommonResource.instance = common;
            }
        }

        /// <summary>A prefab stays inactive, as prefabs do; dropping one makes an active copy.</summary>
        private static Potion PotionPrefab(string name, int healAmount)
        {
            GameObject prefab = new GameObject(name);
            prefab.SetActive(false);
            Object.DontDestroyOnLoad(prefab);
            Potion potion = prefab.AddComponent<Potion>();
            potion._healAmount = healAmount;
            // Its picture: a blank placeholder of the game's art.
            Sprite picture = Sprite.Create(new Texture2D(16, 16), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 16f);
            picture.name = name;
            prefab.AddComponent<SpriteRenderer>().sprite = picture;
            return potion;
        }

        private static Service BootServices()
        {
            Service service = Singleton<Service>.Instance;
            Object.DontDestroyOnLoad(service.gameObject);
            GameObject root = service.gameObject;
            service.levelManager = root.AddComponent<LevelManager>();
            service.gearManager = root.AddComponent<GearManager>();
            service.floatingTextSpawner = root.AddComponent<FloatingTextSpawner>();
            FadeInOut fade = root.AddComponent<FadeInOut>();
            fade._fadeBackground = Child<UnityEngine.UI.Image>(root.transform, "FadeBackground");
            fade._fadeBackground.color = new Color(0f, 0f, 0f, 0f);
            fade._loadingScreen = Child<LoadingScreen>(root.transform, "LoadingScreen");
            fade._loadingScreen.gameObject.SetActive(false);
            service.fadeInOut = fade;
            return service;
        }

        private static GameBase BootScene()
        {
            GameBase scene = new GameObject("GameBase").AddComponent<GameBase>();

            GameObject cameraObject = new GameObject("Main Camera");
            cameraObject.transform.SetParent(scene.transform, false);
            scene.camera = cameraObject.AddComponent<Camera>();
            scene.cameraController = cameraObject.AddComponent<CameraController>();
            scene.cameraController._camera = scene.camera;
            cameraObject.AddComponent<PlayerCameraController>();
            scene.minimapCameraController = Child<CameraController>(scene.transform, "Minimap Camera");

            GameObject canvasObject = new GameObject("UI");
            canvasObject.transform.SetParent(scene.transform, false);
            canvasObject.AddComponent<RectTransform>();
            canvasObject.AddComponent<Canvas>();
            canvasObject.AddComponent<global::UI.Pause.PauseEventSystem>();
            canvasObject.AddComponent<CursorManager>();
            Transform ui = canvasObject.transform;

            UIManager manager = canvasObject.AddComponent<UIManager>();
            scene.uiManager = manager;
            manager._pause = Window<global::UI.Pause.Panel>(ui, "Pause");
            manager._pause._closeSound = new SoundInfo(AudioClip.Create("Close", 1, 1, 44100, false));
            manager._pause._selectSound = new SoundInfo(AudioClip.Create("Select", 1, 1, 44100, false));
            Child<global::UI.Pause.Menu>(manager._pause.transform, "Menu");
            Child<global::UI.Pause.Controls>(manager._pause.transform, "Controls").gameObject.SetActive(false);
            manager.inventory = Window<global::UI.Inventory.Panel>(ui, "Inventory");
            manager.gearPopupCanvas = Child<global::UI.GearPopup.GearPopupCanvas>(ui, "GearPopupCanvas");
            manager.gearPopupCanvas._canvas = manager.gearPopupCanvas.GetComponent<RectTransform>();
            manager.gearPopupCanvas.gearPopup = Parts(Child<global::UI.GearPopup.GearPopup>(manager.gearPopupCanvas.transform, "GearPopup"));
            manager.gearPopupCanvas.gearPopup.gameObject.SetActive(false);
            manager.itemSelect = Window<global::UI.GearPopup.ItemSelect>(ui, "ItemSelect");
            manager.itemSelect._fieldGearPopup = Parts(Child<global::UI.GearPopup.GearPopup>(manager.itemSelect.transform, "FieldGearPopup"));
            manager.gameResult = Parts(Window<GameResult>(ui, "GameResult"));
            manager.letterBox = Child<LetterBox>(ui, "LetterBox");
            manager.headupDisplay = Child<global::UI.Hud.HeadupDisplay>(ui, "HeadupDisplay");
            manager.npcConversation = Window<NpcConversation>(ui, "NpcConversation");
            manager.narration = Child<Narration>(ui, "Narration");
            manager.endingCredit = Child<EndingCredit>(ui, "EndingCredit");
            manager.endingCredit.gameObject.SetActive(false);
            manager.upgradeShop = Window<UpgradeShop>(ui, "UpgradeShop");
            manager.unlockNotice = Window<UnlockNotice>(ui, "UnlockNotice");
            manager.systemDialogue = Window<SystemDialogue>(ui, "SystemDialogue");
            manager.confirm = Window<Confirm>(ui, "Confirm");
            return scene;
        }

        /// <summary>A character of the plain play: its health, stats, hit target, statuses and damage value.</summary>
        public static Character Body(string name, Character.Type type, double health, float damage, Transform parent)
        {
            GameObject body = new GameObject(name);
            if (parent != null) body.transform.SetParent(parent, false);
            Character character = body.AddComponent<Character>();
            character.type = type;
            character.stat = new Stat { _character = character, _baseHealth = health };
            character.health = body.AddComponent<Health>();
            character.health.owner = character;
            character.health.maximumHealth = health;
            character.health.currentHealth = health;
            character.collider = body.AddComponent<BoxCollider2D>();
            character.hit = new HitReaction();
            body.AddComponent<Target>()._character = character;
            character.status = body.AddComponent<CharacterStatus>();
            character.status._character = character;
            if (damage > 0) body.AddComponent<AttackDamage>().minAttackDamage = body.GetComponent<AttackDamage>().maxAttackDamage = damage;
            return character;
        }

        /// <summary>An action of the character under the parent, on its button: one motion, whose operations hit with
        /// the damage of the nearest parent that has one (the skull's, or the character's own).</summary>
        public static Characters.Actions.Motion Act(Character owner, Transform parent, Characters.Actions.Action.Type type, params Type[] operations)
        {
            GameObject holder = new GameObject(type.ToString());
            holder.transform.SetParent(parent, false);
            Characters.Actions.Action action = holder.AddComponent<Characters.Actions.Action>();
            action.type = type;
            action.owner = owner;
            action._input = type == Characters.Actions.Action.Type.Skill ? UserInput.KeyMapper.Map.Skill : UserInput.KeyMapper.Map.Attack;
            Characters.Actions.Motion motion = holder.AddComponent<Characters.Actions.Motion>();
            motion.action = action;
            motion.length = 0.2f;
            foreach (Type operation in operations)
                motion._operationInfos.Add(new Characters.Actions.Motion.OperationInfo { operation = (Characters.Operations.CharacterOperation)holder.AddComponent(operation) });
            action.motions = new[] { motion };
            owner?.actions.Add(action);
            return motion;
        }

        /// <summary>An enemy of a room: it hits the other side in its reach every two seconds; its body goes at its
        /// death.</summary>
        public static Character Enemy(Key key, Character.Type type, double health, Transform parent, float x)
        {
            Character enemy = Body(key.ToString(), type, health, 5, parent);
            enemy.key = key;
            enemy.transform.localPosition = new Vector3(x, 0f, 0f);
            Act(enemy, enemy.transform, Characters.Actions.Action.Type.BasicAttack, typeof(Characters.Operations.Attack.InstantAttack));
            enemy.gameObject.AddComponent<Characters.AI.AIController>().character = enemy;
            enemy.gameObject.AddComponent<CharacterDieEffect>()._character = enemy;
            enemy.gameObject.AddComponent<DropLootOnDie>()._character = enemy;
            return enemy;
        }

        /// <summary>An adventurer: an enemy of the adventurer type, with its name plate (a canvas over it) named from
        /// the game's name pool as it wakes.</summary>
        public static Character Adventurer(Transform parent, float x)
        {
            Character adventurer = Enemy(Key.Archmage, Character.Type.Adventurer, 100, parent, x);
            GameObject plate = new GameObject("NamePlate");
            plate.SetActive(false);
            plate.AddComponent<Canvas>();
            plate.AddComponent<global::UI.Adventurer.AdventurerNamePool>()._text = plate.AddComponent<TextMeshProUGUI>();
            plate.transform.SetParent(adventurer.transform, false);
            plate.SetActive(true);
            return adventurer;
        }

        private static Character BuildPlayer()
        {
            Character player = Body("Player", Character.Type.Player, 100, 0, null);
            GameObject body = player.gameObject;
            body.AddComponent<Characters.Controllers.PlayerInput>()._character = player;
            body.AddComponent<PlayerKillCounter>()._character = player;
            body.AddComponent<PlayerGameResultDataTracker>();
            player.animationController = body.AddComponent<CharacterAnimationController>();
            body.AddComponent<HandlePlayerDeath>()._player = player;
            player.ability = body.AddComponent<CharacterAbilityManager>();
            player.ability._character = player;
            player.movement = body.AddComponent<Characters.Movements.Movement>();
            player.movement.owner = player;
            player.movement.controller = body.AddComponent<Characters.Movements.CharacterController2D>();

            Inventory inventory = Child<Inventory>(body.transform, "Inventory");
            inventory.weapon = inventory.gameObject.AddComponent<WeaponInventory>();
            inventory.weapon.owner = player;
            inventory.item = inventory.gameObject.AddComponent<ItemInventory>();
            inventory.quintessence = inventory.gameObject.AddComponent<QuintessenceInventory>();
            inventory.upgrade = inventory.gameObject.AddComponent<UpgradeInventory>();
            inventory.synergy = inventory.gameObject.AddComponent<Characters.Gear.Synergy.Synergy>();
            inventory.synergy._synergySettings = Catalogue.Synergy;
            inventory.synergy.Initialize(player);
            player.playerComponents = new PlayerComponents { inventory = inventory, visibility = new Visibility() };

            // The skull the player starts with, made from the catalogue's: a basic attack, and its skill.
            Characters.Gear.Weapons.Weapon skull = Object.Instantiate(GearResource.instance.weapons.Find(r => r.name == "Skull").asset as Characters.Gear.Weapons.Weapon);
            skull.name = "Skull";
            skull.transform.SetParent(inventory.transform, false);
            inventory.weapon.ForceEquipAt(skull, 0);
            return player;
        }

        private static void BuildHud(UIManager manager, Character player)
        {
            global::UI.Hud.HeadupDisplay hud = manager.headupDisplay;
            hud._character = player;
            hud._weaponInventory = player.playerComponents.inventory.weapon;
            hud._changeWeaponCooldown = Child<UnityEngine.UI.Image>(hud.transform, "ChangeWeaponCooldown");
            hud._skills = new[] { SkillIcon(hud.transform, "Skill1"), SkillIcon(hud.transform, "Skill2") };
            hud.bossHealthBar = Child<BossHealthbarController>(hud.transform, "BossHealthBar");
            hud.darkEnemyHealthBar = Child<global::UI.Hud.DarkEnemyHealthbarController>(hud.transform, "DarkEnemyHealthBar");
            manager.itemSelect._itemInventory = player.playerComponents.inventory.item;
        }

        private static ActionIcon SkillIcon(Transform parent, string name)
        {
            ActionIcon icon = Child<ActionIcon>(parent, name);
            icon._cooldownMask = Child<UnityEngine.UI.Image>(icon.transform, "CooldownMask");
            icon._remainStreaks = Child<TextMeshProUGUI>(icon.transform, "RemainStreaks");
            return icon;
        }

        /// <summary>A closed window: its object is inactive until the game (or a test) opens it.</summary>
        private static T Window<T>(Transform parent, string name) where T : Component
        {
            T window = Child<T>(parent, name);
            window.gameObject.SetActive(false);
            return window;
        }

        private static T Child<T>(Transform parent, string name) where T : Component
        {
            GameObject child = new GameObject(name);
            child.AddComponent<RectTransform>();
            child.transform.SetParent(parent, false);
            return child.AddComponent<T>();
        }

        /// <summary>Gives each unset text, image, object or transform field of a UI part a child of its own.</summary>
        private static T Parts<T>(T part) where T : Component
        {
            foreach (FieldInfo field in part.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (field.GetValue(part) is Object set && set != null) continue;
                Type type = field.FieldType;
                if (type == typeof(TMP_Text)) type = typeof(TextMeshProUGUI);
                object value = null;
                if (type == typeof(GameObject)) value = Child<RectTransform>(part.transform, field.Name).gameObject;
                else if (type == typeof(Transform) || type == typeof(RectTransform)) value = Child<RectTransform>(part.transform, field.Name);
                else if (typeof(TMP_Text).IsAssignableFrom(type) || typeof(UnityEngine.UI.Graphic).IsAssignableFrom(type)) value = new GameObject(field.Name).AddComponent(type);
                if (value is Component component && component.transform.parent == null) component.transform.SetParent(part.transform, false);
                if (value != null) field.SetValue(part, value);
            }
            return part;
        }
    }
}
