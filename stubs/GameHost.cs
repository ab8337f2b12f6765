// Stand-in for the host: the game itself as far as the plug-in sees it. It holds the Engineer
// content the plug-in looks up, runs the game's startup, opens the main menu and steps frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using EntityStates.Engi.EngiWeapon;
using R2API.Utils;
using RoR2.Projectile;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public static class GameHost
    {
        public static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        internal static readonly List<GameObject> Bodies = new List<GameObject>(), Projectiles = new List<GameObject>();
        internal static readonly List<SurvivorDef> Survivors = new List<SurvivorDef>();
        private static Transform prefabs;
        private static Shader shader;

        // A new game: every earlier object, hook and table is gone and the content is built anew.
        // Prefabs live under an inactive holder, so nothing on them runs until it is instantiated.
        public static void Reset()
        {
            MonoBehaviour.Clear();
            Tokens.Clear(); Bodies.Clear(); Projectiles.Clear(); Survivors.Clear(); Addressables.Table.Clear();
            SystemInitializerInjector.Injected.Clear(); BaseUnityPlugin.Locations.Clear();
            RoR2Application.onLoad = null; MainMenuController.OnMainMenuInitialised = null;
            prefabs = new GameObject("Prefabs").transform; prefabs.gameObject.SetActive(false);
            shader = new Shader { name = "HGStandard" };

            var engi = Body("EngiBody", "mdlEngi", "EngiMesh", 83, "Base", "skinEngiDefault");
            var turret = Body("EngiTurretBody", "mdlEngiTurret", "EngiTurretMesh", 15, null, "skinEngiTurretDefault");
            Body("EngiWalkerTurretBody", "mdlEngiWalkerTurret", "EngiWalkerTurretMesh", 15, null, "skinEngiWalkerTurretDefault");
            Projectile("EngiMine", "EngiMineMesh", 2, null);
            Projectile("SpiderMine", "EngiSpiderMineMesh", 14, "Screw");

            // The lobby display: the Engineer's model with the mine parts, and the turret beside it.
            SkinnedMeshRenderer engiRenderer = Renderer(engi), turretRenderer = Renderer(turret);
            var display = Child(prefabs, "EngiDisplay");
            var displayModel = Model(display.transform, "mdlEngi", "EngiMesh", 83, "Base", engiRenderer.sharedMesh, engiRenderer.sharedMaterial);
            displayModel.GetComponent<ModelSkinController>().skins = (SkinDef[])engiRenderer.GetComponentInParent<ModelSkinController>().skins.Clone();
            StaticPart(displayModel.transform, "EngiMineMesh", Reference("EngiMineMesh", 2), Material("matEngiMine"));
            Rig(displayModel.transform, "EngiSpiderMineMesh", 14, "Screw", Reference("EngiSpiderMineMesh", 14), Material("matEngiSpiderMine"));
            Rig(Child(display.transform, "TurretHolder").transform, "EngiTurretMesh", 15, null, turretRenderer.sharedMesh, turretRenderer.sharedMaterial);
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.bodyPrefab = engi; survivor.displayPrefab = display; Survivors.Add(survivor);

            // Turret placement: the blueprint and the turret model on the Engineer's wrist.
            PlaceTurret.blueprintPrefab = Child(prefabs, "EngiTurretBlueprints");
            PlaceTurret.blueprintPrefab.AddComponent<BlueprintController>();
            Rig(PlaceTurret.blueprintPrefab.transform, "BlueprintMesh", 15, null, turretRenderer.sharedMesh, Material("matBlueprintsOk"));
            PlaceTurret.wristDisplayPrefab = Child(prefabs, "EngiTurretWristDisplay");
            StaticPart(PlaceTurret.wristDisplayPrefab.transform, "EngiTurretMesh", Reference("EngiTurretMesh", 15), turretRenderer.sharedMaterial);
        }

        // Every static [SystemInitializer] method runs after the initializers of the types it
        // names or that were injected for its type; a returned IEnumerator takes one step a frame.
        // Then the game has loaded.
        public static void Start(params Assembly[] plugins)
        {
            var pending = new[] { typeof(GameHost).Assembly }.Concat(plugins).SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.IsDefined(typeof(SystemInitializerAttribute), false)).ToList();
            while (pending.Count > 0)
            {
                var next = pending.First(m => Waits(m).All(t => pending.All(other => other.DeclaringType != t)));
                pending.Remove(next);
                if (next.Invoke(null, null) is IEnumerator steps) while (steps.MoveNext()) Frame();
            }
            RoR2Application.onLoad?.Invoke();
        }
        private static IEnumerable<Type> Waits(MethodInfo initializer)
        {
            return initializer.GetCustomAttribute<SystemInitializerAttribute>().dependencies
                .Concat(SystemInitializerInjector.Injected.Where(p => p.Key == initializer.DeclaringType).Select(p => p.Value));
        }
        public static void OpenMainMenu() { MainMenuController.OnMainMenuInitialised?.Invoke(); }
        public static void Frame() { MonoBehaviour.Frame(); }

        private static GameObject Body(string name, string model, string renderer, int bones, string special, string defaultSkin)
        {
            var body = Child(prefabs, name);
            body.AddComponent<CharacterBody>(); body.AddComponent<EntityStateMachine>();
            var modelObject = Model(body.transform, model, renderer, bones, special, Reference(renderer, bones), Material("mat" + name));
            body.AddComponent<ModelLocator>().modelTransform = modelObject.transform;
            var target = Renderer(modelObject);
            var parameters = ScriptableObject.CreateInstance<SkinDefParams>();
            parameters.rendererInfos = new[] { new CharacterModel.RendererInfo { renderer = target, defaultMaterial = target.sharedMaterial } };
            parameters.meshReplacements = new[] { new SkinDefParams.MeshReplacement { renderer = target, mesh = target.sharedMesh } };
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = defaultSkin; skin.rootObject = modelObject; skin.skinDefParams = parameters;
            modelObject.GetComponent<ModelSkinController>().skins = new[] { skin };
            Bodies.Add(body);
            return body;
        }
        private static GameObject Model(Transform parent, string name, string renderer, int bones, string special, Mesh mesh, Material material)
        {
            var model = Child(parent, name);
            model.AddComponent<CharacterModel>(); model.AddComponent<ModelSkinController>();
            Rig(model.transform, renderer, bones, special, mesh, material);
            return model;
        }
        private static void Projectile(string name, string renderer, int bones, string special)
        {
            var projectile = Child(prefabs, name); var ghost = Child(prefabs, name + "Ghost");
            Rig(ghost.transform, renderer, bones, special, Reference(renderer, bones), Material("mat" + renderer));
            projectile.AddComponent<ProjectileController>().ghostPrefab = ghost;
            Addressables.Table["RoR2/Base/Engi/" + name + ".prefab"] = projectile; Projectiles.Add(projectile);
        }
        // A skinned renderer whose bones are named Bone0, Bone1, ..., the first one named special
        // where given.
        private static void Rig(Transform parent, string name, int bones, string special, Mesh mesh, Material material)
        {
            var renderer = Child(parent, name).AddComponent<SkinnedMeshRenderer>();
            renderer.bones = Enumerable.Range(0, bones).Select(i => Child(renderer.transform, i == 0 && special != null ? special : "Bone" + i).transform).ToArray();
            renderer.sharedMesh = mesh; renderer.sharedMaterial = material; renderer.localBounds = mesh.bounds;
        }
        private static void StaticPart(Transform parent, string name, Mesh mesh, Material material)
        {
            var part = Child(parent, name);
            part.AddComponent<MeshFilter>().sharedMesh = mesh; part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        // A native reference mesh: one triangle on bone 0, one identity bind pose per bone.
        private static Mesh Reference(string name, int bones)
        {
            var mesh = new Mesh { name = name, vertices = new[] { new Vector3(0, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 0, 0) },
                normals = new[] { new Vector3(0, 0, 1), new Vector3(0, 0, 1), new Vector3(0, 0, 1) }, uv = new Vector2[3],
                boneWeights = new[] { new BoneWeight { weight0 = 1 }, new BoneWeight { weight0 = 1 }, new BoneWeight { weight0 = 1 } },
                bindposes = Enumerable.Repeat(Matrix4x4.identity, bones).ToArray(), triangles = new[] { 0, 1, 2 } };
            mesh.RecalculateBounds();
            return mesh;
        }
        private static Material Material(string name) { return new Material(shader) { name = name }; }
        private static SkinnedMeshRenderer Renderer(GameObject o) { return o.GetComponentInChildren<SkinnedMeshRenderer>(true); }
        private static GameObject Child(Transform parent, string name)
        {
            var child = new GameObject(name); child.transform.SetParent(parent);
            return child;
        }
    }
}
