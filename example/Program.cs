// Plays BepInEx and the game for the plug-in: sets up the lobby from the arguments, loads the core,
// ticks at 50 Hz and runs the commands typed between ticks (see README.md).
using System.Collections.Concurrent;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using SNetwork;
using SolnoNor;

// args[0] is the local Steam id; each later argument is "+guid" for an extra plug-in, "bN" for a
// bot with id N, or a plain id for a human, so "1 1 2 3 b4" seats local player 1 in slot 0 beside
// humans 2 and 3 and bot 4.
ulong localId = ulong.Parse(args[0]);
var players = new List<SNet_Player>();
var plugins = IL2CPPChainloader.Instance.Plugins;
var core = typeof(Plugin).GetCustomAttribute<BepInPlugin>();
// The core lists itself the way the chainloader would, so its GUID appears in the local mod list.
plugins[core.GUID] = new PluginInfo { Metadata = core };
foreach (var arg in args.Skip(1))
{
    if (arg.StartsWith('+'))
        plugins[arg[1..]] = new PluginInfo { Metadata = new BepInPlugin(arg[1..], arg[1..], "1.0.0") };
    else
        players.Add(new SNet_Player { Lookup = ulong.Parse(arg.TrimStart('b')), IsBot = arg.StartsWith('b') });
}
// Only the first four players take slots, in argument order; with fewer players, the remaining
// slots stay null.
players.Take(4).ToArray().CopyTo(SNet.Slots, 0);
// A local id that was given no slot gets a player object of its own, so no slot counts as local.
SNet.LocalPlayer = players.FirstOrDefault(p => p.Lookup == localId) ?? new SNet_Player { Lookup = localId };
SNet.IsInLobby = true;
new Plugin().Load();

var commands = new BlockingCollection<string>();
// Stdin is read on a background thread so the tick loop never waits for input; end of input queues
// quit.
new Thread(() =>
{
    for (string line; (line = Console.ReadLine()) != null;)
        commands.Add(line);
    commands.Add("quit");
}) { IsBackground = true }.Start();

for (long tick = 1; ; tick++)
{
    // Game time is the tick count times 20 ms, e.g. 1.0 s at tick 50, however long the ticks
    // really take.
    Clock.Time = tick * 0.02f;
    // Every component's Update runs before any FixedUpdate; a component that lacks the method is
    // skipped.
    foreach (var method in new[] { "Update", "FixedUpdate" })
        foreach (var component in BasePlugin.Components)
            component.GetType().GetMethod(method)?.Invoke(component, null);
    while (commands.TryTake(out var line))
    {
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            if (a.Length > 0 && !Run(a))
                return;
        }
        catch (Exception e)
        {
            // A missing or malformed argument only prints an error, and later commands still run.
            Console.WriteLine($"error: {e.Message}");
        }
    }
    Thread.Sleep(20);
}

bool Run(string[] a)
{
    switch (a[0])
    {
        case "ready":
            // The stub bodies are empty, so these commands only trigger what the core's Harmony
            // patches attach to them.
            new CM_PageLoadout().OnReadyButtonClicked();
            break;
        case "expedition":
            // The expedition change is always reported for slot 0's player.
            new RundownManager().OnPlayerChangedExpedition(SNet.Slots[0], new pActiveExpedition());
            break;
        case "leave":
            ulong id = ulong.Parse(a[1]);
            // When the local player leaves, the lobby is emptied; anyone else only frees the slots
            // holding that id, e.g. "leave 3" clears slot 2 in the example above.
            if (id == localId)
                SNet.IsInLobby = false;
            for (int i = 0; i < 4; i++)
                if (id == localId || SNet.Slots[i]?.Lookup == id)
                    SNet.Slots[i] = null;
            break;
        case "status":
            Console.WriteLine($"HumanCount: {API.HumanCount()} AvailableHumanCount: {API.AvailableHumanCount()} ModListHumanCount: {API.ModListHumanCount()} has_Everyone_Install_Core: {API.has_Everyone_Install_Core()} has_Everyone_Got_Modlist: {API.has_Everyone_Got_Modlist()}");
            for (int i = 0; i < 4; i++)
            {
                var list = API.Get_ModList(i);
                Console.WriteLine($"slot {i}: is_Valid_Human: {API.is_Valid_Human(i)} has_Install_Core: {API.has_Install_Core(i)} has_got_modlist: {API.has_got_modlist(i)} Get_ModList_Count: {API.Get_ModList_Count(i)} Get_Slot_Ping: {API.Get_Slot_Ping(i)} Get_ModList: {(list == null ? "null" : "[" + string.Join(", ", list) + "]")}");
            }
            break;
        case "plugin":
            var answers = Enumerable.Range(0, 4).Select(i => API.has_Install_Plugin(i, a[1]));
            Console.WriteLine($"has_Install_Plugin: {string.Join(" ", answers)} has_Everyone_Install_Plugin: {API.has_Everyone_Install_Plugin(a[1], null, null)}");
            break;
        case "version":
            bool satisfied = a.Length > 2 ? API.is_Core_VersionSatisfy(a[1], a[2]) : API.is_Core_VersionSatisfy(a[1]);
            Console.WriteLine($"Core_VersionString: {API.Core_VersionString()} is_Core_VersionSatisfy: {satisfied}");
            break;
        case "quit":
            return false;
        default:
            Console.WriteLine($"unknown command: {a[0]}");
            break;
    }
    return true;
}
