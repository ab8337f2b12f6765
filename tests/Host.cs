/*
 * Test helpers that boot the game host with the plug-in, capture everything written to the console
 * as the log, and read back the skins, renderers and meshes the tests assert on. Load is the entry
 * point for every test: it resets the host, can stage a damaged copy of the assets, and starts the
 * game, and the other readers inspect what it leaves behind. MeshBin builds the binary meshes that
 * Write drops into that copy. The tests share static host state, so the assembly turns off
 * parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using EngineerUnionBuilderPlaytest;
using RoR2;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EngineerUnionBuilder.Tests
{
    // Starts the stand-in game with the plug-in as the mod loader does, from its built folder or
    // from a temp copy that damage may change, and returns the log.
    static class Host
    {
        public static string Load(Action<string> damage = null, bool plugin = true)
        {
            // Output is redirected before anything starts, so every line the plug-in and host
            // print ends up in the returned log.
            var log = new StringWriter(); Console.SetOut(log);
            GameHost.Reset();
            // Without damage no copy is made, and the plug-in reads the built output folder
            // directly.
            var folder = damage == null ? null : Directory.CreateTempSubdirectory().FullName;
            if (folder != null)
            {
                // Only .meshbin and .png files are copied; damage may then overwrite them or add
                // to them.
                foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => f.EndsWith(".meshbin") || f.EndsWith(".png")))
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                damage(folder);
                // Points the plug-in's location at a dll path inside the copy, so files it
                // resolves beside its own file come from the copy; the dll itself is not copied.
                BaseUnityPlugin.Locations[EngineerUnionBuilderPlaytest.EngineerUnionBuilder.Guid] = Path.Combine(folder, "EngineerUnionBuilder.dll");
            }
            // With plugin false no component is added, so the plug-in's Awake never runs.
            if (plugin) new GameObject("BepInEx_Manager").AddComponent<EngineerUnionBuilderPlaytest.EngineerUnionBuilder>();
            GameHost.Start(typeof(EngineerUnionBuilderPlaytest.EngineerUnionBuilder).Assembly);
            // Only startup reads the copy.
            if (folder != null) Directory.Delete(folder, true);
            return log.ToString();
        }
        /// <summary>
        /// Builds a damage action that replaces one asset's mesh in the copy; for example,
        /// Write("turret", bytes) writes turret.meshbin.
        /// </summary>
        public static Action<string> Write(string asset, byte[] data) { return folder => File.WriteAllBytes(Path.Combine(folder, asset + ".meshbin"), data); }
        public static SkinDef[] Skins(string body) { return Controller(BodyCatalog.FindBodyPrefab(body)).skins; }
        public static ModelSkinController Controller(GameObject o) { return o.GetComponentInChildren<ModelSkinController>(true); }
        public static (Mesh, string) Look(UnityEngine.Renderer r)
        {
            // Pairs the mesh with the comma-joined material names, so a renderer's look compares
            // as one value; a renderer that is not skinned must have a MeshFilter.
            return (r is SkinnedMeshRenderer s ? s.sharedMesh : r.GetComponent<MeshFilter>().sharedMesh, string.Join(",", r.sharedMaterials.Select(m => m.name)));
        }

        // A .meshbin of one triangle on the first bone, with identity binds, bones named as the
        // stand-in's rigs name them, and the named damage.
        public static byte[] MeshBin(int bones, string special, string damage = null)
        {
            var stream = new MemoryStream(); var w = new BinaryWriter(stream);
            w.Write(Encoding.ASCII.GetBytes(damage == "signature" ? "PWE1" : "PWE2"));
            // Three ints follow the signature; the second is 3 unless "dimensions" damage makes it
            // 4, and the last is the bone count.
            w.Write(3); w.Write(damage == "dimensions" ? 4 : 3); w.Write(bones);
            for (int i = 0; i < bones; i++)
            {
                // Names are length-prefixed UTF-8; the first bone takes special when it is given,
                // and "bone name" damage names every bone Bone0.
                var name = Encoding.UTF8.GetBytes(i == 0 && special != null ? special : "Bone" + (damage == "bone name" ? 0 : i));
                w.Write(name.Length); w.Write(name);
            }
            // For each bone, k % 5 == 0 selects indices 0, 5, 10 and 15, the diagonal of a 4×4
            // matrix, so each bind is the identity; "bind" zeros all of it, and "nonuniform" puts
            // 2 on bone 1's diagonal.
            for (int i = 0; i < bones; i++) for (int k = 0; k < 16; k++)
                w.Write(damage == "bind" ? 0f : k % 5 != 0 ? 0f : damage == "nonuniform" && i == 1 ? 2f : 1f);
            foreach (var (x, y) in new[] { (0, 0), (0, 1), (1, 0) })
            {
                foreach (var v in new float[] { x, y, 0, 0, 0, 1, x, y }) w.Write(v);
                // The first bone index is 0, or under "bone index" damage it is bones, one past
                // the last bone.
                w.Write(damage == "bone index" ? bones : 0); w.Write(0); w.Write(0); w.Write(0);
                w.Write(damage == "weight" ? .5f : 1f); w.Write(0f); w.Write(0f); w.Write(0f);
            }
            // The triangle indices are 0, 1, 2; "index" damage makes the last one 3, past the
            // three vertices.
            w.Write(0); w.Write(1); w.Write(damage == "index" ? 3 : 2);
            if (damage == "trailing") w.Write((byte)0);
            return stream.ToArray();
        }
    }
}
