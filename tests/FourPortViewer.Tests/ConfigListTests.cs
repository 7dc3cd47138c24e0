/*
 * Checks the command and group lists that CommandInfoHandler reads from the Config folder and
 * filters by bus type and device ID. The second test runs a fresh handler on a copy of that folder
 * whose group list ends partway through a row.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace FourPortViewer.Tests
{
    [Collection("Bench")]
    public class ConfigListTests
    {
        [Fact]
        public void StartReadsTheListsAndFiltersThemPerBus()
        {
            using (FourPortViewer viewer = new FourPortViewer())
            {
                CommandInfoHandler handler = viewer.m_DeviceManager.m_commandInfoHandler;

                // Assert.Equal on sequences also checks order, so the CAN groups must come in
                // exactly this order.
                Assert.Equal(new[] { "Identification", "Measurement", "Calibration", "Inputs/Outputs" },
                    handler.GetFilteredCommandGroupList(HardwareType.CanOpen, "1234"));
                Assert.Contains("Communication", handler.GetFilteredCommandGroupList(HardwareType.ComPort, "1234"));
                Assert.DoesNotContain("Communication", handler.GetFilteredCommandGroupList(HardwareType.ModBusRtu, "1234"));
                // A device ID that is absent from the lists gives an empty group list.
                Assert.Empty(handler.GetFilteredCommandGroupList(HardwareType.CanOpen, "9999"));

                CommandInfo[] modbus = handler.GetFilteredCommandInfoList(HardwareType.ModBusRtu, "1234");
                CommandInfo gain = modbus.Single(c => c.COMCmd == "AG");
                Assert.Equal("12", gain.MODbus);
                Assert.Equal("999999", gain.MaxValue);
                Assert.DoesNotContain(modbus, c => c.COMCmd == "TR");
                Assert.Equal(new[] { "CE", "CZ", "CV", "AG", "CS" },
                    handler.GetFilteredCommandInfoListForGroup(modbus, "Calibration").Select(c => c.COMCmd));

                Assert.Equal("LC4 Four-Port Load Cell Amplifier", handler.GetDeviceName("1234"));
            }
        }

        [Fact]
        public void ARowCutShortAtTheEndIsDropped()
        {
            string home = Directory.GetCurrentDirectory();
            string dir = Path.Combine(Path.GetTempPath(), "fpv-config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Config"));
            try
            {
                foreach (string file in Directory.GetFiles(Path.Combine(home, "Config")))
                {
                    File.Copy(file, Path.Combine(dir, "Config", Path.GetFileName(file)));
                }
                string groups = Path.Combine(dir, "Config", "CommandGroupsList.txt");
                string text = File.ReadAllText(groups);
                // Cutting just before the tab that opens the Line settings cell leaves that row
                // unfinished; if the text were missing, IndexOf would give -1 and Substring would
                // throw.
                File.WriteAllText(groups, text.Substring(0, text.IndexOf("\t<td>Line settings")));
                // The handler reads Config from the current folder. That folder is process-wide,
                // so finally restores the one BenchFixture set.
                Directory.SetCurrentDirectory(dir);

                CommandInfoHandler handler = new CommandInfoHandler();
                Assert.True(handler.InitInfoLists());
                // The unfinished row is dropped, which removes Communication while Calibration
                // still loads.
                Assert.DoesNotContain("Communication", handler.GetFilteredCommandGroupList(HardwareType.ComPort, "1234"));
                Assert.Contains("Calibration", handler.GetFilteredCommandGroupList(HardwareType.ComPort, "1234"));
            }
            finally
            {
                Directory.SetCurrentDirectory(home);
                Directory.Delete(dir, true);
            }
        }
    }
}
