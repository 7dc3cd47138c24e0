/*
 * Holds one device's port data, interface and command list, and makes every command call go
 * through the list. InitDevice has to succeed first: it tests the port, reads the ID in hex
 * through the ID row of the full command catalogue, and takes the catalogue's rows for the
 * hardware type and that ID. Before that, and after ExitDevice, the list is empty, so every
 * command call answers COMM_PORT_NO_COMMAND. The write and read calls find a row by COMCmd and
 * turn the interface's DeviceResult into a COMMAND_RETVAL.
 */
using System;

namespace FourPortViewer
{
    /// <summary>
    /// one device (one load-cell port) on an interface, with the commands of its ID
    /// </summary>
    public class Device
    {
        private PortInfo m_PortInfo;
        private CommandInfoHandler m_CommandInfoHandler;
        private IDeviceInterface m_DeviceInterface;
        private string m_DeviceID = "";
        /// <summary>
        /// Starts empty, so FindCommand finds nothing before InitDevice. It is never null, because
        /// InitDevice swaps a null filter result for an empty array.
        /// </summary>
        private CommandInfo[] m_CommandInfoList = new CommandInfo[0];

        public Device(PortInfo portInfo, CommandInfoHandler commandInfoHandler, IDeviceInterface deviceInterface)
        {
            m_PortInfo = portInfo;
            m_CommandInfoHandler = commandInfoHandler;
            m_DeviceInterface = deviceInterface;
        }

        /// <summary>
        /// Returns m_PortInfo, the same as GetPortInfo.
        /// </summary>
        public PortInfo GetOrgPortInfo()
        {
            return m_PortInfo;
        }

        public PortInfo GetPortInfo()
        {
            return m_PortInfo;
        }

        public IDeviceInterface GetDeviceInterface()
        {
            return m_DeviceInterface;
        }

        public CommandInfoHandler GetCommandInfoHandler()
        {
            return m_CommandInfoHandler;
        }

        public string GetDeviceID()
        {
            return m_DeviceID;
        }

        public CommandInfo[] GetCommandInfoList()
        {
            return m_CommandInfoList;
        }

        /// <summary>
        /// Tests the port, reads the ID as hex and takes the commands of that ID. False when the
        /// device does not answer or has no commands.
        /// </summary>
        public bool InitDevice(bool initSystem80Com)
        {
            // Any result but Ok, such as NoDevice or PortNotOpened, ends init and leaves the ID
            // and the list as they were.
            if (m_DeviceInterface.TestPort(m_PortInfo.address, m_PortInfo.subAddress) != DeviceResult.Ok)
            {
                return false;
            }
            // The ID row comes from the full catalogue and not from m_CommandInfoList, because
            // that list can only be built once the ID is known. Array.Find gives null when no row
            // has COMCmd "ID".
            CommandInfo idCommand = Array.Find(m_CommandInfoHandler.GetCommandInfoList(), c => c.COMCmd == "ID");
            string id;
            // With asHex set, a decimal answer such as 4660 becomes "1234", and that hex text is
            // the ID stored and passed to the filter.
            if (idCommand == null || m_DeviceInterface.ReadCommand(idCommand, m_PortInfo.address, m_PortInfo.subAddress, out id, true) != DeviceResult.Ok)
            {
                return false;
            }
            m_DeviceID = id;
            // A null from the filter becomes an empty array, so the Length test and FindCommand
            // need no null check.
            m_CommandInfoList = m_CommandInfoHandler.GetFilteredCommandInfoList(m_PortInfo.hardwareType, id) ?? new CommandInfo[0];
            return m_CommandInfoList.Length > 0;
        }

        /// <summary>
        /// Until InitDevice succeeds again, every command call answers COMM_PORT_NO_COMMAND. The ID
        /// read earlier stays.
        /// </summary>
        public void ExitDevice()
        {
            m_CommandInfoList = new CommandInfo[0];
        }

        public DeviceResult StopAuto()
        {
            return m_DeviceInterface.StopAutoSend(m_PortInfo.address, m_PortInfo.subAddress);
        }

        /// <summary>
        /// Gives the first row whose COMCmd matches exactly, so among duplicate COMCmd rows the
        /// earlier row wins.
        /// </summary>
        private CommandInfo FindCommand(string cmd)
        {
            return Array.Find(m_CommandInfoList, c => c.COMCmd == cmd);
        }

        /// <summary>
        /// Every result other than Ok, for example DeviceTimeout, becomes COMM_PORT_ERROR, so
        /// callers lose the cause.
        /// </summary>
        private static COMMAND_RETVAL ToRetval(DeviceResult result)
        {
            return result == DeviceResult.Ok ? COMMAND_RETVAL.COMM_PORT_SUCCESS : COMMAND_RETVAL.COMM_PORT_ERROR;
        }

        public COMMAND_RETVAL WriteCommand(string cmd)
        {
            CommandInfo command = FindCommand(cmd);
            if (command == null)
            {
                return COMMAND_RETVAL.COMM_PORT_NO_COMMAND;
            }
            return ToRetval(m_DeviceInterface.WriteCommand(command, m_PortInfo.address, m_PortInfo.subAddress));
        }

        public COMMAND_RETVAL WriteCommandValue(string cmd, string value)
        {
            CommandInfo command = FindCommand(cmd);
            if (command == null)
            {
                return COMMAND_RETVAL.COMM_PORT_NO_COMMAND;
            }
            return ToRetval(m_DeviceInterface.WriteCommand(command, m_PortInfo.address, m_PortInfo.subAddress, value));
        }

        public COMMAND_RETVAL ReadCommandValue(string cmd, out int value)
        {
            // value stays 0 on every path that fails.
            value = 0;
            CommandInfo command = FindCommand(cmd);
            if (command == null)
            {
                return COMMAND_RETVAL.COMM_PORT_NO_COMMAND;
            }
            string answer;
            COMMAND_RETVAL result = ToRetval(m_DeviceInterface.ReadCommand(command, m_PortInfo.address, m_PortInfo.subAddress, out answer));
            // An answer that is not a decimal int, such as "12.5", turns success into
            // COMM_PORT_ERROR; TryParse leaves value at 0.
            if (result == COMMAND_RETVAL.COMM_PORT_SUCCESS && !int.TryParse(answer, out value))
            {
                return COMMAND_RETVAL.COMM_PORT_ERROR;
            }
            return result;
        }
    }
}
