/*
 * Gives suits custom jump and suit-up sounds loaded from audio files in the plugin's sounds
 * folder, and keeps the chosen clip in step across networked players. At startup the folder is
 * scanned into per-suit path lists; when a round starts, those files are loaded as AudioClips into
 * shuffled groups keyed by suit name. When the local player jumps or switches suit, a Harmony
 * prefix picks the next index from that suit's group and sends it to the server, which checks the
 * sender and rebroadcasts it so every peer resolves the same index in its own group. Jump picks
 * replace the suit's shared jumpAudio, while suit-up picks are played once from the target
 * player's movement audio. Only indices travel over the network, so peers agree on a clip only
 * when they hold the same files.
 */
#pragma warning disable CS0618
#pragma warning disable CS1587

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;

namespace BM_Suits
{
    internal static class SuitAudio
    {
        /// <summary>
        /// Holds the loaded clips for one suit and event and hands out indices in shuffled order,
        /// so every clip plays once per cycle before any repeats. Shuffle state is local to each
        /// peer; only the peer that picks advances its queue, and remote peers just look up the
        /// index they receive.
        /// </summary>
        private sealed class SoundGroup
        {
            internal readonly List<AudioClip> Clips = new List<AudioClip>();
            private readonly Queue<int> shuffleQueue = new Queue<int>();
            /// <summary>
            /// Index returned by the latest GetNextIndex, or -1 before any pick; RebuildShuffle
            /// reads it to keep a new cycle from opening with the same clip.
            /// </summary>
            private int lastPlayedIndex = -1;

            internal int Count => Clips.Count;

            internal void Add(AudioClip clip)
            {
                if (clip != null) Clips.Add(clip);
            }

            /// <summary>
            /// Gives null for an out-of-range index, which covers a received index larger than this
            /// peer's group.
            /// </summary>
            internal AudioClip GetClip(int index)
            {
                return index >= 0 && index < Clips.Count ? Clips[index] : null;
            }

            /// <summary>
            /// Returns -1 for an empty group and 0 for a single clip without touching the queue;
            /// otherwise it dequeues, refilling with a fresh permutation once the previous cycle is
            /// used up.
            /// </summary>
            internal int GetNextIndex()
            {
                if (Clips.Count == 0) return -1;
                if (Clips.Count == 1)
                {
                    lastPlayedIndex = 0;
                    return 0;
                }

                if (shuffleQueue.Count == 0) RebuildShuffle();
                int picked = shuffleQueue.Dequeue();
                lastPlayedIndex = picked;
                return picked;
            }

            /// <summary>
            /// First clip in sorted path order; used as each suit's default jumpAudio before anyone
            /// has jumped.
            /// </summary>
            internal AudioClip First => Clips.Count > 0 ? Clips[0] : null;

            /// <summary>
            /// Builds a Fisher–Yates permutation of 0..Count-1 with Unity's random generator and
            /// enqueues it as the next cycle.
            /// </summary>
            private void RebuildShuffle()
            {
                List<int> indices = new List<int>();
                for (int i = 0; i < Clips.Count; i++) indices.Add(i);

                for (int i = indices.Count - 1; i > 0; i--)
                {
                    // The int overload of Range excludes its upper bound, so other falls in 0..i
                    // inclusive.
                    int other = UnityEngine.Random.Range(0, i + 1);
                    int temporary = indices[i];
                    indices[i] = indices[other];
                    indices[other] = temporary;
                }

                // Avoid obvious repeats at the round/cycle boundary.
                if (lastPlayedIndex >= 0 && indices.Count > 1 && indices[0] == lastPlayedIndex)
                {
                    // Swaps the first entry with a random later one; with 3 clips, last played 2
                    // and a new order [2,0,1], position 0 swaps with 1 or 2, giving [0,2,1] or
                    // [1,0,2].
                    int other = UnityEngine.Random.Range(1, indices.Count);
                    int temporary = indices[0];
                    indices[0] = indices[other];
                    indices[other] = temporary;
                }

                foreach (int index in indices) shuffleQueue.Enqueue(index);
            }
        }

