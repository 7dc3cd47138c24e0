using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Linq;

namespace FourPortViewer
{
    /// <summary>
    /// handles the HardwareTypeLists and commands
    /// </summary>
    public class CommandInfoHandler
    {
        #region Constants
        private const string m_CANopenStr = "CANopen";
        private const string m_SerialCOMStr = "SerialCmd";
        private const string m_ModbusUDPStr = "ModbusUDP";
        private const string m_ProfiBus = "ProfiBus";
        #endregion
        #region Private members
        private List<HardwareInfo> hardwareInfoList;
        private List<CommandGroup> commandGroupsList;
        private List<CommandInfo> commandInfoList;
        private List<DeviceInfo> deviceInfoList;
        #endregion
        /// <summary>
        /// constructor
        /// </summary>
        public CommandInfoHandler()
        {
            // init the object lists
            hardwareInfoList = new List<HardwareInfo>();
            commandGroupsList = new List<CommandGroup>();
            commandInfoList = new List<CommandInfo>();
            deviceInfoList = new List<DeviceInfo>();
        }
        /// <summary>
        /// init the device info lists
        /// </summary>
        /// <returns></returns>
        public bool InitInfoLists()
        {
            try
            {
                // read in the lists
                ReadHardwareInfoList();
                // Order matters only for failure: the first file that throws leaves every later
                // list untouched, still holding whatever it had before this call.
                ReadCommandGroupsList();
                ReadCommandInfoList();
                ReadDeviceInfoList();
                return true;
            }
            catch
            {
                // Any exception from opening a file or parsing a row ends up here, so the caller
                // gets only false and never learns which file failed.
                return false;
            }
        }
        /// <summary>
        /// read one html string
        /// </summary>
        /// <param name="file"></param>
        /// <param name="numberOfLinesToRead"></param>
        /// <returns></returns>
        private string[] StringsFromHTML(StreamReader file, int numberOfLinesToRead)
        {
            // Starts as null so that a request for zero lines, or a loop that never runs, reports
            // the end of the file.
            string line = null;
            int readlines = 0;
            string[] strlist = new string[numberOfLinesToRead];
            // read lines until end
            while ((readlines < numberOfLinesToRead) && ((line = file.ReadLine()) != null))
            {
                // Only lines that begin with a tab followed by "<td>" count as cells; all other
                // lines, such as row or table tags, are skipped without being counted.
                if (line.StartsWith("\t<td>"))
                {
                    line = line.Replace("\t<td>", "");
                    line = line.Replace("</td>", "");
                    // A cell whose text holds "</td>" only at the end gives the bare text; every
                    // "</td>" found in the line is removed.
                    strlist[readlines] = line;
                    readlines++;
                }
            }
            // check end
            if (line == null)
            {
                // Reaching the end of the file ends the table, even when the last row was cut
                // short; a partial row is dropped with no message.
                return null;
            }
            else if (readlines != numberOfLinesToRead)
            {
                 // A full set of cells was not read even though the file has not ended; the caller
                 // sees null and stops reading the same way as at the end of the file.
                 MessageBox.Show("Bad file");
                return null;
            }
            return strlist;
        }
        /// <summary>
        /// read in the list file and convert to internal data
        /// </summary>
        private void ReadCommandInfoList()
        {
            string[] strlist;
            // read CommandInfoList.txt
            StreamReader infoList = new StreamReader("Config\\CommandInfoList.txt");
            // clear old infos
            commandInfoList.Clear();
            // read lines until end
            while ((strlist = StringsFromHTML(infoList, 17)) != null)
            {
                // add
                commandInfoList.Add(new CommandInfo(strlist));
            }

            // close the file
            infoList.Close();

            // remove first entry
            commandInfoList.RemoveAt(0);
        }
        /// <summary>
        /// read in the list file and convert to internal data
        /// </summary>
        private void ReadDeviceInfoList()
        {
            string[] strlist;
            // read DeviceInfoList.txt
            StreamReader infoList = new StreamReader("Config\\DeviceInfoList.txt");
            // clear old infos
            deviceInfoList.Clear();
            // read lines until end
            while ((strlist = StringsFromHTML(infoList, 14)) != null)
            {
                // add
                deviceInfoList.Add(new DeviceInfo(strlist));
            }

            // close the file
            infoList.Close();

            // remove first entry
            deviceInfoList.RemoveAt(0);
        }

