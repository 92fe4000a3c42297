using System.IO;

namespace DamageInsight
{
    /// <summary>The mod's own folder: BepInEx/DamageInsight/.</summary>
    public static class ModData
    {
        public const string FolderName = "DamageInsight";

        private static string _root;
        private static string _sharedRoot;
        private static string _copyFolder;

        // The BepInEx folder the data goes in. Null means the normal one discovered at
        // startup.
        internal static string BepInExRoot { get; set; }

        /// <summary>Where this instance's files go: the mod's own folder for the normal game;
        /// BepInEx/DamageInsight/CoopTest/instanceN when this is a separate co-op copy.</summary>
        public static string Root => _root ?? (_root = Created(RootFor(BepInExRootPath, Instance, _copyFolder)));

        /// <summary>Things every instance shares.</summary>
        public static string SharedRoot => _sharedRoot ?? (_sharedRoot = RootFor(BepInExRootPath, 1, null));

        public static string Folder(string name) => Path.Combine(Root, name);
        public static string SharedFolder(string name) => Path.Combine(SharedRoot, name);

        /// <summary>Points this copy at its own instance number, and -- for a client -- its own
        /// copy folder under DamageInsight/CoopTest.</summary>
        public static void Use(int instance, string copyFolder = null)
        {
            // Zero and negative numbers fall back to 1, the normal game.
            Instance = instance < 2 ? 1 : instance;
            _copyFolder = copyFolder;
            // Clearing both cached paths makes the next Root or SharedRoot read rebuild them from
            // the new instance, so files never keep going to the previous copy's folder.
            _root = null;
            _sharedRoot = null;
        }

        /// <summary>True for a co-op copy (anything other than the normal instance 1, and any
        /// named client).</summary>
        public static bool IsSeparateCopy => Instance >= 2 || _copyFolder != null;

        /// <summary>Which of the copies this is: 1 is the normal game; 2, 3, ... are co-op
        /// clients. Used for everything this copy writes so copies running side by side do not
        /// overwrite each other's files.</summary>
        public static int Instance { get; private set; } = 1;

        /// <summary>The folder an instance writes in, without creating anything.</summary>
        public static string RootFor(string bepInExRoot, int instance, string copyFolder = null)
        {
            var baseRoot = Path.Combine(bepInExRoot, FolderName);
            // A named copy folder takes priority over the instance number. An empty name counts as
            // no name. For example, instance 3 with no name gives
            // DamageInsight/CoopTest/instance3.
            if (!string.IsNullOrEmpty(copyFolder))
                return Path.Combine(baseRoot, "CoopTest", copyFolder);
            return instance >= 2 ? Path.Combine(baseRoot, "CoopTest", "instance" + instance) : baseRoot;
        }

        private static string BepInExRootPath => BepInExRoot ?? BepInEx.Paths.BepInExRootPath;

        // Created on demand rather than at startup.
        private static string Created(string folder)
        {
            // Only IO and access failures are swallowed. The path is returned anyway, so callers
            // may still find the folder missing.
            try { Directory.CreateDirectory(folder); }
            catch (IOException) { }
            catch (System.UnauthorizedAccessException) { }
            return folder;
        }
    }
}
