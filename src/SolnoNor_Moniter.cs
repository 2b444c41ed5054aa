/*
 * Runs on every physics tick and watches the four player slots: it sends heartbeats and estimates
 * ping, retries stalled mod-list requests, and spaces out repeated availability broadcasts.
 * FixedUpdate does nothing until m_canUpdate is set. After that it recounts humans, humans with
 * the core, and humans whose mod list has arrived, and sends each changed count through the API
 * callbacks, which write the static count fields here. All of this state is static and shared with
 * API and with Network_Manager arrays indexed by slot 0..3.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using Player;
using SNetwork;
using Steamworks;

using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace SolnoNor
{
    public class SolnoNor_Moniter : MonoBehaviour {
        public static bool m_setuped = false;
        public static bool m_canUpdate = false;
        /// <summary>
        /// Number of availability broadcasts still to send; only a successful send lowers it.
        /// </summary>
        public static int boardcastAvaliable = 0;
        public static int available_Count = 0;
        public static int player_Count = 0;
        public static int completed_Count = 0;

        /// <summary>
        /// Ring index into Network_Manager.heartBeatBuffer. It is incremented before each write and
        /// wraps to 0 when it reaches maxAllowedIndex.
        /// </summary>
        public static uint heartBeatIndex = 0;
        public static float next_heartbeat_time = 0.0f;
        public static float next_boardcastAvaliable_time = 0.0f;
        /// <summary>
        /// Peers whose core version is below this get indexed heartbeats backed by the time buffer;
        /// others always get index 0.
        /// </summary>
        public static SemanticVersioning.Version heartBeatV2 = new SemanticVersioning.Version("1.1.2");
        public static SolnoNor_Moniter current;

        /// <summary>
        /// Resets all three counts to 0 through the same callbacks FixedUpdate uses, so every count
        /// write goes through one path.
        /// </summary>
        public static void clearCount()
        {
            API.onHumanCountChanged(player_Count, 0);
            API.onAvailableHumanCountChanged(available_Count, 0);
            API.onModListHumanCountChanged(completed_Count, 0);
        }

        /// <summary>
        /// Skips the local player and any slot whose slot_ChalNum is not positive.
        /// lastHeartBeatTime is only set while it is 0, so it records the first send, not each one.
        /// </summary>
        public static void checkHeartbeat(int slot, bool canSend) {
            if (!Network_Manager.slot_SNet[slot].IsLocal && Network_Manager.slot_ChalNum[slot] > 0) {
                if (canSend) {
                    if (Network_Manager.slot_coreVer[slot] < heartBeatV2) {
                        heartBeatIndex++;
                        if (heartBeatIndex == Network_Manager.maxAllowedIndex)
                        {
                            heartBeatIndex = 0;
                        }
                        Network_Manager.heartBeatBuffer[heartBeatIndex] = Clock.Time;
                        if (Network_Manager.lastHeartBeatTime[slot] == 0) {
                            Network_Manager.lastHeartBeatTime[slot] = Network_Manager.heartBeatBuffer[heartBeatIndex];
                        }
                        Network_Manager.sendHeartBeat(slot, heartBeatIndex);
                    }
                    else {
                        if (Network_Manager.lastHeartBeatTime[slot] == 0) {
                            Network_Manager.lastHeartBeatTime[slot] = Clock.Time;
                        }
                        Network_Manager.sendHeartBeat(slot, 0); 
                    }
                }

                // Ping is the time in milliseconds since lastHeartBeatTime, capped at 999, and
                // this method only ever raises it. For example, a last time of 10.0 s and a clock
                // of 10.25 s give 250, which replaces a stored 120.
                if (Network_Manager.lastHeartBeatTime[slot] > 0) {
                    int del = (int)((Clock.Time - Network_Manager.lastHeartBeatTime[slot]) * 1000);
                    if (del > 999) {
                        del = 999;
                    }
                    if (del > Network_Manager.slot_ping[slot]) {
                        Network_Manager.slot_ping[slot] = del;
                    }
                }
            }
        }

        /// <summary>
        /// A request pending for more than 5 seconds is dropped, its buffer is replaced with an
        /// empty dictionary, and the try count goes up. A new A2s info request goes out only while
        /// fewer than 5 tries have been made, so after the fifth timeout this method sends no more.
        /// </summary>
        public static void checkModListGetting(int slot) {
            if (Network_Manager.gettingModList[slot]) {
                if (Clock.Time - Network_Manager.last_try_get_time[slot] > 5 ) {
                    Network_Manager.gettingModList[slot] = false;
                    if (Network_Manager.modListBuffer[slot] != null) {
                        Network_Manager.modListBuffer[slot].Clear();
                    }
                    Network_Manager.modListBuffer[slot] = new Dictionary<uint, string>();
                    Network_Manager.try_times[slot]++;
                    if(Network_Manager.try_times[slot] < 5)
                    {
                        Network_Manager.sendA2s_Info(Network_Manager.slot_SNet[slot]);
                    }
                }
            }
        }

        /// <summary>
        /// Exceptions are logged by message only, so a failure in one tick does not stop later
        /// ticks.
        /// </summary>
        public void FixedUpdate(){
            try
            {
                if (m_canUpdate)
                {
                    // After a successful send leaves n broadcasts, the next one waits 2*(5-n)+1
                    // seconds. Going from 5 to 4 waits 3 s, 4 to 3 waits 5 s, and 1 to 0 waits 11
                    // s. A failed send is retried on the next tick.
                    if (boardcastAvaliable > 0 && Clock.Time > next_boardcastAvaliable_time)
                    {
                        if (Network_Manager.sendA2s_Info(null))
                        {
                            boardcastAvaliable--;
                            next_boardcastAvaliable_time = Clock.Time + 2f * (5 - boardcastAvaliable) + 1f;
                        }
                    }

                    int current_player_count = 0;
                    int available_count = 0;
                    int completed_count = 0;

                    bool canSendHeartBeat = false;
                    // Heartbeats are sent at most every 0.5 seconds, but checkHeartbeat still runs
                    // every tick to update the ping.
                    if (Clock.Time > next_heartbeat_time) {
                        next_heartbeat_time = Clock.Time + 0.5f;
                        canSendHeartBeat = true;
                    }

                    for (int i = 0; i < 4; i++)
                    {
                        // Same test as API.is_Valid_Human. Heartbeats and mod-list retries run
                        // only for slots that also report the core.
                        if (Network_Manager.slot_lookup[i] > 0 && Network_Manager.slot_SNet[i] != null && !Network_Manager.slot_SNet[i].IsBot)
                        {
                            current_player_count++;

                            if(Network_Manager.slot_avaliable[i] > 0)
                            {
                                available_count++;

                                if (Network_Manager.gotModList[i]){
                                    completed_count++;
                                }
                                else{
                                    checkModListGetting(i);
                                }
                                checkHeartbeat(i, canSendHeartBeat);
                            }
                        }
                    }

                    // Each callback gets the old and new count. The log line is written once per
                    // tick, and only if at least one count changed.
                    bool doUpdate = false;

                    if(player_Count != current_player_count)
                    {
                        doUpdate = true;
                        API.onHumanCountChanged(player_Count, current_player_count);
                    }

                    if(available_Count != available_count)
                    {
                        doUpdate = true;
                        API.onAvailableHumanCountChanged(available_Count, available_count);
                    }

                    if (completed_Count != completed_count)
                    {
                        doUpdate = true;
                        API.onModListHumanCountChanged(completed_Count, completed_count);
                    }

                    if (doUpdate)
                    {
                        Logs.Verbose($"human available: {available_Count}/{player_Count}, credited: {completed_Count}");
                    }
                }
            }
            catch(Exception E)
            {
                Logs.Error(E.Message);
            }            
        }
    }
}
