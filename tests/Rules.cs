using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using SNetwork;
using SolnoNor;
using Xunit;

// In process, through the loaded plug-in; the tests share static state, so they stay in one class,
// run one at a time, and each joins a new lobby [mirror, me, human, bot]. The mirror has the
// local Steam id, so what is sent to it comes back as from slot 0.
public class Rules
{
    static ulong nextId = 100;
    static SNet_Player me, mirror, human;
    static readonly Network_Manager net;

    static Rules()
    {
        // A base port apart from the example processes' 42000, so the two test classes never share
        // ports.
        Environment.SetEnvironmentVariable("STEAM_P2P_BASE_PORT", "41000");
        // The ';' GUID checks the replacement by a space. The sixty long GUIDs make the local list
        // longer than chunkSize, so an answer needs several chunks.
        foreach (var guid in new[] { "test;semicolon" }.Concat(Enumerable.Range(0, 60).Select(i => $"com.example.plugin.number.{i}")))
            IL2CPPChainloader.Instance.Plugins[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
        new Plugin().Load();
        net = BasePlugin.Components.OfType<Network_Manager>().Single();
    }

    static void Join()
    {
        ulong id = nextId += 10;
        me = new() { Lookup = id };
        // The mirror shares me's id, so its packets return to our own port; Array.IndexOf finds
        // slot 0 first, so replies are booked to the mirror, not to me.
        mirror = new() { Lookup = id };
        human = new() { Lookup = id + 1 };
        SNet.LocalPlayer = me;
        SNet.IsInLobby = true;
        SNet.Slots = new[] { mirror, me, human, new SNet_Player { Lookup = id + 2, IsBot = true } };
        Clock.Time = 0;
        // m_setuped false makes the next Update rebuild localModList. That Update also resets all
        // four slots, which sets boardcastAvaliable to 5 for the non-local humans, so it is zeroed
        // afterwards.
        SolnoNor_Moniter.m_setuped = false;
        SolnoNor_Moniter.next_heartbeat_time = SolnoNor_Moniter.next_boardcastAvaliable_time = 0;
        SolnoNor_Moniter.heartBeatIndex = 0;
        net.Update();
        SolnoNor_Moniter.boardcastAvaliable = 0;
    }

    static void UpdateUntil(Func<bool> done)
    {
        // Up to 100 tries 10 ms apart, about one second, before the final check.
        for (int i = 0; i < 100 && !done(); i++, Thread.Sleep(10))
            net.Update();
        Assert.True(done());
    }

    [Fact]
    public void Api_checks_slots_versions_and_plugins()
    {
        Join();
        Assert.False(API.is_Valid_Human(4));
        Assert.False(API.is_Valid_Human(3)); // bot
        Assert.True(API.is_Valid_Human(2));
        // Until a slot has a mod list, its ping and list count are -1, which keeps them apart from
        // a real empty list, which gives 0.
        Assert.False(API.has_Install_Core(2));
        Assert.Equal(-1, API.Get_Slot_Ping(2));
        Assert.Equal(-1, API.Get_ModList_Count(2));
        Network_Manager.gotModList[2] = true;
        Network_Manager.modList[2] = new List<string>();
        Assert.Equal(0, API.Get_ModList_Count(2));

        // The local slot holds localModList, where ';' became a space, yet the original GUID is
        // still expected to be found; not everyone has it, because slots 0 and 2 have no list.
        Assert.Contains("test semicolon", API.Get_ModList(1));
        Assert.True(API.has_Install_Plugin(1, "test;semicolon"));
        Assert.False(API.has_Everyone_Install_Plugin("test;semicolon", null, null));

        // With core 1.1.2, the bounds 1.1.2 to 1.1.2 are expected to hold, a lower bound of 1.1.3
        // to fail, and 1.0.0 to 1.1.1 to fail.
        Assert.True(API.is_Core_VersionSatisfy("1.1.2", "1.1.2"));
        Assert.False(API.is_Core_VersionSatisfy("1.1.3"));
        Assert.False(API.is_Core_VersionSatisfy("1.0.0", "1.1.1"));
    }

    [Fact]
    public void Monitor_counts_and_broadcast_spacing()
    {
        Join();
        SolnoNor_Moniter.boardcastAvaliable = 5;
        // Expected trace: at 1 s one broadcast (5 to 4), next due at 4; at 3.9 s nothing; at 4.1 s
        // another (to 3), next due at 9.1.
        foreach (var (time, left, next) in new[] { (1f, 4, 4f), (3.9f, 4, 4f), (4.1f, 3, 9.1f) })
        {
            Clock.Time = time;
            SolnoNor_Moniter.current.FixedUpdate();
            Assert.Equal(left, SolnoNor_Moniter.boardcastAvaliable);
            Assert.Equal(next, SolnoNor_Moniter.next_boardcastAvaliable_time, 3);
        }
        Assert.True(Network_Manager.gettingModList[0] && Network_Manager.gettingModList[2]);
        // The three humans are counted, but only the local slot is available and has a list, since
        // no Update has processed replies yet.
        Assert.Equal((3, 1, 1), (API.HumanCount(), API.AvailableHumanCount(), API.ModListHumanCount()));

        SNet.Slots = new[] { null, me, null, null };
        net.Update();
        Clock.Time = 10;
        SolnoNor_Moniter.current.FixedUpdate();
        Assert.Equal(3, SolnoNor_Moniter.boardcastAvaliable); // nobody to send to

        // This Update sees the lobby was left and clears the counts.
        SNet.IsInLobby = false;
        net.Update();
        Assert.Equal((0, 0, 0), (API.HumanCount(), API.AvailableHumanCount(), API.ModListHumanCount()));
    }

    [Fact]
    public void Mod_list_over_several_chunks_and_heartbeats()
    {
        Join();
        Assert.True(Network_Manager.localModList.Sum(m => m.Length + 1) > Network_Manager.chunkSize);
        SolnoNor_Moniter.checkHeartbeat(0, true); // no challenge number yet
        Assert.Equal(0, Network_Manager.lastHeartBeatTime[0]);

        // The request loops back as if slot 0 asked; the next Updates answer it in chunks and
        // reassemble them as slot 0's list.
        Network_Manager.sendA2s_Info(mirror);
        UpdateUntil(() => Network_Manager.gotModList[0]);
        Assert.Equal(Network_Manager.localModList, Network_Manager.modList[0]);
        Assert.True(Network_Manager.slot_ChalNum[0] > 0 && API.has_Install_Core(0));

        // A positive challenge number shows that slot 1 is skipped for being local, not for
        // lacking one.
        Network_Manager.slot_ChalNum[1] = 1;
        Clock.Time = 10;
        SolnoNor_Moniter.checkHeartbeat(1, true); // the local slot
        SolnoNor_Moniter.checkHeartbeat(0, true);
        Assert.Equal(0, Network_Manager.lastHeartBeatTime[1]);
        Assert.Equal(10, Network_Manager.lastHeartBeatTime[0]);
        // Sent at 10: a check without sending is expected to give 500 at 10.5, keep 500 at 10.25,
        // and cap at 999 at 12.
        foreach (var (time, ping) in new[] { (10.5f, 500), (10.25f, 500), (12f, 999) })
        {
            Clock.Time = time;
            SolnoNor_Moniter.checkHeartbeat(0, false);
            Assert.Equal(ping, Network_Manager.slot_ping[0]);
        }
        UpdateUntil(() => Network_Manager.lastHeartBeatTime[0] == 0);
        // Expected ping: (13.25 - 13) × 1000 = 250.
        Clock.Time = 13;
        SolnoNor_Moniter.checkHeartbeat(0, true);
        Clock.Time = 13.25f;
        UpdateUntil(() => Network_Manager.lastHeartBeatTime[0] == 0);
        Assert.Equal(250, Network_Manager.slot_ping[0]);

        // A peer older than 1.1.2 gets indexed heartbeats timed from the ring buffer.
        Network_Manager.slot_coreVer[0] = new SemanticVersioning.Version("1.1.1");
        SolnoNor_Moniter.heartBeatIndex = Network_Manager.maxAllowedIndex - 1;
        Clock.Time = 20;
        SolnoNor_Moniter.checkHeartbeat(0, true);
        Assert.Equal(0u, SolnoNor_Moniter.heartBeatIndex);
        Assert.Equal(20, Network_Manager.heartBeatBuffer[0]);
        // Any non-zero value lets the echo through; a ping of 500 (20.5 - 20) shows that the
        // buffer time was used rather than this 1.
        Network_Manager.lastHeartBeatTime[0] = 1;
        Clock.Time = 20.5f;
        UpdateUntil(() => Network_Manager.lastHeartBeatTime[0] == 0);
        Assert.Equal(500, Network_Manager.slot_ping[0]);
    }

    [Fact]
    public void Mod_list_request_is_retried_four_times()
    {
        Join();
        Network_Manager.gettingModList[2] = true;
        Network_Manager.modListBuffer[2][0] = "partial";
        // At 4 s no retry is expected yet. From 6 s on, each check every 6 s clears the partial
        // chunks and counts a try, and the fifth check gives up fetching.
        Clock.Time = 4;
        SolnoNor_Moniter.checkModListGetting(2);
        Assert.Equal(0, Network_Manager.try_times[2]);
        for (int retry = 1; retry <= 6; retry++)
        {
            Clock.Time = 6 * retry;
            SolnoNor_Moniter.checkModListGetting(2);
            Assert.Empty(Network_Manager.modListBuffer[2]);
            Assert.Equal(retry < 5, Network_Manager.gettingModList[2]);
            Assert.Equal(Math.Min(retry, 5), Network_Manager.try_times[2]);
        }
    }
}
