using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using UnityEngine;
using SNetwork;
using Steamworks;

using BepInEx.Unity.IL2CPP;

namespace SolnoNor
{
    /// <summary>
    /// Follows the four lobby slots and carries the core's messages: the availability notice, the
    /// info request with its chunked mod list answer, and heartbeats with their echoes.
    /// </summary>
    public class Network_Manager : MonoBehaviour {
        public const uint maxAllowedIndex = 64;
        // A mod list chunk holds ';'-joined entries and stays under this length unless one entry is longer.
        public const int chunkSize = 1000;
        const byte MSG_AVAILABLE = 1, MSG_A2S_INFO = 2, MSG_A2S_ANSWER = 3, MSG_HEARTBEAT = 4, MSG_HEARTBEAT_ECHO = 5;

        public static ulong[] slot_lookup = new ulong[4];
        public static SNet_Player[] slot_SNet = new SNet_Player[4];
        public static int[] slot_avaliable = new int[4];
        public static SemanticVersioning.Version[] slot_coreVer = new SemanticVersioning.Version[4];
        public static int[] slot_ChalNum = new int[4];
        public static int[] slot_ping = new int[4];
        public static float[] lastHeartBeatTime = new float[4];
        public static bool[] gotModList = new bool[4];
        public static bool[] gettingModList = new bool[4];
        public static float[] last_try_get_time = new float[4];
        public static int[] try_times = new int[4];
        public static Dictionary<uint, string>[] modListBuffer = new Dictionary<uint, string>[4];
        public static List<string>[] modList = new List<string>[4];
        public static float[] heartBeatBuffer = new float[maxAllowedIndex];

        public static List<string> localModList = new();
        // Sent in every info answer; peers heartbeat only slots that answered with a positive one.
        public static int challengeNumber = new Random().Next(1, int.MaxValue);

        public void Update() {
            try
            {
                if (!SolnoNor_Moniter.m_setuped) {
                    // ';' separates entries on the wire, so it becomes a space in the list.
                    localModList = IL2CPPChainloader.Instance.Plugins.Values.Select(p => p.Metadata.GUID.Replace(";", " ")).ToList();
                    API.onLoadedModList();
                    SolnoNor_Moniter.m_setuped = true;
                }

                for (int i = 0; i < 4; i++) {
                    if (slot_SNet[i] != SNet.Slots[i])
                        resetSlot(i, SNet.Slots[i]);
                }

                if (SolnoNor_Moniter.m_canUpdate && !SNet.IsInLobby)
                    SolnoNor_Moniter.clearCount();
                SolnoNor_Moniter.m_canUpdate = SNet.IsInLobby;

                while (SteamNetworking.IsP2PPacketAvailable(out uint size)) {
                    byte[] data = new byte[size];
                    if (SteamNetworking.ReadP2PPacket(data, size, out size, out CSteamID remote))
                        receive(remote.m_SteamID, data);
                }
            }
            catch(Exception E)
            {
                Logs.Error(E.Message);
            }
        }

        static void resetSlot(int i, SNet_Player player) {
            slot_SNet[i] = player;
            slot_lookup[i] = player?.Lookup ?? 0;
            slot_avaliable[i] = 0;
            slot_coreVer[i] = null;
            slot_ChalNum[i] = 0;
            slot_ping[i] = 0;
            lastHeartBeatTime[i] = 0;
            gotModList[i] = false;
            gettingModList[i] = false;
            last_try_get_time[i] = 0;
            try_times[i] = 0;
            modListBuffer[i] = new Dictionary<uint, string>();
            modList[i] = null;

            if (player == null) return;
            if (player.IsLocal) {
                slot_avaliable[i] = 1;
                slot_coreVer[i] = API.Core_Version();
                modList[i] = localModList;
                gotModList[i] = true;
            }
            else if (!player.IsBot) {
                // A new human: the monitor broadcasts info requests again.
                SolnoNor_Moniter.boardcastAvaliable = 5;
            }
        }

