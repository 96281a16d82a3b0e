// Stand-in for the game: the scene that holds the cape prefabs, and the character's equipment
// that puts a cape on. Plain content built in code; no art.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (var name in new[] { "CapeLinen", "CapeDeepNorthMage" })
        {
            var prefab = new GameObject(name);
            var shader = new Shader("Custom/Creature", "_MainTex", "_Color", "_UseStyles", "_Style", "_StyleTex", "_EmissionMap", "_EmissionColor");
            var mat = new Material(shader) { name = name + "_mat" };
            mat.SetColor("_Color", new Color(0.5f, 0.4f, 0.3f, 1f));
            mat.SetFloat("_UseStyles", 1f);
            mat.SetFloat("_Style", 3f);
            mat.SetColor("_EmissionColor", new Color(0f, 0f, 0f, 1f));
            var smr = prefab.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMaterials = new[] { mat };
            smr.sharedMesh = CapeMesh(name);
            _prefabs[name] = prefab;
        }
    }

    public GameObject GetPrefab(string name) { return _prefabs.TryGetValue(name, out var prefab) ? prefab : null; }

    // two double-sided panels mirrored across x, each vertex sharing its UV (u < 0.228) with
    // its partner, and a collar at u >= 0.228
    public static Mesh CapeMesh(string name)
    {
        var v = new List<Vector3>(); var uv = new List<Vector2>();
        for (int k = 0; k < 4; k++)
            foreach (int side in new[] { 1, -1 })
                foreach (float face in new[] { 0f, 0.01f })
                { v.Add(new Vector3(side * (0.1f + 0.1f * k), -0.25f * k, 0.05f * k + face)); uv.Add(new Vector2(0.05f * k, 0.25f * k)); }
        for (int k = 0; k < 2; k++) { v.Add(new Vector3(0.1f * k, 0.1f, 0f)); uv.Add(new Vector2(0.3f + 0.2f * k, 0.9f)); }
        return new Mesh { name = name, vertices = v.ToArray(), uv = uv.ToArray() };
    }
}

public class VisEquipment : MonoBehaviour
{
    private string _capeItem;
    private List<GameObject> m_capeItemInstances = new List<GameObject>();

    public void SetCapeItem(string name) { SetCapeEquipped(name); }

    // builds the worn clone: the prefab's materials on a mesh of its own; kept out of line so
    // that the Harmony postfix always runs
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetCapeEquipped(string name)
    {
        if (_capeItem == name) return false;
        _capeItem = name;
        var clone = new GameObject(name + "(Clone)");
        var smr = clone.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMaterials = ZNetScene.instance.GetPrefab(name).GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMaterials;
        smr.sharedMesh = ZNetScene.CapeMesh(name);
        m_capeItemInstances = new List<GameObject> { clone };
        return true;
    }
}
