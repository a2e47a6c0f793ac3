// Stand-in for the Tftp.Net library, which no NuGet source serves here. A small TFTP server
// (RFC 1350: octet mode, 512-byte blocks, a new port for each transfer, retransmission on a lost
// packet) on UDP port 69, with only the members that TftpServerHander and CallbackTftpServer use.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Tftp.Net.Trace;

namespace Tftp.Net
{
    public delegate void TftpServerEventHandler(ITftpTransfer transfer, EndPoint client);
    public delegate void TftpEventHandler(ITftpTransfer transfer);
    public delegate void TftpProgressHandler(ITftpTransfer transfer, TftpTransferProgress progress);
    public delegate void TftpErrorHandler(ITftpTransfer transfer, TftpTransferError error);

    public interface ITftpTransfer
    {
        string Filename { get; }
        object UserContext { get; set; }
        event TftpProgressHandler OnProgress;
        event TftpErrorHandler OnError;
        event TftpEventHandler OnFinished;
        /// <summary>Sends the stream (read request) or fills it (write request).</summary>
        void Start(Stream data);
        /// <summary>Sends the error packet to the client and ends the transfer.</summary>
        void Cancel(TftpErrorPacket reason);
    }

    public class TftpErrorPacket
    {
        public static readonly TftpErrorPacket FileNotFound = new TftpErrorPacket(1, "File not found");
        public static readonly TftpErrorPacket AccessViolation = new TftpErrorPacket(2, "Access violation");

        TftpErrorPacket(ushort errorCode, string errorMessage)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        internal ushort ErrorCode { get; }
        public string ErrorMessage { get; }
    }

    public class TftpTransferProgress
    {
        internal TftpTransferProgress(long transferredBytes, long totalBytes)
        {
            TransferredBytes = transferredBytes;
            TotalBytes = totalBytes;
        }

        public long TransferredBytes { get; }
        /// <summary>The stream's length when the client reads; 0 when it writes.</summary>
        public long TotalBytes { get; }
    }

    public class TftpTransferError
    {
        readonly string message;

        internal TftpTransferError(string message)
        {
            this.message = message;
        }

        public override string ToString()
        {
            return message;
        }
    }

    public class TftpServer : IDisposable
    {
        UdpClient socket;

        public event TftpServerEventHandler OnReadRequest;
        public event TftpServerEventHandler OnWriteRequest;

        /// <summary>Binds UDP port 69; a SocketException tells that another program holds it.</summary>
        public void Start()
        {
            socket = new UdpClient(AddressFamily.InterNetwork);
            // Mono shares an address by default; the port must belong to one program only.
            socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
            socket.Client.Bind(new IPEndPoint(IPAddress.Any, 69));
            new Thread(Listen) { IsBackground = true, Name = "TFTP server" }.Start(socket);
        }

        void Listen(object state)
        {
            var listener = (UdpClient)state;
            while (true)
            {
                IPEndPoint client = null;
                byte[] packet;
                try
                {
                    packet = listener.Receive(ref client);
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                ushort opcode = Packet.Opcode(packet);
                if (opcode != Packet.RRQ && opcode != Packet.WRQ)
                {
                    continue;
                }
                // Filename and mode follow the opcode, each ending in a zero byte.
                int end = Array.IndexOf(packet, (byte)0, 2);
                if (end < 0)
                {
                    continue;
                }
                // Only the filename is read; the mode and any option fields after it are ignored,
                // so every transfer runs in octet mode with 512-byte blocks, whereas Tftp.Net
                // negotiates options such as blksize, timeout and tsize.
                string filename = Encoding.ASCII.GetString(packet, 2, end - 2);
                var transfer = new TftpTransfer(filename, client, opcode == Packet.RRQ);
                (opcode == Packet.RRQ ? OnReadRequest : OnWriteRequest)?.Invoke(transfer, client);
            }
        }

        public void Dispose()
        {
            socket?.Close();
            socket = null;
        }
    }

    static class Packet
    {
        public const ushort RRQ = 1, WRQ = 2, DATA = 3, ACK = 4, ERROR = 5;
        public const int BlockSize = 512;

        public static ushort Opcode(byte[] packet)
        {
            return packet.Length < 4 ? (ushort)0 : (ushort)(packet[0] << 8 | packet[1]);
        }

        public static ushort Block(byte[] packet)
        {
            return (ushort)(packet[2] << 8 | packet[3]);
        }

        public static byte[] Make(ushort opcode, ushort number, byte[] data, int count)
        {
            var packet = new byte[4 + count];
            packet[0] = (byte)(opcode >> 8);
            packet[1] = (byte)opcode;
            packet[2] = (byte)(number >> 8);
            packet[3] = (byte)number;
            Array.Copy(data, 0, packet, 4, count);
            return packet;
        }

        public static byte[] Error(ushort code, string message)
        {
            byte[] text = Encoding.ASCII.GetBytes(message + "\0");
            return Make(ERROR, code, text, text.Length);
        }
    }

