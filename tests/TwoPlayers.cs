/*
 * Each Player runs one example process, queues its stdout lines and lets Ask send a command and
 * read up to an expected line. The test checks that a and b find each other's core, mod list and
 * ping, and that ready and expedition changes send availability notices to the coreless human's
 * port 42003. It ends by removing that human.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Two example processes in one lobby with a human who runs no core (3) and a bot (4).
public class TwoPlayers
{
    sealed class Player : IDisposable
    {
        readonly Process process;
        readonly BlockingCollection<string> lines = new();

        public Player(string args)
        {
            var info = new ProcessStartInfo("dotnet", "Example.dll " + args) { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
            info.Environment["STEAM_P2P_BASE_PORT"] = "42000";
            process = Process.Start(info);
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        // Sends the command and returns its output up to the line that starts with last.
        public string Ask(string command, string last = "slot 3:")
        {
            process.StandardInput.WriteLine(command);
            string text = "", line = null;
            // With last null, the command is sent and nothing is read.
            while (last != null && line?.StartsWith(last) != true)
            {
                Assert.True(lines.TryTake(out line, 5000), command);
                text += line + "\n";
            }
            return text;
        }

        public string WaitStatus(string expected)
        {
            string text = "";
            // Polls up to 40 times, 500 ms apart, about 20 s in all.
            for (int i = 0; i < 40 && !(text = Ask("status")).Contains(expected); i++)
                Thread.Sleep(500);
            Assert.Contains(expected, text);
            return text;
        }

        public void Dispose() => process.Kill();
    }

    static void Notice(UdpClient listener, ulong from)
    {
        IPEndPoint sender = null;
        byte[] data;
        // Byte 8 is the message type after the 8-byte sender id; type 1 is the availability
        // notice, so info requests sent to this port are skipped.
        do data = listener.Receive(ref sender); while (data[8] != 1);
        Assert.Equal(from, BitConverter.ToUInt64(data));
    }

    [Fact]
    public void Players_find_each_other_and_announce_the_core()
    {
        // Bound before the processes start, so no datagram to slot 2 is lost.
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 42003));
        listener.Client.ReceiveTimeout = 5000;
        using var a = new Player("1 1 2 3 b4 +com.example.flashlight");
        using var b = new Player("2 1 2 3 b4");

        // Three humans are counted (ids 1, 2 and 3); only a and b run the core.
        const string counts = "HumanCount: 3 AvailableHumanCount: 2 ModListHumanCount: 2";
        a.WaitStatus(counts);
        b.WaitStatus(counts);
        Thread.Sleep(1500); // heartbeats answered by now keep the ping under the 999 cap
        // b sits in slot 1 for a and sends only the core; a sits in slot 0 for b and also lists
        // the plug-in added with "+".
        foreach (var (status, slot, list) in new[] { (a.Ask("status"), 1, "SolnoNor.Core"), (b.Ask("status"), 0, "SolnoNor.Core, com.example.flashlight") })
        {
            Assert.Contains(counts, status);
            var peer = Regex.Match(status, $@"slot {slot}: is_Valid_Human: True has_Install_Core: True has_got_modlist: True .* Get_Slot_Ping: (\d+) Get_ModList: \[{list}\]");
            Assert.True(peer.Success, status);
            Assert.InRange(int.Parse(peer.Groups[1].Value), 0, 998);
            Assert.Contains("slot 2: is_Valid_Human: True has_Install_Core: False", status);
            Assert.Contains("slot 3: is_Valid_Human: False", status);
        }
        // Only a, in slot 0, has the extra plug-in.
        Assert.StartsWith("has_Install_Plugin: True False False False has_Everyone_Install_Plugin: False", b.Ask("plugin com.example.flashlight", "has_"));

        a.Ask("ready", null);
        Notice(listener, 1);
        b.Ask("expedition", null);
        Notice(listener, 2);
        // The master's own pick sends nothing, so the next notice is b's.
        a.Ask("expedition", null);
        // Waiting for this reply proves that a ran its expedition command first, so any notice
        // from it would come before b's.
        Assert.StartsWith("Core_VersionString: 1.1.2 is_Core_VersionSatisfy: True", a.Ask("version 1.0.0 1.1.2", "Core_"));
        b.Ask("ready", null);
        Notice(listener, 2);

        // Slot 2 is freed, leaving two humans, both running the core.
        a.Ask("leave 3", null);
        a.WaitStatus("HumanCount: 2 AvailableHumanCount: 2 ModListHumanCount: 2");
    }
}
