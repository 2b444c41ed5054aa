/*
 * Runs after RundownManager handles a player's expedition change, and calls
 * Network_Manager.sendAvailable only when that player is the master and not the local player.
 */
using HarmonyLib;
using SNetwork;

namespace SolnoNor;

[HarmonyPatch(typeof(RundownManager), nameof(RundownManager.OnPlayerChangedExpedition))]
internal static class Patch_OnPlayerChangedExpedition
{
    [HarmonyWrapSafe]
    public static void Postfix(RundownManager __instance, SNet_Player player, pActiveExpedition expData)
    {
        if (!player.IsLocal && player.IsMaster)
            Network_Manager.sendAvailable(null);
    }
}
