using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LordsCape
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class LordsCapePlugin : BaseUnityPlugin
    {
        public const string GUID = "com.pelvirio.lordscape";
        public const string NAME = "LordsCape";
        public const string VERSION = "1.0.0";

        internal static LordsCapePlugin Instance;
        internal static ManualLogSource Log;
        internal static ConfigEntry<float> EmissionIntensity;
        internal static ConfigEntry<bool> FlipBack;

        private static Texture2D _albedo, _emission, _mageAlbedo, _mageEmission, _styleWhite;
        private static Mesh _unfolded;

        private void Awake()
        {
            Instance = this; Log = Logger;
            EmissionIntensity = Config.Bind(NAME, "EmissionIntensity", 4f,
                "Brightness of the raven's glowing eyes.");
            FlipBack = Config.Bind(NAME, "FlipBack", false,
                "Flip which half of the cape unfolds - set true if the logo text appears mirrored.");
            var harmony = new Harmony(GUID);
            harmony.PatchAll();
            // the engine renders capes through a CLONE re-skinned at WEAR time, which
            // bypasses the prefab patch above. This drives the re-skin.
            try {
                var m = AccessTools.Method(typeof(VisEquipment), "SetCapeEquipped");
                if (m != null) harmony.Patch(m, postfix: new HarmonyMethod(typeof(LordsCapePlugin), nameof(OnCapeEquipped)));
                else Logger.LogWarning("VisEquipment.SetCapeEquipped not found - worn-cape fix inactive");
            } catch (Exception e) { Logger.LogWarning("worn-cape hook failed: " + e.Message); }
            Logger.LogInfo(NAME + " " + VERSION + " loaded");
        }

        private static readonly HashSet<int> _fixedMeshes = new HashSet<int>();

        // postfix on VisEquipment.SetCapeEquipped: once the clone is spawned, reskin it.
        public static void OnCapeEquipped(VisEquipment __instance, bool __result)
        {
            // __result false means no new cape was equipped, so no clone exists to fix.
            if (!__result || Instance == null) return;
            Instance.StartCoroutine(FixWornCape(__instance));
        }

        internal static string PluginDir { get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); } }

        internal static Texture2D LoadTex(string file)
        {
            string path = Path.Combine(PluginDir, file);
            if (!File.Exists(path)) { Log.LogWarning("texture missing: " + path); return null; }
            // Texture2D.LoadImage lives in a separate ImageConversion module; call it by reflection.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
            byte[] data = File.ReadAllBytes(path);
            MethodInfo mi = typeof(ImageConversion).GetMethod("LoadImage",
                new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
            if (mi == null || !(bool)mi.Invoke(null, new object[] { tex, data, false }))
            { Log.LogError("LoadImage failed for " + file); return null; }
            // Clamp stops the edges of the atlas from bleeding across the seam when sampled at u
            // near 0 or 1.
            tex.wrapMode = TextureWrapMode.Clamp;
            Log.LogInfo($"loaded {file}: {tex.width}x{tex.height}");
            return tex;
        }

        // Re-skin the cape prefab's renderer materials with our art.
        internal static void ApplyToCape(ZNetScene scene)
        {
            var prefab = scene.GetPrefab("CapeLinen");
            if (prefab == null) { Log.LogWarning("CapeLinen prefab not found"); return; }
            if (_albedo == null) _albedo = LoadTex("LordsCape_albedo.png");
            if (_emission == null) _emission = LoadTex("LordsCape_emission.png");
            // a plain WHITE texture used as the StyleTex (see Patch)
            if (_styleWhite == null) { _styleWhite = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                var whites = new Color32[16];
                for (int i=0;i<16;i++) whites[i] = new Color32(255,255,255,255);
                _styleWhite.SetPixels32(whites); _styleWhite.Apply(); }
            // Without albedo art neither cape is patched, including the mage cape further down.
            if (_albedo == null) return;
            int n = 0;
            foreach (var smr in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // The mesh is unfolded only on SkinnedMeshRenderers of CapeLinen; the mage cape
                // gets new textures but keeps its original UVs.
                if (smr.sharedMesh != null) smr.sharedMesh = UnfoldMesh(smr.sharedMesh);
                var mats = smr.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                    if (Patch(mats[i], _albedo, _emission)) n++;
            }
            foreach (var mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                var mats = mr.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                    if (Patch(mats[i], _albedo, _emission)) n++;
            }
            Log.LogInfo($"LordsCape: patched {n} material(s) on CapeLinen");

            // Raven Mage cape - its own uncoloured artwork.
            var prefab2 = scene.GetPrefab("CapeDeepNorthMage");
            // A missing mage prefab ends the method here, after CapeLinen has already been
            // patched.
            if (prefab2 == null) { Log.LogWarning("CapeDeepNorthMage prefab not found"); return; }
            if (_mageAlbedo == null) _mageAlbedo = LoadTex("LordsMage_albedo.png");
            if (_mageEmission == null) _mageEmission = LoadTex("LordsMage_emission.png");
            if (_mageAlbedo == null) return;
            int n2 = 0;
            foreach (var r in prefab2.GetComponentsInChildren<Renderer>(true))
                foreach (var mat in r.sharedMaterials)
                    if (Patch(mat, _mageAlbedo, _mageEmission)) n2++;
            Log.LogInfo($"LordsCape: patched {n2} material(s) on CapeDeepNorthMage");
        }

        // Two-panel trick: a copy of the mesh with the RIGHT panel moved
        // into [0.5,1], so the logo is whole across the width.
        // FlipBack exists in case a different cape asset appears mirrored.
        internal static Mesh UnfoldMesh(Mesh src)
        { if (_unfolded != null) return _unfolded;
          Mesh m = UnityEngine.Object.Instantiate(src); m.name = src.name + "_lords";
          // Registering the copy's id stops FixWornCape from unfolding it a second time, which
          // would shift its UVs by another 0.5.
          _fixedMeshes.Add(m.GetInstanceID());
          // A copy that fails to unfold is still recorded in _fixedMeshes, but UnfoldMesh returns
          // src, so the prefab keeps its original mesh. Once one copy succeeds, every later call
          // returns that same cached mesh whatever src is passed.
          if (TryUnfold(m)) _unfolded = m; return _unfolded ?? src; }

        // 1. FIND the mirrored half: verts sharing a UV are duplicates across the seam.
        // 2. Their positions are mirror images. The folding AXIS is the position
        //    component that differs across them strongest, and the fold POINT is the
        //    mean midpoint of the partnerships.
        internal static bool TryUnfold(Mesh m)
        { Vector3[] v = m.vertices; Vector2[] u = m.uv;
          var groups = new Dictionary<long, List<int>>();
          // Only vertices with u.x below 0.228 are grouped. The key packs u and v rounded to
          // 1/2000 steps, with v scaled by 100000 so the two parts cannot collide while v*2000
          // stays under 100000; u=(0.1,0.25) gives 200*100000+500.
          for (int i=0;i<u.Length;i++) { if (u[i].x>=0.228f) continue; long k = (long)Mathf.Round(u[i].x*2000)*100000L + (long)Mathf.Round(u[i].y*2000);
            if (!groups.TryGetValue(k, out var lst)) groups[k] = lst = new List<int>(); lst.Add(i); }
          // partnerships: duplicates across the seam that sit on OPPOSITE sides
          Vector3 spread = Vector3.zero; var pairs = new List<KeyValuePair<int,int>>();
          foreach (var g in groups.Values)
            for (int a=0;a<g.Count;a++) for (int b=a+1;b<g.Count;b++)
            { Vector3 d = v[g[a]]-v[g[b]];
              // Duplicates at the same position are split normals or hard edges, not mirror
              // partners, so they are not counted as pairs.
              if (d.sqrMagnitude<=1e-14f) continue;
              spread += new Vector3(Mathf.Abs(d.x),Mathf.Abs(d.y),Mathf.Abs(d.z));
              pairs.Add(new KeyValuePair<int,int>(g[a],g[b])); }
          // axis = where the partners' distance is greatest (ties favour x)
          int axis = 0;
          // Strict > against x with >= against the other means ties go to x first, then y, and z
          // only when it beats both.
          if (spread.y > spread.x && spread.y >= spread.z) axis = 1;
          else if (spread.z > spread.x && spread.z >= spread.y) axis = 2;
          // fold point = mean midpoint along that axis
          float mid = 0; foreach (var p in pairs) mid += (v[p.Key][axis]+v[p.Value][axis])*0.5f;
          // Guards the division; with no pairs mid stays 0, though the pair-count check that
          // follows rejects that case anyway.
          if (pairs.Count>0) mid/= pairs.Count;
          // Fewer than 4 partnerships is taken as no mirrored panel; the UVs stay untouched and
          // the caller keeps the original mesh.
          if (pairs.Count<4) { Log.LogInfo($"mesh '{m.name}' ({u.Length} verts): no mirrored panel found (pairs={pairs.Count}) - skipping"); return false; }
          bool flip = FlipBack.Value;
          int reflected = 0;
          for (int i=0;i<u.Length;i++)
            if (u[i].x<0.228f) { float side = v[i][axis]-mid;
              // Left-half vertices on the negative side of the fold (positive when FlipBack is
              // set) are reflected about 0.227: u.x becomes 0.454-u.x, so 0.1 maps to 0.354,
              // filling the [0.228,0.5) gap; every other vertex shifts right by 0.5, so 0.3
              // becomes 0.8.
              if (flip ? side>0 : side<0) { u[i].x = 0.454f-u[i].x; reflected++; } }
            else u[i].x += 0.5f;
          // Writing uv throws on a mesh that is not CPU-readable; the mesh is then left unchanged
          // and reported as not unfolded.
          try { m.uv = u; } catch (Exception e) { Log.LogWarning("uv write failed on '"+m.name+"': "+e.Message); return false; }
          Log.LogInfo($"unfold '{m.name}': axis={axis} spread={spread} mid={mid:F5} pairs={pairs.Count} reflected={reflected}/{u.Length}");
          return true; }

        // the cape does not reach the renderer we patch at equip time - VisEquipment
        // renders a CLONE re-skinned at wear time (m_capeItemInstances). Watch it and
        // unfold the linen clone's mesh once it exists. Probes the clone each
        // tick rather than trusting the return value.
        internal static IEnumerator FixWornCape(VisEquipment ve)
        {
            var fi = AccessTools.Field(typeof(VisEquipment), "m_capeItemInstances");
            if (fi == null) { Log.LogWarning("m_capeItemInstances not found"); yield break; }
            float t = 0;
            // The clone may appear some frames after equip, so the list is polled every 0.25 s for
            // up to 6 s, which is 24 probes, then the coroutine gives up.
            while (t < 6f) {
                // A destroyed VisEquipment compares equal to null under Unity's operator, which
                // ends the polling.
                if (ve == null) yield break;
                var insts = fi.GetValue(ve) as List<GameObject>;
                if (insts != null)
                    foreach (var go in insts) {
                        if (go == null) continue;
                        foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                            // the clone's mesh is its own instance, so it needs its own UV
                            // unfold; it is ALREADY skinned, so the bone weighting survives
                            var m = smr.sharedMesh;
                            // Only the linen cape, which wears our albedo, is unfolded; the mage
                            // cape keeps its UVs. HashSet.Add returns false for an id already seen,
                            // so each mesh instance is unfolded at most once across all coroutines
                            // and frames.
                            var mat = smr.sharedMaterial;
                            if (m == null || mat == null || mat.GetTexture("_MainTex") != _albedo || !_fixedMeshes.Add(m.GetInstanceID())) continue;
                            Log.LogInfo($"worn cape mesh: '{m.name}' id={m.GetInstanceID()} verts={m.vertexCount} readable={m.isReadable}");
                            TryUnfold(m);
                        }
                    }
                yield return new WaitForSeconds(0.25f);
                t += 0.25f; }
        }

        private static readonly HashSet<int> _done = new HashSet<int>();

        private static bool Patch(Material mat, Texture2D albedo, Texture2D emission)
        {
            // Each material is patched once; shared materials reached again through another
            // renderer or prefab are counted as not patched.
            if (mat == null || !_done.Add(mat.GetInstanceID())) return false;
            var names = new List<string>();
            var shader = mat.shader;
            for (int i=0; i<shader.GetPropertyCount(); i++) names.Add(shader.GetPropertyName(i));
            Log.LogInfo("cape material '" + mat.name + "' shader '" + shader.name + "' props: " + string.Join(", ", names));
            var origTex = mat.GetTexture("_MainTex") as Texture2D;
            Log.LogInfo("vanilla _MainTex: " + (origTex?origTex.name+" "+origTex.width+"x"+origTex.height:"null") + ", _Color: " + mat.GetColor("_Color") + ", _UseStyles: " + (mat.HasProperty("_UseStyles")?mat.GetFloat("_UseStyles"):-1) + ", _Style: " + (mat.HasProperty("_Style")?mat.GetFloat("_Style"):-1));
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", albedo);
            if (mat.HasProperty("_Color"))   mat.SetColor("_Color", Color.white);

            // this shader has its own "styles" system that remaps colour.
            // _UseStyles/_Style made the mage cape render dark teal. Kill it.
            if (mat.HasProperty("_UseStyles")) mat.SetFloat("_UseStyles", 0f);
            if (mat.HasProperty("_Style"))     mat.SetFloat("_Style", 0f);
            // The white texture is built in ApplyToCape before any Patch call, so _styleWhite is
            // never null here.
            if (mat.HasProperty("_StyleTex"))  mat.SetTexture("_StyleTex", _styleWhite);  // give it a white texture so it can't remap
            // key might be a keyword
            foreach (var k in new[]{"_USESTYLES_ON","USE_STYLES","_STYLES"}) mat.DisableKeyword(k);
            if (mat.HasProperty("_Hue"))  mat.SetFloat("_Hue", 0f);   // belt and braces
            if (mat.HasProperty("_Saturation")) mat.SetFloat("_Saturation", 0f);
            if (mat.HasProperty("_Value")) mat.SetFloat("_Value", 0f);
            var postTex = mat.GetTexture("_MainTex") as Texture2D;
            Log.LogInfo("post-patch _MainTex: " + (postTex?postTex.width+"x"+postTex.height:"null"));
            // Only drive emission when WE supply an emission map.
            if (emission != null)
            {
                // Color.red times intensity gives (4,0,0,4) at the default 4; values above 1 only
                // glow under HDR or bloom.
                var glow = Color.red * EmissionIntensity.Value;
                if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", emission);
                if (mat.HasProperty("_EmissiveTex")) mat.SetTexture("_EmissiveTex", emission);
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", glow);
                if (mat.HasProperty("_EmissiveColor")) mat.SetColor("_EmissiveColor", glow);
                // The _EMISSION keyword is enabled only when an emission map was loaded; otherwise
                // the material's existing emission settings stay as they were.
                mat.EnableKeyword("_EMISSION");
            }
            return true;
        }
    }

    // Runs last among the ZNetScene.Awake postfixes, once the prefabs are registered.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Patch
    {
        /// <summary>
        /// Priority.Last lets other Awake postfixes register their prefabs before these are looked
        /// up.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ZNetScene __instance)
        {
            // Any exception is logged, so a failed patch never stops ZNetScene.Awake from
            // finishing.
            try { LordsCapePlugin.ApplyToCape(__instance); }
            catch (Exception e) { LordsCapePlugin.Log.LogError(e); }
        }
    }
}
