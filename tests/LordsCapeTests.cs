/*
 * Runs xUnit tests against the plug-in, which PluginFixture loads once with a saved config. The
 * tests check that loading reads EmissionIntensity from that config and installs Harmony postfixes
 * on ZNetScene.Awake and VisEquipment.SetCapeEquipped. They check that waking a scene reskins the
 * cape materials and remaps the linen mesh's UVs, and that a worn linen clone gets the same UVs
 * while the mage cape keeps its own. They also check that TryUnfold and LoadTex turn down
 * unsuitable input. The tests share the plug-in's static settings, so a test that changes FlipBack
 * restores it in a finally block.
 */
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using LordsCape;
using UnityEngine;
using Xunit;

namespace LordsCape.Tests
{
    // Loads the plug-in once, as the mod loader does, with EmissionIntensity saved in its .cfg.
    // The plug-in caches its textures and unfolded mesh for the process, so all tests share it.
    public class PluginFixture
    {
        public PluginFixture()
        {
            // The folder and file must exist before the plug-in is created, because the stub
            // ConfigFile reads BepInEx/config/<GUID>.cfg, relative to the working directory, only
            // in its constructor.
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            // The "#" line is skipped and the rest saves "LordsCape.EmissionIntensity" as "2.5",
            // which Bind converts with the invariant culture into the 2.5f that the first test
            // expects.
            File.WriteAllText(Path.Combine("BepInEx", "config", LordsCapePlugin.GUID + ".cfg"),
                "# saved\n[LordsCape]\nEmissionIntensity = 2.5\n");
            // AddComponent constructs the plug-in, so the base constructor loads the config, and
            // then invokes its Awake.
            new GameObject("BepInEx_Manager").AddComponent<LordsCapePlugin>();
        }
    }

    /// <summary>
    /// xUnit builds one PluginFixture before this class's first test and shares it, so the plug-in
    /// is loaded and patched only once.
    /// </summary>
    public class LordsCapeTests : IClassFixture<PluginFixture>
    {
        private static SkinnedMeshRenderer Cape(ZNetScene scene, string name)
        {
            return scene.GetPrefab(name).GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
        }

        // pairs of mirrored vertices sharing a UV, and one vertex beyond the seam
        private static Mesh Mirrored(int pairs)
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>();
            for (int k = 0; k < pairs; k++)
            {
                v.Add(new Vector3(1 + k, 0, k)); v.Add(new Vector3(-1 - k, 0, k));
                uv.Add(new Vector2(0.01f * k, 0.1f)); uv.Add(new Vector2(0.01f * k, 0.1f));
            }
            v.Add(new Vector3(0, 1, 0)); uv.Add(new Vector2(0.3f, 0.5f));
            return new Mesh { name = "hand", vertices = v.ToArray(), uv = uv.ToArray() };
        }