        /// <summary>
        /// read in the list file and convert to internal data
        /// </summary>
        private void ReadCommandGroupsList()
        {
            string[] strlist;
            // read CommandGroupsList.txt
            StreamReader infoList = new StreamReader("Config\\CommandGroupsList.txt");
            // clear old infos
            commandGroupsList.Clear();
            // read lines until end
            while ((strlist = StringsFromHTML(infoList, 2)) != null)
            {
                // add
                commandGroupsList.Add(new CommandGroup(strlist));
            }

            // close the file
            infoList.Close();

            // remove first entry
            commandGroupsList.RemoveAt(0);
        }
        /// <summary>
        /// read in the list file and convert to internal data
        /// </summary>
        private void ReadHardwareInfoList()
        {
            string[] strlist;
            // read HardwareInfo.txt
            StreamReader infoList = new StreamReader("Config\\HardwareInfo.txt");
            // clear old infos
            hardwareInfoList.Clear();
            // read lines until end
            while ((strlist = StringsFromHTML(infoList, 8)) != null)
            {
                // add
                hardwareInfoList.Add(new HardwareInfo(strlist));
            }

            // close the file
            infoList.Close();

            // remove first entry
            hardwareInfoList.RemoveAt(0);
        }
        /// <summary>
        /// get a list with the command-groups for this device
        /// </summary>
        /// <returns></returns>
        public string[] GetFilteredCommandGroupList(HardwareType hardwareType, string deviceID)
        {
            // get all hardwares for a deviceID
            List<DeviceInfo> hdwList = null;
            List<string> filteredCommandGroupList;

            // A hardware type without a case would leave hdwList null, so the method would return
            // null instead of an empty array. ModBusRtu takes the ModBus rows.
            switch (hardwareType)
            {
                case HardwareType.CanOpen:
                    // Rows in the "Communication" group are left out for every bus except
                    // SerialCmd.
                    hdwList = deviceInfoList.FindAll(devInf => devInf.ID == deviceID && devInf.Interface == m_CANopenStr && devInf.CmdGroup != "Communication");
                    break;
                case HardwareType.ComPort:
                    hdwList = deviceInfoList.FindAll(devInf => devInf.ID == deviceID && devInf.Interface == m_SerialCOMStr);
                    break;
                case HardwareType.ModBus:
                case HardwareType.ModBusRtu:
                    hdwList = deviceInfoList.FindAll(devInf => devInf.ID == deviceID && devInf.Interface == m_ModbusUDPStr && devInf.CmdGroup != "Communication");
                    break;

                case HardwareType.ProfiBus:
                    hdwList = deviceInfoList.FindAll(devInf => devInf.ID == deviceID && devInf.Interface == m_ProfiBus && devInf.CmdGroup != "Communication");
                    break;
            }

            if (hdwList != null)
            {
                filteredCommandGroupList = new List<string>();
                // get the command group names
                foreach (CommandGroup cg in commandGroupsList)
                {
                    if (hdwList.Exists(dInf => dInf.CmdGroup == cg.Name))
                    {
                        filteredCommandGroupList.Add(cg.Name);
                    }
                }
                return filteredCommandGroupList.ToArray();
            }
            return null;
        }
        /// <summary>
        /// get a list with the commands for one ID-hardware
        ///     CommandInfo[] cic = commandHandler.GetFilteredCommandInfoList(device.GetDeviceInfo().deviceType,
        ///         device.GetDeviceInfo().deviceID);
        /// </summary>
        /// <param name="hardwareType"></param>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        public CommandInfo[] GetFilteredCommandInfoList(HardwareType hardwareType, string deviceID)
        {
            // get all hardwares for a deviceID
            List<DeviceInfo> hdwList = null;
            // The case list must match GetFilteredCommandGroupList, or a group could be listed
            // that has no commands.
            IEnumerable<CommandInfo> resultIEnumerable;

            switch (hardwareType)
            {
                case HardwareType.CanOpen:
                    hdwList = deviceInfoList.FindAll(devInf => devInf.ID == deviceID && devInf.Interface == m_CANopenStr 
                        && devInf.CmdGroup != "Communication");
                    break;
                case HardwareType.ComPort:
                    hdwList = deviceInfoList.FindAll(devInf => devInf.ID == deviceID && devInf.Interface == m_SerialCOMStr);

                    break;
                case HardwareType.ModBus:
                case HardwareType.ModBusRtu:
                    hdwList = deviceInfoList.FindAll(devInf => devInf.ID == deviceID && devInf.Interface == m_ModbusUDPStr
                        && devInf.CmdGroup != "Communication");
                    break;

                case HardwareType.ProfiBus:
                    hdwList = deviceInfoList.FindAll(devInf => devInf.ID == deviceID && devInf.Interface == m_ProfiBus
                        && devInf.CmdGroup != "Communication");
                    break;
            }

            if (hdwList != null)
            {
                // This is a join on command name: one result for each matching pair, so a name
                // found in two device rows gives two copies of the command.
                resultIEnumerable = from deviceInfo in hdwList
                                    from commandInfo in commandInfoList
                                    where deviceInfo.CName == commandInfo.Name
                                    select new CommandInfo
                                    {
                                        // A new object is built so that the Min and Max of the
                                        // device row can be set without changing the shared entry
                                        // in commandInfoList.
                                        CANopen = commandInfo.CANopen,
                                        CmdAccess = commandInfo.CmdAccess,
                                        CmdAccessType = commandInfo.CmdAccessType,
                                        CmdGroup = commandInfo.CmdGroup,
                                        CmdTxt = commandInfo.CmdTxt,
                                        Color = commandInfo.Color,
                                        COMCmd = commandInfo.COMCmd,
                                        COMEndStr = commandInfo.COMEndStr,
                                        COMStartStr = commandInfo.COMStartStr,
                                        MODbus = commandInfo.MODbus,
                                        Name = commandInfo.Name,
                                        PROFIbus = commandInfo.PROFIbus,
                                        Protect = commandInfo.Protect,
                                        SaveCmd = commandInfo.SaveCmd,
                                        ShortDesc = commandInfo.ShortDesc,
                                        TimeoutMS = commandInfo.TimeoutMS,
                                        Unit = commandInfo.Unit,
                                        MinValue = deviceInfo.Min,
                                        MaxValue = deviceInfo.Max
                                    };
                return resultIEnumerable.ToArray();
            }
            return null;
        }

