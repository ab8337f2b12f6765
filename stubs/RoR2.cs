// Stand-in for the host: the game's own types (RoR2, EntityStates) that the plug-in calls, with
// catalogs filled from the stand-in game's content in GameHost. Not the game itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SystemInitializerAttribute : Attribute
    {
        public readonly Type[] dependencies;
        public SystemInitializerAttribute(params Type[] dependencies) { this.dependencies = dependencies; }
    }
    public static class RoR2Application { public static Action onLoad; }

    public sealed class UnlockableDef : ScriptableObject { }
    public sealed class SurvivorDef : ScriptableObject { public GameObject bodyPrefab, displayPrefab; }
    public sealed class CharacterBody : MonoBehaviour { }
    public sealed class ModelLocator : MonoBehaviour { public Transform modelTransform; }
    public sealed class BlueprintController : MonoBehaviour { }
    public sealed class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo { public Renderer renderer; public Material defaultMaterial; public AssetReferenceT<Material> defaultMaterialAddress; }
    }
    public sealed class EntityStateMachine : MonoBehaviour
    {
        public EntityStates.EntityState state { get; private set; }
        /// <summary>
        /// This stub exits the old state and enters the new one within this call. The game's
        /// machine only stores the next state and switches on its next update.
        /// </summary>
        public void SetNextState(EntityStates.EntityState next) { state?.OnExit(); state = next; next.outer = this; next.OnEnter(); }
    }

    public sealed class SkinDefParams : ScriptableObject
    {
        public struct MeshReplacement { public Renderer renderer; public Mesh mesh; public AssetReferenceT<Mesh> meshAddress; }
        public struct ProjectileGhostReplacement { public GameObject projectilePrefab, projectileGhostReplacementPrefab; public AssetReferenceT<GameObject> ghostReplacementAddress; }
        public struct MinionSkinReplacement { public GameObject minionBodyPrefab; public SkinDef minionSkin; }
        public struct GameObjectActivation { }
        public struct LightReplacement { }
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public LightReplacement[] lightReplacements = new LightReplacement[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];
    }
    public sealed class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public SkinDefParams skinDefParams;
        public AssetReferenceT<SkinDefParams> skinDefParamsAddress;
        public RuntimeSkin runtimeSkin;
        // What applying the skin sets, by each renderer's path under the model.
        public sealed class RuntimeSkin
        {
            public readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
            public readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        }
        // The base skins come first, so this skin's own entries win.
        public IEnumerator BakeAsync()
        {
            yield return null;
            var baked = new RuntimeSkin();
            foreach (var skin in baseSkins.Concat(new[] { this }))
            {
                var root = skin.rootObject.transform;
                foreach (var info in skin.skinDefParams.rendererInfos) baked.materials[PathOf(root, info.renderer.transform)] = info.defaultMaterial;
                foreach (var replacement in skin.skinDefParams.meshReplacements) baked.meshes[PathOf(root, replacement.renderer.transform)] = replacement.mesh;
            }
            runtimeSkin = baked;
        }
        internal static string PathOf(Transform root, Transform t) { return t == root ? "" : PathOf(root, t.parent) + "/" + t.name; }
    }
    public sealed class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;
        public event Action<int> onSkinApplied;
        public void ApplySkin(int index)
        {
            currentSkinIndex = index;
            var skin = skins[index];
            if (skin.runtimeSkin == null) for (var steps = skin.BakeAsync(); steps.MoveNext();) { }
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                var path = SkinDef.PathOf(transform, r.transform);
                if (skin.runtimeSkin.materials.TryGetValue(path, out var material)) r.sharedMaterial = material;
                if (skin.runtimeSkin.meshes.TryGetValue(path, out var mesh) && r is SkinnedMeshRenderer s) s.sharedMesh = mesh;
            }
            onSkinApplied?.Invoke(index);
        }
    }

    public static class BodyCatalog
    {
        internal static GameObject[] bodyPrefabs = new GameObject[0];
        [SystemInitializer] private static void Init() { bodyPrefabs = GameHost.Bodies.ToArray(); }
        public static GameObject FindBodyPrefab(string name) { return bodyPrefabs.FirstOrDefault(b => b.name == name); }
    }
    public static class ProjectileCatalog
    {
        private static GameObject[] projectilePrefabs = new GameObject[0];
        [SystemInitializer] private static void Init() { projectilePrefabs = GameHost.Projectiles.ToArray(); }
        public static int GetProjectileIndex(GameObject prefab) { return Array.IndexOf(projectilePrefabs, prefab); }
    }
    public static class SurvivorCatalog
    {
        public static IEnumerable<SurvivorDef> allSurvivorDefs { get; private set; } = new SurvivorDef[0];
        [SystemInitializer(typeof(BodyCatalog))] private static void Init() { allSurvivorDefs = GameHost.Survivors.ToArray(); }
    }
    public static class SkinCatalog
    {
        public static int skinCount { get; private set; }
        [SystemInitializer(typeof(BodyCatalog))]
        private static void Init()
        {
            skinCount = BodyCatalog.bodyPrefabs.Sum(b => b.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins.Length);
        }
    }
}

namespace RoR2.Projectile
{
    public sealed class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public AssetReferenceT<GameObject> ghostPrefabAddress;
    }
}

namespace RoR2.UI.MainMenu
{
    public sealed class MainMenuController : MonoBehaviour { public static Action OnMainMenuInitialised; }
}

namespace EntityStates
{
    public class EntityState
    {
        public RoR2.EntityStateMachine outer;
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
    }
}

namespace EntityStates.Engi.EngiWeapon
{
    public class PlaceTurret : EntityState
    {
        public static GameObject blueprintPrefab, wristDisplayPrefab;
        private RoR2.BlueprintController blueprints;
        private GameObject wristDisplayObject;
        public override void OnEnter()
        {
            blueprints = UnityEngine.Object.Instantiate(blueprintPrefab, outer.transform).GetComponent<RoR2.BlueprintController>();
            wristDisplayObject = UnityEngine.Object.Instantiate(wristDisplayPrefab, outer.transform);
        }
        public override void OnExit() { UnityEngine.Object.Destroy(blueprints.gameObject); UnityEngine.Object.Destroy(wristDisplayObject); }
    }
    public class PlaceWalkerTurret : PlaceTurret { }
}

namespace HGCSharpUtils
{
    internal static class Imported { }
}