        [Fact]
        public void Loading_binds_the_settings_and_installs_both_postfixes()
        {
            Assert.Equal(2.5f, LordsCapePlugin.EmissionIntensity.Value);
            // FlipBack is not in the saved file, so it must hold its default of false.
            Assert.False(LordsCapePlugin.FlipBack.Value);
            // The owner of each patch is the Harmony id, so matching it against GUID shows that
            // the plug-in itself installed the postfix.
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNetScene), "Awake")).Postfixes,
                p => p.owner == LordsCapePlugin.GUID);
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(VisEquipment), "SetCapeEquipped")).Postfixes,
                p => p.owner == LordsCapePlugin.GUID);
        }

        [Fact]
        public void Scene_wake_reskins_both_capes()
        {
            // Adding ZNetScene runs the stub Awake, which builds both prefabs, and then the
            // plug-in's postfix on it.
            var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
            var linen = Cape(scene, "CapeLinen");
            var mat = linen.sharedMaterials[0];
            var albedo = (Texture2D)mat.GetTexture("_MainTex");
            Assert.Equal(8, albedo.width);
            // The stub Awake sets a brown _Color, _UseStyles 1 and _Style 3, so white and zeros
            // here prove that the postfix overwrote them.
            Assert.Equal(Color.white, mat.GetColor("_Color"));
            Assert.Equal(0f, mat.GetFloat("_UseStyles"));
            Assert.Equal(0f, mat.GetFloat("_Style"));
            Assert.Equal(4, ((Texture2D)mat.GetTexture("_StyleTex")).width);
            Assert.NotNull(mat.GetTexture("_EmissionMap"));
            // Color * scales alpha too, so this expects (2.5, 0, 0, 2.5).
            Assert.Equal(Color.red * 2.5f, mat.GetColor("_EmissionColor"));

            Vector2[] before = ZNetScene.CapeMesh("CapeLinen").uv, after = linen.sharedMesh.uv;
            Vector3[] v = linen.sharedMesh.vertices;
            for (int i = 0; i < before.Length; i++)
                Assert.Equal(before[i].x >= 0.228f ? before[i].x + 0.5f : v[i].x < 0 ? 0.454f - before[i].x : before[i].x, after[i].x, 5);

            var mage = Cape(scene, "CapeDeepNorthMage");
            // The mage albedo is 4 wide, against 8 for linen, so the two capes get different
            // textures, while the mage mesh keeps its UVs.
            Assert.Equal(4, ((Texture2D)mage.sharedMaterials[0].GetTexture("_MainTex")).width);
            Assert.NotNull(mage.sharedMaterials[0].GetTexture("_EmissionMap"));
            Assert.Equal(ZNetScene.CapeMesh("CapeDeepNorthMage").uv, mage.sharedMesh.uv);
        }

        [Fact]
        public void Wearing_a_cape_unfolds_the_linen_clone_once_and_leaves_the_mage_clone()
        {
            var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
            var ve = new GameObject("Player").AddComponent<VisEquipment>();
            // SetCapeItem goes through SetCapeEquipped, so the postfix runs; the clone is then
            // read from the private m_capeItemInstances by reflection, and the UVs of its mesh are
            // returned.
            Vector2[] Worn(string name)
            {
                ve.SetCapeItem(name);
                var clone = ((List<GameObject>)AccessTools.Field(typeof(VisEquipment), "m_capeItemInstances").GetValue(ve))[0];
                return clone.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMesh.uv;
            }
            // The clone's mesh is freshly built from CapeMesh, so matching the prefab's unfolded
            // UVs shows that the postfix applied the same unfold to it.
            Assert.Equal(Cape(scene, "CapeLinen").sharedMesh.uv, Worn("CapeLinen"));
            Assert.Equal(ZNetScene.CapeMesh("CapeDeepNorthMage").uv, Worn("CapeDeepNorthMage"));
        }

        [Fact]
        public void TryUnfold_leaves_too_few_pairs_and_unreadable_meshes_and_honours_FlipBack()
        {
            var few = Mirrored(3);
            // Three mirrored pairs are too few, so TryUnfold returns false and the UVs stay as
            // built.
            Assert.False(LordsCapePlugin.TryUnfold(few));
            Assert.Equal(Mirrored(3).uv, few.uv);

            // The stub still lets uv be read while isReadable is false, so the unchanged UVs can
            // be compared after the refusal.
            var locked = Mirrored(4); locked.isReadable = false;
            Assert.False(LordsCapePlugin.TryUnfold(locked));
            Assert.Equal(Mirrored(4).uv, locked.uv);

            var flipped = Mirrored(4);
            // FlipBack is a shared static, so it is put back to false in finally, even if the
            // assertion fails.
            LordsCapePlugin.FlipBack.Value = true;
            try { Assert.True(LordsCapePlugin.TryUnfold(flipped)); }
            finally { LordsCapePlugin.FlipBack.Value = false; }
            Vector2[] uv = flipped.uv;
            // With FlipBack set, the sides swap: vertex 2 (x = 2, u = 0.01) is mirrored to 0.444,
            // vertex 3 (x = -2) keeps 0.01, and the collar vertex 8 moves from 0.3 to 0.8.
            Assert.Equal(0.454f - 0.01f, uv[2].x, 5);
            Assert.Equal(0.01f, uv[3].x, 5);
            Assert.Equal(0.8f, uv[8].x, 5);
        }

        [Fact]
        public void LoadTex_returns_null_for_a_missing_file_or_one_that_is_no_image()
        {
            Assert.Null(LordsCapePlugin.LoadTex("absent.png"));
            // Written into PluginDir, where LoadTex looks, so that the file is found but cannot be
            // decoded; the stub LoadImage then returns false.
            File.WriteAllText(Path.Combine(LordsCapePlugin.PluginDir, "not_an_image.png"), "plain text");
            Assert.Null(LordsCapePlugin.LoadTex("not_an_image.png"));
        }
    }
}
