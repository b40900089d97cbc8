/*
 * Loads per-suit layer definitions from the MoreSuits suit folder and uses them to change how
 * suits render. At plugin start it scans each suit folder for a PNG and an Advanced JSON file, and
 * copies each base PNG to the top of the suit folder. After StartOfRound.Start and two more
 * frames, it puts emissive layers onto the matching suit materials and deletes the copies. It then
 * rebuilds each player's skinned meshes so that triangles whose UVs fall inside a layer mask move
 * into extra submeshes with cloned materials. The state in definitions, rendererStates and
 * temporaryCompatibilityFiles is shared across these steps, and a Disconnect postfix restores
 * every changed renderer.
 */
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The hard dependency means BepInEx loads MoreSuits before this plugin and skips this plugin when
/// MoreSuits is absent.
/// </summary>
[BepInPlugin("miredor.bm_suits", "JALRERIX Suits", "1.0.0")]
[BepInDependency("MoreSuits", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set first in Awake, because AdvancedSuitMaterials and BMSuitsController log through this
    /// field and would see null before then.
    /// </summary>
    public static ManualLogSource Log;

    /// <summary>
    /// Folder that holds this plugin's DLL; the other paths are built from it.
    /// </summary>
    public static string PluginFolder
        => Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

    /// <summary>
    /// Goes two folders up from the plugin folder. For example, a DLL in root/plugins/mod gives
    /// root.
    /// </summary>
    public static string BepInExRootPath
        => Path.GetFullPath(Path.Combine(PluginFolder, "..", ".."));

    /// <summary>
    /// Suit folder under the root, which holds one subfolder per suit and gets the temporary PNG
    /// copies.
    /// </summary>
    public static string MoreSuitsDirectory
        => Path.Combine(BepInExRootPath, "Customization", "Suit");

    /// <summary>
    /// The order matters: the logger is set, then the controller component is added, then the
    /// patches are applied, and only then are the files scanned and copied.
    /// </summary>
    private void Awake()
    {
        Log = Logger;
        Log.LogInfo("Plugin BM_Suits is initializing.");

        // Adds the controller to the plugin's own GameObject; its Awake stores it as the static
        // instance.
        gameObject.AddComponent<BMSuitsController>();
        Harmony harmony = new Harmony("miredor.bm_suits");
        // Applies every Harmony patch class in this assembly, which includes the
        // StartOfRound.Start and GameNetworkManager.Disconnect postfixes below.
        harmony.PatchAll();
        // Runs during plugin load, so the PNG copies are in place before any StartOfRound exists.
        AdvancedSuitMaterials.Initialize();
        Log.LogInfo("Plugin BM_Suits is loaded.");
    }
}

/// <summary>
/// Holds every static step of the layer system: scanning and parsing definitions, the temporary PNG
/// copies, changing suit materials, splitting meshes and restoring them.
/// </summary>
internal static class AdvancedSuitMaterials
{
    /// <summary>
    /// Root object that JsonUtility fills from Name.json; its field name must match the JSON key
    /// "Layers".
    /// </summary>
    [Serializable]
    private sealed class AdvancedJson
    {
        public AdvancedLayer[] Layers;
    }

    /// <summary>
    /// One JSON layer entry. A layer named Emissive changes the suit's base material, and other
    /// named layers become mesh submeshes.
    /// </summary>
    [Serializable]
    private sealed class AdvancedLayer
    {
        public string Name;
        /// <summary>
        /// File name of the mask image, resolved against the folder that holds the JSON file.
        /// </summary>
        public string Mask;
        /// <summary>
        /// Name of a MoreSuits custom material to clone. When this is blank, layers named Glass or
        /// Transparent get a default name.
        /// </summary>
        public string Material;
        /// <summary>
        /// Mask brightness a sample must reach to count toward a triangle's match;
        /// TriangleMatchesMask compares against it.
        /// </summary>
        public float Threshold = 0.5f;
        public float Opacity = 1f;
        /// <summary>
        /// Written to _EmissiveIntensity on the suit material, and only when that property exists.
        /// </summary>
        public float EmissiveIntensity = 1f;
        /// <summary>
        /// Comma-separated "r,g,b[,a]" text that ParseColor reads; a bad value gives white.
        /// </summary>
        public string EmissiveColor = "1,1,1,1";
    }

    /// <summary>
    /// Result of one successful folder scan, keyed by suit name in definitions.
    /// </summary>
    private sealed class AdvancedSuitDefinition
    {
        public string SuitName;
        public string SuitDirectory;
        public string JsonPath;
        public string BaseTexturePath;
        public AdvancedLayer[] Layers;
    }

    /// <summary>
    /// Layer ready for mesh splitting: the mask is read to assign triangles, and the material is
    /// the cloned one for the new submesh.
    /// </summary>
    private sealed class LoadedLayer
    {
        public AdvancedLayer Definition;
        public Texture2D Mask;
        public Material Material;
    }

    /// <summary>
    /// Snapshot of a renderer taken before its mesh and materials are replaced, so RestoreRenderer
    /// can put them back and destroy what was generated.
    /// </summary>
    private sealed class RendererState
    {
        public SkinnedMeshRenderer Renderer;
        public Mesh OriginalMesh;
        public Material[] OriginalMaterials;
        public Mesh GeneratedMesh;
        public Material[] GeneratedMaterials;
    }

    /// <summary>
    /// Keyed by suit folder name with case-insensitive lookup, so a normalized unlockable name such
    /// as "red" finds the folder "Red".
    /// </summary>
    private static readonly Dictionary<string, AdvancedSuitDefinition> definitions
        = new Dictionary<string, AdvancedSuitDefinition>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by the renderer's GetInstanceID. Each renderer has at most one entry, and
    /// ApplyDefinitionToRenderer overwrites any entry it finds.
    /// </summary>
    private static readonly Dictionary<int, RendererState> rendererStates
        = new Dictionary<int, RendererState>();

    /// <summary>
    /// Full paths of the PNG copies made in the suit root. They are deleted after suits are
    /// matched, or on disconnect.
    /// </summary>
    private static readonly List<string> temporaryCompatibilityFiles
        = new List<string>();

    private static bool initialized;

    private static ManualLogSource Logger
        => BM_Suits.Plugin.Log;

    /// <summary>
    /// The flag turns later calls into no-ops, so scanning and copying happen once per process even
    /// though the copies are deleted later.
    /// </summary>
    internal static void Initialize()
    {
        if (initialized)
            return;

        initialized = true;
        ScanAdvancedSuits();
        PrepareMoreSuitsCompatibilityFiles();

        Logger.LogInfo(
            "Advanced suit material system initialized. Found " +
            definitions.Count +
            " advanced suit definition(s).");
    }

    /// <summary>
    /// A folder only becomes a definition when it has Name.png, an Advanced subfolder and
    /// Advanced/Name.json that parses. A folder missing any of these is skipped without a message.
    /// </summary>
    private static void ScanAdvancedSuits()
    {
        // Clears the dictionary so that a rescan does not keep suits whose folders are gone.
        definitions.Clear();

        string suitRoot = BM_Suits.Plugin.MoreSuitsDirectory;

        if (!Directory.Exists(suitRoot))
        {
            Logger.LogDebug(
                "MoreSuits directory not found: " + suitRoot);

            return;
        }

        string[] suitDirectories =
            Directory.GetDirectories(
                suitRoot,
                "*",
                SearchOption.TopDirectoryOnly);

        foreach (string suitDirectory in suitDirectories)
        {
            string suitName = Path.GetFileName(suitDirectory);

            if (string.IsNullOrWhiteSpace(suitName))
                continue;

            string baseTexturePath =
                FindCaseInsensitiveFile(
                    suitDirectory,
                    suitName + ".png");

            if (string.IsNullOrEmpty(baseTexturePath))
                continue;

            string advancedDirectory =
                FindAdvancedDirectory(suitDirectory);

            if (string.IsNullOrEmpty(advancedDirectory))
                continue;

            string jsonPath =
                FindCaseInsensitiveFile(
                    advancedDirectory,
                    suitName + ".json");

            if (string.IsNullOrEmpty(jsonPath))
                continue;

            AdvancedJson advancedJson = ReadJson(jsonPath);

            if (advancedJson == null)
                continue;

            AdvancedSuitDefinition definition =
                new AdvancedSuitDefinition();

            definition.SuitName = suitName;
            definition.SuitDirectory = suitDirectory;
            definition.JsonPath = jsonPath;
            definition.BaseTexturePath = baseTexturePath;
            // A JSON file with no Layers array still registers the suit, with an empty layer list,
            // so later loops need no null check.
            definition.Layers =
                advancedJson.Layers ?? new AdvancedLayer[0];

            // Indexer assignment, so two folders whose names differ only in case keep the one
            // enumerated last.
            definitions[suitName] = definition;

            Logger.LogInfo(
                "Advanced suit found: " +
                suitName);
        }
    }

    /// <summary>
    /// Returns null on any read or parse exception and logs it, so the scan skips that suit instead
    /// of stopping.
    /// </summary>
    private static AdvancedJson ReadJson(string path)
    {
        try
        {
            string json = File.ReadAllText(path);

            return JsonUtility.FromJson<AdvancedJson>(json);
        }
        catch (Exception ex)
        {
            Logger.LogError(
                "Failed reading advanced JSON '" +
                path +
                "': " +
                ex.Message);

            return null;
        }
    }

    /// <summary>
    /// Copies each suit's base PNG from Suit/Name/Name.png to Suit/Name.png and overwrites any
    /// existing file there. A failure is logged per suit and does not stop the others.
    /// </summary>
    private static void PrepareMoreSuitsCompatibilityFiles()
    {
        temporaryCompatibilityFiles.Clear();

        foreach (AdvancedSuitDefinition definition in definitions.Values)
        {
            if (string.IsNullOrEmpty(definition.BaseTexturePath))
                continue;

            string targetPath =
                Path.Combine(
                    BM_Suits.Plugin.MoreSuitsDirectory,
                    definition.SuitName + ".png");

            try
            {
                File.Copy(
                    definition.BaseTexturePath,
                    targetPath,
                    true);

                // Case-insensitive Contains keeps the list free of duplicates even if Initialize
                // ran twice, so each path is deleted once.
                if (!temporaryCompatibilityFiles.Contains(targetPath,
                        StringComparer.OrdinalIgnoreCase))
                {
                    temporaryCompatibilityFiles.Add(targetPath);
                }

                Logger.LogDebug(
                    "Prepared MoreSuits compatibility texture: " +
                    targetPath);
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    "Failed preparing MoreSuits compatibility texture for " +
                    definition.SuitName +
                    ": " +
                    ex.Message);
            }
        }
    }

    /// <summary>
    /// A file that is already gone is skipped, and a delete that fails only logs a warning. The
    /// list is cleared either way, so files that fail to delete are never retried.
    /// </summary>
    private static void RemoveTemporaryCompatibilityFiles()
    {
        foreach (string path in temporaryCompatibilityFiles)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);

                    Logger.LogDebug(
                        "Removed temporary MoreSuits compatibility texture: " +
                        path);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(
                    "Could not remove temporary MoreSuits compatibility texture '" +
                    path +
                    "': " +
                    ex.Message);
            }
        }

        temporaryCompatibilityFiles.Clear();
    }

    /// <summary>
    /// Started by the StartOfRound.Start postfix. The two empty yields wait two frames before the
    /// unlockables list is read, so anything that runs in those frames has already acted on it.
    /// </summary>
    private static IEnumerator InitializeAfterMoreSuits(StartOfRound round)
    {
        yield return null;
        yield return null;

        // Suit materials are changed before the copies are deleted, and the players are rebuilt
        // one frame later.
        ApplyRegisteredSuitMaterials(round);
        RemoveTemporaryCompatibilityFiles();
        yield return null;

        // This is the only place players are rebuilt, so it uses the suit each player wears at
        // that moment.
        if (round.allPlayerScripts != null)
        {
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player == null)
                    continue;

                ApplyToPlayer(player);
            }
        }
    }

    /// <summary>
    /// Changes the shared suitMaterial of each matched unlockable in place. Every renderer that
    /// uses that material sees the emissive change.
    /// </summary>
    private static void ApplyRegisteredSuitMaterials(StartOfRound round)
    {
        if (round.unlockablesList == null ||
            round.unlockablesList.unlockables == null)
        {
            return;
        }

        foreach (KeyValuePair<string, AdvancedSuitDefinition> pair in definitions)
        {
            // Finds the suit by normalized unlockable name. For example, "Red Suit" matches the
            // folder "Red".
            UnlockableItem suit = FindSuit(round, pair.Key);

            if (suit == null)
            {
                Logger.LogWarning(
                    "Could not find registered MoreSuits suit: " + pair.Key);

                continue;
            }

            if (suit.suitMaterial == null)
            {
                Logger.LogWarning(
                    "Suit material is null for: " + pair.Key);

                continue;
            }

            ApplyBaseMaterialLayers(
                suit.suitMaterial,
                pair.Value);

            Logger.LogInfo(
                "Applied advanced suit definition: " +
                pair.Key);
        }
    }

    /// <summary>
    /// Linear search that returns the first non-null unlockable whose name matches after
    /// normalizing, or null.
    /// </summary>
    private static UnlockableItem FindSuit(
        StartOfRound round,
        string suitName)
    {
        foreach (UnlockableItem item in round.unlockablesList.unlockables)
        {
            if (item == null)
                continue;

            string itemName =
                NormalizeSuitName(item.unlockableName);

            if (string.Equals(
                itemName,
                suitName,
                StringComparison.OrdinalIgnoreCase))
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Only layers named Emissive, in any case, are handled here. LoadMaterialLayers skips the same
    /// layers, so each layer goes down exactly one path.
    /// </summary>
    private static void ApplyBaseMaterialLayers(
        Material material,
        AdvancedSuitDefinition definition)
    {
        if (material == null ||
            definition == null ||
            definition.Layers == null)
        {
            return;
        }

        foreach (AdvancedLayer layer in definition.Layers)
        {
            if (layer == null)
                continue;

            if (string.IsNullOrWhiteSpace(layer.Name))
                continue;

            if (layer.Name.Equals(
                "Emissive",
                StringComparison.OrdinalIgnoreCase))
            {
                ApplyEmissiveLayer(material, definition, layer);
            }
        }
    }

    /// <summary>
    /// Loads the mask PNG and sets the emissive map, the intensity flag, the intensity and the
    /// color, but only for properties the shader reports. The keyword is enabled whether or not the
    /// map property exists.
    /// </summary>
    private static void ApplyEmissiveLayer(
        Material material,
        AdvancedSuitDefinition definition,
        AdvancedLayer layer)
    {
        if (string.IsNullOrWhiteSpace(layer.Mask))
            return;

        string maskPath = FindAdvancedAsset(definition, layer.Mask);

        // FindAdvancedAsset returns an empty path for a missing definition or file name, and
        // File.Exists rejects it here.
        if (!File.Exists(maskPath))
        {
            Logger.LogWarning(
                "Emissive mask not found: " + maskPath);

            return;
        }

        Texture2D maskTexture = LoadTexture(maskPath);

        if (maskTexture == null)
            return;

        if (material.HasProperty("_EmissiveColorMap"))
        {
            material.SetTexture(
                "_EmissiveColorMap",
                maskTexture);
        }

        if (material.HasProperty("_UseEmissiveIntensity"))
        {
            material.SetFloat(
                "_UseEmissiveIntensity",
                1f);
        }

        if (material.HasProperty("_EmissiveIntensity"))
        {
            material.SetFloat(
                "_EmissiveIntensity",
                layer.EmissiveIntensity);
        }

        if (material.HasProperty("_EmissiveColor"))
        {
            material.SetColor(
                "_EmissiveColor",
                ParseColor(layer.EmissiveColor));
        }

        // Turns on the shader variant that samples _EmissiveColorMap; without it the texture set
        // above is not used.
        material.EnableKeyword("_EMISSIVE_COLOR_MAP");

        Logger.LogInfo(
            "Applied emissive layer to " +
            definition.SuitName +
            ": " +
            layer.Mask);
    }

    /// <summary>
    /// Rebuilds a player's three LOD renderers for the suit the player wears. A suit without a
    /// definition only gets the restore step.
    /// </summary>
    private static void ApplyToPlayer(
        PlayerControllerB player)
    {
        if (player == null)
            return;

        // Restores first so that a repeated call starts from the real original mesh. Otherwise the
        // generated mesh would be recorded as the original and split again.
        RestorePlayerRenderers(player);

        UnlockableItem currentSuit =
            GetCurrentSuit(player);

        if (currentSuit == null)
            return;

        string suitName =
            NormalizeSuitName(currentSuit.unlockableName);

        AdvancedSuitDefinition definition;

        if (!definitions.TryGetValue(
            suitName,
            out definition))
        {
            return;
        }

        SkinnedMeshRenderer[] renderers =
        {
            player.thisPlayerModel,
            player.thisPlayerModelLOD1,
            player.thisPlayerModelLOD2
        };

        foreach (SkinnedMeshRenderer renderer in renderers)
        {
            if (renderer == null)
                continue;

            ApplyDefinitionToRenderer(
                renderer,
                definition);
        }
    }

    /// <summary>
    /// Uses currentSuitID as an index into the unlockables list. It returns null for a negative or
    /// too-large index instead of throwing.
    /// </summary>
    private static UnlockableItem GetCurrentSuit(
        PlayerControllerB player)
    {
        if (player == null ||
            StartOfRound.Instance == null ||
            StartOfRound.Instance.unlockablesList == null ||
            StartOfRound.Instance.unlockablesList.unlockables == null)
        {
            return null;
        }

        int suitIndex = player.currentSuitID;

        List<UnlockableItem> unlockables =
            StartOfRound.Instance.unlockablesList.unlockables;

        if (suitIndex < 0 ||
            suitIndex >= unlockables.Count)
        {
            return null;
        }

        return unlockables[suitIndex];
    }

    /// <summary>
    /// Replaces the renderer's mesh with a copy that keeps the original submeshes at the front and
    /// adds one submesh per loaded layer. Triangles that match a layer mask move out of their
    /// original submesh into that layer's submesh.
    /// </summary>
    private static void ApplyDefinitionToRenderer(
        SkinnedMeshRenderer renderer,
        AdvancedSuitDefinition definition)
    {
        if (renderer == null ||
            renderer.sharedMesh == null ||
            definition == null)
        {
            return;
        }

        Mesh originalMesh = renderer.sharedMesh;
        Material[] originalMaterials =
            renderer.sharedMaterials;

        // Triangle assignment samples masks at vertex UVs, so a mesh without UVs cannot be split.
        if (originalMesh.subMeshCount == 0 ||
            originalMesh.uv == null ||
            originalMesh.uv.Length == 0)
        {
            Logger.LogWarning(
                "Renderer has no usable UV data: " +
                renderer.name);

            return;
        }

        // Runs once per renderer, so each of the three LOD renderers gets its own cloned materials
        // and loaded textures.
        List<LoadedLayer> loadedLayers =
            LoadMaterialLayers(definition);

        // Returns before any state is recorded, so a suit with only Emissive layers leaves the
        // renderer as it was.
        if (loadedLayers.Count == 0)
            return;

        RendererState state = new RendererState();
        state.Renderer = renderer;
        state.OriginalMesh = originalMesh;
        state.OriginalMaterials = originalMaterials;

        // The state is stored before the mesh is built; GeneratedMesh and GeneratedMaterials are
        // filled in once the build succeeds.
        rendererStates[renderer.GetInstanceID()] = state;

        Mesh layeredMesh =
            UnityEngine.Object.Instantiate(originalMesh);

        layeredMesh.name =
            originalMesh.name +
            "_BM_Suits_Layered_" +
            definition.SuitName;

        int originalSubmeshCount =
            originalMesh.subMeshCount;

        int layerCount =
            loadedLayers.Count;

        // Example: 2 original submeshes and 3 layers give 5 submeshes, with the layers at indices
        // 2, 3 and 4.
        layeredMesh.subMeshCount =
            originalSubmeshCount + layerCount;

        Material[] newMaterials =
            new Material[originalSubmeshCount + layerCount];

        for (int i = 0; i < originalSubmeshCount; i++)
        {
            // Slots past the end of a shorter material array stay null.
            if (originalMaterials != null &&
                i < originalMaterials.Length)
            {
                newMaterials[i] =
                    originalMaterials[i];
            }
        }

        // Layer materials follow the original ones in the same order as the loaded layers, so
        // material index originalSubmeshCount + i matches submesh originalSubmeshCount + i.
        for (int i = 0; i < layerCount; i++)
        {
            newMaterials[originalSubmeshCount + i] =
                loadedLayers[i].Material;
        }

        Vector2[] uvs = originalMesh.uv;

        int[] triangleLayerAssignments =
            BuildTriangleLayerAssignments(
                originalMesh,
                uvs,
                loadedLayers);

        // The masks are only read to assign triangles, so they are freed once that is done.
        foreach (LoadedLayer layer in loadedLayers)
            UnityEngine.Object.Destroy(layer.Mask);

        // Counts only feed the log lines at the end.
        int[] layerTriangleCounts =
            new int[layerCount];

        List<int>[] originalTriangles =
            new List<int>[originalSubmeshCount];

        for (int i = 0; i < originalSubmeshCount; i++)
            originalTriangles[i] = new List<int>();

        List<int>[] layeredTriangles =
            new List<int>[layerCount];

        for (int i = 0; i < layerCount; i++)
            layeredTriangles[i] = new List<int>();

        // Running index over all submeshes in the same order as BuildTriangleLayerAssignments, so
        // it lines up with that method's array.
        int triangleIndex = 0;

        for (int subMesh = 0;
            subMesh < originalSubmeshCount;
            subMesh++)
        {
            int[] triangles =
                originalMesh.GetTriangles(subMesh);

            for (int i = 0;
                i + 2 < triangles.Length;
                i += 3)
            {
                int layerIndex = -1;

                if (triangleIndex >= 0 &&
                    triangleIndex <
                    triangleLayerAssignments.Length)
                {
                    layerIndex =
                        triangleLayerAssignments[triangleIndex];
                }

                // -1, or a value out of range, keeps the triangle in its original submesh.
                if (layerIndex >= 0 &&
                    layerIndex < layerCount)
                {
                    layeredTriangles[layerIndex].Add(triangles[i]);
                    layeredTriangles[layerIndex].Add(triangles[i + 1]);
                    layeredTriangles[layerIndex].Add(triangles[i + 2]);
                    layerTriangleCounts[layerIndex]++;
                }
                else
                {
                    originalTriangles[subMesh].Add(triangles[i]);
                    originalTriangles[subMesh].Add(triangles[i + 1]);
                    originalTriangles[subMesh].Add(triangles[i + 2]);
                }

                triangleIndex++;
            }
        }

        for (int i = 0;
            i < originalSubmeshCount;
            i++)
        {
            // calculateBounds is false for each call, and RecalculateBounds runs once after every
            // submesh is set.
            layeredMesh.SetTriangles(
                originalTriangles[i],
                i,
                false);
        }

        for (int i = 0;
            i < layerCount;
            i++)
        {
            layeredMesh.SetTriangles(
                layeredTriangles[i],
                originalSubmeshCount + i,
                false);
        }

        layeredMesh.RecalculateBounds();

        // Swaps in the generated mesh and materials; RestoreRenderer puts the stored originals
        // back.
        renderer.sharedMesh = layeredMesh;
        renderer.sharedMaterials = newMaterials;

        state.GeneratedMesh = layeredMesh;
        state.GeneratedMaterials = newMaterials;

        int assignedTriangles =
            0;

        for (int i = 0;
            i < layerTriangleCounts.Length;
            i++)
        {
            assignedTriangles +=
                layerTriangleCounts[i];
        }

        Logger.LogInfo(
            "Built layered renderer for " +
            definition.SuitName +
            " / " +
            renderer.name +
            ": " +
            assignedTriangles +
            " triangle(s) assigned to advanced layers.");

        for (int i = 0;
            i < loadedLayers.Count;
            i++)
        {
            Logger.LogInfo(
                "  Layer " +
                loadedLayers[i].Definition.Name +
                ": " +
                layerTriangleCounts[i] +
                " triangle(s)");
        }
    }

    /// <summary>
    /// Returns one entry per triangle, in submesh then index order, holding the index of the first
    /// layer whose mask matches or -1. Layer order in the JSON therefore decides overlaps.
    /// </summary>
    private static int[] BuildTriangleLayerAssignments(
        Mesh mesh,
        Vector2[] uv,
        List<LoadedLayer> layers)
    {
        int triangleCount = 0;

        for (int i = 0; i < mesh.subMeshCount; i++)
            triangleCount += (int)(mesh.GetIndexCount(i) / 3);

        int[] assignments =
            new int[triangleCount];

        for (int i = 0; i < assignments.Length; i++)
            assignments[i] = -1;

        int current = 0;

        for (int subMesh = 0;
            subMesh < mesh.subMeshCount;
            subMesh++)
        {
            int[] triangles =
                mesh.GetTriangles(subMesh);

            for (int i = 0;
                i + 2 < triangles.Length;
                i += 3)
            {
                int index0 = triangles[i];
                int index1 = triangles[i + 1];
                int index2 = triangles[i + 2];

                // A triangle whose vertex indices fall outside the UV array keeps -1, but current
                // still moves forward so later triangles stay aligned.
                if (index0 < 0 ||
                    index1 < 0 ||
                    index2 < 0 ||
                    index0 >= uv.Length ||
                    index1 >= uv.Length ||
                    index2 >= uv.Length)
                {
                    current++;
                    continue;
                }

                Vector2 uv0 = uv[index0];
                Vector2 uv1 = uv[index1];
                Vector2 uv2 = uv[index2];

                for (int layerIndex = 0;
                    layerIndex < layers.Count;
                    layerIndex++)
                {
                    LoadedLayer layer =
                        layers[layerIndex];

                    if (layer.Mask == null)
                        continue;

                    if (TriangleMatchesMask(
                        layer.Mask,
                        uv0,
                        uv1,
                        uv2,
                        layer.Definition.Threshold))
                    {
                        assignments[current] = layerIndex;
                        // Break means the first matching layer wins.
                        break;
                    }
                }

                current++;
            }
        }

        return assignments;
    }

    /// <summary>
    /// Samples the mask at seven points: the three vertices, the three edge midpoints and the
    /// centroid. At least 4 of the 7 must reach the threshold. For example, three vertices and the
    /// centroid passing while all midpoints fail gives exactly 4, which is a match.
    /// </summary>
    private static bool TriangleMatchesMask(
        Texture2D mask,
        Vector2 uv0,
        Vector2 uv1,
        Vector2 uv2,
        float threshold)
    {
        Vector2[] samples =
        {
            uv0,
            uv1,
            uv2,
            Vector2.Lerp(uv0, uv1, 0.5f),
            Vector2.Lerp(uv1, uv2, 0.5f),
            Vector2.Lerp(uv2, uv0, 0.5f),
            (uv0 + uv1 + uv2) / 3f
        };

        int intersections = 0;

        for (int i = 0; i < samples.Length; i++)
        {
            float value = SampleMask(
                mask,
                samples[i]);

            if (value >= threshold)
                intersections++;
        }

        return intersections >= 4;
    }

    /// <summary>
    /// UVs are clamped to 0..1 before sampling, so tiled UVs read the edge pixels. The result is
    /// the brightest RGB channel; for example, (0.2, 0.7, 0.1) gives 0.7, which passes the default
    /// 0.5 threshold.
    /// </summary>
    private static float SampleMask(
        Texture2D texture,
        Vector2 uv)
    {
        float u = Mathf.Clamp01(uv.x);
        float v = Mathf.Clamp01(uv.y);

        Color color =
            texture.GetPixelBilinear(u, v);

        return Mathf.Max(
            color.r,
            Mathf.Max(color.g, color.b));
    }

    /// <summary>
    /// Builds a cloned MoreSuits material and a loaded mask for each usable non-Emissive layer.
    /// Layers with no name, no mask, no resolvable material or a missing mask file are skipped with
    /// a warning where one is logged.
    /// </summary>
    private static List<LoadedLayer> LoadMaterialLayers(
        AdvancedSuitDefinition definition)
    {
        List<LoadedLayer> loaded =
            new List<LoadedLayer>();

        if (definition == null ||
            definition.Layers == null)
        {
            return loaded;
        }

        foreach (AdvancedLayer layer in definition.Layers)
        {
            if (layer == null)
                continue;

            if (string.IsNullOrWhiteSpace(layer.Name))
                continue;

            if (layer.Name.Equals(
                "Emissive",
                StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(layer.Mask))
                continue;

            string materialName = layer.Material;

            // A blank Material falls back only for the layer names Glass and Transparent; any
            // other layer without one is skipped.
            if (string.IsNullOrWhiteSpace(materialName))
            {
                if (layer.Name.Equals(
                    "Glass",
                    StringComparison.OrdinalIgnoreCase))
                {
                    materialName = "MoreMaterials-Glass";
                }
                else if (layer.Name.Equals(
                    "Transparent",
                    StringComparison.OrdinalIgnoreCase))
                {
                    materialName =
                        "MoreMaterials-Transparent";
                }
                else
                {
                    Logger.LogWarning(
                        "Layer '" +
                        layer.Name +
                        "' has no Material specified.");

                    continue;
                }
            }

            Material source =
                FindMoreMaterialsMaterial(
                    materialName);

            if (source == null)
            {
                Logger.LogWarning(
                    "Could not find MoreMaterials material '" +
                    materialName +
                    "' for " +
                    definition.SuitName);

                continue;
            }

            string maskPath =
                FindAdvancedAsset(
                    definition,
                    layer.Mask);

            if (!File.Exists(maskPath))
            {
                Logger.LogWarning(
                    "Layer mask not found: " + maskPath);

                continue;
            }

            Texture2D maskTexture =
                LoadTexture(maskPath);

            if (maskTexture == null)
                continue;

            // The source comes from the MoreSuits list, so it is cloned before its textures are
            // changed.
            Material material =
                UnityEngine.Object.Instantiate(source);

            material.name =
                "BM_Suits_" +
                definition.SuitName +
                "_" +
                layer.Name;

            // The suit's base PNG is loaded again for each layer, so the layer shows the suit's
            // colours. Its BM_Suits_ name lets RestoreRenderer find and destroy it.
            Texture2D baseTexture =
                LoadTexture(
                    definition.BaseTexturePath);

            if (baseTexture != null)
            {
                if (material.HasProperty("_BaseColorMap"))
                {
                    material.SetTexture(
                        "_BaseColorMap",
                        baseTexture);
                }

                if (material.HasProperty("_BaseMap"))
                {
                    material.SetTexture(
                        "_BaseMap",
                        baseTexture);
                }

                material.mainTexture = baseTexture;
            }

            LoadedLayer loadedLayer =
                new LoadedLayer();

            loadedLayer.Definition = layer;
            loadedLayer.Mask = maskTexture;
            loadedLayer.Material = material;

            loaded.Add(loadedLayer);

            Logger.LogInfo(
                "Loaded layer material: " +
                definition.SuitName +
                " -> " +
                layer.Name +
                " -> " +
                materialName);
        }

        return loaded;
    }

    /// <summary>
    /// Restores the same three LOD renderers that ApplyToPlayer rebuilds.
    /// </summary>
    private static void RestorePlayerRenderers(
        PlayerControllerB player)
    {
        if (player == null)
            return;

        SkinnedMeshRenderer[] renderers =
        {
            player.thisPlayerModel,
            player.thisPlayerModelLOD1,
            player.thisPlayerModelLOD2
        };

        foreach (SkinnedMeshRenderer renderer in renderers)
        {
            if (renderer == null)
                continue;

            RestoreRenderer(renderer);
        }
    }

    /// <summary>
    /// Does nothing for a renderer that has no stored state, so calling it on a renderer that was
    /// never changed is harmless.
    /// </summary>
    private static void RestoreRenderer(
        SkinnedMeshRenderer renderer)
    {
        if (renderer == null)
            return;

        int id =
            renderer.GetInstanceID();

        RendererState state;

        if (!rendererStates.TryGetValue(
            id,
            out state))
        {
            return;
        }

        if (state.OriginalMesh != null)
        {
            renderer.sharedMesh =
                state.OriginalMesh;
        }

        if (state.OriginalMaterials != null)
        {
            renderer.sharedMaterials =
                state.OriginalMaterials;
        }

        // Destroys the generated mesh after the original has been put back.
        if (state.GeneratedMesh != null)
            UnityEngine.Object.Destroy(state.GeneratedMesh);

        if (state.GeneratedMaterials != null)
        {
            foreach (Material material in state.GeneratedMaterials)
            {
                if (material == null)
                    continue;

                // Original materials were copied into the generated array, so they are excluded
                // from Destroy; only the cloned layer materials and the base textures that
                // LoadTexture loaded for them are freed.
                bool originalMaterial = false;

                if (state.OriginalMaterials != null)
                {
                    foreach (Material original in
                        state.OriginalMaterials)
                    {
                        if (material == original)
                        {
                            originalMaterial = true;
                            break;
                        }
                    }
                }

                if (!originalMaterial)
                {
                    if (material.mainTexture != null &&
                        material.mainTexture.name.StartsWith("BM_Suits_", StringComparison.Ordinal))
                    {
                        UnityEngine.Object.Destroy(material.mainTexture);
                    }

                    UnityEngine.Object.Destroy(material);
                }
            }
        }

        // The entry is removed last, so the renderer can be rebuilt again later.
        rendererStates.Remove(id);
    }

    /// <summary>
    /// Looks up a material by name in the public static customMaterials collection, found by
    /// reflection. An exact match, ignoring case, wins. Otherwise the last material whose name
    /// starts with the request is returned; for example, asking for "Glass" would return a material
    /// named "GlassTinted".
    /// </summary>
    private static Material FindMoreMaterialsMaterial(
        string requestedName)
    {
        if (string.IsNullOrWhiteSpace(requestedName))
            return null;

        Type moreSuits =
            FindMoreSuitsType();

        if (moreSuits == null)
            return null;

        FieldInfo materialsField =
            moreSuits.GetField(
                "customMaterials",
                BindingFlags.Public |
                BindingFlags.Static);

        if (materialsField == null)
        {
            Logger.LogWarning(
                "MoreSuits.customMaterials was not found.");

            return null;
        }

        object value;

        try
        {
            value =
                materialsField.GetValue(null);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(
                "Could not read MoreSuits.customMaterials: " +
                ex.Message);

            return null;
        }

        // Any enumerable field value works, and items that are not Material are skipped.
        IEnumerable materials =
            value as IEnumerable;

        if (materials == null)
            return null;

        Material partialMatch = null;

        foreach (object itemObject in materials)
        {
            Material material =
                itemObject as Material;

            if (material == null)
                continue;

            if (string.Equals(
                material.name,
                requestedName,
                StringComparison.OrdinalIgnoreCase))
            {
                return material;
            }

            if (material.name.StartsWith(
                requestedName,
                StringComparison.OrdinalIgnoreCase))
            {
                partialMatch = material;
            }
        }

        return partialMatch;
    }

    /// <summary>
    /// Scans every loaded assembly on each call and returns the first type that has a public static
    /// customMaterials field, or null if none has one.
    /// </summary>
    private static Type FindMoreSuitsType()
    {
        Assembly[] assemblies =
            AppDomain.CurrentDomain.GetAssemblies();

        foreach (Assembly assembly in assemblies)
        {
            Type[] types;

            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When an assembly cannot load all its types, the types that did load are still
                // searched.
                types =
                    ex.Types.Where(
                        t => t != null).ToArray();
            }

            foreach (Type type in types)
            {
                if (type == null)
                    continue;

                if (type.GetField(
                    "customMaterials",
                    BindingFlags.Public |
                    BindingFlags.Static) != null)
                {
                    return type;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns a readable RGBA32 texture or null. The 2x2 size is replaced by the image size when
    /// LoadImage succeeds, and the false argument keeps pixel data on the CPU so GetPixelBilinear
    /// can read the mask.
    /// </summary>
    private static Texture2D LoadTexture(string path)
    {
        if (string.IsNullOrWhiteSpace(path) ||
            !File.Exists(path))
        {
            return null;
        }

        try
        {
            byte[] data = File.ReadAllBytes(path);

            Texture2D texture =
                new Texture2D(
                    2,
                    2,
                    TextureFormat.RGBA32,
                    false);

            if (!texture.LoadImage(
                data,
                false))
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }

            // The BM_Suits_ prefix is what RestoreRenderer checks before it destroys a material's
            // mainTexture.
            texture.name =
                "BM_Suits_" +
                Path.GetFileNameWithoutExtension(path);

            texture.filterMode =
                FilterMode.Bilinear;

            // Clamp matches the clamping in SampleMask, so edge lookups do not wrap to the other
            // side of the image.
            texture.wrapMode =
                TextureWrapMode.Clamp;

            // No mipmaps, and the texture stays readable.
            texture.Apply(false, false);

            return texture;
        }
        catch (Exception ex)
        {
            Logger.LogError(
                "Failed loading texture '" +
                path +
                "': " +
                ex.Message);

            return null;
        }
    }

    /// <summary>
    /// Returns the first direct subfolder named Advanced in any case, or null.
    /// </summary>
    private static string FindAdvancedDirectory(
        string suitDirectory)
    {
        string[] directories =
            Directory.GetDirectories(
                suitDirectory,
                "*",
                SearchOption.TopDirectoryOnly);

        foreach (string directory in directories)
        {
            if (Path.GetFileName(directory).Equals(
                "Advanced",
                StringComparison.OrdinalIgnoreCase))
            {
                return directory;
            }
        }

        return null;
    }

    /// <summary>
    /// Resolves the file name against the folder that holds the JSON file, which is the Advanced
    /// folder.
    /// </summary>
    private static string FindAdvancedAsset(
        AdvancedSuitDefinition definition,
        string fileName)
    {
        if (definition == null ||
            string.IsNullOrWhiteSpace(fileName))
        {
            return string.Empty;
        }

        string directory =
            Path.GetDirectoryName(
                definition.JsonPath);

        return Path.Combine(
            directory,
            fileName);
    }

    /// <summary>
    /// Tries the exact path first and then scans the folder's files ignoring case, so "Red.PNG" is
    /// found for "Red.png". It returns null when neither finds a file.
    /// </summary>
    private static string FindCaseInsensitiveFile(
        string directory,
        string expectedName)
    {
        string exact =
            Path.Combine(
                directory,
                expectedName);

        if (File.Exists(exact))
            return exact;

        if (!Directory.Exists(directory))
            return null;

        string[] files =
            Directory.GetFiles(
                directory,
                "*",
                SearchOption.TopDirectoryOnly);

        foreach (string file in files)
        {
            if (Path.GetFileName(file)
                .Equals(
                    expectedName,
                    StringComparison
                        .OrdinalIgnoreCase))
            {
                return file;
            }
        }

        return null;
    }

    /// <summary>
    /// Trims the name and removes one trailing " suit" in any case. For example, " Red Suit " trims
    /// to "Red Suit", its 8 characters lose 5, and the result is "Red". Null and whitespace values
    /// are returned unchanged.
    /// </summary>
    private static string NormalizeSuitName(
        string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return value;

        string normalized =
            value.Trim();

        if (normalized.EndsWith(
            " suit",
            StringComparison.OrdinalIgnoreCase))
        {
            normalized =
                normalized.Substring(
                    0,
                    normalized.Length - 5)
                .TrimEnd();
        }

        return normalized;
    }

    /// <summary>
    /// Needs at least three parts that parse as invariant-culture floats, and gives white
    /// otherwise. For example, "1,0.5,0" gives (1, 0.5, 0, 1), while "1,1" gives white.
    /// </summary>
    private static Color ParseColor(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Color.white;

        string[] parts =
            value.Split(',');

        if (parts.Length < 3)
            return Color.white;

        float r;
        float g;
        float b;
        float a = 1f;

        if (!float.TryParse(
                parts[0].Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out r) ||
            !float.TryParse(
                parts[1].Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out g) ||
            !float.TryParse(
                parts[2].Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out b))
        {
            return Color.white;
        }

        if (parts.Length >= 4)
        {
            // TryParse writes 0 on failure, so it fills a separate value and an unparsable alpha
            // keeps the default of 1.
            float parsedAlpha;

            if (float.TryParse(
                parts[3].Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out parsedAlpha))
            {
                a = parsedAlpha;
            }
        }

        return new Color(r, g, b, a);
    }

    /// <summary>
    /// Copies the values into a list first, because RestoreRenderer removes dictionary entries and
    /// would break enumeration of the dictionary itself.
    /// </summary>
    private static void RestoreAllRenderers()
    {
        List<RendererState> states =
            rendererStates.Values.ToList();

        foreach (RendererState state in states)
        {
            if (state == null)
                continue;

            if (state.Renderer != null)
                RestoreRenderer(state.Renderer);
        }

        rendererStates.Clear();
        // Also deletes any PNG copies still listed, which covers the case where no round started
        // after loading.
        RemoveTemporaryCompatibilityFiles();
    }

    /// <summary>
    /// Postfix on StartOfRound.Start that starts the delayed setup coroutine on the round object,
    /// so it runs on that object.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    private static class StartOfRoundPatch
    {
        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance)
        {
            if (__instance == null)
                return;

            __instance.StartCoroutine(
                InitializeAfterMoreSuits(
                    __instance));
        }
    }

    /// <summary>
    /// Postfix on disconnect that puts every changed renderer back and deletes the temporary files.
    /// Definitions stay loaded.
    /// </summary>
    [HarmonyPatch(
        typeof(GameNetworkManager),
        "Disconnect")]
    private static class DisconnectPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            RestoreAllRenderers();
        }
    }
}

/// <summary>
/// Component added to the plugin's GameObject that records itself as a static instance.
/// </summary>
public class BMSuitsController : MonoBehaviour
{
    private static BMSuitsController _instance;

    public static BMSuitsController Instance => _instance;

    private void Awake()
    {
        // The last instance to run Awake replaces the stored one.
        _instance = this;
        // Keeps the component across scene loads.
        DontDestroyOnLoad(this);

        BM_Suits.Plugin.Log.LogInfo("BMSuitsController is initializing.");
    }
}
