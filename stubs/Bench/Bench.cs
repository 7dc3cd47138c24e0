// Stand-in for the load cells: one console program playing the devices on a CANopen bus (TCP side
// that stubs/PCANBasic.cs connects to), a COM line and a Modbus RTU line (its ends of socat pty
// pairs, opened under LD_PRELOAD=stubs/ptyshim.so). It answers only from values given on standard
// input or written by the program itself; a value never set answers with the protocol's error
// (COM "ERR", Modbus exception 02, SDO abort). It exits when standard input closes.
// Usage: mono Bench.exe [--can PORT] [--com PATH] [--modbus PATH]; stdin, one value a line:
//   can NODE INDEX SUB VALUE   (NODE decimal, INDEX and SUB hex, VALUE decimal int32)
//   com ADDR CMD VALUE...      (rest of the line is the value text)
//   mb SLAVE REG VALUE         (decimal; VALUE int32 into REG (high word) and REG+1)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FourPortViewer.Bench
{
    /// <summary>
    /// The bench program: one store of values shared by all sides, one thread per side.
    /// </summary>
    public static class Bench
    {
        /// <summary>
        /// values by key: "can NODE INDEX SUB" (int32 text), "canerr NODE", "com ADDR CMD" (text),
        /// "mb SLAVE REG" (16-bit register)
        /// </summary>
        private static readonly Dictionary<string, string> m_Values = new Dictionary<string, string>();

        public static int Main(string[] args)
        {
            Console.SetOut(TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }));
            try
            {
                if (args.Length == 0 || args.Length % 2 != 0)
                {
                    throw new ArgumentException("usage: Bench.exe [--can PORT] [--com PATH] [--modbus PATH]");
                }
                for (int i = 0; i + 1 < args.Length; i += 2)
                {
                    switch (args[i])
                    {
                        case "--can":
                            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[i + 1]));
                            listener.Start();
                            Start(() => CanAccept(listener));
                            break;
                        case "--com":
                            SerialPort com = OpenPort(args[i + 1]);
                            Start(() => ComLoop(com));
                            break;
                        case "--modbus":
                            SerialPort mb = OpenPort(args[i + 1]);
                            Start(() => ModbusLoop(mb));
                            break;
                        default:
                            throw new ArgumentException("unknown option " + args[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + ex.Message);
                return 1;
            }
            Console.WriteLine("ready");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    Console.WriteLine(SetFromInput(line.Trim()));
                }
            }
            return 0;
        }

        #region Store

        private static string Get(string key)
        {
            lock (m_Values)
            {
                string value;
                return m_Values.TryGetValue(key, out value) ? value : null;
            }
        }

        private static void Set(string key, string value)
        {
            lock (m_Values)
            {
                m_Values[key] = value;
            }
        }

        /// <summary>
        /// Takes one line of standard input; returns the line to print.
        /// </summary>
        private static string SetFromInput(string line)
        {
            string[] f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                if (f[0] == "can" && f.Length == 5)
                {
                    string key = CanKey(int.Parse(f[1]), int.Parse(f[2], NumberStyles.HexNumber), int.Parse(f[3], NumberStyles.HexNumber));
                    Set(key, int.Parse(f[4]).ToString());
                    return "set " + key + " = " + f[4];
                }
                if (f[0] == "com" && f.Length >= 4)
                {
                    string key = "com " + int.Parse(f[1]) + " " + f[2];
                    string value = line.Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries)[3].Trim();
                    Set(key, value);
                    return "set " + key + " = " + value;
                }
                if (f[0] == "mb" && f.Length == 4)
                {
                    int slave = int.Parse(f[1]), reg = int.Parse(f[2]), value = int.Parse(f[3]);
                    Set("mb " + slave + " " + reg, ((value >> 16) & 0xFFFF).ToString());
                    Set("mb " + slave + " " + (reg + 1), (value & 0xFFFF).ToString());
                    return "set mb " + slave + " " + reg + " = " + value;
                }
            }
            catch (Exception)
            {
            }
            return "bad input: " + line;
        }

        private static string CanKey(int node, int index, int sub)
        {
            return string.Format("can {0} {1:X4} {2:X2}", node, index, sub);
        }

        #endregion

        #region Sides

        private static void Start(ThreadStart loop)
        {
            new Thread(loop) { IsBackground = true }.Start();
        }

        private static SerialPort OpenPort(string path)
        {
            SerialPort port = new SerialPort(path, 9600) { NewLine = "\n" };
            port.Open();
            return port;
        }

        /// <summary>
        /// Accepts any number of connections; each is answered on its own thread.
        /// </summary>
        private static void CanAccept(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Start(() => CanLoop(client));
            }
        }

        /// <summary>
        /// Reads 13-byte frames (ID uint32 LE, LEN, DATA[8]) and answers SDO requests to 0x600+node.
        /// </summary>
        private static void CanLoop(TcpClient client)
        {
            byte[] frame = new byte[13];
            try
            {
                NetworkStream stream = client.GetStream();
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
                    uint id = BitConverter.ToUInt32(frame, 0);
                    byte[] data = frame.Skip(5).Take(8).ToArray();
                    byte[] answer = null;
                    if (id > 0x600 && id <= 0x67F && (data[0] == 0x40 || data[0] == 0x23))
                    {
                        answer = AnswerSdo((int)(id - 0x600), data);
                        byte[] reply = new byte[13];
                        BitConverter.GetBytes(id - 0x80).CopyTo(reply, 0);
                        reply[4] = 8;
                        answer.CopyTo(reply, 5);
                        stream.Write(reply, 0, reply.Length);
                    }
                    Console.WriteLine("can {0:X3} {1} -> {2}", id, HexBytes(data, frame[4]),
                        answer == null ? "(no answer)" : string.Format("{0:X3} {1}", id - 0x80, HexBytes(answer, 8)));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("can connection closed: " + ex.Message);
            }
        }

        /// <summary>
        /// Upload 0x40 answers 0x43 with the value, or an abort (0x06020000) that leaves error code 1
        /// for the node; unset 0x1002..0x1005 sub 0 answer that error code. Download 0x23 stores.
        /// </summary>
        private static byte[] AnswerSdo(int node, byte[] data)
        {
            int index = data[1] | (data[2] << 8);
            string key = CanKey(node, index, data[3]);
            byte[] answer = new byte[8];
            Array.Copy(data, 1, answer, 1, 3);
            if (data[0] == 0x23)
            {
                Set(key, BitConverter.ToInt32(data, 4).ToString());
                answer[0] = 0x60;
                return answer;
            }
            string value = Get(key);
            if (value == null && index >= 0x1002 && index <= 0x1005 && data[3] == 0)
            {
                value = Get("canerr " + node) ?? "0";
            }
            if (value == null)
            {
                Set("canerr " + node, "1");
                answer[0] = 0x80;
                BitConverter.GetBytes(0x06020000).CopyTo(answer, 4);
                return answer;
            }
            answer[0] = 0x43;
            BitConverter.GetBytes(int.Parse(value)).CopyTo(answer, 4);
            return answer;
        }

        /// <summary>
        /// Reads request lines "#" ADDR CMD [" " VALUE] ";" and answers "OK", the value or "ERR".
        /// </summary>
        private static void ComLoop(SerialPort port)
        {
            // A read timeout brings the thread back to managed code now and then: Mono cannot stop
            // a thread blocked in the serial poll, so without it the bench would not exit.
            port.ReadTimeout = 500;
            while (true)
            {
                string request;
                try
                {
                    request = port.ReadLine().TrimEnd('\r');
                }
                catch (TimeoutException)
                {
                    continue;
                }
                string answer = "ERR";
                int digits = request.Skip(1).TakeWhile(char.IsDigit).Count();
                if (request.StartsWith("#") && request.EndsWith(";") && digits > 0 && request.Length >= digits + 4)
                {
                    string key = "com " + int.Parse(request.Substring(1, digits)) + " " + request.Substring(1 + digits, 2);
                    string rest = request.Substring(3 + digits, request.Length - 4 - digits);
                    if (rest.StartsWith(" "))
                    {
                        Set(key, rest.Substring(1));
                        answer = "OK";
                    }
                    else if (rest.Length == 0)
                    {
                        answer = Get(key) ?? "ERR";
                    }
                }
                port.WriteLine(answer);
                Console.WriteLine("com {0} -> {1}", request, answer);
            }
        }

        /// <summary>
        /// Frames requests by function code (03: 8 bytes, 16: 9 + byte count); a bad CRC or an unknown
        /// function drops the bytes, as does a pause of 100 ms inside a frame.
        /// </summary>
        private static void ModbusLoop(SerialPort port)
        {
            port.ReadTimeout = 100;
            List<byte> buffer = new List<byte>();
            byte[] chunk = new byte[256];
            while (true)
            {
                try
                {
                    int n = port.Read(chunk, 0, chunk.Length);
                    buffer.AddRange(chunk.Take(n));
                }
                catch (TimeoutException)
                {
                    buffer.Clear();
                    continue;
                }
                while (buffer.Count >= 2)
                {
                    if (buffer[1] != 3 && buffer[1] != 16)
                    {
                        Console.WriteLine("mb {0} -> (unknown function, dropped)", HexBytes(buffer.ToArray(), buffer.Count));
                        buffer.Clear();
                        break;
                    }
                    int length = buffer[1] == 3 ? 8 : buffer.Count >= 7 ? 9 + buffer[6] : int.MaxValue;
                    if (buffer.Count < length)
                    {
                        break;
                    }
                    byte[] request = buffer.Take(length).ToArray();
                    buffer.RemoveRange(0, length);
                    byte[] answer = Crc(request, length - 2) == (request[length - 2] | (request[length - 1] << 8)) ? AnswerModbus(request) : null;
                    if (answer != null)
                    {
                        port.Write(answer, 0, answer.Length);
                    }
                    Console.WriteLine("mb {0} -> {1}", HexBytes(request, length), answer == null ? "(bad CRC, ignored)" : HexBytes(answer, answer.Length));
                }
            }
        }

        /// <summary>
        /// Answers a framed, CRC-checked request; exception 02 when a register read was never set.
        /// </summary>
        private static byte[] AnswerModbus(byte[] request)
        {
            int slave = request[0], reg = (request[2] << 8) | request[3], count = (request[4] << 8) | request[5];
            List<byte> answer = new List<byte> { request[0], request[1] };
            if (request[1] == 16)
            {
                for (int i = 0; i < request[6] / 2; i++)
                {
                    Set("mb " + slave + " " + (reg + i), ((request[7 + 2 * i] << 8) | request[8 + 2 * i]).ToString());
                }
                answer.AddRange(request.Skip(2).Take(4));
            }
            else
            {
                answer.Add((byte)(2 * count));
                for (int i = 0; i < count; i++)
                {
                    string value = Get("mb " + slave + " " + (reg + i));
                    if (value == null)
                    {
                        answer = new List<byte> { request[0], 0x83, 0x02 };
                        break;
                    }
                    answer.Add((byte)(int.Parse(value) >> 8));
                    answer.Add((byte)int.Parse(value));
                }
            }
            int crc = Crc(answer.ToArray(), answer.Count);
            answer.Add((byte)crc);
            answer.Add((byte)(crc >> 8));
            return answer.ToArray();
        }

        /// <summary>
        /// CRC-16/Modbus: init 0xFFFF, reflected polynomial 0xA001.
        /// </summary>
        private static int Crc(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                }
            }
            return crc;
        }

        private static string HexBytes(byte[] data, int length)
        {
            return string.Join(" ", data.Take(length).Select(b => b.ToString("X2")));
        }

        #endregion
    }
}
