/*
 * Answers other mods' questions about the four player slots, and offers version checks and
 * callback hooks. Every per-slot query first checks the index against 0..3 and then reads
 * Network_Manager arrays. The queries build on each other: Get_Slot_Ping needs has_Install_Core,
 * which needs is_Valid_Human, and the mod-list getters need has_got_modlist. The team-wide checks
 * compare the three counts that SolnoNor_Moniter recounts each FixedUpdate and writes back through
 * the on...CountChanged callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using AIGraph;
using FX_EffectSystem;
using FX_EffectSystem.EffectFunctions;
using GameData;
using LevelGeneration;
using Machines;
using Player;
using SNetwork;
using Steamworks;

using BepInEx;
using BepInEx.Logging;

namespace SolnoNor
{
    /// <summary>
    /// Static query surface for other mods. Counts are mirrored from SolnoNor_Moniter, per-slot
    /// data is read from Network_Manager arrays indexed by slot 0..3.
    /// </summary>
    public class API
    {
        public static SemanticVersioning.Version Core_Version()
        {
            return new SemanticVersioning.Version("1.1.2");
        }

        public static string Core_VersionString()
        {
            return "1.1.2";
        }

        /// <summary>
        /// Both bounds are inclusive, and the high default leaves only the minimum in effect. For
        /// example, minVer "1.1.0" passes because 1.1.2 lies between 1.1.0 and 9999.999.99, while
        /// minVer "1.2.0" fails.
        /// </summary>
        public static bool is_Core_VersionSatisfy(string minVer, string maxVer = "9999.999.99")
        {
            SemanticVersioning.Version currVersion = Core_Version();
            SemanticVersioning.Version minVersion = new(minVer);
            SemanticVersioning.Version maxVersion = new(maxVer);
            if (currVersion >= minVersion && currVersion <= maxVersion)
                return true;
            return false;
        }

        public static void PingEverywhereDeluxe_NewPoint() {

        }

        public static void APEX_SLIDE_START() {

        }

        public static void APEX_SLIDE_END()
        {

        }
        #region ExperimantalFunction
        public static void TeamSharedVision_Lookat()
        {

        }
        public static void TeamSharedVision_Enemy_Focusing()
        {

        }

        public static void TeamSharedVision_Box_Focusing()
        {

        }

        public static void TeamSharedVision_XRAY_State_Changed()
        {

        }
        #endregion

        #region ExperimentalItemBuildInCaroline

        public static void BodyGlowStick_Create()
        {

        }
        #endregion

        #region ExperimentalItemBuildInLususus
        public static void RC_MINE_Create() {

        }

        public static void RC_MINE_State_Changed() {

        }
        #endregion

        public static int HumanCount() => SolnoNor_Moniter.player_Count;
        public static int AvailableHumanCount() => SolnoNor_Moniter.available_Count;
        public static int ModListHumanCount() => SolnoNor_Moniter.completed_Count;

        /// <summary>
        /// This is the same occupancy test SolnoNor_Moniter uses when counting, so per-slot answers
        /// match the cached counts: a positive slot_lookup entry and a non-null SNet player that is
        /// not a bot.
        /// </summary>
        public static bool is_Valid_Human(int slot) {
            if (slot < 0 || slot >= 4) return false;
            if (Network_Manager.slot_lookup[slot] > 0 && Network_Manager.slot_SNet[slot] != null && !Network_Manager.slot_SNet[slot].IsBot) return true;
            return false;
        }

        public static bool has_got_modlist(int slot) {
            if (slot < 0 || slot >= 4) return false;
            return Network_Manager.gotModList[slot];
        }

        /// <summary>
        /// Returns -1, not 0, when the slot is out of range or no list has arrived, so callers can
        /// tell that apart from an empty list.
        /// </summary>
        public static int Get_ModList_Count(int slot) {
            if (has_got_modlist(slot))
                return Network_Manager.modList[slot].Count;
            return -1;
        }

        /// <summary>
        /// Hands back the List instance held by Network_Manager, so anything the caller changes in
        /// it changes the stored list.
        /// </summary>
        public static List<string> Get_ModList(int slot) {
            if (has_got_modlist(slot))
                return Network_Manager.modList[slot];
            return null;
        }

        /// <summary>
        /// The ping is in milliseconds, capped at 999 by SolnoNor_Moniter.checkHeartbeat, and is -1
        /// for slots without the core.
        /// </summary>
        public static int Get_Slot_Ping(int slot) {
            if (has_Install_Core(slot))
                return Network_Manager.slot_ping[slot];
            return -1;
        }

        public static bool has_Install_Core(int slot) {
            if (is_Valid_Human(slot) && Network_Manager.slot_avaliable[slot] != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Equal counts include the case of zero players, so this is true when nobody is present.
        /// </summary>
        public static bool has_Everyone_Install_Core() {
            if (SolnoNor_Moniter.available_Count == SolnoNor_Moniter.player_Count)
                return true;
            return false;
        }

        /// <summary>
        /// Compares against available_Count, not player_Count, so players without the core never
        /// keep this false.
        /// </summary>
        public static bool has_Everyone_Got_Modlist()
        {
            if (SolnoNor_Moniter.available_Count == SolnoNor_Moniter.completed_Count)
                return true;
            return false;
        }

        /// <summary>
        /// Only an exact entry matches, after every ';' in the GUID becomes a space. An empty or
        /// missing list gives false.
        /// </summary>
        public static bool has_Install_Plugin(int slot, string PLUGIN_GUID, string minVer = null, string maxVer = null)
        {
            if (has_got_modlist(slot) && Network_Manager.modList[slot].Count > 0)
            {
                if (Network_Manager.modList[slot].Contains(PLUGIN_GUID.Replace(";", " ")))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Bot and empty slots are skipped, so the result is true when no valid human is present.
        /// </summary>
        public static bool has_Everyone_Install_Plugin(string PLUGIN_GUID, string minVer, string maxVer)
        {
            for (int i = 0; i < 4; i++)
            {
                if (is_Valid_Human(i))
                {
                    if (!has_Install_Plugin(i, PLUGIN_GUID))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public static void onLoadedModList()
        {
        }

        /// <summary>
        /// Writes each received entry to the debug log, one line per entry.
        /// </summary>
        public static void onGotModList(int slot, List<string> ModList)
        {
            for (int i = 0; i < ModList.Count; i++) {
                Logs.debugInfo(ModList[i]);
            }
        }
        /// <summary>
        /// These callbacks are the only place the cached counts are written, so SolnoNor_Moniter
        /// relies on them to update its own fields.
        /// </summary>
        public static void onHumanCountChanged(int oldCount, int newCount) {
            SolnoNor_Moniter.player_Count = newCount;
        }

        public static void onAvailableHumanCountChanged(int oldCount, int newCount) {
            SolnoNor_Moniter.available_Count = newCount;
        }

        public static void onModListHumanCountChanged(int oldCount, int newCount)
        {
            SolnoNor_Moniter.completed_Count = newCount;
        }
    }
}
