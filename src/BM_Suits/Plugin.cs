/*
 * Entry point of the plugin: on load it stores the logger, scans the suit sound files, sets up
 * suit materials, attaches the controller component, then applies every Harmony patch in this
 * assembly. The directory properties resolve folders next to the plugin's DLL.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace BM_Suits
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal const string ModGuid = "com.obdatro.BM_Suits";
        internal const string ModName = "BM_Suits";
        internal const string ModVersion = "1.5.0";
        internal static ManualLogSource Log;

        internal static string PluginDirectory => Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

        internal static string SoundsDirectory => Path.Combine(PluginDirectory, "sounds");

        internal static string MoreSuitsDirectory => Path.Combine(PluginDirectory, "moresuits");

        private void Awake()
        {
            // Log is set first because SuitAudio logs through Plugin.Log during its scan, so it
            // must not be null by then.
            Log = Logger;
            Log.LogInfo("BM_Suits v" + ModVersion + " initializing...");
            SuitAudio.Initialize();
            AdvancedSuitMaterials.Initialize();
            gameObject.AddComponent<BMSuitsController>();
            Harmony harmony = new Harmony(ModGuid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo("BM_Suits Harmony patches applied.");
            Log.LogInfo("BM_Suits loaded successfully.");
        }
    }
}