        static void receive(ulong sender, byte[] data) {
            int slot = Array.IndexOf(slot_lookup, sender);
            if (slot < 0) return;
            var reader = new BinaryReader(new MemoryStream(data));
            byte type = reader.ReadByte();

            if (type >= MSG_HEARTBEAT) {
                uint index = reader.ReadUInt32();
                if (type == MSG_HEARTBEAT)
                    send(slot_SNet[slot], MSG_HEARTBEAT_ECHO, w => w.Write(index));
                // Zero means no heartbeat is outstanding, so a late duplicate echo is dropped.
                else if (lastHeartBeatTime[slot] != 0) {
                    float sentTime = slot_coreVer[slot] < SolnoNor_Moniter.heartBeatV2 ? heartBeatBuffer[index] : lastHeartBeatTime[slot];
                    slot_ping[slot] = Math.Min((int)((Clock.Time - sentTime) * 1000), 999);
                    lastHeartBeatTime[slot] = 0;
                }
                return;
            }

            // The notice, the request and the answer all start with the sender's core version.
            slot_avaliable[slot] = 1;
            slot_coreVer[slot] = new SemanticVersioning.Version(reader.ReadString());

            if (type == MSG_A2S_ANSWER) {
                slot_ChalNum[slot] = reader.ReadInt32();
                uint chunk = reader.ReadUInt32();
                uint count = reader.ReadUInt32();
                modListBuffer[slot][chunk] = reader.ReadString();
                if (modListBuffer[slot].Count < count) return;

                modList[slot] = modListBuffer[slot].OrderBy(c => c.Key).SelectMany(c => c.Value.Split(';', StringSplitOptions.RemoveEmptyEntries)).ToList();
                modListBuffer[slot].Clear();
                gotModList[slot] = true;
                gettingModList[slot] = false;
                API.onGotModList(slot, modList[slot]);
                return;
            }

            if (type == MSG_A2S_INFO)
                answerA2s_Info(slot_SNet[slot]);
            if (!gotModList[slot] && !gettingModList[slot])
                sendA2s_Info(slot_SNet[slot]);
        }

        static void answerA2s_Info(SNet_Player player) {
            var chunks = new List<string>();
            string chunk = null;
            foreach (var mod in localModList) {
                if (chunk != null && chunk.Length + 1 + mod.Length > chunkSize) {
                    chunks.Add(chunk);
                    chunk = null;
                }
                chunk = chunk == null ? mod : chunk + ";" + mod;
            }
            chunks.Add(chunk ?? "");

            for (int i = 0; i < chunks.Count; i++) {
                send(player, MSG_A2S_ANSWER, w => {
                    writeVersion(w);
                    w.Write(challengeNumber);
                    w.Write((uint)i);
                    w.Write((uint)chunks.Count);
                    w.Write(chunks[i]);
                });
            }
        }

        // "I run the core, version V", to the player or, when null, to every other human.
        public static void sendAvailable(SNet_Player player) {
            foreach (var target in targets(player))
                send(target, MSG_AVAILABLE, writeVersion);
        }

        // Asks the player, or every other human when null, for its version, challenge number and
        // mod list, and marks those slots as fetching. Returns whether anything was sent.
        public static bool sendA2s_Info(SNet_Player player) {
            bool sent = false;
            foreach (var target in targets(player)) {
                int slot = Array.IndexOf(slot_SNet, target);
                if (slot >= 0) {
                    gettingModList[slot] = true;
                    last_try_get_time[slot] = Clock.Time;
                }
                sent |= send(target, MSG_A2S_INFO, writeVersion);
            }
            return sent;
        }

        // The receiver echoes the index back; the echo sets the slot's ping.
        public static void sendHeartBeat(int slot, uint index) {
            send(slot_SNet[slot], MSG_HEARTBEAT, w => w.Write(index));
        }

        static IEnumerable<SNet_Player> targets(SNet_Player player) =>
            player != null ? new[] { player } : slot_SNet.Where(p => p != null && !p.IsBot && !p.IsLocal);

        static void writeVersion(BinaryWriter w) => w.Write(API.Core_VersionString());

        static bool send(SNet_Player player, byte type, Action<BinaryWriter> write) {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(type);
            write(writer);
            byte[] data = stream.ToArray();
            return SteamNetworking.SendP2PPacket(new CSteamID(player.Lookup), data, (uint)data.Length, EP2PSend.k_EP2PSendReliable);
        }
    }
}