        private static ManualLogSource Logger => Plugin.Log;

        /// <summary>
        /// File paths per suit name, filled at plugin load; keys compare case-insensitively, so
        /// Orange_Jump.ogg and orange_jump.wav land in one group.
        /// </summary>
        private static readonly Dictionary<string, List<string>> jumpSoundPaths =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, List<string>> suitUpSoundPaths =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loaded clips per suit name, rebuilt on each StartOfRound.Start; a suit appears here only
        /// if at least one of its files loaded.
        /// </summary>
        private static readonly Dictionary<string, SoundGroup> jumpSounds =
            new Dictionary<string, SoundGroup>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, SoundGroup> suitUpSounds =
            new Dictionary<string, SoundGroup>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Entries are only aged out by PrunePending; nothing adds to these lists.
        /// </summary>
        private sealed class PendingSuitUpSelection
        {
            internal ulong PlayerId;
            internal int SuitId;
            internal int ClipIndex;
            internal float Time;
        }

        private sealed class PendingSuitRpc
        {
            internal ulong PlayerId;
            internal int SuitId;
            internal float Time;
        }

        private static readonly List<PendingSuitUpSelection> pendingSuitUpSelections =
            new List<PendingSuitUpSelection>();
        private static readonly List<PendingSuitRpc> pendingSuitRpcs = new List<PendingSuitRpc>();

        /// <summary>
        /// A Request goes from a client to the server, a Broadcast from the server to all clients;
        /// each carries a ulong player id, an int suit id and an int clip index, written and read
        /// in that order.
        /// </summary>
        private const string JumpRequestMessage = "BM_Suits.Jump.Request";
        private const string JumpBroadcastMessage = "BM_Suits.Jump.Broadcast";
        private const string SuitUpRequestMessage = "BM_Suits.SuitUp.Request";
        private const string SuitUpBroadcastMessage = "BM_Suits.SuitUp.Broadcast";
        /// <summary>
        /// Age in seconds, measured against Time.time, after which PrunePending drops a pending
        /// entry.
        /// </summary>
        private const float PendingEventLifetime = 5f;

