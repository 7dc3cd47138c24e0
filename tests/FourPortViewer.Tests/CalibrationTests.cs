/*
 * Drives the Get4Calib dialog for four CAN ports of one node against the bench, which serves each
 * port's readings under objects 0x2300 to 0x2303. Calibrate first sets the zero readings, then one
 * row of readings per position, and clicks the matching dialog step after each row. One test
 * checks the gains that are written and the save; the other gives two equal rows and checks that
 * nothing can be saved.
 */
using System.Windows.Forms;
using Xunit;

namespace FourPortViewer.Tests
{
    [Collection("Bench")]
    public class CalibrationTests
    {
        private static readonly int[] m_Zero = { 100, 200, 300, 400 };
        private readonly BenchFixture m_Bench;

        public CalibrationTests(BenchFixture bench)
        {
            m_Bench = bench;
        }

        /// <summary>
        /// Connects four ports of one node, then walks the dialog through every step with the
        /// given readings above zero (position, device); returns the devices.
        /// </summary>
        private Device[] Calibrate(FourPortViewer viewer, int channel, byte node, int[][] readings, out Get4Calib calib)
        {
            Device[] devices = new Device[4];
            for (byte k = 0; k < 4; k++)
            {
                // Each port k gets subindex 0B and 03 of its own object set before its device is
                // created; for example, port 2 of node 4 uses object 2302.
                m_Bench.Set(string.Format("can {0} {1:X4} 0B 13330", node, 0x2300 + k));
                m_Bench.Set(string.Format("can {0} {1:X4} 03 1", node, 0x2300 + k));
                Assert.Equal(DeviceResult.DeviceCreated, viewer.m_DeviceManager.CreateDevice(CanOpenTests.CanPort(channel, node, k), false, out devices[k]));
            }
            calib = new Get4Calib(devices);
            calib.Show();
            BenchFixture.Click(calib, "GetGainIncrementsButton");
            string[] steps = { "CalibrateAllZeroButton", "CalibrateAllPart1Button", "CalibrateAllPart2Button", "CalibrateAllPart3Button", "CalibrateAllPart4Button" };
            for (int step = 0; step < steps.Length; step++)
            {
                for (int k = 0; k < 4; k++)
                {
                    // Step 0 sends just m_Zero, and step s adds row s-1; so in the first test,
                    // port 2 at step 3 reads 300 + 5750 = 6050.
                    int reading = m_Zero[k] + (step == 0 ? 0 : readings[step - 1][k]);
                    m_Bench.Set(string.Format("can {0} {1:X4} 01 {2}", node, 0x2300 + k, reading));
                }
                BenchFixture.Click(calib, steps[step]);
            }
            return devices;
        }

        [Fact]
        public void FourCellsGetTheirGainsWrittenAndSaved()
        {
            // Gains 0.25, 0.5, 0.2 and 0.1 increments a count make every row 2000 increments.
            int[][] readings =
            {
                new[] { 4800, 1000, 1000, 1000 },
                new[] { 1000, 2900, 1000, 1000 },
                new[] { 1000, 1000, 5750, 1000 },
                new[] { 1000, 1000, 1000, 10500 }
            };
            // Each expected AG is 500 divided by its gain (500 / 0.25 = 2000), and CV is checked
            // as 500 below; row 1 gives 4800·0.25 + 1000·0.5 + 1000·0.2 + 1000·0.1 = 2000.
            int[] gains = { 2000, 1000, 2500, 5000 };
            using (FourPortViewer viewer = new FourPortViewer())
            {
                Get4Calib calib;
                // Channel 3 and node 4 differ from the other test's 4 and 5, so the two tests use
                // separate ports.
                Device[] devices = Calibrate(viewer, 3, 4, readings, out calib);
                // The part 4 check box marks the last step as done; saving must then set
                // CalibrationSavedCheckBox.
                Assert.True(BenchFixture.Field<CheckBox>(calib, "CalibrateAllPart4CheckBox").Checked);
                BenchFixture.Click(calib, "SaveAllCalib4Button");
                Assert.True(BenchFixture.Field<CheckBox>(calib, "CalibrationSavedCheckBox").Checked);
                for (int k = 0; k < 4; k++)
                {
                    int value;
                    Assert.Equal(COMMAND_RETVAL.COMM_PORT_SUCCESS, devices[k].ReadCommandValue("AG", out value));
                    // The range lets the stored gain come out one below the exact quotient.
                    Assert.InRange(value, gains[k] - 1, gains[k]);
                    Assert.Equal(COMMAND_RETVAL.COMM_PORT_SUCCESS, devices[k].ReadCommandValue("CV", out value));
                    Assert.Equal(500, value);
                    Assert.Equal(COMMAND_RETVAL.COMM_PORT_SUCCESS, devices[k].ReadCommandValue("CS", out value));
                }
                calib.Close();
                foreach (Device device in devices)
                {
                    viewer.m_DeviceManager.RemoveDevice(device);
                }
            }
        }

        [Fact]
        public void TwoIdenticalPositionsLeaveTheGainsUnwritten()
        {
            // Rows 1 and 2 are equal, so the four positions give only three independent equations
            // and the gains have no single solution.
            int[][] readings =
            {
                new[] { 4800, 1000, 1000, 1000 },
                new[] { 4800, 1000, 1000, 1000 },
                new[] { 1000, 1000, 5750, 1000 },
                new[] { 1000, 1000, 1000, 10500 }
            };
            using (FourPortViewer viewer = new FourPortViewer())
            {
                Get4Calib calib;
                Device[] devices = Calibrate(viewer, 4, 5, readings, out calib);
                Assert.False(BenchFixture.Field<Button>(calib, "SaveAllCalib4Button").Enabled);
                int value;
                // Reading AG is expected to fail, because no gain was written to the first port.
                Assert.Equal(COMMAND_RETVAL.COMM_PORT_ERROR, devices[0].ReadCommandValue("AG", out value));
                calib.Close();
                foreach (Device device in devices)
                {
                    viewer.m_DeviceManager.RemoveDevice(device);
                }
            }
        }
    }
}