    class TftpTransfer : ITftpTransfer
    {
        /// <summary>
        /// Timeout and retry count are fixed here, whereas Tftp.Net lets each transfer set
        /// RetryTimeout and RetryCount.
        /// </summary>
        const int TimeoutMsec = 1000;
        const int Retries = 5;

        readonly UdpClient socket = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        readonly IPEndPoint client;
        readonly bool read;
        readonly object sync = new object();
        Stream stream;
        bool ended;

        public TftpTransfer(string filename, IPEndPoint client, bool read)
        {
            Filename = filename;
            this.client = client;
            this.read = read;
            socket.Client.ReceiveTimeout = TimeoutMsec;
        }

        public string Filename { get; }
        public object UserContext { get; set; }
        public event TftpProgressHandler OnProgress;
        public event TftpErrorHandler OnError;
        public event TftpEventHandler OnFinished;

        public void Start(Stream data)
        {
            stream = data;
            new Thread(read ? (ThreadStart)SendFile : ReceiveFile) { IsBackground = true, Name = "TFTP " + Filename }.Start();
        }

        public void Cancel(TftpErrorPacket reason)
        {
            lock (sync)
            {
                if (ended)
                {
                    return;
                }
                Send(Packet.Error(reason.ErrorCode, reason.ErrorMessage));
            }
            End();
        }

        void SendFile()
        {
            long total = stream.CanSeek ? stream.Length : 0;
            long sent = 0;
            var buffer = new byte[Packet.BlockSize];
            for (ushort block = 1; ; block++)
            {
                int count = 0, n;
                while (count < buffer.Length && (n = stream.Read(buffer, count, buffer.Length - count)) > 0)
                {
                    count += n;
                }
                ushort expected = block;
                if (Exchange(Packet.Make(Packet.DATA, block, buffer, count), reply => Packet.Opcode(reply) == Packet.ACK && Packet.Block(reply) == expected) == null)
                {
                    return;
                }
                sent += count;
                OnProgress?.Invoke(this, new TftpTransferProgress(sent, total));
                if (count < Packet.BlockSize)
                {
                    Finish();
                    return;
                }
            }
        }

        void ReceiveFile()
        {
            long received = 0;
            for (ushort block = 1; ; block++)
            {
                ushort expected = block;
                byte[] data = Exchange(Packet.Make(Packet.ACK, (ushort)(block - 1), new byte[0], 0), reply => Packet.Opcode(reply) == Packet.DATA && Packet.Block(reply) == expected);
                if (data == null)
                {
                    return;
                }
                stream.Write(data, 4, data.Length - 4);
                received += data.Length - 4;
                OnProgress?.Invoke(this, new TftpTransferProgress(received, 0));
                if (data.Length - 4 < Packet.BlockSize)
                {
                    Send(Packet.Make(Packet.ACK, block, new byte[0], 0));
                    Finish();
                    return;
                }
            }
        }

        /// <summary>
        /// Sends the packet and waits for the reply that accept takes, sending it again on each
        /// timeout. Returns null when the transfer fails or has ended.
        /// </summary>
        byte[] Exchange(byte[] packet, Func<byte[], bool> accept)
        {
            for (int attempt = 0; attempt <= Retries; attempt++)
            {
                if (!Send(packet))
                {
                    return null;
                }
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(TimeoutMsec);
                while (DateTime.UtcNow < deadline)
                {
                    IPEndPoint from = null;
                    byte[] reply;
                    try
                    {
                        reply = socket.Receive(ref from);
                    }
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.WouldBlock)
                    {
                        break;
                    }
                    catch (Exception)
                    {
                        if (!IsEnded())
                        {
                            Fail("receive failed");
                        }
                        return null;
                    }
                    if (!from.Equals(client))
                    {
                        // A packet from another port is not this transfer's (unknown transfer ID).
                        byte[] error = Packet.Error(5, "Unknown transfer ID");
                        socket.Send(error, error.Length, from);
                        continue;
                    }
                    if (Packet.Opcode(reply) == Packet.ERROR)
                    {
                        Fail("client sent error: " + Encoding.ASCII.GetString(reply, 4, reply.Length - 4).TrimEnd('\0'));
                        return null;
                    }
                    if (accept(reply))
                    {
                        return reply;
                    }
                }
            }
            Fail("timed out");
            return null;
        }

        bool Send(byte[] packet)
        {
            try
            {
                socket.Send(packet, packet.Length, client);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        bool IsEnded()
        {
            lock (sync)
            {
                return ended;
            }
        }

        void Fail(string message)
        {
            TftpTrace.Trace(Filename + ": " + message);
            OnError?.Invoke(this, new TftpTransferError(message));
            End();
        }

        void Finish()
        {
            End();
            OnFinished?.Invoke(this);
        }

        void End()
        {
            lock (sync)
            {
                if (ended)
                {
                    return;
                }
                ended = true;
            }
            socket.Close();
            stream?.Dispose();
        }
    }
}

namespace Tftp.Net.Trace
{
    /// <summary>The stand-in's trace output, to System.Diagnostics.Trace.</summary>
    public static class TftpTrace
    {
        internal static void Trace(string message)
        {
            System.Diagnostics.Trace.WriteLine("Tftp.Net: " + message);
        }
    }
}
