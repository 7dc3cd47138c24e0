// Stand-in for PEAK's PCAN-Basic library (Peak.Can.Basic) and a PCAN-USB adapter, which no
// registry serves and which are not on this machine. Only the members CanOpenInterface calls.
// A channel is a TCP connection to the load-cell bench (stubs/Bench) on this machine, port
// PCAN_BENCH_PORT (default 29500); a frame crosses it as 13 bytes: ID (4, little-endian), LEN, DATA (8).
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Peak.Can.Basic
{
    public enum TPCANStatus : uint
    {
        PCAN_ERROR_OK = 0,
        PCAN_ERROR_QRCVEMPTY = 0x20,
        PCAN_ERROR_NOCONNECTION = 0x10000
    }

    public enum TPCANBaudrate
    {
        PCAN_BAUD_1M,
        PCAN_BAUD_500K,
        PCAN_BAUD_250K,
        PCAN_BAUD_125K,
        PCAN_BAUD_50K
    }

    public enum TPCANMessageType : byte
    {
        PCAN_MESSAGE_STANDARD
    }

    public enum TPCANParameter
    {
        PCAN_RECEIVE_EVENT
    }

    public struct TPCANMsg
    {
        public uint ID;
        public TPCANMessageType MSGTYPE;
        public byte LEN;
        public byte[] DATA;
    }

    public struct TPCANTimestamp
    {
    }

    public static class PCANBasic
    {
        private class Channel
        {
            public TcpClient Client;
            public Queue<TPCANMsg> Received = new Queue<TPCANMsg>();
            public AutoResetEvent ReceiveEvent;
        }

        private static readonly Dictionary<ushort, Channel> m_Channels = new Dictionary<ushort, Channel>();

        /// <summary>
        /// The baud rate is ignored in this stub, unlike PCAN-Basic, where Initialize sets the
        /// adapter's bit rate; here it only opens the TCP connection to the bench.
        /// </summary>
        public static TPCANStatus Initialize(ushort channel, TPCANBaudrate baudrate)
        {
            lock (m_Channels)
            {
                if (m_Channels.ContainsKey(channel))
                {
                    return TPCANStatus.PCAN_ERROR_NOCONNECTION;
                }
                Channel ch = new Channel();
                try
                {
                    string port = Environment.GetEnvironmentVariable("PCAN_BENCH_PORT");
                    ch.Client = new TcpClient("localhost", port == null ? 29500 : int.Parse(port));
                }
                catch (Exception)
                {
                    return TPCANStatus.PCAN_ERROR_NOCONNECTION;
                }
                m_Channels[channel] = ch;
                new Thread(() => ReceiveLoop(ch)) { IsBackground = true }.Start();
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus Uninitialize(ushort channel)
        {
            Channel ch = Find(channel);
            if (ch == null)
            {
                return TPCANStatus.PCAN_ERROR_NOCONNECTION;
            }
            lock (m_Channels)
            {
                m_Channels.Remove(channel);
            }
            ch.Client.Close();
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// This stub treats every parameter as the receive event and ignores length, unlike
        /// PCAN-Basic, where SetValue acts on the parameter it is given.
        /// </summary>
        public static TPCANStatus SetValue(ushort channel, TPCANParameter parameter, ref UInt64 value, uint length)
        {
            Channel ch = Find(channel);
            if (ch == null)
            {
                return TPCANStatus.PCAN_ERROR_NOCONNECTION;
            }
            lock (ch.Received)
            {
                ch.ReceiveEvent = new AutoResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(new IntPtr((long)value), false) };
                // frames that came before the event was registered
                if (ch.Received.Count > 0)
                {
                    ch.ReceiveEvent.Set();
                }
            }
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus Write(ushort channel, ref TPCANMsg msg)
        {
            Channel ch = Find(channel);
            if (ch == null)
            {
                return TPCANStatus.PCAN_ERROR_NOCONNECTION;
            }
            byte[] frame = new byte[13];
            BitConverter.GetBytes(msg.ID).CopyTo(frame, 0);
            frame[4] = msg.LEN;
            Array.Copy(msg.DATA, 0, frame, 5, Math.Min((int)msg.LEN, 8));
            try
            {
                lock (ch)
                {
                    ch.Client.GetStream().Write(frame, 0, frame.Length);
                }
            }
            catch (Exception)
            {
                return TPCANStatus.PCAN_ERROR_NOCONNECTION;
            }
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// Takes the oldest received frame; QRCVEMPTY when none is left or the channel is gone.
        /// </summary>
        public static TPCANStatus Read(ushort channel, out TPCANMsg msg, out TPCANTimestamp timestamp)
        {
            // The timestamp is always empty in this stub, unlike PCAN-Basic, whose Read fills it
            // with the time the frame was received.
            timestamp = new TPCANTimestamp();
            msg = new TPCANMsg();
            Channel ch = Find(channel);
            if (ch == null)
            {
                return TPCANStatus.PCAN_ERROR_QRCVEMPTY | TPCANStatus.PCAN_ERROR_NOCONNECTION;
            }
            lock (ch.Received)
            {
                if (ch.Received.Count == 0)
                {
                    return TPCANStatus.PCAN_ERROR_QRCVEMPTY;
                }
                msg = ch.Received.Dequeue();
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        private static Channel Find(ushort channel)
        {
            lock (m_Channels)
            {
                Channel ch;
                return m_Channels.TryGetValue(channel, out ch) ? ch : null;
            }
        }

        private static void ReceiveLoop(Channel ch)
        {
            byte[] frame = new byte[13];
            try
            {
                NetworkStream stream = ch.Client.GetStream();
                while (true)
                {
                    for (int got = 0; got < frame.Length; )
                    {
                        int n = stream.Read(frame, got, frame.Length - got);
                        if (n <= 0)
                        {
                            return;
                        }
                        got += n;
                    }
                    TPCANMsg msg = new TPCANMsg();
                    msg.ID = BitConverter.ToUInt32(frame, 0);
                    // Every frame comes back as standard and Write sends no message type, unlike
                    // PCAN-Basic, which also carries extended-ID and other frame types.
                    msg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD;
                    msg.LEN = frame[4];
                    msg.DATA = new byte[8];
                    Array.Copy(frame, 5, msg.DATA, 0, 8);
                    lock (ch.Received)
                    {
                        ch.Received.Enqueue(msg);
                        if (ch.ReceiveEvent != null)
                        {
                            ch.ReceiveEvent.Set();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
