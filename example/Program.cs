// The host's part, on the stand-ins in stubs/: plays BepInEx loading BM_Suits.dll and the game
// running a round, then walks through the plug-in's sound and material jobs, printing what each
// step shows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using MoreSuits;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

public static class Host
{
    /// <summary>
    /// The HDRP Lit properties that the plug-in sets on suit and layer materials.
    /// </summary>
    private static readonly string[] litProperties =
    {
        "_BaseColorMap", "_EmissiveColorMap", "_UseEmissiveIntensity", "_EmissiveIntensity", "_EmissiveColor"
    };

    public static readonly UnlockablesList Unlockables = new UnlockablesList();
    public static PlayerControllerB[] Players;

    public static string MoreSuitsDirectory => Path.Combine(AppContext.BaseDirectory, "moresuits");

    public static void Main()
    {
        LoadPlugins();
        SetUpGame();
        PrintSuitTextures("after load");
        RunRound();
        PrintSuitTextures("after the round");

        Step("1. Each suit's jumpAudio");
        foreach (UnlockableItem suit in Unlockables.unlockables)
        {
            Console.WriteLine(suit.unlockableName + ": " + ClipName(suit.jumpAudio));
        }

        Step("2. The local player, in Orange suit, jumps five times");
        for (int i = 0; i < 5; i++) Players[0].Jump_performed();

        Step("3. The local player switches to Green suit, then to Green suit again");
        UnlockableSuit green = Rack(1);
        green.SwitchSuitToThis(Players[0]);
        green.SwitchSuitToThis(Players[0]);
        Rack(0).SwitchSuitToThis(Players[0]);

        Step("4. A jump request for player 1 from client 1, then one from client 2");
        Receive("BM_Suits.Jump.Request", 1, Payload(1, 0, 1));
        Receive("BM_Suits.Jump.Request", 2, Payload(1, 0, 2));

        Step("5. The session restarts as a client; the local player jumps, then two broadcasts arrive");
        NetworkManager.Singleton.Shutdown();
        NetworkManager.Singleton.StartClient();
        Players[0].Jump_performed();
        Receive("BM_Suits.Jump.Broadcast", 0, Payload(1, 0, 2));
        Receive("BM_Suits.Jump.Broadcast", 0, Payload(1, 0, 7));

        Step("Emissive values of the suit materials from moresuits/");
        foreach (UnlockableItem suit in Unlockables.unlockables.Skip(4))
        {
            Material material = suit.suitMaterial;
            Console.WriteLine(
                suit.unlockableName + ": map " + material.GetTexture("_EmissiveColorMap")?.name +
                ", use intensity " + material.GetFloat("_UseEmissiveIntensity") +
                ", intensity " + material.GetFloat("_EmissiveIntensity") +
                ", color " + material.GetColor("_EmissiveColor") +
                ", _EMISSIVE_COLOR_MAP " + material.IsKeywordEnabled("_EMISSIVE_COLOR_MAP"));
        }

        Step("Player renderers");
        PrintRenderers();
        GameNetworkManager.Instance.Disconnect();
        Step("Player renderers after the disconnect");
        PrintRenderers();
    }

