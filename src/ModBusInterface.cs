using System;

namespace FourPortViewer
{
    /// <summary>
    /// Modbus RTU access to devices on one serial line. The slave is the sub-address, the register
    /// the command row's MODbus column; a value is a 32-bit int in two holding registers, high word
    /// first, read with function 03 and written with function 16. Each request and answer holds
    /// WriteCommandLock.
    /// </summary>
    public class ModBusInterface : SerialPortInterface, IDeviceInterface
    {
        #region Private variables

        /// <summary>
        /// The ID row of Config\CommandInfoList.txt as far as TestPort needs it: the device has
        /// no command list before it is tested.
        /// </summary>
        private static readonly CommandInfo m_IdCommand = new CommandInfo()
        {
            MODbus = "0", TimeoutMS = "1000"
        };

        #endregion

        public ModBusInterface(PortInfo portinfo)
            : base(portinfo)
        {
        }

        #region Port handling

        /// <summary>
        /// Reads the ID register; only a good answer counts as present.
        /// </summary>
        public DeviceResult TestPort(byte address, byte subAddress)
        {
            string value;
            DeviceResult result = ReadCommand(m_IdCommand, address, subAddress, out value);
            return result == DeviceResult.Ok || result == DeviceResult.PortNotOpened ? result : DeviceResult.NoDevice;
        }

        #endregion

        #region Write and Read

        public DeviceResult WriteCommand(CommandInfo commandInfo, byte address, byte subAddress)
        {
            // Overload that writes the value "0".
            return WriteCommand(commandInfo, address, subAddress, "0");
        }

        /// <summary>
        /// outValue is parsed with the current thread's culture; a Single value is truncated
        /// toward zero.
        /// </summary>
        public DeviceResult WriteCommand(CommandInfo commandInfo, byte address, byte subAddress, string outValue)
        {
            int register;
            if (!int.TryParse(commandInfo.MODbus, out register))
            {
                return DeviceResult.WriteBadCmdERR;
            }
            int value;
            try
            {
                value = commandInfo.CmdAccessType == "Single" ? (int)float.Parse(outValue) : int.Parse(outValue);
            }
            catch
            {
                return DeviceResult.WriteBadInputPar;
            }
            // function 16 for two registers; the answer echoes slave, function, register and quantity
            byte[] request = { subAddress, 0x10, (byte)(register >> 8), (byte)register, 0, 2, 4,
                (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value, 0, 0 };
            byte[] answer;
            return Request(request, 6, TimeOutTime(commandInfo), out answer);
        }

        /// <summary>
        /// Function 03 for two registers; the answer carries the byte count 4 and the value.
        /// </summary>
        public DeviceResult ReadCommand(CommandInfo commandInfo, byte address, byte subAddress, out string returnValue)
        {
            returnValue = "";
            int register;
            if (!int.TryParse(commandInfo.MODbus, out register))
            {
                return DeviceResult.WriteBadCmdERR;
            }
            byte[] request = { subAddress, 0x03, (byte)(register >> 8), (byte)register, 0, 2, 0, 0 };
            byte[] answer;
            DeviceResult result = Request(request, 7, TimeOutTime(commandInfo), out answer);
            if (result == DeviceResult.Ok)
            {
                returnValue = ((answer[3] << 24) | (answer[4] << 16) | (answer[5] << 8) | answer[6]).ToString();
            }
            return result;
        }

        /// <summary>
        /// Hex mode gives four hex digits, without a byte swap: 4660 gives "1234".
        /// </summary>
        public DeviceResult ReadCommand(CommandInfo command, byte address, byte subAddress, out string returnValue, bool asHex)
        {
            DeviceResult status = ReadCommand(command, address, subAddress, out returnValue);
            if (status == DeviceResult.Ok && asHex)
            {
                returnValue = Int32.Parse(returnValue).ToString("X4");
            }
            return status;
        }

        /// <summary>
        /// Puts the CRC into the last two bytes of the request, sends it and reads an answer of
        /// answerLength bytes plus CRC, or an exception answer. A bad CRC or an answer from another
        /// slave or function gives DeviceReadError, an exception answer DeviceReadWriteError, no
        /// answer in time DeviceTimeout.
        /// </summary>
        private DeviceResult Request(byte[] request, int answerLength, int timeOut, out byte[] answer)
        {
            lock (WriteCommandLock)
            {
                answer = new byte[answerLength + 2];
                if (m_SerialPort == null)
                {
                    return DeviceResult.PortNotOpened;
                }
                try
                {
                    int n = request.Length - 2;
                    ushort crc = Crc16(request, n);
                    request[n] = (byte)crc;
                    request[n + 1] = (byte)(crc >> 8);

                    m_SerialPort.ReadTimeout = timeOut;
                    // a late answer to an earlier request must not be taken for this one
                    m_SerialPort.DiscardInBuffer();
                    m_SerialPort.Write(request, 0, request.Length);

                    // slave and function first: an exception answer is 5 bytes long
                    ReadBytes(answer, 0, 2);
                    int length = (answer[1] & 0x80) != 0 ? 3 : answerLength;
                    ReadBytes(answer, 2, length);
                    crc = Crc16(answer, length);
                    if (answer[length] != (byte)crc || answer[length + 1] != (byte)(crc >> 8)
                        || answer[0] != request[0] || (answer[1] & 0x7F) != request[1])
                    {
                        return DeviceResult.DeviceReadError;
                    }
                    return length == 3 ? DeviceResult.DeviceReadWriteError : DeviceResult.Ok;
                }
                catch (TimeoutException)
                {
                    return DeviceResult.DeviceTimeout;
                }
                catch
                {
                    return DeviceResult.DeviceReadWriteError;
                }
            }
        }

        /// <summary>
        /// Reads exactly count bytes; each wait for more bytes may take the port's ReadTimeout.
        /// </summary>
        private void ReadBytes(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int read = m_SerialPort.Read(buffer, offset, count);
                offset += read;
                count -= read;
            }
        }

        /// <summary>
        /// CRC-16/Modbus: init 0xFFFF, reflected polynomial 0xA001; sent low byte first.
        /// </summary>
        private static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        #endregion
    }
}
