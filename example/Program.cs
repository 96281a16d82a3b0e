// The host's part: load the plug-in as the mod loader does, start the scene, wear a cape.
using LordsCape;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<LordsCapePlugin>();
new GameObject("_NetScene").AddComponent<ZNetScene>();
new GameObject("Player").AddComponent<VisEquipment>().SetCapeItem("CapeLinen");
