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

    public enum EP2PSend { k_EP2PSendReliable }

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

        /// <summary>
        /// The send type and channel are ignored: the datagram goes out as plain UDP with no
        /// retransmission, unlike Steam, where k_EP2PSendReliable guarantees delivery and channels
        /// keep messages apart.
        /// </summary>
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
            if (pending == null && s.Available > 0)
            {
                IPEndPoint from = null;
                pending = s.Receive(ref from);
            }
            pcubMsgSize = pending == null ? 0 : (uint)pending.Length - 8;
            return pending != null;
        }

        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
        {
            bool read = IsP2PPacketAvailable(out pcubMsgSize) && pcubMsgSize <= cubDest;
            psteamIDRemote = new CSteamID(read ? BitConverter.ToUInt64(pending) : 0);
            if (read)
            {
                Array.Copy(pending, 8, pubDest, 0, pcubMsgSize);
                pending = null;
            }
            return read;
        }
    }
}
