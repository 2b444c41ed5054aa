// Stand-in for Steam's P2P networking: each datagram goes over UDP on 127.0.0.1 to the port
// STEAM_P2P_BASE_PORT (default 27500) + the receiver's Steam id, led by the sender's id. The
// logged-in Steam user is the game's local player.
using System;
using System.Net;
using System.Net.Sockets;
using SNetwork;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
    }

    public enum EP2PSend { k_EP2PSendUnreliable, k_EP2PSendUnreliableNoDelay, k_EP2PSendReliable, k_EP2PSendReliableWithBuffering }

    public static class SteamNetworking
    {
        static UdpClient socket;
        static ulong boundId;
        static byte[] pending;

        static IPEndPoint EndPoint(ulong id) =>
            new(IPAddress.Loopback, int.Parse(Environment.GetEnvironmentVariable("STEAM_P2P_BASE_PORT") ?? "27500") + (int)id);

        static UdpClient Socket()
        {
            ulong id = SNet.LocalPlayer.Lookup;
            if (socket == null || boundId != id)
            {
                socket?.Dispose();
                socket = new UdpClient(EndPoint(id));
                boundId = id;
                pending = null;
            }
            return socket;
        }

        public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0)
        {
            var s = Socket();
            var datagram = new byte[8 + cubData];
            BitConverter.GetBytes(boundId).CopyTo(datagram, 0);
            Array.Copy(pubData, 0, datagram, 8, cubData);
            return s.Send(datagram, datagram.Length, EndPoint(steamIDRemote.m_SteamID)) == datagram.Length;
        }

        public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
        {
            var s = Socket();
            while (pending == null && s.Available > 0)
            {
                IPEndPoint from = null;
                try { pending = s.Receive(ref from); }
                catch (SocketException) { }
                if (pending != null && pending.Length < 8) pending = null;
            }
            pcubMsgSize = pending == null ? 0 : (uint)pending.Length - 8;
            return pending != null;
        }

        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
        {
            psteamIDRemote = default;
            pcubMsgSize = 0;
            if (!IsP2PPacketAvailable(out uint size) || size > cubDest) return false;
            psteamIDRemote = new CSteamID(BitConverter.ToUInt64(pending, 0));
            Array.Copy(pending, 8, pubDest, 0, size);
            pcubMsgSize = size;
            pending = null;
            return true;
        }
    }
}
