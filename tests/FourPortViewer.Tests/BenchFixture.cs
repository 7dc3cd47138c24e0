/*
 * Starts one load-cell bench process for all test classes in the Bench collection and talks to it
 * over its standard streams. The constructor makes a per-process temp folder and opens two socat
 * pty pairs; the tests use the A ends and the bench gets the B ends. It then picks a free loopback
 * port, publishes it in PCAN_BENCH_PORT and waits for the bench to print ready. An async reader
 * queues each output line. Set and Expect both take from that one queue in order, so a line that
 * one Expect skips is gone for the next.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace FourPortViewer.Tests
{
    /// <summary>
    /// Starts the load-cell bench (stubs/Bench) once for all tests: its CAN side on a free local
    /// port, its COM and Modbus sides on socat pty pairs. Tests give it values through Set.
    /// </summary>
    public class BenchFixture : IDisposable
    {
        public readonly string ComPort;
        public readonly string ModbusPort;
        private readonly string m_Dir;
        private readonly Process m_Bench;
        private readonly Process[] m_Socat = new Process[2];
        private readonly BlockingCollection<string> m_Output = new BlockingCollection<string>();

        public BenchFixture()
        {
            string home = AppDomain.CurrentDomain.BaseDirectory;
            // Relative paths read later, such as the Config folder that ConfigListTests copies,
            // resolve from this folder.
            Directory.SetCurrentDirectory(home);
            m_Dir = Path.Combine(Path.GetTempPath(), "fpv-bench-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(m_Dir);
            m_Socat[0] = PtyPair("com");
            m_Socat[1] = PtyPair("mb");
            ComPort = Path.Combine(m_Dir, "comA");
            ModbusPort = Path.Combine(m_Dir, "mbA");

            // Binding port 0 lets the system pick a free port; the listener is stopped again so
            // the bench can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The CAN stub reads this variable on each Initialize, so it must be set before any
            // CAN channel opens.
            Environment.SetEnvironmentVariable("PCAN_BENCH_PORT", port.ToString());

            m_Bench = Process.Start(new ProcessStartInfo("mono",
                string.Format("\"{0}\" --can {1} --com {2}/comB --modbus {2}/mbB", Path.Combine(home, "Bench.exe"), port, m_Dir))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            m_Bench.OutputDataReceived += (sender, e) => { if (e.Data != null) m_Output.Add(e.Data); };
            m_Bench.BeginOutputReadLine();
            // Construction blocks here until the bench's first ready line, or throws
            // TimeoutException if no such line arrives.
            Expect("ready");
        }

        private Process PtyPair(string name)
        {
            Process socat = Process.Start(new ProcessStartInfo("socat",
                string.Format("pty,raw,echo=0,link={0}/{1}A pty,raw,echo=0,link={0}/{1}B", m_Dir, name)) { UseShellExecute = false });
            // Polls up to 100 times at 50 ms, about 5 seconds, for both links, and goes on even if
            // they never appear.
            for (int i = 0; i < 100 && !(File.Exists(Path.Combine(m_Dir, name + "A")) && File.Exists(Path.Combine(m_Dir, name + "B"))); i++)
            {
                System.Threading.Thread.Sleep(50);
            }
            return socat;
        }

        /// <summary>
        /// Gives the bench a value line (its standard input form) and waits until it has taken it.
        /// </summary>
        public void Set(string line)
        {
            m_Bench.StandardInput.WriteLine(line);
            Expect("set ");
        }

        /// <summary>
        /// Waits for a line of the bench's output that starts with the text, and returns it.
        /// </summary>
        public string Expect(string text)
        {
            string line;
            // Each take waits up to 10 seconds for the next line, so the wait starts again
            // whenever a line that does not match arrives.
            while (m_Output.TryTake(out line, 10000))
            {
                if (line.StartsWith(text))
                {
                    return line;
                }
            }
            throw new TimeoutException("bench did not print " + text);
        }

        public void Dispose()
        {
            foreach (Process p in new[] { m_Bench, m_Socat[0], m_Socat[1] })
            {
                try { p.Kill(); } catch (Exception) { }
            }
            try { Directory.Delete(m_Dir, true); } catch (Exception) { }
        }

        public static T Field<T>(object owner, string name)
        {
            // Finds public or private instance fields by name; an unknown name makes GetField
            // return null, so the GetValue call throws.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(owner);
        }

        public static void Click(Form form, string button)
        {
            Field<Button>(form, button).PerformClick();
            // Lets queued window messages caused by the click be handled before the test inspects
            // the form.
            Application.DoEvents();
        }

        /// <summary>
        /// Runs the action while a timer closes each message box that it shows; returns their count.
        /// </summary>
        public static int CloseMessageBoxes(Action action)
        {
            HashSet<Form> closed = new HashSet<Form>();
            // A Windows Forms timer ticks only while messages are pumped on this thread, for
            // example inside a modal message box's loop; the set counts a box seen on two ticks
            // only once.
            using (Timer timer = new Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
                    {
                        box.Close();
                        closed.Add(box);
                    }
                };
                timer.Start();
                action();
            }
            return closed.Count;
        }
    }

    /// <summary>
    /// xUnit builds one BenchFixture for all classes marked Collection("Bench") and runs those
    /// classes one after another.
    /// </summary>
    [CollectionDefinition("Bench")]
    public class BenchCollection : ICollectionFixture<BenchFixture>
    {
    }
}
