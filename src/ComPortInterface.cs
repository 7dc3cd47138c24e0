using System;

namespace FourPortViewer
{
    /// <summary>
    /// Line protocol access to devices on one COM port. A request is one line
    /// COMStartStr + sub-address + COMCmd [+ " " + value] + COMEndStr; the answer is one line:
    /// the value, "OK" when a value was taken, or "ERR". Each request and answer holds
    /// WriteCommandLock.
    /// </summary>
    public class ComPortInterface : SerialPortInterface, IDeviceInterface
    {
        #region Private variables

        /// <summary>
        /// Error answer of the device.
        /// </summary>
        private const string m_ErrorAnswer = "ERR";
        /// <summary>
        /// The ID row of Config\CommandInfoList.txt as far as TestPort needs it: the device has
        /// no command list before it is tested.
        /// </summary>
        private static readonly CommandInfo m_IdCommand = new CommandInfo()
        {
            COMCmd = "ID", COMStartStr = "#", COMEndStr = ";", TimeoutMS = "1000"
        };

        #endregion

        public ComPortInterface(PortInfo portinfo)
            : base(portinfo)
        {
        }

        #region Port handling

        /// <summary>
        /// Asks the device for its ID; any answer but the error word counts as present.
        /// </summary>
        public DeviceResult TestPort(byte address, byte subAddress)
        {
            string answer;
            DeviceResult result = Request(m_IdCommand, subAddress, null, out answer);
            return result == DeviceResult.Ok || result == DeviceResult.PortNotOpened ? result : DeviceResult.NoDevice;
        }

        #endregion

        #region Write and Read

        /// <summary>
        /// Sends the command without a value.
        /// </summary>
        public DeviceResult WriteCommand(CommandInfo commandInfo, byte address, byte subAddress)
        {
            string answer;
            return Request(commandInfo, subAddress, null, out answer);
        }

        /// <summary>
        /// outValue goes out as text, so several numbers ("123 500") can be written at once.
        /// </summary>
        public DeviceResult WriteCommand(CommandInfo commandInfo, byte address, byte subAddress, string outValue)
        {
            string answer;
            return Request(commandInfo, subAddress, outValue, out answer);
        }

        public DeviceResult ReadCommand(CommandInfo commandInfo, byte address, byte subAddress, out string returnValue)
        {
            return Request(commandInfo, subAddress, null, out returnValue);
        }

        /// <summary>
        /// Hex mode needs a decimal answer and gives four hex digits, without a byte swap: 4660
        /// gives "1234".
        /// </summary>
        public DeviceResult ReadCommand(CommandInfo command, byte address, byte subAddress, out string returnValue, bool asHex)
        {
            DeviceResult status = ReadCommand(command, address, subAddress, out returnValue);
            if (status != DeviceResult.Ok || !asHex)
            {
                return status;
            }
            try
            {
                returnValue = Int32.Parse(returnValue).ToString("X4");
                return DeviceResult.Ok;
            }
            catch
            {
                returnValue = "";
                return DeviceResult.DeviceReadError;
            }
        }

        /// <summary>
        /// Sends one request line and reads the answer line within the row's TimeoutMS. The error
        /// answer gives DeviceReadWriteError, no answer in time DeviceTimeout.
        /// </summary>
        private DeviceResult Request(CommandInfo commandInfo, byte subAddress, string outValue, out string answer)
        {
            lock (WriteCommandLock)
            {
                answer = "";
                if (m_SerialPort == null)
                {
                    return DeviceResult.PortNotOpened;
                }
                try
                {
                    m_SerialPort.ReadTimeout = TimeOutTime(commandInfo);
                    // a late answer to an earlier request must not be taken for this one
                    m_SerialPort.DiscardInBuffer();
                    m_SerialPort.WriteLine(commandInfo.COMStartStr + subAddress + commandInfo.COMCmd
                        + (outValue == null ? "" : " " + outValue) + commandInfo.COMEndStr);
                    answer = m_SerialPort.ReadLine().Trim();
                    if (answer == m_ErrorAnswer)
                    {
                        throw new CommPortException("Error answer to " + commandInfo.COMCmd);
                    }
                    return DeviceResult.Ok;
                }
                catch (TimeoutException)
                {
                    answer = "";
                    return DeviceResult.DeviceTimeout;
                }
                catch
                {
                    // the error answer, or the port failing
                    answer = "";
                    return DeviceResult.DeviceReadWriteError;
                }
            }
        }

        #endregion
    }
}
