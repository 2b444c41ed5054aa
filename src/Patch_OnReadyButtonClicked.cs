/*
 * Runs after the loadout page's ready-button handler and calls Network_Manager.sendAvailable with
 * null on every click.
 */
using CellMenu;
using HarmonyLib;

namespace SolnoNor;

[HarmonyPatch(typeof(CM_PageLoadout), nameof(CM_PageLoadout.OnReadyButtonClicked))]
internal static class Patch_OnReadyButtonClicked
{
    [HarmonyWrapSafe]
    public static void Postfix()
    {
        Network_Manager.sendAvailable(null);
    }
}
