/*
 * Drives the viewer and its CAN terminal window against the shared bench in BenchFixture and
 * checks what the controls show. Each test registers bench lines with Set, opens a window, fills
 * named controls through BenchFixture.Field and presses buttons through BenchFixture.Click. The
 * "Bench" collection hands both tests one BenchFixture instance.
 */
using System.Windows.Forms;
using Xunit;

namespace FourPortViewer.Tests
{
    [Collection("Bench")]
    public class WindowTests
    {
        private readonly BenchFixture m_Bench;

        public WindowTests(BenchFixture bench)
        {
            m_Bench = bench;
        }

        [Fact]
        public void ConnectListsTheDeviceAndDisconnectRemovesIt()
        {
            // The bench line is registered before the viewer exists, so the first connect finds a
            // device.
            m_Bench.Set("can 6 2300 0B 13330");
            using (FourPortViewer viewer = new FourPortViewer())
            {
                viewer.Show();
                BenchFixture.Field<TextBox>(viewer, "PortTextBox").Text = "5";
                BenchFixture.Field<TextBox>(viewer, "AddressTextBox").Text = "6";
                BenchFixture.Click(viewer, "ConnectButton");
                // The second click on the same port and address must still leave one list entry,
                // which the Assert.Single below checks.
                BenchFixture.Click(viewer, "ConnectButton");
                ListBox devices = BenchFixture.Field<ListBox>(viewer, "DeviceListBox");
                Assert.Single(devices.Items);
                Assert.StartsWith("LC4 Four-Port Load Cell Amplifier", (string)devices.Items[0]);

                // No bench line was set for this address, so the connect fails and the status
                // label reports NoDevice.
                BenchFixture.Field<TextBox>(viewer, "AddressTextBox").Text = "7";
                BenchFixture.Click(viewer, "ConnectButton");
                Assert.Equal("Connect: NoDevice", BenchFixture.Field<Label>(viewer, "StatusLabel").Text);

                // The selection is set first because the disconnect acts on the selected entry.
                devices.SelectedIndex = 0;
                BenchFixture.Click(viewer, "DisconnectButton");
                Assert.Empty(devices.Items);
            }
        }

        [Fact]
        public void TheTerminalReadsAndWritesACommandOfTheDevice()
        {
            m_Bench.Set("can 8 2302 0B 13330");
            m_Bench.Set("can 8 2302 01 777");
            using (FourPortViewer viewer = new FourPortViewer())
            {
                Device device;
                // The device comes straight from the device manager, not from the connect button,
                // so the end of the test has to remove it through RemoveDevice.
                Assert.Equal(DeviceResult.DeviceCreated, viewer.m_DeviceManager.CreateDevice(CanOpenTests.CanPort(6, 8, 2), false, out device));
                using (TerminalWindowCAN terminal = new TerminalWindowCAN((CanOpenInterface)device.GetDeviceInterface(), device))
                {
                    terminal.Show();
                    ComboBox group = BenchFixture.Field<ComboBox>(terminal, "GroupComboBox");
                    ComboBox command = BenchFixture.Field<ComboBox>(terminal, "CommandComboBox");
                    TextBox value = BenchFixture.Field<TextBox>(terminal, "ValueTextBox");
                    Label result = BenchFixture.Field<Label>(terminal, "ResultLabel");

                    // With hex display on, the first read shows "1234"; the box is cleared again
                    // so later values are in decimal.
                    BenchFixture.Field<CheckBox>(terminal, "HexCheckBox").Checked = true;
                    BenchFixture.Click(terminal, "ReadButton");
                    Assert.Equal("1234", value.Text);
                    BenchFixture.Field<CheckBox>(terminal, "HexCheckBox").Checked = false;

                    group.SelectedItem = "Measurement";
                    // Picking a group makes its first command the current one.
                    Assert.Equal("AV - Average value", command.Text);
                    BenchFixture.Click(terminal, "ReadButton");
                    // The read returns 777, the value from the second Set line; after writing 42
                    // the read returns 42, so the bench keeps written values.
                    Assert.Equal("777", value.Text);
                    value.Text = "42";
                    BenchFixture.Click(terminal, "WriteButton");
                    value.Text = "";
                    BenchFixture.Click(terminal, "ReadButton");
                    Assert.Equal("42", value.Text);

                    group.SelectedItem = "Inputs/Outputs";
                    Assert.Equal("IM - Input mode", command.Text);
                    BenchFixture.Click(terminal, "ReadButton");
                    // The read fails before any write; once 1010 is written, the read returns it
                    // and the result label is cleared.
                    Assert.Equal("Error: CanErrorNotImplemented", result.Text);
                    value.Text = "1010";
                    BenchFixture.Click(terminal, "WriteButton");
                    m_Bench.Expect("can 608 23 02 23 08 0A 00 00 00");
                    value.Text = "";
                    BenchFixture.Click(terminal, "ReadButton");
                    Assert.Equal("1010", value.Text);
                    Assert.Equal("", result.Text);

                    command.SelectedItem = "TR - Soft trigger";
                    BenchFixture.Click(terminal, "WriteButton");
                    // This write expects no answer from the bench, and the result label still
                    // stays empty.
                    m_Bench.Expect("can 208 02 01 -> (no answer)");
                    Assert.Equal("", result.Text);
                }
                viewer.m_DeviceManager.RemoveDevice(device);
            }
        }
    }
}
