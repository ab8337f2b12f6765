// Plays the host: loads the plug-in as the mod loader does, starts the stand-in game and walks
// through the lobby and turret placement, printing what the plug-in swaps after each step.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using EngineerUnionBuilderPlaytest;
using EntityStates.Engi.EngiWeapon;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

// Reset comes first because it clears BaseUnityPlugin.Locations and every live component, so the
// location below and the plug-in object must both follow it.
GameHost.Reset();
// This must come before the plug-in is created, because its constructor reads Locations. Without
// an argument, Info.Location is the plug-in assembly's own file.
if (args.Length > 0) BaseUnityPlugin.Locations[EngineerUnionBuilder.Guid] = Path.Combine(Path.GetFullPath(args[0]), "EngineerUnionBuilder.dll");
new GameObject("BepInEx_Manager").AddComponent<EngineerUnionBuilder>();
GameHost.Start(typeof(EngineerUnionBuilder).Assembly);
GameHost.OpenMainMenu();
Console.WriteLine("Main menu opened");

// These are copies of prefabs that sit under an inactive holder. The copies get no parent, so they
// are active.
var display = Object.Instantiate(SurvivorCatalog.allSurvivorDefs.First(s => s.bodyPrefab.name == "EngiBody").displayPrefab);
var engi = Object.Instantiate(BodyCatalog.FindBodyPrefab("EngiBody"));
var displaySkins = display.GetComponentInChildren<ModelSkinController>(true);
var engiSkins = engi.GetComponentInChildren<ModelSkinController>(true);
// The index is -1 when no skin has that name, and Choose then only reports it. The same index is
// applied to both skin controllers.
int union = Array.FindIndex(displaySkins.skins, s => s.name == "skinEclipsePlaytestEngineerE1_union-builder");
Console.WriteLine("Display skins: " + string.Join(", ", displaySkins.skins.Select(s => s.name)));

Choose(union, "Union Builder chosen in the lobby");
engi.GetComponent<EntityStateMachine>().SetNextState(new PlaceTurret());
Step("Placing a turret");
// The same machine exits PlaceTurret before it enters the walker state, so the first blueprint and
// wrist display are destroyed before the new ones appear.
engi.GetComponent<EntityStateMachine>().SetNextState(new PlaceWalkerTurret());
Step("Placing a walker turret");
Choose(0, "Default skin chosen again");

void Choose(int index, string title)
{
    if (index < 0) { Console.WriteLine("== " + title + ": the skin is not in the list"); return; }
    displaySkins.ApplySkin(index); engiSkins.ApplySkin(index);
    Step(title);
}
void Step(string title)
{
    GameHost.Frame();
    Console.WriteLine("== " + title);
    foreach (var part in new[] { display, engi }) foreach (var r in part.GetComponentsInChildren<UnityEngine.Renderer>(true))
    {
        var mesh = r is SkinnedMeshRenderer s ? s.sharedMesh : r.GetComponent<MeshFilter>().sharedMesh;
        Console.WriteLine("  " + part.name + " " + r.transform.parent.name + "/" + r.name + ": mesh=" + mesh.name + " material=" + string.Join(",", r.sharedMaterials.Select(m => m.name)));
    }
}
