/*
 * Tests the preloader in two parts: the co-op gate, which turns on from a start option or from a
 * [Coop] Enabled entry in a config file, and the rewrite of the game's Assembly-CSharp. The
 * rewrite tests load a fresh module for every Patch call, because a module can be patched only
 * once. PlayerReads.Patch returns the list of player-field read sites, each with a Kind and a
 * Classified flag. It also adds a registry type whose constants describe that same list.
 */
using System;
using System.IO;
using System.Linq;
using DamageInsight.Preloader;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace DamageInsight.Tests
{
    /// <summary>The preloader's gate: the start option, else [Coop] Enabled in the plugin's config file.</summary>
    public class PreloaderGateTests
    {
        [Fact]
        public void StartOptionTurnsCoopOn()
        {
            // The option is built from the first word of the plugin name in lower case; a name
            // "Alpha Beta" would give "--alpha-coop".
            var option = "--" + MyPluginInfo.PLUGIN_NAME.Split(' ')[0].ToLowerInvariant() + "-coop";
            Assert.True(CoopGate.FromStartOptions(new[] { "Host", option }, out _));
            // Unrelated options, even ones carrying values, leave the gate off.
            Assert.False(CoopGate.FromStartOptions(new[] { "Host", "--frames", "10" }, out _));
        }

        [Theory]
        [InlineData("[Coop]\nEnabled = true\n", true)]
        [InlineData("[Coop]\r\nEnabled = false\r\n", false)]
        [InlineData("[Other]\nEnabled = true\n[Coop]\n", false)]
        public void ConfigFileDecides(string text, bool on)
        {
            // A unique temp file keeps parallel cases apart, and the finally deletes it even when
            // the assert fails.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg");
            File.WriteAllText(path, text);
            try
            {
                Assert.Equal(on, CoopGate.IsOn(path, out _));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void MissingConfigFileIsOff()
        {
            Assert.False(CoopGate.IsOn(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg"), out var why));
            // The out reason explains the answer; for a missing file it ends in "not found".
            Assert.EndsWith("not found", why);
        }
    }

    /// <summary>The rewrite of the stand-in game's Assembly-CSharp, read with Cecil from the test's output folder.</summary>
    public class PreloaderRewriteTests
    {
        static ModuleDefinition Game()
        {
            // Reading through a MemoryStream copy leaves the file on disk unlocked and gives each
            // call its own unpatched module.
            return ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assembly-CSharp.dll"))));
        }

        static bool ReadsPlayerField(Instruction ins)
        {
            // Matches a load of any field named player, whatever type declares it.
            return ins.OpCode == OpCodes.Ldfld && ((FieldReference)ins.Operand).Name == "player";
        }

        [Fact]
        public void EachKindIsFoundAndOwnerAndTargetAskTheResolvers()
        {
            var sites = PlayerReads.Patch(Game());

            foreach (var kind in Enum.GetValues<PlayerReadKind>())
                Assert.Contains(sites, s => s.Classified && s.Kind == kind);
            foreach (var site in sites.Where(s => s.Kind == PlayerReadKind.Owner || s.Kind == PlayerReadKind.Target))
            {
                // For Owner and Target, the call two instructions after the site must be the
                // resolver named "Read" plus the kind, e.g. ReadOwner.
                var call = (MethodReference)site.Instruction.Next.Next.Operand;
                Assert.Equal("Read" + site.Kind, call.Name);
            }
            // A Local read keeps its field load, and a StartTrack call follows two instructions
            // later.
            Assert.Contains(sites, s => s.Kind == PlayerReadKind.Local && ReadsPlayerField(s.Instruction) && s.Instruction.Next.Next.Operand is MethodReference m && m.Name == "StartTrack");
        }

        [Fact]
        public void UndecidedReadStaysAsItWas()
        {
            // Sites the rewrite could not decide are reported as Local and keep their original
            // ldfld.
            var undecided = PlayerReads.Patch(Game()).Where(s => !s.Classified).ToList();

            Assert.NotEmpty(undecided);
            Assert.All(undecided, s => Assert.Equal(PlayerReadKind.Local, s.Kind));
            Assert.All(undecided, s => Assert.True(ReadsPlayerField(s.Instruction)));
        }

        [Fact]
        public void RegistryHasItsFields()
        {
            var module = Game();
            var sites = PlayerReads.Patch(module);

            var registry = module.GetType(PlayerReads.RegistryNamespace, "PlayerReads");
            // The registry's literal constants record the API version, the site count, the
            // undecided count and the hash of the list Patch returned.
            Assert.Equal(1, registry.Fields.Single(f => f.Name == "ApiVersion").Constant);
            Assert.Equal(sites.Count, registry.Fields.Single(f => f.Name == "SiteCount").Constant);
            Assert.Equal(sites.Count(s => !s.Classified), registry.Fields.Single(f => f.Name == "UnclassifiedSites").Constant);
            Assert.Equal(PlayerReads.Hash(sites), registry.Fields.Single(f => f.Name == "SitesHash").Constant);
            foreach (var name in new[] { "Owner", "Target" })
            {
                var field = registry.Fields.Single(f => f.Name == name);
                // Owner and Target are writable static delegate fields rather than constants, so a
                // resolver can be assigned at run time.
                Assert.True(field.IsPublic && field.IsStatic && !field.IsLiteral);
                Assert.Equal("System.Func`4<Level.LevelManager,System.Object,System.Int32,Characters.Character>", field.FieldType.FullName);
            }
        }

        [Fact]
        public void SecondPatchOfTheSameModuleReturnsNull()
        {
            var module = Game();
            Assert.NotNull(PlayerReads.Patch(module));
            // Patching a module a second time gives null instead of a second rewrite.
            Assert.Null(PlayerReads.Patch(module));
        }

        [Fact]
        public void HashIsTheSameForTheSameListAndDiffersForAnother()
        {
            var sites = PlayerReads.Patch(Game());
            var again = PlayerReads.Patch(Game());

            // The hash is 16 lowercase hex digits.
            Assert.Matches("^[0-9a-f]{16}$", PlayerReads.Hash(sites));
            Assert.Equal(PlayerReads.Hash(sites), PlayerReads.Hash(again));
            // Dropping the first site changes the hash, so every entry feeds it.
            Assert.NotEqual(PlayerReads.Hash(sites), PlayerReads.Hash(sites.Skip(1)));
            // Flipping one site between World and Local and marking it classified must change the
            // hash, so the kind is part of it.
            again[0].Kind = again[0].Kind == PlayerReadKind.World ? PlayerReadKind.Local : PlayerReadKind.World;
            again[0].Classified = true;
            Assert.NotEqual(PlayerReads.Hash(sites), PlayerReads.Hash(again));
        }
    }
}