    /// <summary>
    /// BepInEx's part: starts More Suits and the plug-ins of the BM_Suits.dll beside this program.
    /// </summary>
    public static void LoadPlugins()
    {
        Chainloader.LoadPlugins(
            typeof(MoreSuitsMod).Assembly,
            Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "BM_Suits.dll")));
    }

    /// <summary>
    /// The game's and More Suits' part before the first round: four suits and one more for each PNG
    /// at the top of moresuits/, More Suits' extra materials, two players (player 0 is local, player
    /// 1 wears the first suit from moresuits/ and, having rejoined, is network client 2), and a host
    /// session.
    /// </summary>
    public static void SetUpGame()
    {
        List<string> suitNames = new List<string> { "Orange suit", "Green suit", "Hazard suit", "Pajama suit" };
        suitNames.AddRange(SuitTextures().Select(Path.GetFileNameWithoutExtension));

        foreach (string suitName in suitNames)
        {
            Unlockables.unlockables.Add(
                new UnlockableItem { unlockableName = suitName, suitMaterial = new Material(suitName, litProperties) });
        }

        MoreSuitsMod.customMaterials.Add(new Material("MoreMaterials-Glass", litProperties));
        MoreSuitsMod.customMaterials.Add(new Material("MoreMaterials-Transparent", litProperties));
        Players = new PlayerControllerB[] { CreatePlayer(0, 0), CreatePlayer(1, 4) };
        Players[1].actualClientId = 2;
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = Players[0];
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
    }

    /// <summary>
    /// Adds a new round over the same suits and players; it starts on the next frame.
    /// </summary>
    public static void StartRound()
    {
        StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.unlockablesList = Unlockables;
        round.allPlayerScripts = Players;
    }

    /// <summary>
    /// Starts a round and runs frames until the plug-in's round coroutines have ended.
    /// </summary>
    public static void RunRound()
    {
        StartRound();
        while (PlayerLoop.RunFrame())
        {
        }
    }

    public static UnlockableSuit Rack(int suitId)
    {
        UnlockableSuit rack = new GameObject(Unlockables.unlockables[suitId].unlockableName + " rack").AddComponent<UnlockableSuit>();
        rack.suitID = suitId;
        return rack;
    }

    /// <summary>
    /// The payload of the plug-in's messages: player, suit and clip index.
    /// </summary>
    public static byte[] Payload(ulong playerId, int suitId, int clipIndex)
    {
        using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp))
        {
            writer.WriteValueSafe(playerId);
            writer.WriteValueSafe(suitId);
            writer.WriteValueSafe(clipIndex);
            return writer.ToArray();
        }
    }

    public static SkinnedMeshRenderer[] Renderers(PlayerControllerB player)
    {
        return new SkinnedMeshRenderer[] { player.thisPlayerModel, player.thisPlayerModelLOD1, player.thisPlayerModelLOD2 };
    }

    private static PlayerControllerB CreatePlayer(ulong clientId, int suitId)
    {
        GameObject body = new GameObject("Player " + clientId);
        PlayerControllerB player = body.AddComponent<PlayerControllerB>();
        player.playerClientId = clientId;
        player.currentSuitID = suitId;
        player.movementAudio = body.AddComponent<AudioSource>();
        Mesh mesh = CreateGridMesh();
        Material material = new Material("Player " + clientId + " body", litProperties);
        player.thisPlayerModel = CreateRenderer(body.name + " LOD0", mesh, material);
        player.thisPlayerModelLOD1 = CreateRenderer(body.name + " LOD1", mesh, material);
        player.thisPlayerModelLOD2 = CreateRenderer(body.name + " LOD2", mesh, material);
        return player;
    }

    private static SkinnedMeshRenderer CreateRenderer(string name, Mesh mesh, Material material)
    {
        SkinnedMeshRenderer renderer = new GameObject(name).AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = mesh;
        renderer.sharedMaterials = new Material[] { material };
        return renderer;
    }

    /// <summary>
    /// A grid of 8 x 8 quads over UV 0..1, two triangles each, in one submesh.
    /// </summary>
    private static Mesh CreateGridMesh()
    {
        const int cells = 8;
        const int corners = cells + 1;
        Mesh mesh = new Mesh { name = "Player body" };
        mesh.uv = Enumerable.Range(0, corners * corners)
            .Select(i => new Vector2(i % corners / (float)cells, i / corners / (float)cells))
            .ToArray();
        List<int> triangles = new List<int>();

        for (int row = 0; row < cells; row++)
        {
            for (int column = 0; column < cells; column++)
            {
                int corner = row * corners + column;
                triangles.AddRange(new int[] { corner, corner + corners, corner + 1, corner + 1, corner + corners, corner + corners + 1 });
            }
        }

        mesh.subMeshCount = 1;
        mesh.SetTriangles(triangles, 0, true);
        return mesh;
    }

    /// <summary>
    /// The PNGs at the top of moresuits/, in name order.
    /// </summary>
    private static IEnumerable<string> SuitTextures()
    {
        return Directory.Exists(MoreSuitsDirectory)
            ? Directory.GetFiles(MoreSuitsDirectory, "*.png").OrderBy(path => path)
            : Enumerable.Empty<string>();
    }

    private static void PrintSuitTextures(string when)
    {
        Console.WriteLine("PNGs at the top of moresuits/ " + when + ": " + string.Join(", ", SuitTextures().Select(Path.GetFileName)));
    }

    private static void PrintRenderers()
    {
        foreach (SkinnedMeshRenderer renderer in Players.SelectMany(Renderers))
        {
            IEnumerable<string> subMeshes = Enumerable.Range(0, renderer.sharedMesh.subMeshCount).Select(
                i => renderer.sharedMesh.GetIndexCount(i) / 3 + " triangle(s) with " + renderer.sharedMaterials[i].name);
            Console.WriteLine(renderer.name + ": " + string.Join("; ", subMeshes));
        }
    }

    /// <summary>
    /// Hands a peer's message to this session's handlers, then prints Orange suit's jumpAudio.
    /// </summary>
    private static void Receive(string messageName, ulong senderClientId, byte[] payload)
    {
        NetworkManager.Singleton.CustomMessagingManager.ReceiveNamedMessage(messageName, senderClientId, payload);
        Console.WriteLine("Orange suit jumpAudio: " + ClipName(Unlockables.unlockables[0].jumpAudio));
    }

    private static string ClipName(AudioClip clip) => clip == null ? "none" : clip.name;

    private static void Step(string title)
    {
        Console.WriteLine();
        Console.WriteLine("== " + title);
    }
}
