// The device stand-in's own small TFTP client (RFC 1350, octet mode), sending from the device's
// address to the program's TFTP server on port 69.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DeviceStandIn
{
    public class TftpClient
    {
        const ushort RRQ = 1, WRQ = 2, DATA = 3, ACK = 4, ERROR = 5;
        const int BlockSize = 512, TimeoutMsec = 1000, Retries = 5;
        readonly IPAddress local;
        readonly IPEndPoint server;
        readonly Action<string> log;

        public TftpClient(IPAddress local, IPAddress server, Action<string> log)
        {
            this.local = local;
            this.server = new IPEndPoint(server, 69);
            this.log = log;
        }

        static byte[] Packet(ushort opcode, ushort number, byte[] data, int offset, int count)
        {
            var packet = new byte[4 + count];
            packet[0] = (byte)(opcode >> 8);
            packet[1] = (byte)opcode;
            packet[2] = (byte)(number >> 8);
            packet[3] = (byte)number;
            Array.Copy(data, offset, packet, 4, count);
            return packet;
        }

        static byte[] Request(ushort opcode, string filename)
        {
            byte[] text = Encoding.ASCII.GetBytes(filename + "\0octet\0");
            var packet = new byte[2 + text.Length];
            packet[1] = (byte)opcode;
            text.CopyTo(packet, 2);
            return packet;
        }

        /// <summary>
        /// Sends the packet and waits for the one that expected takes from the transfer's port
        /// (the first reply sets it), sending it again on each timeout.
        /// </summary>
        byte[] Exchange(UdpClient socket, byte[] packet, ref IPEndPoint peer, ushort opcode, ushort block)
        {
            for (int attempt = 0; attempt <= Retries; attempt++)
            {
                socket.Send(packet, packet.Length, peer ?? server);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(TimeoutMsec);
                while (DateTime.UtcNow < deadline)
                {
                    IPEndPoint from = null;
                    byte[] reply;
                    try
                    {
                        reply = socket.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    if (reply.Length < 4 || (peer != null && !from.Equals(peer)))
                    {
                        continue;
                    }
                    ushort code = (ushort)(reply[0] << 8 | reply[1]);
                    if (code == ERROR)
                    {
                        throw new IOException("the server refused: " + Encoding.ASCII.GetString(reply, 4, reply.Length - 4).TrimEnd('\0'));
                    }
                    if (code == opcode && (ushort)(reply[2] << 8 | reply[3]) == block)
                    {
                        peer = from;
                        return reply;
                    }
                }
            }
            throw new IOException("timed out");
        }

        UdpClient Open()
        {
            var socket = new UdpClient(new IPEndPoint(local, 0));
            socket.Client.ReceiveTimeout = TimeoutMsec;
            return socket;
        }

        public byte[] Read(string filename)
        {
            log("RRQ " + filename);
            using (var socket = Open())
            {
                var file = new MemoryStream();
                IPEndPoint peer = null;
                byte[] packet = Request(RRQ, filename);
                for (ushort block = 1; ; block++)
                {
                    byte[] data = Exchange(socket, packet, ref peer, DATA, block);
                    file.Write(data, 4, data.Length - 4);
                    packet = Packet(ACK, block, data, 0, 0);
                    if (data.Length - 4 < BlockSize)
                    {
                        socket.Send(packet, packet.Length, peer);
                        return file.ToArray();
                    }
                }
            }
        }

        public void Write(string filename, byte[] data)
        {
            log("WRQ " + filename);
            using (var socket = Open())
            {
                IPEndPoint peer = null;
                Exchange(socket, Request(WRQ, filename), ref peer, ACK, 0);
                for (ushort block = 1; ; block++)
                {
                    int offset = (block - 1) * BlockSize;
                    int count = Math.Min(BlockSize, data.Length - offset);
                    Exchange(socket, Packet(DATA, block, data, offset, count), ref peer, ACK, block);
                    if (count < BlockSize)
                    {
                        return;
                    }
                }
            }
        }
    }
}
