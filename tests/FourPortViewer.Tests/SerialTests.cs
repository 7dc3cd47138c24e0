/*
 * Runs a COM port device and a Modbus RTU device against the bench's pty ends, seeding the bench
 * first through Set lines: com, address, command, value and mb, address, register, value. Each
 * test creates its device through the viewer's DeviceManager, checks reads, writes and failure
 * results, and then removes the device. The middle test makes the port path appear only after the
 * first open and checks the background retry. It then checks the result when that retry worker is
 * already busy.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FourPortViewer.Tests
{
    [Collection("Bench")]
    public class SerialTests
    {
        private readonly BenchFixture m_Bench;

        public SerialTests(BenchFixture bench)
        {
            m_Bench = bench;
        }

        [Fact]
        public void AComPortDeviceReadsAndWritesItsLines()
        {
            // 4660 is 0x1234, so the device reports ID "1234", the ID the command lists are
            // filtered on.
            m_Bench.Set("com 1 ID 4660");
            m_Bench.Set("com 1 AV 15300");
            using (FourPortViewer viewer = new FourPortViewer())
            {
                DeviceManager manager = viewer.m_DeviceManager;
                PortInfo port = new PortInfo { hardwareType = HardwareType.ComPort, comPort = m_Bench.ComPort, comBaudRate = 9600, subAddress = 1 };
                Device device, other;
                Assert.Equal(DeviceResult.DeviceCreated, manager.CreateDevice(port, false, out device));
                Assert.Equal("1234", device.GetDeviceID());
                Assert.Contains(device.GetCommandInfoList(), c => c.COMCmd == "AD");

                int value;
                Assert.Equal(COMMAND_RETVAL.COMM_PORT_SUCCESS, device.ReadCommandValue("AV", out value));
                Assert.Equal(15300, value);
                Assert.Equal(COMMAND_RETVAL.COMM_PORT_SUCCESS, device.WriteCommandValue("AG", "1999 500"));
                // The bench logs the line it received, so this shows that the command sent was
                // #1AG 1999 500; with both values in one command.
                m_Bench.Expect("com #1AG 1999 500; -> OK");
                string text;
                CommandInfo gain = device.GetCommandInfoList().Single(c => c.COMCmd == "AG");
                // ReadCommand returns the reply as text, here both values of AG, whereas
                // ReadCommandValue gives one integer.
                Assert.Equal(DeviceResult.Ok, device.GetDeviceInterface().ReadCommand(gain, 0, 1, out text));
                Assert.Equal("1999 500", text);
                // A failed command comes back as COMM_PORT_ERROR, not as an exception.
                Assert.Equal(COMMAND_RETVAL.COMM_PORT_ERROR, device.ReadCommandValue("CE", out value));

                PortInfo otherBaudrate = port;
                otherBaudrate.comBaudRate = 19200;
                // The same port at 19200 baud must give PortWrongBaudrate; subaddress 2, for which
                // this test gives the bench no ID, must give NoDevice.
                Assert.Equal(DeviceResult.PortWrongBaudrate, manager.CreateDevice(otherBaudrate, false, out other));
                PortInfo silent = port;
                silent.subAddress = 2;
                Assert.Equal(DeviceResult.NoDevice, manager.CreateDevice(silent, false, out other));
                Assert.Equal(DeviceResult.DeviceRemoved, manager.RemoveDevice(device));
            }
        }

        [Fact]
        public void AFirstFailedOpenIsRetriedInTheBackground()
        {
            m_Bench.Set("com 4 ID 4660");
            string late = m_Bench.ComPort + "-late";
            // The link to the pty appears only after 300 ms, so the first open fails and
            // CreateDevice must still succeed through the retry in the background.
            Thread link = new Thread(() =>
            {
                Thread.Sleep(300);
                Process.Start("ln", "-s " + m_Bench.ComPort + " " + late).WaitForExit();
            });
            using (FourPortViewer viewer = new FourPortViewer())
            {
                PortInfo port = new PortInfo { hardwareType = HardwareType.ComPort, comPort = late, comBaudRate = 9600, subAddress = 4 };
                Device device;
                link.Start();
                Assert.Equal(DeviceResult.DeviceCreated, viewer.m_DeviceManager.CreateDevice(port, false, out device));
                // The viewer's m_WorkIsDone flag must already be set when CreateDevice returns.
                Assert.True(viewer.m_WorkIsDone);
                Assert.Equal(DeviceResult.DeviceRemoved, viewer.m_DeviceManager.RemoveDevice(device));
            }
            // With the link gone, the path never opens in the second part.
            File.Delete(late);

            // A retry that still runs from an earlier connect leaves this failed open to the user.
            using (FourPortViewer viewer = new FourPortViewer())
            {
                PortInfo none = new PortInfo { hardwareType = HardwareType.ComPort, comPort = late, comBaudRate = 9600, subAddress = 4 };
                // The worker is started first, so it is still busy when CreateDevice's own open
                // fails; the test then expects exactly one message box and PortOpenError.
                viewer.OpenPortBackground.RunWorkerAsync(new ComPortInterface(none));
                Device device;
                Assert.Equal(1, BenchFixture.CloseMessageBoxes(() =>
                    Assert.Equal(DeviceResult.PortOpenError, viewer.m_DeviceManager.CreateDevice(none, false, out device))));
            }
        }

        [Fact]
        public void AModbusRtuDeviceReadsAndWritesItsRegisters()
        {
            m_Bench.Set("mb 3 0 4660");
            m_Bench.Set("mb 3 2 -15300");
            using (FourPortViewer viewer = new FourPortViewer())
            {
                PortInfo port = new PortInfo { hardwareType = HardwareType.ModBusRtu, comPort = m_Bench.ModbusPort, comBaudRate = 9600, subAddress = 3 };
                Device device;
                Assert.Equal(DeviceResult.DeviceCreated, viewer.m_DeviceManager.CreateDevice(port, false, out device));
                Assert.Equal("1234", device.GetDeviceID());

                int value;
                Assert.Equal(COMMAND_RETVAL.COMM_PORT_SUCCESS, device.ReadCommandValue("AV", out value));
                // Register 2 holds -15300 and reads back negative, so the value is taken as
                // signed.
                Assert.Equal(-15300, value);
                // 70000 is above 65535, the most that one 16-bit Modbus register holds, so the
                // round trip shows the value is not cut down to one register.
                Assert.Equal(COMMAND_RETVAL.COMM_PORT_SUCCESS, device.WriteCommandValue("CV", "70000"));
                Assert.Equal(COMMAND_RETVAL.COMM_PORT_SUCCESS, device.ReadCommandValue("CV", out value));
                Assert.Equal(70000, value);
                Assert.Equal(COMMAND_RETVAL.COMM_PORT_SUCCESS, device.WriteCommand("CZ"));
                Assert.Equal(COMMAND_RETVAL.COMM_PORT_SUCCESS, device.ReadCommandValue("CZ", out value));
                Assert.Equal(0, value);
                Assert.Equal(COMMAND_RETVAL.COMM_PORT_ERROR, device.ReadCommandValue("CE", out value));
                Assert.Equal(DeviceResult.DeviceRemoved, viewer.m_DeviceManager.RemoveDevice(device));
            }
        }
    }
}
