/*
 * End-to-end checks that load the plug-in through Host and then inspect the game's catalogs,
 * prefabs and log. A clean startup registers the skin on the Engineer and both turret bodies, a
 * damaged asset rolls back, no Awake means no skin, and the lobby display and turret placement
 * show the skin's meshes. Each test starts with Host.Load, which resets the host, and
 * GameHost.Frame is called after each change before the visuals are checked.
 */
using System.Linq;
using EntityStates.Engi.EngiWeapon;
using RoR2;
using UnityEngine;
using Xunit;
using Plugin = EngineerUnionBuilderPlaytest.EngineerUnionBuilder;

namespace EngineerUnionBuilder.Tests
{
    public class JobTests
    {
        [Fact]
        public void StartupRegistersUnlockedSkinsWithTurretsAndMines()
        {
            var log = Host.Load();
            var added = new[] { "EngiTurretBody", "EngiWalkerTurretBody", "EngiBody" }.Select(body =>
            {
                var skins = Host.Skins(body);
                // Each body ends with exactly two skins; the added one at index 1 has no
                // unlockable and is built at runtime.
                Assert.Equal(2, skins.Length); Assert.Null(skins[1].unlockableDef); Assert.NotNull(skins[1].runtimeSkin);
                return skins[1];
            }).ToArray();
            var engi = added[2].skinDefParams;
            // The Engineer skin maps its minions to the two turret skins in the order of the
            // bodies above: turret first, then walker.
            Assert.Equal(added.Take(2), engi.minionSkinReplacements.Select(m => m.minionSkin));
            Assert.Equal(new[] { "EngiMine", "SpiderMine" }, engi.projectileGhostReplacements.Select(g => g.projectilePrefab.name));
            // Six is the three native skins plus the three added ones.
            Assert.Equal(6, SkinCatalog.skinCount);
            Assert.Equal(4, engi.rendererInfos[0].defaultMaterial.GetTexture("_MainTex").width);
            Assert.Equal("Union Builder (Playtest)", GameHost.Tokens[added[2].nameToken]);
            Assert.Contains("ENGINEER_E1_REGISTERED", log);
        }

        [Fact]
        public void DamagedAssetRollsBackAndTheGameGoesOn()
        {
            // Three bytes are far too short to be a mesh, so preparing EngiBody fails.
            var log = Host.Load(Host.Write("union-builder", new byte[] { 1, 2, 3 }));
            // After the rollback, every body is back to its single native skin, and the catalog
            // holds only those three.
            foreach (var body in new[] { "EngiTurretBody", "EngiWalkerTurretBody", "EngiBody" }) Assert.Single(Host.Skins(body));
            Assert.Equal(3, SkinCatalog.skinCount);
            // Opening the main menu afterwards shows the game still runs, and the lobby display
            // did not get the skin either.
            GameHost.OpenMainMenu();
            Assert.Single(Host.Controller(SurvivorCatalog.allSurvivorDefs.Single().displayPrefab).skins);
            Assert.Contains("ENGINEER_E1_STARTUP_DISABLED version=0.2.1 stage=prepare:EngiBody", log);
            Assert.Contains("ENGINEER_E1_ROLLBACK_OK", log);
        }

        [Fact]
        public void WithoutAwakeStartupGoesOnWithoutTheSkin()
        {
            var log = Host.Load(plugin: false);
            Assert.Single(Host.Skins("EngiBody"));
            // No line with the plug-in's log prefix appears when it never starts.
            Assert.DoesNotContain("ENGINEER_E1", log);
        }

        [Fact]
        public void LobbyDisplayGetsACopyOfTheCommittedSkinList()
        {
            Host.Load();
            var display = SurvivorCatalog.allSurvivorDefs.Single().displayPrefab;
            var controller = Host.Controller(display);
            // The display's list equals the body's list but is a separate array.
            Assert.Equal(Host.Skins("EngiBody"), controller.skins); Assert.NotSame(Host.Skins("EngiBody"), controller.skins);
            Assert.NotNull(display.GetComponent<Plugin.UnionVisuals>());
            // Emptying the display's list and then opening the menu shows the list is copied from
            // the body again.
            controller.skins = new SkinDef[0];
            GameHost.OpenMainMenu();
            Assert.Equal(Host.Skins("EngiBody"), controller.skins);
        }

        [Fact]
        public void LobbyPartsShowTheSkinWhileItIsChosen()
        {
            Host.Load();
            var display = Object.Instantiate(SurvivorCatalog.allSurvivorDefs.Single().displayPrefab);
            // Every renderer except the body mesh is a part the skin swaps, and the display has
            // three of them.
            var parts = display.GetComponentsInChildren<UnityEngine.Renderer>(true).Where(r => r.name != "EngiMesh").ToArray();
            var native = parts.Select(Host.Look).ToArray();
            Assert.Equal(3, parts.Length);
            var controller = Host.Controller(display);
            // The cycle runs twice: once leaving through skin 0, and once by disabling
            // UnionVisuals. The second pass starts from what the first pass restored.
            foreach (var leave in new System.Action[] { () => controller.ApplySkin(0), () => display.GetComponent<Plugin.UnionVisuals>().enabled = false })
            {
                controller.ApplySkin(1); GameHost.Frame();
                foreach (var (part, before) in parts.Zip(native))
                {
                    var (mesh, material) = Host.Look(part);
                    // The joined material string is checked only for its prefix, so the first
                    // material must be one of the skin's.
                    Assert.NotEqual(before.Item1, mesh); Assert.StartsWith("matEclipsePlaytest_EngineerE1_", material);
                }
                leave(); GameHost.Frame();
                // Leaving must restore the exact native mesh and material list on every part.
                Assert.Equal(native, parts.Select(Host.Look));
            }
        }

        [Fact]
        public void TurretPlacementShowsTheTurretAndWalkerMeshes()
        {
            Host.Load();
            var engi = Object.Instantiate(BodyCatalog.FindBodyPrefab("EngiBody"));
            Host.Controller(engi).ApplySkin(1);
            Mesh turret = null;
            foreach (var state in new PlaceTurret[] { new PlaceTurret(), new PlaceWalkerTurret() })
            {
                engi.GetComponent<EntityStateMachine>().SetNextState(state); GameHost.Frame();
                var blueprint = engi.GetComponentInChildren<BlueprintController>(true).GetComponentInChildren<SkinnedMeshRenderer>(true);
                var wrist = engi.GetComponentsInChildren<MeshFilter>(true).Single(f => f.name == "EngiTurretMesh");
                // The blueprint mesh must differ from the one the previous pass saw; on the first
                // pass turret is null, so only the name check matters.
                Assert.StartsWith("EclipsePlaytest", blueprint.sharedMesh.name); Assert.NotSame(turret, blueprint.sharedMesh);
                // The blueprint keeps its own material; only its mesh is swapped.
                Assert.Equal("matBlueprintsOk", blueprint.sharedMaterial.name);
                // The static mesh on EngiTurretMesh follows the kind being placed: turret or
                // walker.
                Assert.Equal("EclipseEngineerE1Static_" + (state is PlaceWalkerTurret ? "walker" : "turret"), wrist.sharedMesh.name);
                turret = blueprint.sharedMesh;
            }
        }
    }
}
