/*
 * Drives the suit sounds through the network: jump clips drawn from a suit's group, suit-up clips
 * on switching, and the named messages that carry both between client and server. xUnit builds a
 * new instance for each test, so the constructor gives every test a fresh host session, while the
 * loaded game stays shared with the collection. The tests fill Host.Payload with a player index, a
 * suit index and a clip index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using Xunit;

/// <summary>
/// Each test starts on a new host session, with the local player in Orange suit, after a new round.
/// </summary>
[Collection("Game")]
public sealed class SoundTests
{
    /// <summary>
    /// These are Orange's jump clips in index order, so a clip's position here is the clip index in
    /// a payload.
    /// </summary>
    private static readonly string[] orangeClips = { "Orange_Jump", "Orange_Jump_1", "Orange_Jump_2" };

    public SoundTests()
    {
        // Shutting down before StartHost gives each test a new host, whatever mode the previous
        // test left running.
        NetworkManager.Singleton.Shutdown();
        NetworkManager.Singleton.StartHost();
        Local.currentSuitID = 0;
        Host.RunRound();
    }

    private static PlayerControllerB Local => Host.Players[0];

    private static UnlockableItem Orange => Host.Unlockables.unlockables[0];

    private static CustomMessagingManager Messaging => NetworkManager.Singleton.CustomMessagingManager;

    [Fact]
    public void RoundGivesASuitWithAJumpGroupItsFirstClip()
    {
        Assert.Equal("Orange_Jump", Orange.jumpAudio.name);
        Assert.Null(Host.Unlockables.unlockables[1].jumpAudio);
    }

    [Fact]
    public void HostJumpsWalkShuffledPassesWithoutRepeatsAndBroadcastWhatPlayed()
    {
        List<string> played = new List<string>();

        for (int jump = 0; jump < 30; jump++)
        {
            Local.Jump_performed();
            played.Add(Local.movementAudio.LastPlayed.name);
            // The host broadcasts each of its own jumps to everyone, with a null target, along
            // with the clip it played.
            SentMessage broadcast = Messaging.Sent.Last();
            Assert.Equal("BM_Suits.Jump.Broadcast", broadcast.Name);
            Assert.Null(broadcast.Target);
            Assert.Equal(Host.Payload(0, 0, Array.IndexOf(orangeClips, played.Last())), broadcast.Payload);
        }

        // Thirty jumps make ten passes of three, and each pass plays every clip exactly once.
        foreach (string[] pass in played.Chunk(3))
        {
            Assert.Equal(orangeClips, pass.OrderBy(name => name, StringComparer.Ordinal));
        }

        // No clip follows itself, even where one pass ends and the next begins.
        for (int jump = 1; jump < played.Count; jump++) Assert.NotEqual(played[jump - 1], played[jump]);

        // A jump by a player other than the local one sends nothing from the host.
        int sent = Messaging.Sent.Count;
        Host.Players[1].currentSuitID = 0;
        Host.Players[1].Jump_performed();
        Assert.Equal(sent, Messaging.Sent.Count);
    }

    [Fact]
    public void ServerForwardsOnlyThePlayersOwnRequestAndAClientIgnoresAnIndexOutsideTheGroup()
    {
        CustomMessagingManager server = Messaging;
        // Only the request from client 2, which owns player 1 here, is rebroadcast and applied;
        // client 1's request for player 1 is dropped.
        server.ReceiveNamedMessage("BM_Suits.Jump.Request", 2, Host.Payload(1, 0, 2));
        server.ReceiveNamedMessage("BM_Suits.Jump.Request", 1, Host.Payload(1, 0, 1));
        Assert.Equal(new[] { new SentMessage("BM_Suits.Jump.Broadcast", null, Host.Payload(1, 0, 2)) }.Select(Describe), server.Sent.Select(Describe));
        Assert.Equal("Orange_Jump_2", Orange.jumpAudio.name);

        NetworkManager.Singleton.Shutdown();
        // As a client, a local jump goes to the server as a request instead of a broadcast.
        NetworkManager.Singleton.StartClient();
        Local.Jump_performed();
        SentMessage request = Messaging.Sent.Single();
        Assert.Equal("BM_Suits.Jump.Request", request.Name);
        Assert.Equal(NetworkManager.ServerClientId, request.Target);

        Messaging.ReceiveNamedMessage("BM_Suits.Jump.Broadcast", 0, Host.Payload(1, 0, 1));
        // Index 3 lies past the three-clip group, so this broadcast is ignored and clip 1 stays.
        Messaging.ReceiveNamedMessage("BM_Suits.Jump.Broadcast", 0, Host.Payload(1, 0, 3));
        Assert.Equal("Orange_Jump_1", Orange.jumpAudio.name);
    }

    [Fact]
    public void SwitchingToAnotherSuitPlaysAndBroadcastsItsSuitUpClipOnceAndTheServerForwardsARemotePlayersSwitch()
    {
        UnlockableSuit green = Host.Rack(1);
        green.SwitchSuitToThis(Local);
        Assert.Equal("Green_SuitUp", Local.movementAudio.LastPlayed.name);
        // Switching to the suit already worn plays and sends nothing more, so exactly one
        // broadcast exists.
        green.SwitchSuitToThis(Local);
        Assert.Equal(new[] { new SentMessage("BM_Suits.SuitUp.Broadcast", null, Host.Payload(0, 1, 0)) }.Select(Describe), Messaging.Sent.Select(Describe));

        // The server plays a remote player's switch on that player and rebroadcasts it with the
        // same payload.
        Messaging.ReceiveNamedMessage("BM_Suits.SuitUp.Request", 2, Host.Payload(1, 1, 0));
        Assert.Equal("Green_SuitUp", Host.Players[1].movementAudio.LastPlayed.name);
        Assert.Equal(Host.Payload(1, 1, 0), Messaging.Sent.Last().Payload);
    }

    private static string Describe(SentMessage message)
    {
        // The payload is shown as hex so that a failed comparison shows which bytes differ.
        return message.Name + " to " + message.Target + ": " + BitConverter.ToString(message.Payload);
    }
}
