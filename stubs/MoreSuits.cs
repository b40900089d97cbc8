// Stand-in for the More Suits plug-in (GUID x753.More_Suits), which BM_Suits depends on: its GUID and
// its list of extra suit materials. Its suit registration is played by the host (example/).
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace MoreSuits
{
    [BepInPlugin("x753.More_Suits", "More Suits", "1.0.0")]
    public class MoreSuitsMod : BaseUnityPlugin
    {
        public static List<Material> customMaterials = new List<Material>();
    }
}
