/*
 * Adds one extra skin to the Engineer body and to both of its turret bodies during catalog
 * startup. Meshes and textures for that skin come from files beside the plugin, and visuals the
 * skin system does not reach are kept matching it at runtime. InitializeSkin runs RegisterAsync
 * under a deadline: Prepare builds an unbaked SkinDef for each body, PrepareMineGhosts attaches
 * restyled mine ghost templates to the body skin, and every skin is validated and baked. Only then
 * does ValidateAndCommit append the skins to the native controllers, and the error callback given
 * to StartupGuard logs the failure and calls RollbackRegistration. After registration,
 * UnionVisuals components swap meshes and materials on mine and turret renderers while one of
 * these skins is active, and restore them otherwise; SyncDisplaySkins copies the skin list to the
 * lobby display model. Dictionary caches keep each generated material and mesh so repeated
 * requests reuse it.
 */
using BepInEx;
using HGCSharpUtils;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.Projectile;
using RoR2.UI.MainMenu;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace EngineerUnionBuilderPlaytest
{
    [BepInPlugin(Guid, "Engineer - Union Builder (Playtest)", Version)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class EngineerUnionBuilder : BaseUnityPlugin
    {
        public const string Guid = "eclipseplaytest.engineer.e1";
        /// <summary>
        /// Written into every startup, failure and display log line so a log can be matched to a
        /// build.
        /// </summary>
        public const string Version = "0.2.1";
        /// <summary>
        /// Only Designs[0] is read; its four colors fill the four triangles of the skin icon in
        /// CreateIcon.
        /// </summary>
        private static readonly Design[] Designs =
        {
            new Design("union-builder", "Union Builder (Playtest)",
                new[]{new Color32(248,199,38,255), new Color32(177,67,49,255), new Color32(95,73,48,255), new Color32(52,62,62,255)})
        };
        /// <summary>
        /// Set in Awake; the static InitializeSkin and every UnionVisuals component reach the
        /// plugin's caches and flags through it, and InitializeSkin yields an empty coroutine when
        /// it is not set.
        /// </summary>
        private static EngineerUnionBuilder instance;
        /// <summary>
        /// Holds every Addressables load handle started during registration, so each loaded asset
        /// stays referenced after its load loop ends.
        /// </summary>
        private readonly List<AsyncOperationHandle> retainedAssets = new List<AsyncOperationHandle>();
        /// <summary>
        /// Absolute realtimeSinceStartup value, set to start plus 60 seconds in InitializeSkin;
        /// both CheckLoadDeadline and the guard predicate compare the clock against it.
        /// </summary>
        private float registrationDeadline;
        /// <summary>
        /// Last stage name written by Stage; the failure log includes it to show which step was
        /// running.
        /// </summary>
        private string startupStage = "awake";
        private string folder;
        private RoR2.SkinDef skin;
        /// <summary>
        /// Set at commit to the Engineer model; SyncDisplaySkinsChecked clones its controller's
        /// skin list, so display syncing only works once registration has finished.
        /// </summary>
        private GameObject modelPrefab;
        /// <summary>
        /// Becomes true only after the commit succeeds and false again on rollback; it gates
        /// UnionVisuals.LateUpdate and SyncDisplaySkins.
        /// </summary>
        private bool registered;
        /// <summary>
        /// Per-body record built by Prepare. OriginalSkins is the controller's array captured at
        /// prepare time, and CommittedSkins is the array assigned at commit; rollback swaps back
        /// only while the controller still holds CommittedSkins.
        /// </summary>
        private sealed class Prepared
        {
            public RoR2.SkinDef[] OriginalSkins;
            public RoR2.SkinDef[] CommittedSkins;
            public string BodyName;
            public GameObject Model;
            public ModelSkinController Controller;
            public RoR2.SkinDef Skin;
            public Mesh Mesh, Reference;
            public Material Material;
        }
        private sealed class Design
        {
            public string Slug, Name;
            public Color32[] Colors;
            public Design(string slug, string name, Color32[] colors)
            { Slug = slug; Name = name; Colors = colors; }
        }
        /// <summary>
        /// Pairs the native reference mesh with the authored mesh for one asset name; StaticMeshFor
        /// reads the authored bind poses from it to build unskinned copies.
        /// </summary>
        private sealed class MeshBasis
        {
            public Mesh Reference, Authored;
        }
        /// <summary>
        /// Added to each prepared model and to the lobby display prefab. While the active skin is
        /// one of these skins, it swaps meshes and materials on mine renderers, on a turret
        /// renderer of a body-less model, and on turret placement previews. Every original is
        /// recorded in `changed` so it can be put back.
        /// </summary>
        public sealed class UnionVisuals : MonoBehaviour
        {
            /// <summary>
            /// Both fields are read by reflection, with non-public access allowed; the
            /// null-conditional calls in LateUpdate skip a field that was not found.
            /// </summary>
            private static readonly FieldInfo Blueprint =
                typeof(EntityStates.Engi.EngiWeapon.PlaceTurret).GetField("blueprints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            private static readonly FieldInfo Wrist =
                typeof(EntityStates.Engi.EngiWeapon.PlaceTurret).GetField("wristDisplayObject", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            /// <summary>
            /// Snapshot of one renderer: its original mesh, materials, bounds and offscreen flag,
            /// plus flags and values for what was assigned. Restore reverts a property only while
            /// the renderer still holds the assigned value, so a change made by other code
            /// afterwards is left alone.
            /// </summary>
            private sealed class Saved
            {
                public Renderer Renderer;
                public Mesh Mesh;
                public Material[] Materials;
                public Bounds Bounds;
                public bool Offscreen;
                public bool ChangeMesh, ChangeMaterial;
                public Mesh AssignedMesh;
                public Material[] AssignedMaterials;
                public bool ChangeBounds;
                public Bounds AssignedBounds;
                public bool ChangeOffscreen, AssignedOffscreen;
            }
            /// <summary>
            /// Keyed by renderer; Save adds an entry only once, so the first-seen originals survive
            /// any number of re-applies until Restore clears the dictionary.
            /// </summary>
            private readonly Dictionary<Renderer, Saved> changed = new Dictionary<Renderer, Saved>();
            private ModelSkinController controller;
            private CharacterBody body;
            private RoR2.EntityStateMachine[] machines;
            /// <summary>
            /// True means the next LateUpdate must rescan all child renderers; it starts true and
            /// is set again on skin apply, on disable and whenever another skin is active.
            /// </summary>
            private bool lobbyDirty = true;
            /// <summary>
            /// onSkinApplied handler: switching to another skin reverts all swaps at once instead
            /// of waiting for the next LateUpdate, and the dirty flag forces a rescan in case the
            /// new skin is one of these skins.
            /// </summary>
            private void Applied(int index)
            {
                if (!OwnSkin() && changed.Count > 0) Restore();
                lobbyDirty = true;
            }
            private void Start()
            {
                controller = GetComponentInChildren<ModelSkinController>(true);
                body = GetComponentInParent<CharacterBody>();
                // A model without a CharacterBody, such as the lobby display, gets an empty
                // machine array, so the turret placement loop in LateUpdate does nothing there.
                machines = body ? body.GetComponents<RoR2.EntityStateMachine>() : new RoR2.EntityStateMachine[0];
                if (controller) controller.onSkinApplied += Applied;
            }
            /// <summary>
            /// True only when the current index lies inside the skins array, the entry there is
            /// non-null, and its name starts with the prefix Prepare gives every skin; an index of
            /// -1 or a null entry returns false.
            /// </summary>
            private bool OwnSkin()
            {
                if (!controller || controller.skins == null) return false;
                int index = controller.currentSkinIndex;
                return index >= 0 && index < controller.skins.Length && controller.skins[index] &&
                    controller.skins[index].name.StartsWith("skinEclipsePlaytestEngineerE1_", StringComparison.Ordinal);
            }
            /// <summary>
            /// Returns the existing snapshot when there is one, because a second snapshot would
            /// record already-replaced values as originals. The mesh is read from a skinned
            /// renderer or else from a MeshFilter; bounds and the offscreen flag are only read from
            /// skinned renderers.
            /// </summary>
            private Saved Save(Renderer r)
            {
                Saved saved;
                if (changed.TryGetValue(r, out saved)) return saved;
                var s = r as SkinnedMeshRenderer;
                var filter = r.GetComponent<MeshFilter>();
                saved = new Saved { Renderer = r, Materials = r.sharedMaterials,
                    Mesh = s ? s.sharedMesh : filter ? filter.sharedMesh : null,
                    Bounds = s ? s.localBounds : new Bounds(), Offscreen = s && s.updateWhenOffscreen };
                changed.Add(r, saved);
                return saved;
            }
            /// <summary>
            /// Fetches the remapped mesh through MeshFor, keyed by the saved original mesh so the
            /// cache key stays the same after the swap. When the mesh changes, the current pose is
            /// baked, and the original local bounds are grown to contain it and then expanded by
            /// half their size. For example, a 2×2×2 box becomes 3×3×3.
            /// </summary>
            private void ApplySkinned(SkinnedMeshRenderer r, string asset, bool keepMaterial)
            {
                var saved = Save(r); saved.ChangeMesh = true; saved.ChangeMaterial = !keepMaterial;
                var mesh = instance.MeshFor(asset, r, saved.Mesh); saved.AssignedMesh = mesh;
                if (r.sharedMesh != mesh)
                {
                    r.sharedMesh = mesh;
                    var baked = new Mesh(); r.BakeMesh(baked);
                    var bounds = saved.Bounds; bounds.Encapsulate(baked.bounds.min); bounds.Encapsulate(baked.bounds.max); bounds.Expand(bounds.size * .5f);
                    r.localBounds = bounds; saved.ChangeBounds = true; saved.AssignedBounds = bounds; Destroy(baked);
                }
                // With updateWhenOffscreen on, Unity recomputes bounds from the skinned pose every
                // frame, which covers shapes that still reach past the enlarged local bounds.
                r.updateWhenOffscreen = true; saved.ChangeOffscreen = true; saved.AssignedOffscreen = true;
                // Turret blueprint previews pass keepMaterial true so their own preview material
                // stays while only the mesh changes.
                if (!keepMaterial) { r.sharedMaterial = instance.assetMaterials[asset]; saved.AssignedMaterials = r.sharedMaterials; }
            }
            /// <summary>
            /// Each property is reverted only when it still equals what was assigned. Bounds and
            /// the offscreen flag are reverted only while the skinned mesh is still the assigned
            /// one. Destroyed renderers are skipped, and clearing the dictionary makes the next
            /// apply take fresh snapshots.
            /// </summary>
            private void Restore()
            {
                foreach (var saved in changed.Values) if (saved.Renderer)
                {
                    var s = saved.Renderer as SkinnedMeshRenderer;
                    var f = saved.Renderer.GetComponent<MeshFilter>();
                    if (s)
                    {
                        if (saved.ChangeMesh && s.sharedMesh == saved.AssignedMesh)
                        {
                            if (saved.ChangeBounds && s.localBounds == saved.AssignedBounds) s.localBounds = saved.Bounds;
                            if (saved.ChangeOffscreen && s.updateWhenOffscreen == saved.AssignedOffscreen) s.updateWhenOffscreen = saved.Offscreen;
                            s.sharedMesh = saved.Mesh;
                        }
                    }
                    else if (f && saved.ChangeMesh && f.sharedMesh == saved.AssignedMesh) f.sharedMesh = saved.Mesh;
                    if (saved.ChangeMaterial && saved.AssignedMaterials != null && saved.Renderer.sharedMaterials.SequenceEqual(saved.AssignedMaterials))
                        saved.Renderer.sharedMaterials = saved.Materials;
                }
                changed.Clear();
            }
            /// <summary>
            /// Order matters here: nothing runs before registration, destroyed renderers are
            /// pruned, any other skin triggers a restore, the full scan runs only when dirty, and
            /// the turret placement previews are checked every frame because they appear while a
            /// placement state is running.
            /// </summary>
            private void LateUpdate()
            {
                if (!instance || !instance.registered) return;
                // Destroyed Unity objects compare equal to null; the keys are copied to an array
                // so removing them does not change the dictionary while it is being enumerated.
                foreach (var r in changed.Keys.Where(r => !r).ToArray()) changed.Remove(r);
                if (!OwnSkin()) { if (changed.Count > 0) Restore(); lobbyDirty = true; return; }
                // Mine renderers are matched by name through MineAsset. On a model with no
                // CharacterBody, a skinned renderer with 15 bones under the child named
                // "TurretHolder" also gets the turret mesh.
                if (lobbyDirty)
                {
                    foreach (var s in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        var asset = EngineerUnionBuilder.MineAsset(s);
                        if (asset != null) ApplySkinned(s, asset, false);
                        else if (!body && s.bones.Length == 15 && transform.Find("TurretHolder") && s.transform.IsChildOf(transform.Find("TurretHolder")))
                            ApplySkinned(s, "turret", false);
                    }
                    // Mines drawn by a MeshRenderer get an unskinned copy from StaticMeshFor,
                    // keyed by the MeshFilter's original mesh.
                    foreach (var mine in GetComponentsInChildren<MeshRenderer>(true))
                    {
                        var asset = EngineerUnionBuilder.MineAsset(mine);
                        if (asset == null) continue;
                        var filter = mine.GetComponent<MeshFilter>(); if (!filter) continue;
                        var saved = Save(mine); saved.ChangeMesh = true;
                        filter.sharedMesh = instance.StaticMeshFor(asset, saved.Mesh); saved.AssignedMesh = filter.sharedMesh;
                        saved.ChangeMaterial = true; mine.sharedMaterial = instance.assetMaterials[asset]; saved.AssignedMaterials = mine.sharedMaterials;
                    }
                    lobbyDirty = false;
                }
                // Only body models scan their state machines. A PlaceWalkerTurret state selects
                // the walker asset and any other PlaceTurret state selects the turret asset.
                // Repeating the calls every frame reuses cached meshes, and ApplySkinned skips the
                // bounds work once the renderer already holds the mesh.
                if (body) foreach (var machine in machines)
                    if (machine.state is EntityStates.Engi.EngiWeapon.PlaceTurret s)
                    {
                        var asset = s is EntityStates.Engi.EngiWeapon.PlaceWalkerTurret ? "walker" : "turret";
                        if (Blueprint?.GetValue(s) is BlueprintController blueprint && blueprint) foreach (var r in blueprint.GetComponentsInChildren<SkinnedMeshRenderer>(true)) if (r.bones.Length == 15) ApplySkinned(r, asset, true);
                        // The wrist display only gets its MeshFilter mesh swapped; ChangeMaterial
                        // stays false, so Restore leaves its materials untouched.
                        if (Wrist?.GetValue(s) is GameObject wrist && wrist) foreach (var filter in wrist.GetComponentsInChildren<MeshFilter>(true)) if (filter.name == "EngiTurretMesh")
                        { var target = filter.GetComponent<Renderer>(); var saved = Save(target); saved.ChangeMesh = true; filter.sharedMesh = instance.StaticMeshFor(asset, saved.Mesh); saved.AssignedMesh = filter.sharedMesh; }
                    }
            }
            /// <summary>
            /// An object disabled while wearing the skin gets its original meshes and materials
            /// back, and is rescanned when it runs again.
            /// </summary>
            private void OnDisable() { Restore(); lobbyDirty = true; }
            /// <summary>
            /// Unsubscribes so the controller holds no handler for a destroyed component.
            /// </summary>
            private void OnDestroy() { if (controller) controller.onSkinApplied -= Applied; }
        }
        /// <summary>
        /// The folder is where every .meshbin and PNG file is read from. Injecting this type as a
        /// dependency of SkinCatalog's system initializer lets the skins be added before that
        /// catalog initializes. Both display sync hooks return early until registration has
        /// finished.
        /// </summary>
        private void Awake()
        {
            folder = Path.GetDirectoryName(Info.Location); instance = this;
            SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(EngineerUnionBuilder));
            RoR2Application.onLoad += SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised += SyncDisplaySkins;
        }
        /// <summary>
        /// Runs after the body, projectile and survivor catalogs, which Prepare, ValidateSkin and
        /// the minion replacements look up. Returning an IEnumerator lets the initializer wait
        /// across frames for Addressables loads, under a deadline of 60 real-time seconds.
        /// </summary>
        [SystemInitializer(typeof(BodyCatalog), typeof(ProjectileCatalog), typeof(SurvivorCatalog))]
        private static IEnumerator InitializeSkin()
        {
            if (!instance) return EmptyStartup();
            instance.registrationDeadline = Time.realtimeSinceStartup + 60;
            return StartupGuard.Run(instance.RegisterAsync, () => Time.realtimeSinceStartup > instance.registrationDeadline,
                ex => { instance.Logger.LogError("ENGINEER_E1_STARTUP_DISABLED version=" + Version + " stage=" + instance.startupStage + " " + ex);
                try { instance.RollbackRegistration(); instance.Logger.LogWarning("ENGINEER_E1_ROLLBACK_OK existing skin arrays retained."); }
                catch (Exception rollback) { instance.Logger.LogError("ENGINEER_E1_ROLLBACK_FAILED " + rollback); } });
        }
        private static IEnumerator EmptyStartup() { yield break; }
        /// <summary>
        /// Stores the stage for the failure log and logs it right away, so a hang still leaves a
        /// trace of the last step reached.
        /// </summary>
        private void Stage(string value) { startupStage = value; Logger.LogInfo("ENGINEER_E1_STARTUP_STAGE version=" + Version + " stage=" + value); }
        /// <summary>
        /// Filled in preparation order: turret, walker, then the Engineer body.
        /// </summary>
        private readonly List<Prepared> prepared = new List<Prepared>();
        /// <summary>
        /// Clears registered first so UnionVisuals and display syncing stop acting. Original arrays
        /// are put back only where the controller still holds the exact array committed here; a
        /// failure before commit leaves CommittedSkins null, so nothing is swapped. Added
        /// components and the ghost storage object are destroyed.
        /// </summary>
        private void RollbackRegistration()
        {
            registered = false;
            foreach (var p in prepared) if (p.Controller && p.CommittedSkins != null && p.Controller.skins == p.CommittedSkins) p.Controller.skins = p.OriginalSkins;
            foreach (var visuals in startupVisuals) if (visuals) Destroy(visuals); startupVisuals.Clear();
            if (cosmeticStorage) { Destroy(cosmeticStorage); cosmeticStorage = null; }
        }
        /// <summary>
        /// Two passes: the first checks every body and builds every new array, so any exception
        /// leaves all controllers untouched; the second assigns them. A controller with 3 skins
        /// ends up with 4, the new skin last.
        /// </summary>
        private void ValidateAndCommit()
        {
            foreach (var p in prepared)
            {
                if (p.Skin.runtimeSkin == null) throw new InvalidOperationException("Private bake produced no runtime skin: " + p.BodyName);
                if (p.Controller.skins != p.OriginalSkins) throw new InvalidOperationException("Skin list changed during startup: " + p.BodyName);
                if (p.OriginalSkins.Any(s=>s && s.name==p.Skin.name)) throw new InvalidOperationException("Duplicate Union Builder skin: " + p.Skin.name);
                p.CommittedSkins = p.OriginalSkins.Concat(new[]{p.Skin}).ToArray();
            }
            foreach (var p in prepared) p.Controller.skins = p.CommittedSkins;
        }
        /// <summary>
        /// Turrets are prepared before the body because the body skin's minion replacements point
        /// at their skins. Mine ghosts join the body skin before baking. Baking runs in the
        /// prepared order, so both turret skins already have a runtime skin when ValidateSkin
        /// checks the body's minion replacements.
        /// </summary>
        private IEnumerator RegisterAsync()
        {
            Logger.LogInfo("ENGINEER_E1_REGISTRATION_BEGIN " + Version);
            // Each entry holds the body prefab name, the asset file base name, the expected bone
            // count of the target renderer (parsed from text) and the default skin asset name.
            foreach (var bodyAsset in new[] { new[] { "EngiTurretBody", "turret", "15", "skinEngiTurretDefault" }, new[] { "EngiWalkerTurretBody", "walker", "15", "skinEngiWalkerTurretDefault" }, new[] { "EngiBody", "union-builder", "83", "skinEngiDefault" } })
            { Stage("prepare:" + bodyAsset[0]); yield return Prepare(bodyAsset[0], bodyAsset[1], int.Parse(bodyAsset[2]), bodyAsset[3]); }
            // Single throws unless exactly one prepared record has that body name.
            var bodySkin = prepared.Single(p => p.BodyName == "EngiBody");
            bodySkin.Skin.skinDefParams.minionSkinReplacements = new[]
            {
                new RoR2.SkinDefParams.MinionSkinReplacement { minionBodyPrefab = BodyCatalog.FindBodyPrefab("EngiTurretBody"), minionSkin = prepared.Single(p => p.BodyName == "EngiTurretBody").Skin },
                new RoR2.SkinDefParams.MinionSkinReplacement { minionBodyPrefab = BodyCatalog.FindBodyPrefab("EngiWalkerTurretBody"), minionSkin = prepared.Single(p => p.BodyName == "EngiWalkerTurretBody").Skin }
            };
            Stage("prepare:mine-ghosts"); yield return PrepareMineGhosts(bodySkin.Skin);
            foreach (var p in prepared) { Stage("private-bake:" + p.BodyName); ValidateSkin(p); yield return p.Skin.BakeAsync();
                if (p.Skin.runtimeSkin == null) throw new InvalidOperationException("Bake returned without runtime skin: " + p.BodyName);
                Logger.LogInfo("ENGINEER_E1_PRIVATE_BAKE_OK body=" + p.BodyName); }
            Stage("commit");
            ValidateAndCommit(); modelPrefab = bodySkin.Model; skin = bodySkin.Skin;
            // Components added here are recorded so rollback can destroy them; models that already
            // carry one are left as they are.
            foreach (var p in prepared) if (!p.Model.GetComponent<UnionVisuals>()) startupVisuals.Add(p.Model.AddComponent<UnionVisuals>());
            registered = true; Stage("registered");
            Logger.LogInfo("ENGINEER_E1_REGISTERED Union Builder body, both turrets, pressure and spider mines; native Animator retained; unlocked=true version=" + Version);
        }
        /// <summary>
        /// Takes the default skin from the controller's first entry, or else loads it by address.
        /// Parameters, reference mesh and material each fall back from a direct reference to an
        /// Addressables load, and every load polls CheckLoadDeadline once per frame. The result is
        /// a new SkinDef based on the default skin, holding one renderer info and one mesh
        /// replacement for the renderer with the given bone count.
        /// </summary>
        private IEnumerator Prepare(string bodyName, string assetName, int boneCount, string defaultName)
        {
            var body = BodyCatalog.FindBodyPrefab(bodyName); if (!body) throw new InvalidOperationException("Missing body " + bodyName);
            var model = body.GetComponent<ModelLocator>().modelTransform.gameObject; var controller = model.GetComponent<ModelSkinController>();
            RoR2.SkinDef def = null; if (controller && controller.skins != null && controller.skins.Length > 0) def = controller.skins[0];
            if (!def)
            {
                var load = Addressables.LoadAssetAsync<RoR2.SkinDef>("RoR2/Base/Engi/" + defaultName + ".asset"); retainedAssets.Add(load);
                while (!load.IsDone) { CheckLoadDeadline("default skin " + bodyName); yield return null; } def = load.Result;
            }
            if (!def) throw new InvalidOperationException("Missing default skin " + bodyName);
            var source = def.skinDefParams;
            if (!source && def.skinDefParamsAddress != null && def.skinDefParamsAddress.RuntimeKeyIsValid())
            {
                var load = Addressables.LoadAssetAsync<RoR2.SkinDefParams>(def.skinDefParamsAddress.RuntimeKey); retainedAssets.Add(load);
                while (!load.IsDone) { CheckLoadDeadline("parameters " + bodyName); yield return null; } source = load.Result;
            }
            if (!source) throw new InvalidOperationException("Missing parameters " + bodyName);
            // Single throws when no renderer, or more than one, has the expected bone count.
            var target = model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(r => r.bones.Length == boneCount);
            var reference = target.sharedMesh;
            if (!reference)
            {
                var replacement = source.meshReplacements.First(r => r.renderer == target); reference = replacement.mesh;
                if (!reference) { var load = Addressables.LoadAssetAsync<Mesh>(replacement.meshAddress.RuntimeKey); retainedAssets.Add(load);
                    while (!load.IsDone) { CheckLoadDeadline("mesh " + bodyName); yield return null; } reference = load.Result; }
            }
            // ReadMesh aligns authored bind poses with the reference, so the reference must have
            // one bind pose per renderer bone.
            if (!reference || reference.bindposes.Length != target.bones.Length) throw new InvalidOperationException("Bind pose mismatch " + bodyName);
            var info = source.rendererInfos.First(r => r.renderer == target);
            var material = info.defaultMaterial;
            if (!material && info.defaultMaterialAddress != null && info.defaultMaterialAddress.RuntimeKeyIsValid())
            {
                var load = Addressables.LoadAssetAsync<Material>(info.defaultMaterialAddress.RuntimeKey); retainedAssets.Add(load);
                while (!load.IsDone) { CheckLoadDeadline("material " + bodyName); yield return null; } material = load.Result;
            }
            // The renderer's current material is the last fallback; a material without a shader is
            // rejected because MakeMaterial clones it.
            if (!material) material = target.sharedMaterial; if (!material || !material.shader) throw new InvalidOperationException("Missing native material " + bodyName);
            var mesh = ReadMesh(Path.Combine(folder, assetName + ".meshbin"), target, reference);
            mesh.name = "EclipsePlaytest_EngineerE1_" + assetName;
            var convertedMaterial = MakeMaterial(assetName, material);
            // StaticMeshFor needs this entry later to build the unskinned turret and walker meshes
            // for the wrist display.
            canonicalBases[assetName] = new MeshBasis { Reference = reference, Authored = mesh };
            info.defaultMaterial = convertedMaterial; info.defaultMaterialAddress = new AssetReferenceT<Material>("");
            var parameters = ScriptableObject.CreateInstance<RoR2.SkinDefParams>();
            parameters.rendererInfos = new[] { info };
            parameters.meshReplacements = new[] { new RoR2.SkinDefParams.MeshReplacement { renderer = target, mesh = mesh, meshAddress = new AssetReferenceT<Mesh>("") } };
            // The name prefix is what UnionVisuals.OwnSkin checks. The token is built from the
            // asset name, so "union-builder" gives ECLIPSEPLAYTEST_ENGINEER_E1_UNION_BUILDER.
            var skin = ScriptableObject.CreateInstance<RoR2.SkinDef>(); skin.name = "skinEclipsePlaytestEngineerE1_" + assetName;
            skin.nameToken = "ECLIPSEPLAYTEST_ENGINEER_E1_" + assetName.ToUpperInvariant().Replace('-', '_');
            LanguageAPI.Add(skin.nameToken, bodyName == "EngiBody" ? "Union Builder (Playtest)" : "Union Builder " + assetName);
            skin.icon = CreateIcon(Designs[0].Colors);
            // With no unlockable the skin is available at once, and the default skin as its base
            // supplies everything not replaced here.
            skin.unlockableDef = null; skin.rootObject = model; skin.baseSkins = new[] { def }; skin.skinDefParams = parameters;
            if (!controller || controller.skins == null) throw new InvalidOperationException("Missing native skin controller/list: " + bodyName);
            // OriginalSkins captures the controller's array reference now; ValidateAndCommit later
            // compares against this exact reference to detect any change to the skin list during
            // startup.
            prepared.Add(new Prepared { BodyName = bodyName, Model = model, Controller = controller, Skin = skin,
                Mesh = mesh, Reference = reference, Material = convertedMaterial, OriginalSkins = controller.skins });
            Logger.LogInfo("ENGINEER_E1_PREPARED body=" + bodyName + " vertices=" + mesh.vertexCount + " unlocked=true");
        }
        /// <summary>
        /// Runs right before each bake. A missing params address is filled with an empty reference.
        /// Every parameter collection must be non-null, every renderer must sit under the skin's
        /// root, every ghost projectile must be registered in ProjectileCatalog, and every minion
        /// skin must already be baked.
        /// </summary>
        private static void ValidateSkin(Prepared p)
        {
            var s = p.Skin; var parameters = s.skinDefParams;
            if (!s.rootObject || !parameters || s.baseSkins == null || s.baseSkins.Any(b => !b || b == s)) throw new InvalidOperationException("Invalid skin graph: " + p.BodyName);
            if (s.skinDefParamsAddress == null) s.skinDefParamsAddress = new AssetReferenceT<RoR2.SkinDefParams>("");
            if (parameters.rendererInfos == null || parameters.meshReplacements == null || parameters.gameObjectActivations == null || parameters.lightReplacements == null || parameters.projectileGhostReplacements == null || parameters.minionSkinReplacements == null)
                throw new InvalidOperationException("Null parameter collection: " + p.BodyName);
            foreach (var info in parameters.rendererInfos) if (!info.renderer || !info.defaultMaterial || !info.renderer.transform.IsChildOf(s.rootObject.transform)) throw new InvalidOperationException("Invalid material/renderer root: " + p.BodyName);
            foreach (var mesh in parameters.meshReplacements) if (!mesh.renderer || !mesh.mesh || !mesh.renderer.transform.IsChildOf(s.rootObject.transform)) throw new InvalidOperationException("Invalid mesh/renderer root: " + p.BodyName);
            foreach (var ghost in parameters.projectileGhostReplacements) if (!ghost.projectilePrefab || !ghost.projectileGhostReplacementPrefab || ProjectileCatalog.GetProjectileIndex(ghost.projectilePrefab) < 0)
                throw new InvalidOperationException("Unregistered mine projectile: " + p.BodyName);
            foreach (var minion in parameters.minionSkinReplacements) if (!minion.minionBodyPrefab || !minion.minionSkin || minion.minionSkin.runtimeSkin == null) throw new InvalidOperationException("Unbaked turret skin: " + p.BodyName);
        }
        /// <summary>
        /// Keyed by asset name; MakeMaterial fills it and UnionVisuals reads it directly, which
        /// throws when an asset name has no material yet.
        /// </summary>
        private readonly Dictionary<string, Material> assetMaterials = new Dictionary<string, Material>();
        /// <summary>
        /// Keyed by asset, reference mesh instance id and the renderer's bone names, so different
        /// rigs of one asset get separate remaps.
        /// </summary>
        private readonly Dictionary<string, Mesh> remappedMeshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// Keyed by asset and reference mesh instance id.
        /// </summary>
        private readonly Dictionary<string, Mesh> staticMeshes = new Dictionary<string, Mesh>();
        private readonly Dictionary<string, MeshBasis> canonicalBases = new Dictionary<string, MeshBasis>();
        /// <summary>
        /// Components added at commit; rollback destroys these.
        /// </summary>
        private readonly List<UnionVisuals> startupVisuals = new List<UnionVisuals>();
        /// <summary>
        /// Both diagonals split the 64×64 texture into four triangles, each filled with one color,
        /// and the border and diagonals are drawn 2 px wide in dark gray. For pixel x=10, y=32:
        /// y&gt;x and 32≤53, so q=1. For x=50, y=20: y≤x and 20≤13 is false, so q=3.
        /// </summary>
        private static Sprite CreateIcon(Color32[] colors)
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false); var px = new Color32[64*64];
            for (int y=0;y<64;y++) for (int x=0;x<64;x++)
            {
                int q = y > x ? (y <= 63 - x ? 1 : 0) : (y > 63 - x ? 2 : 3);
                px[y*64+x] = x < 2 || x > 61 || y < 2 || y > 61 || Math.Abs(y-x) < 2 || Math.Abs(y-(63-x)) < 2 ? new Color32(48,48,48,255) : colors[q];
            }
            // Apply with makeNoLongerReadable true uploads the pixels and frees the CPU copy; no
            // mipmaps are generated.
            t.SetPixels32(px); t.Apply(false, true);
            return Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));
        }
        /// <summary>
        /// Called inside every Addressables polling loop; the TimeoutException ends registration
        /// through the startup guard's error path.
        /// </summary>
        private void CheckLoadDeadline(string asset)
        { if (Time.realtimeSinceStartup > registrationDeadline) throw new TimeoutException("Stopped loading " + asset + "; continuing startup without the skin."); }

        /// <summary>
        /// Display sync errors are only logged, so a failure here never interrupts game load or the
        /// main menu.
        /// </summary>
        private void SyncDisplaySkins()
        {
            if (!registered) return;
            try { SyncDisplaySkinsChecked(); }
            catch (Exception ex) { Logger.LogError("ENGINEER_E1_DISPLAY_SYNC_FAILED version=" + Version + " " + ex); }
        }
        /// <summary>
        /// Finds the Engineer survivor by body prefab name, then reuses or adds a
        /// ModelSkinController on the display model. It gives the display its own copy of the skin
        /// array and adds UnionVisuals to the display prefab once.
        /// </summary>
        private void SyncDisplaySkinsChecked()
        {
            var survivor = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s && s.bodyPrefab && s.bodyPrefab.name == "EngiBody"); if (!survivor || !survivor.displayPrefab) return;
            var display = survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true); if (!display) return;
            var controller = display.GetComponent<ModelSkinController>() ?? display.gameObject.AddComponent<ModelSkinController>();
            controller.skins = (RoR2.SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
            if (!survivor.displayPrefab.GetComponent<UnionVisuals>()) survivor.displayPrefab.AddComponent<UnionVisuals>();
            Logger.LogInfo("ENGINEER_E1_DISPLAY_READY version=" + Version + " skins=" + controller.skins.Length + " catalogSkins=" + SkinCatalog.skinCount);
        }

        private Texture2D ReadTexture(string name, bool linear)
        {
            // The 2×2 size is a placeholder that LoadImage replaces with the image size. Normal
            // maps pass linear true, and mipmaps are enabled for trilinear filtering.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = name, anisoLevel = 4, filterMode = FilterMode.Trilinear };
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(folder, name)), false)) throw new InvalidDataException("Cannot decode " + name);
            return texture;
        }
        /// <summary>
        /// Reads, in order: a fixed four-character signature, three int32 counts, length-prefixed
        /// UTF-8 bone names, one bind matrix per bone, then per vertex the position, normal, UV,
        /// four bone indices and four weights, and finally the triangle indices. The file must end
        /// exactly there. Bones are matched to the renderer by name, so every index and bind pose
        /// is stored in renderer order.
        /// </summary>
        private Mesh ReadMesh(string path, SkinnedMeshRenderer renderer, Mesh reference)
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                if (new string(r.ReadChars(4)) != "PWE2") throw new InvalidDataException("Invalid mesh signature.");
                int vertexCount = r.ReadInt32(), indexCount = r.ReadInt32(), boneCount = r.ReadInt32();
                // The index count must be a multiple of 3. The bone count must equal the target
                // renderer's bone count.
                if (vertexCount < 3 || vertexCount > 200000 || indexCount < 3 || indexCount > 1200000 || indexCount % 3 != 0 || boneCount != renderer.bones.Length)
                    throw new InvalidDataException("Invalid mesh dimensions.");
                // Each file bone maps to a renderer bone index; `seen` rejects two file bones that
                // resolve to the same renderer bone.
                var remap = new int[boneCount]; var seen = new HashSet<int>();
                for (int i = 0; i < boneCount; i++)
                {
                    int length = r.ReadInt32(); if (length < 1 || length > 128) throw new InvalidDataException("Invalid bone name.");
                    string name = Encoding.UTF8.GetString(r.ReadBytes(length));
                    remap[i] = Array.FindIndex(renderer.bones, t => t && t.name == name);
                    if (remap[i] < 0 || !seen.Add(remap[i])) throw new InvalidDataException("Missing/duplicate reference bone: " + name);
                }
                var binds = new Matrix4x4[boneCount];
                for (int i = 0; i < boneCount; i++)
                {
                    var m = new Matrix4x4();
                    // Matrices are stored row by row: 16 floats, with j as the row and k as the
                    // column.
                    for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++)
                    { float v = r.ReadSingle(); if (float.IsNaN(v) || float.IsInfinity(v)) throw new InvalidDataException("Invalid bind matrix."); m[j, k] = v; }
                    // Bind matrices are inverted in the alignment step below, so near-singular
                    // ones are rejected here.
                    if (Math.Abs(m.determinant) < 1e-5f) throw new InvalidDataException("Singular bind matrix.");
                    binds[remap[i]] = m;
                }
                var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount]; var uv = new Vector2[vertexCount]; var weights = new BoneWeight[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    var indices = new int[4]; for (int j = 0; j < 4; j++) { int b = r.ReadInt32(); if (b < 0 || b >= boneCount) throw new InvalidDataException("Bone out of range."); indices[j] = remap[b]; }
                    var w = new float[4]; for (int j = 0; j < 4; j++) w[j] = r.ReadSingle();
                    // Weights must be non-negative and sum to within 0.002 of 1: 0.5, 0.3, 0.2,
                    // 0.0015 passes, while 0.5, 0.5, 0.01 fails.
                    if (w.Any(v => float.IsNaN(v) || float.IsInfinity(v) || v < 0) || Math.Abs(w.Sum() - 1) > .002f) throw new InvalidDataException("Invalid skin weight.");
                    if (!Finite(vertices[i]) || !Finite(normals[i])) throw new InvalidDataException("Non-finite vertex.");
                    weights[i] = new BoneWeight { boneIndex0 = indices[0], boneIndex1 = indices[1], boneIndex2 = indices[2], boneIndex3 = indices[3], weight0 = w[0], weight1 = w[1], weight2 = w[2], weight3 = w[3] };
                }
                var triangles = new int[indexCount];
                for (int i = 0; i < indexCount; i++) { triangles[i] = r.ReadInt32(); if (triangles[i] < 0 || triangles[i] >= vertexCount) throw new InvalidDataException("Triangle out of range."); }
                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Unexpected trailing mesh data.");
                // For each bone, refs[i].inverse * binds[i] is compared with the anchor bone's
                // product, the anchor being the bone named "Base" or else bone 0. When all match
                // within 0.0002 per element, the authored bind poses are kept. Otherwise only
                // renderers with 2 bones, or 14 bones including "Screw", are accepted; their
                // vertices are moved by the anchor offset and the reference bind poses are used.
                if (reference && reference.bindposes.Length == boneCount)
                {
                    var refs = reference.bindposes; int anchor = Array.FindIndex(renderer.bones, t => t && t.name == "Base"); if (anchor < 0) anchor = 0;
                    var offset = refs[anchor].inverse * binds[anchor]; bool rigid = true;
                    for (int i = 0; i < boneCount; i++) if (!SameMatrix(refs[i].inverse * binds[i], offset, .0002f)) rigid = false;
                    if (!rigid)
                    {
                        if (boneCount != 2 && !(boneCount == 14 && renderer.bones.Any(t=>t && t.name=="Screw")))
                            throw new InvalidDataException("Unsupported nonuniform bind variant: " + renderer.name);
                        // Normals go through the inverse transpose so they stay perpendicular to
                        // surfaces under non-uniform scale, and are renormalized afterwards.
                        var normalTransform = offset.inverse.transpose;
                        for (int i = 0; i < vertexCount; i++) { vertices[i] = offset.MultiplyPoint3x4(vertices[i]); normals[i] = normalTransform.MultiplyVector(normals[i]).normalized; }
                        binds = refs;
                        Logger.LogInfo("ENGINEER_E1_MINE_BIND_VARIANT renderer=" + renderer.name + " reference=" + reference.name);
                    }
                }
                var converted = new Mesh { name = "EclipsePlaytestEngineerUnionBuilder" };
                // 16-bit indices address at most 65535 vertices, so larger meshes switch to 32-bit
                // indices.
                converted.indexFormat = vertexCount > ushort.MaxValue ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
                converted.vertices = vertices; converted.normals = normals; converted.uv = uv; converted.boneWeights = weights; converted.bindposes = binds;
                // Tangents are recalculated last because they need the final normals, UVs and
                // triangles.
                converted.triangles = triangles; converted.RecalculateBounds(); converted.RecalculateTangents(); return converted;
            }
        }
        /// <summary>
        /// Cached per asset, so the first source material passed in decides the shader for every
        /// later caller. The clone keeps the source's shader settings and loads three PNGs named
        /// after the asset. Emission power is 0.4 only for asset names ending in "mine".
        /// </summary>
        private Material MakeMaterial(string asset, Material source)
        {
            if (assetMaterials.TryGetValue(asset, out var cached)) return cached;
            if (!source || !source.shader) throw new InvalidOperationException("Missing shader for " + asset);
            var material = new Material(source) { name = "matEclipsePlaytest_EngineerE1_" + asset };
            material.SetTexture("_MainTex", ReadTexture(asset + "-albedo-spec.png", false));
            material.SetTexture("_NormalTex", ReadTexture(asset + "-normal.png", true));
            material.SetTexture("_EmTex", ReadTexture(asset + "-emission.png", false));
            material.SetColor("_Color", Color.white); material.SetFloat("_NormalStrength", .3f); material.SetFloat("_Smoothness", .28f);
            material.SetFloat("_SpecularStrength", .35f); material.SetFloat("_SpecularExponent", 8); material.SetFloat("_EmPower", asset.EndsWith("mine", StringComparison.Ordinal) ? .4f : 0);
            material.DisableKeyword("LIMBREMOVAL"); material.SetFloat("_LimbRemovalOn", 0); assetMaterials.Add(asset, material); return material;
        }
        /// <summary>
        /// Maps the two mine renderer names to their asset names; every other renderer gives null.
        /// </summary>
        private static string MineAsset(Renderer r) { return r.name == "EngiMineMesh" ? "pressure-mine" : r.name == "EngiSpiderMineMesh" ? "spider-mine" : null; }
        private GameObject cosmeticStorage;
        /// <summary>
        /// The storage object is inactive and kept across scene loads, so templates parented to it
        /// never run but stay available. Each mine ghost is instantiated as a template and given
        /// the authored mesh, converted material and enlarged bounds. The template is activated so
        /// spawned copies start active while it stays inactive in the hierarchy.
        /// </summary>
        private IEnumerator PrepareMineGhosts(RoR2.SkinDef bodySkin)
        {
            cosmeticStorage = new GameObject("UnionBuilderCosmeticPrefabs");
            cosmeticStorage.SetActive(false); DontDestroyOnLoad(cosmeticStorage);
            var replacements = new List<RoR2.SkinDefParams.ProjectileGhostReplacement>();
            foreach (var name in new[] { "EngiMine", "SpiderMine" })
            {
                var load = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Engi/" + name + ".prefab"); retainedAssets.Add(load);
                while (!load.IsDone) { CheckLoadDeadline(name); yield return null; }
                if (!load.Result) throw new InvalidOperationException("Missing projectile " + name);
                var controller = load.Result.GetComponent<ProjectileController>(); if (!controller) throw new InvalidOperationException("Missing ProjectileController " + name);
                var ghost = controller.ghostPrefab;
                if (!ghost && controller.ghostPrefabAddress != null && controller.ghostPrefabAddress.RuntimeKeyIsValid())
                {
                    var ghostLoad = Addressables.LoadAssetAsync<GameObject>(controller.ghostPrefabAddress.RuntimeKey); retainedAssets.Add(ghostLoad);
                    while (!ghostLoad.IsDone) { CheckLoadDeadline(name + " ghost"); yield return null; }
                    ghost = ghostLoad.Result;
                }
                if (!ghost) throw new InvalidOperationException("Missing mine ghost " + name);
                var ghostTemplate = Instantiate(ghost, cosmeticStorage.transform); ghostTemplate.name = "EclipseUnionBuilder_" + name + "Ghost";
                var asset = name == "EngiMine" ? "pressure-mine" : "spider-mine";
                var renderers = ghostTemplate.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => MineAsset(r) == asset).ToArray();
                if (renderers.Length != 1) throw new InvalidOperationException("Ambiguous mine renderer " + name + ": " + renderers.Length);
                var target = renderers[0];
                // The pressure mine rig must have 2 bones and the spider mine rig 14, the two
                // counts ReadMesh accepts for a nonuniform bind variant.
                int expectedBones = asset == "pressure-mine" ? 2 : 14;
                if (target.bones.Length != expectedBones || !target.sharedMesh) throw new InvalidOperationException("Missing native mine rig " + name);
                var nativeReference = target.sharedMesh;
                // Called without a reference, so the native mesh still on the renderer becomes
                // both the cache key part and the alignment reference.
                var authored = MeshFor(asset, target);
                var converted = MakeMaterial(asset, target.sharedMaterial);
                canonicalBases[asset] = new MeshBasis { Reference = nativeReference, Authored = authored };
                target.sharedMesh = authored; target.sharedMaterial = converted;
                var baked = new Mesh(); target.BakeMesh(baked);
                var bounds = target.localBounds; bounds.Encapsulate(baked.bounds.min); bounds.Encapsulate(baked.bounds.max); bounds.Expand(bounds.size * .5f);
                target.localBounds = bounds; Destroy(baked); target.updateWhenOffscreen = true;
                ghostTemplate.SetActive(true);
                replacements.Add(new RoR2.SkinDefParams.ProjectileGhostReplacement { projectilePrefab = load.Result, projectileGhostReplacementPrefab = ghostTemplate, ghostReplacementAddress = new AssetReferenceT<GameObject>("") });
                Logger.LogInfo("ENGINEER_E1_MINE_READY asset=" + asset + " vertices=" + authored.vertexCount + " native effects/controller preserved");
            }
            bodySkin.skinDefParams.projectileGhostReplacements = replacements.ToArray();
        }
        /// <summary>
        /// The reference defaults to the renderer's current mesh, so callers that have already
        /// swapped meshes pass the saved original. The key might read "turret|&lt;id&gt;|&lt;bone
        /// names&gt;", and each distinct key reads the .meshbin file once.
        /// </summary>
        private Mesh MeshFor(string asset, SkinnedMeshRenderer target, Mesh nativeReference = null)
        {
            if (!nativeReference) nativeReference = target.sharedMesh;
            var key = asset + "|" + (nativeReference ? nativeReference.GetInstanceID() : 0) + "|" + string.Join("|", target.bones.Select(b=>b?b.name:"<null>").ToArray());
            if (!remappedMeshes.TryGetValue(key, out var mesh)) { mesh = ReadMesh(Path.Combine(folder, asset + ".meshbin"), target, nativeReference); remappedMeshes.Add(key, mesh); }
            return mesh;
        }
        /// <summary>
        /// Compares element by element; one element differing by more than the tolerance makes the
        /// matrices different.
        /// </summary>
        private static bool SameMatrix(Matrix4x4 a, Matrix4x4 b, float tolerance)
        {
            for (int i=0;i<4;i++) for (int j=0;j<4;j++) if (Math.Abs(a[i,j]-b[i,j])>tolerance) return false;
            return true;
        }
        /// <summary>
        /// Builds an unskinned copy of the authored mesh for MeshFilter renderers. Every vertex is
        /// moved by the offset between reference and authored bind pose of bone 0, and weights and
        /// bind poses are stripped. A bone that does not share that offset is allowed only for the
        /// two mine assets, and the loop stops at the first mismatch.
        /// </summary>
        private Mesh StaticMeshFor(string asset, Mesh reference)
        {
            if (!reference) throw new InvalidOperationException("Missing static reference " + asset);
            var key = asset + "|" + reference.GetInstanceID();
            if (staticMeshes.TryGetValue(key, out var cached)) return cached;
            if (!canonicalBases.TryGetValue(asset, out var basis)) throw new InvalidOperationException("Missing canonical rig " + asset);
            // Both meshes must have the same non-zero number of bind poses, because bone 0 defines
            // the offset.
            var refs = reference.bindposes; var authored = basis.Authored.bindposes; if (refs.Length != authored.Length || refs.Length == 0) throw new InvalidOperationException("Static bind count " + asset);
            var offset = refs[0].inverse * authored[0];
            for (int i = 1; i < refs.Length; i++) if (!SameMatrix(refs[i].inverse * authored[i], offset, .0002f))
            {
                if (asset != "pressure-mine" && asset != "spider-mine") throw new InvalidOperationException("Nonuniform static bind conversion " + asset + " bone " + i);
                Logger.LogInfo("ENGINEER_E1_STATIC_MINE_BIND_VARIANT " + asset + " uses canonical assembled rest shape");
                break;
            }
            var mesh = Instantiate(basis.Authored); mesh.name = "EclipseEngineerE1Static_" + asset; var v = mesh.vertices; var n = mesh.normals; var m = offset.inverse.transpose;
            for (int i=0;i<v.Length;i++) { v[i] = offset.MultiplyPoint3x4(v[i]); n[i] = m.MultiplyVector(n[i]).normalized; }
            mesh.vertices=v; mesh.normals=n; mesh.boneWeights=new BoneWeight[0]; mesh.bindposes=new Matrix4x4[0]; mesh.RecalculateBounds(); mesh.RecalculateTangents();
            staticMeshes.Add(key, mesh); return mesh;
        }
        /// <summary>
        /// Any NaN or infinite component makes the sum NaN or infinite, so one sum checks all three
        /// components.
        /// </summary>
        private static bool Finite(Vector3 v) { return !float.IsNaN(v.x + v.y + v.z) && !float.IsInfinity(v.x + v.y + v.z); }
    }
}
