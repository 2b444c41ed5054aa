// Stand-in for the Unity engine and the game's assemblies: only the members the plug-in calls.
// The host (example/) sets the lobby and advances Clock.Time.
using System.Runtime.CompilerServices;
using SNetwork;

namespace UnityEngine
{
    public class MonoBehaviour { }
}

namespace SNetwork
{
    public class SNet_Player
    {
        public ulong Lookup { get; set; }
        public bool IsBot { get; set; }
        public bool IsLocal => SNet.LocalPlayer == this;
        public bool IsMaster => SNet.Slots[0] == this;
    }

    public static class SNet
    {
        public static SNet_Player LocalPlayer;
        public static bool IsInLobby;
        public static SNet_Player[] Slots = new SNet_Player[4];
    }
}

namespace CellMenu
{
    public class CM_PageLoadout
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnReadyButtonClicked() { }
    }
}

public struct pActiveExpedition { }

public class RundownManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerChangedExpedition(SNet_Player player, pActiveExpedition expData) { }
}

public static class Clock
{
    public static float Time;
}

// Namespaces the plug-in imports but uses nothing from.
namespace AIGraph { internal class Placeholder { } }
namespace FX_EffectSystem { internal class Placeholder { } }
namespace FX_EffectSystem.EffectFunctions { internal class Placeholder { } }
namespace GameData { internal class Placeholder { } }
namespace LevelGeneration { internal class Placeholder { } }
namespace Machines { internal class Placeholder { } }
namespace Player { internal class Placeholder { } }
