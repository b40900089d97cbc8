// Stand-in for the game's own classes that the plug-in reads and patches: the round with its
// unlockables and players, the suit racks, and the game's network manager. The five patched methods
// keep the game's names and are never inlined, so Harmony's patches always run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public int currentSuitID;
        public AudioSource movementAudio;
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelLOD1;
        public SkinnedMeshRenderer thisPlayerModelLOD2;

        /// <summary>
        /// Plays the current suit's jump sound on the player's movement audio.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump_performed()
        {
            movementAudio.PlayOneShot(StartOfRound.Instance.unlockablesList.unlockables[currentSuitID].jumpAudio);
        }
    }
}

public class UnlockableItem
{
    public string unlockableName;
    public Material suitMaterial;
    public AudioClip jumpAudio;
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;

    public UnlockablesList unlockablesList;
    public PlayerControllerB[] allPlayerScripts;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Console.WriteLine("[Game] The round starts.");
    }
}

public class UnlockableSuit : MonoBehaviour
{
    public int suitID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchSuitToThis(PlayerControllerB playerWhoTriggered = null)
    {
        PlayerControllerB player = playerWhoTriggered ?? GameNetworkManager.Instance.localPlayerController;
        player.currentSuitID = suitID;
        SwitchSuitClientRpc((int)player.playerClientId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchSuitClientRpc(int playerID)
    {
        Console.WriteLine("[Game] Player " + playerID + " wears suit " + suitID + ".");
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect()
    {
        NetworkManager.Singleton.Shutdown();
        Console.WriteLine("[Game] Disconnected.");
    }
}