        /// <summary>
        /// filter the list for a commandgroup
        /// </summary>
        /// <param name="commandGroup"></param>
        /// <returns></returns>
        public CommandInfo[] GetFilteredCommandInfoListForGroup(CommandInfo[] commandInfoList, string commandGroup)
        {
            // A null input gives null, which lets the result of GetFilteredCommandInfoList be
            // passed in without checking it first.
            if (commandInfoList != null)
            {
                return commandInfoList.Where(commandInfo => commandGroup == commandInfo.CmdGroup).ToArray();
            }
            return null;
        }
        /// <summary>
        /// get the Family for device
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        private string GetFamilyName(string deviceID)
        {
            // Find returns null for an unknown ID, so reading Family throws
            // NullReferenceException.
            return deviceInfoList.Find((devInf) => devInf.ID == deviceID).Family;
        }
        /// <summary>
        /// get the trademark for a device  
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        public string GetDeviceName(string deviceID)
        {
            // Both lookups take the first match; when either finds nothing, the name is null.
            string familyName = deviceInfoList.Find((devInf) => devInf.ID == deviceID)?.Family;
            return hardwareInfoList.Find((hdwInf) => hdwInf.family == familyName)?.Trademark;
        }
        /// <summary>
        /// returns the full command info list
        /// </summary>
        /// <returns></returns>
        public CommandInfo[] GetCommandInfoList()
        {
            return commandInfoList.ToArray();
        }
    }
}