        // Strict: Name_Jump.ext or Name_Jump_1.ext, Name_SuitUp.ext or Name_SuitUp_1.ext.
        private static readonly Regex soundFilePattern = new Regex(
            @"^(.*)_(Jump|SuitUp)(?:_(\d+))?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Manager the handlers were last bound to; comparing against it lets
        /// RegisterNetworkHandlers be called before every send yet bind only once per
        /// CustomMessagingManager instance, and again when a new instance appears.
        /// </summary>
        private static CustomMessagingManager registeredMessagingManager;

        /// <summary>
        /// Only collects file paths; clips load later in LoadSoundsForRound, once a StartOfRound
        /// exists to run the coroutine.
        /// </summary>
        internal static void Initialize()
        {
            ScanSoundDirectory();
        }

        /// <summary>
        /// Rescans from scratch, so a second call drops earlier results. A missing folder is
        /// created and the scan ends with both path maps empty and nothing logged.
        /// </summary>
        private static void ScanSoundDirectory()
        {
            jumpSoundPaths.Clear();
            suitUpSoundPaths.Clear();

            if (!Directory.Exists(Plugin.SoundsDirectory))
            {
                Directory.CreateDirectory(Plugin.SoundsDirectory);
                return;
            }

            string[] files = Directory.GetFiles(
                Plugin.SoundsDirectory,
                "*.*",
                SearchOption.TopDirectoryOnly);

            // Sorting fixes the clip order within each group, and indices sent over the network
            // refer to that order. It is plain text order, so Name_Jump_10 comes before
            // Name_Jump_2.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);

            int jumpCount = 0;
            int suitUpCount = 0;

            foreach (string file in files)
            {
                // Skips files whose extension is not .ogg, .wav or .mp3 before any name matching.
                if (GetAudioType(file) == AudioType.UNKNOWN) continue;

                string fileName = Path.GetFileNameWithoutExtension(file);
                // Matches the name without extension; the greedy first group takes everything
                // before the last _Jump or _SuitUp, so My_Orange_SuitUp_3 yields suit My_Orange
                // and event SuitUp. The trailing number is optional and is not read.
                Match match = soundFilePattern.Match(fileName);
                if (!match.Success) continue;

                string suitName = match.Groups[1].Value;
                string eventName = match.Groups[2].Value;

                // The pattern admits only Jump or SuitUp, so anything that is not Jump is SuitUp.
                if (eventName.Equals("Jump", StringComparison.OrdinalIgnoreCase))
                {
                    AddPath(jumpSoundPaths, suitName, file);
                    jumpCount++;
                }
                else
                {
                    AddPath(suitUpSoundPaths, suitName, file);
                    suitUpCount++;
                }
            }

            SortGroups(jumpSoundPaths);
            SortGroups(suitUpSoundPaths);

            Logger.LogInfo(
                "Found " + jumpSoundPaths.Count + " Jump group(s), " +
                jumpCount + " clip(s).");
            Logger.LogInfo(
                "Found " + suitUpSoundPaths.Count + " SuitUp group(s), " +
                suitUpCount + " clip(s).");
        }

        /// <summary>
        /// Appends path to the list for key, creating the list on first use.
        /// </summary>
        private static void AddPath(
            Dictionary<string, List<string>> dictionary,
            string key,
            string path)
        {
            List<string> paths;

            if (!dictionary.TryGetValue(key, out paths))
            {
                paths = new List<string>();
                dictionary[key] = paths;
            }

            paths.Add(path);
        }

        private static void SortGroups(Dictionary<string, List<string>> dictionary)
        {
            foreach (List<string> paths in dictionary.Values)
            {
                paths.Sort(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Returns without binding while no NetworkManager or messaging manager exists; the next
        /// send or round start tries again.
        /// </summary>
        private static void RegisterNetworkHandlers()
        {
            NetworkManager manager = NetworkManager.Singleton;

            if (manager == null || manager.CustomMessagingManager == null) return;

            CustomMessagingManager messaging = manager.CustomMessagingManager;

            if (registeredMessagingManager == messaging) return;

            registeredMessagingManager = messaging;

            // Clears any handler already bound to these names before binding this class's
            // handlers.
            TryUnregister(messaging, JumpRequestMessage);
            TryUnregister(messaging, JumpBroadcastMessage);
            TryUnregister(messaging, SuitUpRequestMessage);
            TryUnregister(messaging, SuitUpBroadcastMessage);

            messaging.RegisterNamedMessageHandler(
                JumpRequestMessage,
                HandleJumpRequest);

            messaging.RegisterNamedMessageHandler(
                JumpBroadcastMessage,
                HandleJumpBroadcast);

            messaging.RegisterNamedMessageHandler(
                SuitUpRequestMessage,
                HandleSuitUpRequest);

            messaging.RegisterNamedMessageHandler(
                SuitUpBroadcastMessage,
                HandleSuitUpBroadcast);

            Logger.LogInfo("BM_Suits network handlers registered.");
        }

        /// <summary>
        /// Swallows every exception so unregistering a name that has no handler does not stop the
        /// registration sequence.
        /// </summary>
        private static void TryUnregister(CustomMessagingManager manager, string name)
        {
            try
            {
                manager.UnregisterNamedMessageHandler(name);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on the round's coroutine runner: waits one frame, empties both clip maps, then
        /// loads every listed file. Until it finishes, lookups find no group, so jump and suit-up
        /// picks for those suits return early.
        /// </summary>
        private static IEnumerator LoadSoundsForRound(StartOfRound round)
        {
            yield return null;

            jumpSounds.Clear();
            suitUpSounds.Clear();

            foreach (KeyValuePair<string, List<string>> entry in jumpSoundPaths)
            {
                SoundGroup group = new SoundGroup();

                foreach (string path in entry.Value)
                {
                    AudioClip clip = null;

                    // Waiting on the nested coroutine keeps loads sequential and ensures the
                    // callback has set clip before the next line reads it.
                    yield return round.StartCoroutine(
                        LoadAudioClip(path, result => { clip = result; }));

                    // Failed loads are left out, so indices count only clips that loaded; with
                    // Orange_Jump_1 failing and _2 and _3 loading, index 0 means _2.
                    if (clip != null) group.Add(clip);
                }

                // Groups with no loaded clip are not stored, so their suits miss every TryGetValue
                // as if they had no sounds.
                if (group.Count > 0)
                {
                    jumpSounds[entry.Key] = group;
                }
            }

            // Same procedure for suit-up clips.
            foreach (KeyValuePair<string, List<string>> entry in suitUpSoundPaths)
            {
                SoundGroup group = new SoundGroup();

                foreach (string path in entry.Value)
                {
                    AudioClip clip = null;

                    yield return round.StartCoroutine(
                        LoadAudioClip(path, result => { clip = result; }));

                    if (clip != null) group.Add(clip);
                }

                if (group.Count > 0)
                {
                    suitUpSounds[entry.Key] = group;
                }
            }

            // Runs after all groups exist, so each suit starts with its first jump clip before any
            // player has jumped.
            AssignInitialJumpAudio(round);

            Logger.LogInfo(
                "Audio ready: " +
                jumpSounds.Count + " Jump group(s) / " + CountClips(jumpSounds) + " clip(s), " +
                suitUpSounds.Count + " SuitUp group(s) / " + CountClips(suitUpSounds) + " clip(s).");
        }

        private static int CountClips(Dictionary<string, SoundGroup> groups)
        {
            int count = 0;
            foreach (SoundGroup group in groups.Values) count += group.Count;
            return count;
        }

        /// <summary>
        /// Sets jumpAudio on every unlockable whose normalized name has a jump group; others keep
        /// their existing jumpAudio.
        /// </summary>
        private static void AssignInitialJumpAudio(StartOfRound round)
        {
            if (round.unlockablesList == null || round.unlockablesList.unlockables == null) return;

            foreach (UnlockableItem unlockable in round.unlockablesList.unlockables)
            {
                if (unlockable == null) continue;

                SoundGroup group;
                if (!jumpSounds.TryGetValue(NormalizeSuitName(unlockable.unlockableName), out group))
                {
                    continue;
                }

                if (group.First != null)
                {
                    unlockable.jumpAudio = group.First;
                }
            }
        }

        /// <summary>
        /// Picks the next shuffled index for the current suit and sets it on the shared
        /// UnlockableItem at once, so the jump in progress uses it, then sends the index so other
        /// peers set the same clip.
        /// </summary>
        private static void ChooseJumpSound(PlayerControllerB player)
        {
            UnlockableItem unlockable = GetUnlockable(player.currentSuitID);
            if (unlockable == null) return;

            SoundGroup group;
            if (!jumpSounds.TryGetValue(NormalizeSuitName(unlockable.unlockableName), out group))
            {
                return;
            }

            int index = group.GetNextIndex();
            if (index < 0) return;

            AudioClip clip = group.GetClip(index);
            if (clip == null) return;

            unlockable.jumpAudio = clip;
            SendJumpSelection(player.playerClientId, player.currentSuitID, index);
        }

        /// <summary>
        /// The server or host broadcasts directly, while a client sends a request to the server
        /// instead. Nothing is sent while the NetworkManager is not listening, so offline picks
        /// stay local.
        /// </summary>
        private static void SendJumpSelection(ulong playerId, int suitId, int clipIndex)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening) return;

            RegisterNetworkHandlers();

            if (manager.IsServer)
            {
                BroadcastJumpSelection(playerId, suitId, clipIndex);
                return;
            }

            // Payload is 16 bytes (8 for the ulong, 4 for each int), within the 32-byte buffer;
            // the using block disposes the Temp allocation after the send.
            using (FastBufferWriter writer = new FastBufferWriter(32, Allocator.Temp))
            {
                writer.WriteValueSafe(playerId);
                writer.WriteValueSafe(suitId);
                writer.WriteValueSafe(clipIndex);

                manager.CustomMessagingManager.SendNamedMessage(
                    JumpRequestMessage,
                    NetworkManager.ServerClientId,
                    writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Reads fields in the order SendJumpSelection writes them. Requests arriving on a peer
        /// that is not the server are ignored.
        /// </summary>
        private static void HandleJumpRequest(ulong sender, FastBufferReader reader)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;

            reader.ReadValueSafe(out ulong playerId);
            reader.ReadValueSafe(out int suitId);
            reader.ReadValueSafe(out int clipIndex);

            // The server forwards only requests where the sender is the network client of the
            // player in that slot.
            PlayerControllerB player = GetPlayer(playerId);
            if (player == null || sender != player.actualClientId) return;

            BroadcastJumpSelection(playerId, suitId, clipIndex);
        }

        /// <summary>
        /// Sends to every client; when the server is also a client (a host), it first applies the
        /// selection to its own unlockable.
        /// </summary>
        private static void BroadcastJumpSelection(ulong playerId, int suitId, int clipIndex)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer) return;

            if (manager.IsClient)
            {
                ApplyJumpSelection(suitId, clipIndex);
            }

            using (FastBufferWriter writer = new FastBufferWriter(32, Allocator.Temp))
            {
                writer.WriteValueSafe(playerId);
                writer.WriteValueSafe(suitId);
                writer.WriteValueSafe(clipIndex);

                manager.CustomMessagingManager.SendNamedMessageToAll(
                    JumpBroadcastMessage,
                    writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Runs on every receiver; the player id is read to advance the reader, but only the suit
        /// id and index decide the clip.
        /// </summary>
        private static void HandleJumpBroadcast(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong playerId);
            reader.ReadValueSafe(out int suitId);
            reader.ReadValueSafe(out int clipIndex);

            ApplyJumpSelection(suitId, clipIndex);
        }

        /// <summary>
        /// Looks the index up in this peer's own group for the suit; a missing group or an
        /// out-of-range index leaves jumpAudio unchanged.
        /// </summary>
        private static void ApplyJumpSelection(int suitId, int clipIndex)
        {
            UnlockableItem unlockable = GetUnlockable(suitId);
            if (unlockable == null) return;

            SoundGroup group;
            if (!jumpSounds.TryGetValue(NormalizeSuitName(unlockable.unlockableName), out group))
            {
                return;
            }

            AudioClip clip = group.GetClip(clipIndex);
            if (clip != null) unlockable.jumpAudio = clip;
        }

        /// <summary>
        /// Nothing plays here: ApplySuitUpSelection plays the sound when the selection comes back,
        /// directly on a host or through the broadcast message on a client. suitId is the suit
        /// being switched to, not the one still worn.
        /// </summary>
        private static void ChooseSuitUpSound(PlayerControllerB player, int suitId)
        {
            UnlockableItem unlockable = GetUnlockable(suitId);
            if (unlockable == null) return;

            SoundGroup group;
            if (!suitUpSounds.TryGetValue(NormalizeSuitName(unlockable.unlockableName), out group))
            {
                return;
            }

            int index = group.GetNextIndex();
            if (index < 0) return;

            SendSuitUpSelection(player.playerClientId, suitId, index);
        }

        /// <summary>
        /// Same routing as SendJumpSelection, using the suit-up message names.
        /// </summary>
        private static void SendSuitUpSelection(ulong playerId, int suitId, int clipIndex)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening) return;

            RegisterNetworkHandlers();

            if (manager.IsServer)
            {
                BroadcastSuitUpSelection(playerId, suitId, clipIndex);
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(32, Allocator.Temp))
            {
                writer.WriteValueSafe(playerId);
                writer.WriteValueSafe(suitId);
                writer.WriteValueSafe(clipIndex);

                manager.CustomMessagingManager.SendNamedMessage(
                    SuitUpRequestMessage,
                    NetworkManager.ServerClientId,
                    writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Same check as HandleJumpRequest: only the server acts, and only when the sender matches
        /// the player's actualClientId.
        /// </summary>
        private static void HandleSuitUpRequest(ulong sender, FastBufferReader reader)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;

            reader.ReadValueSafe(out ulong playerId);
            reader.ReadValueSafe(out int suitId);
            reader.ReadValueSafe(out int clipIndex);

            PlayerControllerB player = GetPlayer(playerId);
            if (player == null || sender != player.actualClientId) return;

            BroadcastSuitUpSelection(playerId, suitId, clipIndex);
        }

        /// <summary>
        /// Unlike the jump broadcast, it applies locally whether or not the server is also a
        /// client, then sends to all clients.
        /// </summary>
        private static void BroadcastSuitUpSelection(ulong playerId, int suitId, int clipIndex)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer) return;

            ApplySuitUpSelection(playerId, suitId, clipIndex);

            using (FastBufferWriter writer = new FastBufferWriter(32, Allocator.Temp))
            {
                writer.WriteValueSafe(playerId);
                writer.WriteValueSafe(suitId);
                writer.WriteValueSafe(clipIndex);

                manager.CustomMessagingManager.SendNamedMessageToAll(
                    SuitUpBroadcastMessage,
                    writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        private static void HandleSuitUpBroadcast(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong playerId);
            reader.ReadValueSafe(out int suitId);
            reader.ReadValueSafe(out int clipIndex);

            ApplySuitUpSelection(playerId, suitId, clipIndex);
        }

        /// <summary>
        /// Plays the chosen clip once on the movement AudioSource of the player whose
        /// playerClientId matches; a missing player, AudioSource, unlockable, group or clip ends it
        /// silently.
        /// </summary>
        private static void ApplySuitUpSelection(ulong playerId, int suitId, int clipIndex)
        {
            PlayerControllerB target = GetPlayer(playerId);
            if (target == null || target.movementAudio == null) return;

            UnlockableItem unlockable = GetUnlockable(suitId);
            if (unlockable == null) return;

            SoundGroup group;
            if (!suitUpSounds.TryGetValue(NormalizeSuitName(unlockable.unlockableName), out group))
            {
                return;
            }

            AudioClip clip = group.GetClip(clipIndex);
            if (clip == null) return;

            target.movementAudio.PlayOneShot(clip);
        }

        /// <summary>
        /// Linear search of allPlayerScripts by playerClientId; returns null when no round exists
        /// or no slot matches.
        /// </summary>
        private static PlayerControllerB GetPlayer(ulong playerId)
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
            {
                return null;
            }

            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player != null && player.playerClientId == playerId)
                {
                    return player;
                }
            }

            return null;
        }

        /// <summary>
        /// Suit ids are indices into the round's unlockables list; a negative or out-of-range id,
        /// or a missing list, gives null.
        /// </summary>
        private static UnlockableItem GetUnlockable(int suitId)
        {
            if (StartOfRound.Instance == null ||
                StartOfRound.Instance.unlockablesList == null ||
                StartOfRound.Instance.unlockablesList.unlockables == null)
            {
                return null;
            }

            List<UnlockableItem> unlockables = StartOfRound.Instance.unlockablesList.unlockables;

            if (suitId < 0 || suitId >= unlockables.Count) return null;

            return unlockables[suitId];
        }

        /// <summary>
        /// Walks each list backwards so RemoveAt does not shift entries not yet visited. The age
        /// test is strict: an entry stamped at 10.0 survives at 15.0 and is removed at 15.1.
        /// </summary>
        private static void PrunePending()
        {
            float now = Time.time;

            for (int i = pendingSuitUpSelections.Count - 1; i >= 0; i--)
            {
                if (now - pendingSuitUpSelections[i].Time > PendingEventLifetime)
                {
                    pendingSuitUpSelections.RemoveAt(i);
                }
            }

            for (int i = pendingSuitRpcs.Count - 1; i >= 0; i--)
            {
                if (now - pendingSuitRpcs[i].Time > PendingEventLifetime)
                {
                    pendingSuitRpcs.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Loads one file through UnityWebRequestMultimedia and calls callback once on each exit:
        /// null for an unknown extension or a failed request, otherwise the decoded clip, named
        /// after the file.
        /// </summary>
        private static IEnumerator LoadAudioClip(string path, Action<AudioClip> callback)
        {
            AudioType type = GetAudioType(path);
            if (type == AudioType.UNKNOWN)
            {
                callback(null);
                yield break;
            }

            // Turns the absolute local path into a file URI for UnityWebRequest.
            string uri = new Uri(path).AbsoluteUri;

            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(uri, type))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    callback(null);
                    yield break;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);

                if (clip != null)
                {
                    clip.name = Path.GetFileNameWithoutExtension(path);
                }

                callback(clip);
            }
        }

        /// <summary>
        /// Matches the extension case-insensitively, so .OGG and .ogg both give OGGVORBIS; anything
        /// else is UNKNOWN, which both the scan and the loader skip.
        /// </summary>
        private static AudioType GetAudioType(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".ogg":
                    return AudioType.OGGVORBIS;
                case ".wav":
                    return AudioType.WAV;
                case ".mp3":
                    return AudioType.MPEG;
                default:
                    return AudioType.UNKNOWN;
            }
        }

        /// <summary>
        /// Makes in-game suit names match file prefixes: trims, then drops one trailing " suit"
        /// word, so "  Orange Suit " becomes "Orange" while "Orange" stays as it is. Null or blank
        /// names come back unchanged.
        /// </summary>
        private static string NormalizeSuitName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return value;

            string name = value.Trim();

            if (name.EndsWith(" suit", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - 5).TrimEnd();
            }

            return name;
        }

        /// <summary>
        /// Each round start binds the handlers to the current network session and reloads all clips
        /// on the round object.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        private static class StartOfRoundPatch
        {
            [HarmonyPostfix]
            private static void Postfix(StartOfRound __instance)
            {
                if (__instance == null) return;

                RegisterNetworkHandlers();
                __instance.StartCoroutine(LoadSoundsForRound(__instance));
            }
        }

        /// <summary>
        /// Picks the next Jump clip for the local player's suit before Jump_performed runs.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
        private static class JumpPatch
        {
            [HarmonyPrefix]
            private static void Prefix(PlayerControllerB __instance)
            {
                if (__instance == null) return;

                // Only the local player picks; remote players' jump clips arrive through
                // HandleJumpBroadcast.
                if (GameNetworkManager.Instance == null ||
                    GameNetworkManager.Instance.localPlayerController != __instance)
                {
                    return;
                }

                ChooseJumpSound(__instance);
            }
        }

        /// <summary>
        /// Picks a SuitUp clip when the local player switches to a different suit.
        /// </summary>
        [HarmonyPatch(typeof(UnlockableSuit), "SwitchSuitToThis")]
        private static class SuitSwitchPatch
        {
            [HarmonyPrefix]
            private static void Prefix(UnlockableSuit __instance, PlayerControllerB playerWhoTriggered)
            {
                if (__instance == null) return;

                PlayerControllerB player = playerWhoTriggered;

                // Falls back to the local player when the game passes no triggering player.
                if (player == null && GameNetworkManager.Instance != null)
                {
                    player = GameNetworkManager.Instance.localPlayerController;
                }

                if (player == null) return;

                if (GameNetworkManager.Instance == null ||
                    GameNetworkManager.Instance.localPlayerController != player)
                {
                    return;
                }

                // As a prefix this runs before the switch, so currentSuitID is still the worn
                // suit; choosing the suit already worn plays nothing.
                if (player.currentSuitID == __instance.suitID) return;

                ChooseSuitUpSound(player, __instance.suitID);
            }
        }

        [HarmonyPatch(typeof(UnlockableSuit), "SwitchSuitClientRpc")]
        private static class SuitSwitchRpcPatch
        {
            /// <summary>
            /// Ages out pending entries each time a suit-switch RPC runs.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(int playerID)
            {
                PrunePending();
            }
        }
    }
}
