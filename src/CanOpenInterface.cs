/*
 * Drives a PCAN-Basic USB channel as a CANopen master for the viewer's device interface. Commands
 * described by a CommandInfo string become SDO read/write requests or RPDO frames addressed to one
 * node. OpenPort starts a background thread and ClosePort stops it; whenever the driver signals,
 * the thread drains the receive queue, putting PDO frames in one list and SDO frames in another
 * and setting m_CanOpenReceivedDataEvent. A request clears the SDO list, writes its frame, waits
 * on that event and takes the first queued frame as the reply. The SDO and RPDO command methods
 * serialize on WriteCommandLock, and a one-shot timer clears the PDO list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO.Ports;
using System.Linq;
using System.Globalization;
using Peak.Can.Basic;

namespace FourPortViewer
{
    public class CanOpenInterface : IDeviceInterface
    {
        #region Private variables

        /// <summary>
        /// Monitor lock taken by every SDO/RPDO command method. C# locks are reentrant, so the
        /// nested calls WriteCommand → WriteCanCommand → HandleReadWriteCanCommandError on one
        /// thread do not deadlock. It is public, so code outside the class can take the same lock.
        /// </summary>
        public object WriteCommandLock;

        /// <summary>
        /// Poll timer period in milliseconds. It is used at setup and when SetPollTimerInterval is
        /// asked for the default.
        /// </summary>
        private const int m_CAN_PDOR_DataPollTimerInterval = 50;
        /// <summary>
        /// Cap on the PDO list. Once the count exceeds this, the whole list is cleared before the
        /// next add, so it never holds more than 10001 entries.
        /// </summary>
        private const int m_MaxInputCanPDOElementListItems = 10000;
        /// <summary>
        /// Default SDO reply wait in milliseconds. It is also the read thread's wake-up period and
        /// the pause ClosePort takes before it stops the thread.
        /// </summary>
        private const int m_ReceivedDataTimeOut = 1000;
        /// <summary>
        /// Longer reply wait, used only for the CG and CZ commands, as chosen by TimeOutTime.
        /// </summary>
        private const int m_Received_CZ_CG_DataTimeOut = 10000;

        /// <summary>
        /// Loop flag for CanOpenReadThreadFunc. The thread sets it true after registering the
        /// receive event, and ClosePort sets it false.
        /// </summary>
        private bool m_ThreadRun = false;

        /// <summary>
        /// PDO frames collected by the read thread. Any access must hold a lock on the list itself.
        /// </summary>
        private List<CanPDOElement> m_InputCanPDOElementList = new List<CanPDOElement>();
        /// <summary>
        /// SDO frames collected by the read thread. WriteCanCommand reads element 0 as the reply,
        /// and access must hold a lock on the list.
        /// </summary>
        private List<CanSDOElement> m_InputCanSDOElementList = new List<CanSDOElement>();
        /// <summary>
        /// True only between a successful PCANBasic.Initialize and a successful Uninitialize. Every
        /// request that touches the bus checks it first.
        /// </summary>
        public bool m_CANOpened = false;
        /// <summary>
        /// Per-node gate indexed by the low seven bits of the CAN ID. A PDO frame is stored only
        /// when the flag for its node is true.
        /// </summary>
        private bool[] m_NMTStartedList;
        /// <summary>
        /// Byte-swapped device ID kept from the last hex read of the ID command. It starts as
        /// "0000", so the "88" branch in the hex ReadCommand is off until an ID has been read.
        /// </summary>
        private string m_CurrentDeviceID = "0000";
        private byte m_PCAN_UsbBusPort;
        private TPCANBaudrate m_PCANBaudrate;
        /// <summary>
        /// One-shot timer that clears the PDO list. ClosePort disposes it and sets it to null, and
        /// OpenPort re-creates it.
        /// </summary>
        private System.Timers.Timer m_CAN_PDOR_DataPollTimer;
        /// <summary>
        /// The tick restarts the poll timer only while this is true. TestPort and ClosePort set it
        /// false.
        /// </summary>
        bool m_CAN_PDOR_DataPollTimerContinue = false;
        /// <summary>
        /// Set by the read thread each time an SDO frame is queued. WriteCanCommand and
        /// HandleReadWriteCanCommandError wait on it for their reply.
        /// </summary>
        private AutoResetEvent m_CanOpenReceivedDataEvent;
        /// <summary>
        /// Its handle is registered with the PCAN driver as PCAN_RECEIVE_EVENT, so the driver
        /// signals it when frames arrive.
        /// </summary>
        private AutoResetEvent m_CanOpenReceiveEvent;
        private System.Threading.Thread m_CanOpenReadThread = null;
        private System.Threading.ThreadStart m_ThreadDelegate = null;
        /// <summary>
        /// Nothing in this class sets it, so ClosePort's WaitOne on it always runs the full
        /// m_ReceivedDataTimeOut.
        /// </summary>
        private AutoResetEvent m_DummyWaiter;

        #endregion

        #region Constructors, etc

        /// <summary>
        /// Stores the channel settings and starts the poll timer. The bus itself is opened only by
        /// OpenPort.
        /// </summary>
        public CanOpenInterface(PortInfo portinfo)
        {
            WriteCommandLock = new object();

            InitCANPort(portinfo);
            SetupCAN_PDOR_DataPollTimer();
        }

        ~CanOpenInterface()
        {
        }

        /// <summary>
        /// Copies the port number and baud rate and creates the events and the thread delegate. Any
        /// exception is reported with a message box instead of being thrown.
        /// </summary>
        private void InitCANPort(PortInfo portinfo)
        {
            try
            {

                // 256 flags cover every value of ID & 0x7F (0–127) used as an index in
                // CanOpenReadAndCollectMessages.
                m_NMTStartedList = new bool[256];
                for (int i = 0; i < 256; i++)
                {
                    m_NMTStartedList[i] = false;
                }

                m_PCAN_UsbBusPort = (byte) portinfo.pCAN_UsbBusPort;
                m_PCANBaudrate = portinfo.pCANBaudrate;
                m_DummyWaiter = new AutoResetEvent(false);
                m_CanOpenReceiveEvent = new AutoResetEvent(false);
                m_ThreadDelegate = new System.Threading.ThreadStart(CanOpenReadThreadFunc);
                m_CanOpenReceivedDataEvent = new AutoResetEvent(false);
            }
            catch
            {
                MessageBox.Show("Error: InitComPort");
            }
        }
        #endregion

        #region Port handling

        /// <summary>
        /// Returns Ok only when Initialize succeeds. An exception or a non-OK status gives
        /// PortOpenError, and an already-open port gives PortAlreadyOpened without touching the
        /// driver.
        /// </summary>
        public DeviceResult OpenPort()
        {
            if (!m_CANOpened)
            {
                try
                {
                    TPCANStatus Result = PCANBasic.Initialize(m_PCAN_UsbBusPort, m_PCANBaudrate);

                    if (Result == TPCANStatus.PCAN_ERROR_OK)
                    {
                        m_CANOpened = (Result == TPCANStatus.PCAN_ERROR_OK);

                        if (m_CANOpened)
                        {
                            // ClosePort disposes the poll timer, so a reopened port gets a new one.
                            if (m_CAN_PDOR_DataPollTimer == null)
                            {
                                SetupCAN_PDOR_DataPollTimer();
                            }
                            // A fresh thread is made on each open, because ClosePort aborts and
                            // drops the previous one.
                            m_CanOpenReadThread = new System.Threading.Thread(m_ThreadDelegate);
                            // As a background thread, the reader does not keep the process alive
                            // after the UI exits.
                            m_CanOpenReadThread.IsBackground = true;
                            m_CanOpenReadThread.Start();

                            return DeviceResult.Ok;
                        }
                    }
                    
                }
                catch
                {
                }
                return DeviceResult.PortOpenError;
            }
            else
            {
                return DeviceResult.PortAlreadyOpened;
            }
        }

        /// <summary>
        /// Order matters here: uninitialize the channel, clear the loop flag, pause, dispose the
        /// timer, then abort and join the reader. Ok is returned only if Uninitialize succeeded; a
        /// failed uninitialize still tears down the timer and thread but returns PortCloseError.
        /// </summary>
        public DeviceResult ClosePort()
        {
            try
            {
                if (m_CANOpened)
                {
                    TPCANStatus closeResult = PCANBasic.Uninitialize(m_PCAN_UsbBusPort);
                    // m_CANOpened stays true only if Uninitialize failed, so the check below
                    // reports PortCloseError in that case.
                    m_CANOpened = !(closeResult == TPCANStatus.PCAN_ERROR_OK);
                    m_CAN_PDOR_DataPollTimerContinue = false;

                    m_ThreadRun = false;
                    // The one-second pause matches the reader's WaitOne period, so the loop has a
                    // chance to see m_ThreadRun false before Abort is used.
                    m_DummyWaiter.WaitOne(m_ReceivedDataTimeOut);

                    m_CAN_PDOR_DataPollTimer.Stop();
                    m_CAN_PDOR_DataPollTimer.Dispose();
                    // After this the timer is null until OpenPort creates a new one.
                    m_CAN_PDOR_DataPollTimer = null;

                    if (m_CanOpenReadThread != null)
                    {
                        m_CanOpenReadThread.Abort();
                        m_CanOpenReadThread.Join();
                        m_CanOpenReadThread = null;
                    }

                    if (!m_CANOpened)
                    {
                        return DeviceResult.Ok;
                    }
                }
                else
                {
                    return DeviceResult.PortAlreadyClosed;
                }
            }
            catch
            {
            }
            return DeviceResult.PortCloseError;

        }

        /// <summary>
        /// Probes a node: it stops the PDO poll, sends NMT command 0x80 to the node, then issues an
        /// SDO upload of index 0x2300 shifted by subAddress at subindex 0x0B. Any successful reply
        /// means Ok; a timeout or abort reply means NoDevice.
        /// </summary>
        public DeviceResult TestPort(byte address, byte subAddress)
        {
            lock (WriteCommandLock)
            {
                try
                {
                    TPCANMsg CANMsg;

                    if (m_CANOpened)
                    {
                        m_CAN_PDOR_DataPollTimerContinue = false;
                        m_CAN_PDOR_DataPollTimer.Stop();

                        // NMT byte 0x80 is the CANopen "enter pre-operational" command. It stops
                        // PDO traffic from the node while SDO access stays available.
                        SendNMTStop(address);

                        // Command specifier 0x40 is an SDO upload (read) request. For node 5 and
                        // subAddress 2 the frame goes to ID 0x605 for index 0x2302.
                        if (WriteCanCommand(0x40, 0x2300, 0xB, address, subAddress, 0, out CANMsg, m_ReceivedDataTimeOut) == DeviceResult.Ok)
                        {
                            return DeviceResult.Ok;
                        }
                        return DeviceResult.NoDevice;
                    }
                    return DeviceResult.PortNotOpened;
                }
                catch
                {
                    MessageBox.Show("Error: InitPort");
                }
                return DeviceResult.PortInitError;
            }
        }
        /// <summary>
        /// Same as the two-parameter TestPort, except that the caller chooses the reply wait in
        /// milliseconds.
        /// </summary>
        public DeviceResult TestPort(byte address, byte subAddress, int timeOut)
        {
            lock (WriteCommandLock)
            {
                try
                {
                    TPCANMsg CANMsg;

                    if (m_CANOpened)
                    {
                        m_CAN_PDOR_DataPollTimerContinue = false;
                        m_CAN_PDOR_DataPollTimer.Stop();

                        SendNMTStop(address);

                        if (WriteCanCommand(0x40, 0x2300, 0xB, address, subAddress, 0, out CANMsg, timeOut) == DeviceResult.Ok)
                        {
                            return DeviceResult.Ok;
                        }
                        return DeviceResult.NoDevice;
                    }
                    return DeviceResult.PortNotOpened;
                }
                catch
                {
                    MessageBox.Show("Error: InitPort");
                }
                return DeviceResult.PortInitError;
            }
        }

        #endregion

        #region Write and Read

        /// <summary>
        /// Parses characters 3–6 of the CANopen string as a hex index, so "2300" there gives
        /// 0x2300. A short or non-hex string gives 0, which callers treat as no command.
        /// </summary>
        private Int16 IndexFromCommand(CommandInfo commandInfo)
        {
            try
            {
                return Int16.Parse(commandInfo.CANopen.Substring(3, 4), NumberStyles.AllowHexSpecifier);
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Parses everything from character 10 on as the hex subindex. For the 12-character SDO
        /// form that is the last two characters, so "0B" gives 11. Bad input gives 0, which is a
        /// valid subindex.
        /// </summary>
        private byte SubIndexFromCommand(CommandInfo commandInfo)
        {
            try
            {
                return byte.Parse(commandInfo.CANopen.Substring(10), NumberStyles.AllowHexSpecifier);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Maps the digit at character 4 (as in "RPDO2…") to the PDO base COB-ID: 1→0x200, 2→0x300,
        /// 3→0x400, 4→0x500. Any other digit, or a parse failure, gives 0, which WriteCommand
        /// treats as invalid.
        /// </summary>
        private int PDOFromCommand(CommandInfo commandInfo)
        {
            byte pdoNumber;
            try
            {
                pdoNumber = byte.Parse(commandInfo.CANopen.Substring(4, 1));
                switch (pdoNumber)
                {
                    case 1:
                        return 0x200;
                    case 2:
                        return 0x300;
                    case 3:
                        return 0x400;
                    case 4:
                        return 0x500;
                    default:
                        return 0;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Parses everything from character 6 on as a hex byte. In the 8-character RPDO form that
        /// is the last two characters, so "1F" gives 31; bad input gives 0.
        /// </summary>
        private byte PDOValueFromCommand(CommandInfo commandInfo)
        {
            try
            {
                return byte.Parse(commandInfo.CANopen.Substring(6), NumberStyles.AllowHexSpecifier);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// These four COMCmd codes carry a 4-bit value written as a binary string, which
        /// BitsToString and StringToBits convert.
        /// </summary>
        private bool StringBitCommand(string command)
        {
            switch (command)
            {
                case "IM":
                case "IN":
                case "IO":
                case "OM":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Reports Ok without sending anything; this interface member has no CANopen action here.
        /// </summary>
        public DeviceResult StartAutoSend(String command, byte address, byte subAddress, Single packetsPrSecond)
        {
            return DeviceResult.Ok;
        }

        public DeviceResult StopAutoSend(byte address, byte subAddress)
        {

            return DeviceResult.Ok;
        }

        /// <summary>
        /// Shows the CAN terminal window modally. The call blocks until the window closes, and the
        /// window is disposed before returning.
        /// </summary>
        public DeviceResult StartTerminalView(Device device)
        {

            TerminalWindowCAN terminalWindow = new TerminalWindowCAN(this, device);
            terminalWindow.ShowDialog();
            terminalWindow.Dispose();
            return DeviceResult.Ok;
        }

        public DeviceResult StartImportExport(Device device)
        { 
            return DeviceResult.Ok;
        }

        public DeviceResult StartSendAverage(Device device)
        { 
            return DeviceResult.Ok;
        }

        /// <summary>
        /// Passes "0" as the value. SDO commands of type Int32 or Single therefore write zero
        /// through this overload.
        /// </summary>
        public DeviceResult WriteCommand(CommandInfo commandInfo, byte address, byte subAddress)
        {
            lock (WriteCommandLock)
            {
                return WriteCommand(commandInfo, address, subAddress, "0");
            }
        }

        /// <summary>
        /// SDO strings must be exactly 12 characters starting "SDO", and RPDO strings exactly 8
        /// characters starting "RPDO". Anything else, or an SDO index that parses to 0, returns
        /// WriteBadCmdERR.
        /// </summary>
        public DeviceResult WriteCommand(CommandInfo commandInfo, byte address, byte subAddress, string outValue)
        {
            lock (WriteCommandLock)
            {
                TPCANMsg sdoMsg;
                TPCANMsg canMsg;
                TPCANStatus CANWriteResult;

                if (commandInfo.CANopen.Count() > 0)
                {
                    if ((commandInfo.CANopen.StartsWith("SDO")) && (commandInfo.CANopen.Count() == 12))
                    {
                        Int16 index = IndexFromCommand(commandInfo);
                        byte subIndex = SubIndexFromCommand(commandInfo);
                        if (index != 0)
                        {
                            try
                            {
                                // Every SDO write uses command specifier 0x23, an expedited
                                // download of four data bytes. Only the conversion of outValue
                                // into those bytes depends on CmdAccessType.
                                switch(commandInfo.CmdAccessType)
                                {
                                    case "Boolean":
                                    case "String":
                                        if (StringBitCommand(commandInfo.COMCmd))
                                        {
                                            // A binary string such as "0101" becomes 5. A string
                                            // that isn't one of the sixteen 4-digit patterns
                                            // becomes 0 instead of failing.
                                            return WriteCanCommand(0x23, index, subIndex, address, subAddress, StringToBits(outValue), out sdoMsg, TimeOutTime(commandInfo));
                                        }
                                        break;
                                    case "Int32":
                                        // A FormatException or OverflowException from int.Parse is
                                        // caught below and reported as WriteBadInputPar.
                                        return WriteCanCommand(0x23, index, subIndex, address, subAddress, int.Parse(outValue), out sdoMsg, TimeOutTime(commandInfo));
                                    case "Single":
                                        // The float's four IEEE bytes are sent, as ReadCommand
                                        // decodes them with GetSDODataAsSingle.
                                        return WriteCanCommand(0x23, index, subIndex, address, subAddress, BitConverter.ToInt32(BitConverter.GetBytes(float.Parse(outValue)), 0), out sdoMsg, TimeOutTime(commandInfo));
                                    default:
                                        return DeviceResult.WriteBadInputPar;
                                }

                                // Reached only for Boolean or String types whose COMCmd is not a
                                // bit command, so outValue must be a decimal integer, e.g. "1" →
                                // 1.
                                return WriteCanCommand(0x23, index, subIndex, address, subAddress, int.Parse(outValue), out sdoMsg, TimeOutTime(commandInfo));
                            }
                            catch
                            {
                            }
                            return DeviceResult.WriteBadInputPar;
                        }
                    }
                    else if ((commandInfo.CANopen.StartsWith("RPDO")) && (commandInfo.CANopen.Count() == 8))
                    {
                        // For an 8-character RPDO string with '2' at position 4 and "1F" at
                        // positions 6–7, this gives pdo 0x300 and pdoValue 0x1F.
                        int pdo = PDOFromCommand(commandInfo);
                        byte pdoValue = PDOValueFromCommand(commandInfo);

                        // follow normal test sequence

                        //Set device to operational mode
                        SendNMTStart(address);

                        if (pdo != 0)
                        {
                            // The COB-ID is the PDO base plus the node address, e.g. 0x300 + 5 =
                            // 0x305, carrying two bytes: subAddress then pdoValue.
                            canMsg = mkTPCANMsg((ushort) (pdo + address), new byte[] { subAddress, pdoValue });
                            CANWriteResult = PCANBasic.Write(m_PCAN_UsbBusPort, ref canMsg);

                            if (CANWriteResult == TPCANStatus.PCAN_ERROR_OK)
                            {
                                return DeviceResult.Ok;
                            }
                        }
                        // Reached when pdo is 0 or the write failed. The node started above is
                        // sent NMT 0x80 again; the success path leaves it operational.
                        SendNMTStop(address);
                    }
                }
                return DeviceResult.WriteBadCmdERR;
            }
        }

        public DeviceResult WriteCommand(int regStart, Int16 regCount, byte address, byte subAddress, int outValue)
        {
            return DeviceResult.Ok;
        }

        /// <summary>
        /// Reports Ok with a value of 0; this register-style read has no CANopen action here.
        /// </summary>
        public DeviceResult ReadCommand(int regStart, Int16 regCount, byte address, byte subAddress, out int returnValue)
        {
            returnValue = 0;
            return DeviceResult.Ok;
        }

        /// <summary>
        /// Accepts only 12-character SDO strings. It uploads the object and formats bytes 4–7 of
        /// the reply by CmdAccessType. An unknown type still returns Ok with an empty string.
        /// </summary>
        public DeviceResult ReadCommand(CommandInfo commandInfo, byte address, byte subAddress, out string returnValue)
        {
            lock (WriteCommandLock)
            {
                TPCANMsg CANMsg;
                DeviceResult status;

                Int16 index;
                byte subIndex;

                returnValue = "";

                if (commandInfo.CANopen.Count() > 0)
                {
                    if ((commandInfo.CANopen.Count() == 12) && commandInfo.CANopen.StartsWith("SDO"))
                    {
                        index = IndexFromCommand(commandInfo);
                        subIndex = SubIndexFromCommand(commandInfo);

                        if (index != 0)
                        {
                            // Reads always use the one-second wait. The CG/CZ timeout from
                            // TimeOutTime applies only to writes.
                            status = WriteCanCommand(0x40, index, subIndex, address, subAddress, 0, out CANMsg, m_ReceivedDataTimeOut);
                            if (status == DeviceResult.Ok)
                            {
                                switch (commandInfo.CmdAccessType)
                                {
                                    case "Boolean":
                                    case "Int32":
                                        returnValue = GetSDODataAsInt32(CANMsg).ToString("D");
                                        break;
                                    case "Single":
                                        returnValue = GetSDODataAsSingle(CANMsg).ToString();
                                        break;
                                    case "String":
                                        if (StringBitCommand(commandInfo.COMCmd))
                                        {
                                            // Bit commands come back as binary text, e.g. 5 →
                                            // "0101" and 21 → "10101" via ConvertBits.
                                            returnValue = BitsToString(GetSDODataAsInt32(CANMsg));
                                            break;
                                        }
                                        returnValue = GetSDODataAsInt32(CANMsg).ToString();
                                        break;
                                    default:
                                        break;
                                }
                                return DeviceResult.Ok;
                            }
                            return status;
                        }
                    }
                }
                return DeviceResult.WriteBadCmdERR;
            }
        }

        /// <summary>
        /// Runs the plain ReadCommand, then with asHex reformats the decimal result as a four-digit
        /// hex value with its two bytes swapped. Parse errors give DeviceReadError.
        /// </summary>
        public DeviceResult ReadCommand(CommandInfo command, byte address, byte subAddress, out string returnValue, bool asHex)
        {
            lock (WriteCommandLock)
            {
                returnValue = "";
                try
                {
                    DeviceResult status = ReadCommand(command, address, subAddress, out returnValue);

                    if (status == DeviceResult.Ok)
                    {
                        if (asHex)
                        {
                            // For 0x1234 this gives "1234". Values above 0xFFFF or below zero give
                            // more than four characters and are returned unswapped, as in
                            // "FFFFFFFF".
                            returnValue = Int32.Parse(returnValue).ToString("X4");

                            if (returnValue.Count() == 4)
                            {
                                if (command.COMCmd == "ID")
                                {
                                    // "1234" is stored and returned as "3412". Every later hex
                                    // read consults this stored ID.
                                    m_CurrentDeviceID = returnValue.Substring(2, 2) + returnValue.Substring(0, 2);
                                    returnValue = m_CurrentDeviceID;
                                }
                                else if (m_CurrentDeviceID.Substring(0, 2) == "88")
                                {
                                    // When the stored ID starts with "88", each byte is shown as a
                                    // two-digit decimal, low byte first: "1234" → 0x34 = 52 and
                                    // 0x12 = 18 → "5218".
                                    returnValue = byte.Parse(returnValue.Substring(2, 2),
                                        NumberStyles.AllowHexSpecifier).ToString("D2")
                                        + byte.Parse(returnValue.Substring(0, 2), NumberStyles.AllowHexSpecifier).ToString("D2");
                                }
                                else
                                {
                                    returnValue = returnValue.Substring(2, 2) + returnValue.Substring(0, 2);
                                }
                            }
                        }
                        return DeviceResult.Ok;
                    }
                    return status;
                }
                catch
                {
                    return DeviceResult.DeviceReadError;
                }
            }
        }

        /// <summary>
        /// Called after an SDO reply whose first byte is 0x80 or more. It uploads index 0x1002 +
        /// subAddress, reads bytes 4–7 of the reply as an error number, and maps 0–14 to specific
        /// results, e.g. 7 → CanErrorTimeOut; anything else maps to CanErrorGeneral.
        /// </summary>
        private DeviceResult HandleReadWriteCanCommandError(byte address, byte subAddress)
        {
            lock (WriteCommandLock)
            {
                try
                {

                    // Get error code
                    TPCANMsg err;
                    // The request is built without clearing the SDO list first. It relies on
                    // WriteCanCommand having emptied the list when it took the failed reply.
                    MakeSDOmsg(0x40, (Int16)(0x1002 + subAddress), 0, 0, out err, address);
                    m_CanOpenReceivedDataEvent.Reset();
                    PCANBasic.Write(m_PCAN_UsbBusPort, ref err);

                    // wait (intelligently) for response
                    if (m_CanOpenReceivedDataEvent.WaitOne(m_ReceivedDataTimeOut))
                    {
                        int errorcode;
                        // wait for list lock
                        lock (m_InputCanSDOElementList)
                        {
                            // Calculate device result

                            errorcode = GetSDODataAsInt32(m_InputCanSDOElementList[0].CANMsg);
                            m_InputCanSDOElementList.Clear();
                            switch (errorcode)
                            {
                                case 0:
                                    return DeviceResult.CanErrorButOK;
                                case 1:
                                    return DeviceResult.CanErrorNotImplemented;
                                case 2:
                                    return DeviceResult.CanErrorNotReady;
                                case 3:
                                    return DeviceResult.CanErrorBaud;
                                case 4:
                                    return DeviceResult.CanErrorCalNotOpen;
                                case 5:
                                    return DeviceResult.CanErrorCalId;
                                case 6:
                                    return DeviceResult.CanErrorCalValue;
                                case 7:
                                    return DeviceResult.CanErrorTimeOut;
                                case 8:
                                    return DeviceResult.CanErrorNotStable;
                                case 9:
                                    return DeviceResult.CanErrorFillParamId;
                                case 10:
                                    return DeviceResult.CanErrorFillParamValue;
                                case 11:
                                    return DeviceResult.CanErrorGenValueId;
                                case 12:
                                    return DeviceResult.CanErrorGenParamValue;
                                case 13:
                                    return DeviceResult.CanErrorTrigParamId;
                                case 14:
                                    return DeviceResult.CanErrorTrigParamValue;
                                default:
                                    return DeviceResult.CanErrorGeneral;
                            }
                        }

                    }
                    else
                    {
                        // No reply within one second. The original error is then reported only as
                        // a timeout.
                        return DeviceResult.DeviceTimeout;
                    }
                }
                catch
                {
                }
                return DeviceResult.DeviceReadWriteError;
            }
        }

        /// <summary>
        /// Sends one SDO request and takes the first SDO frame queued after it. Indices
        /// 0x2004 to 0x2006 are sent unshifted, with subAddress as the data word and value ignored.
        /// Other indices are shifted by subAddress: 0x2300 with sub-address 2 becomes 0x2302.
        /// outCANMsg is the response, or the request itself on timeout.
        /// </summary>
        public DeviceResult WriteCanCommand(byte cs, Int16 index, byte subIndex, byte address, byte subAddress, Int32 value, out TPCANMsg outCANMsg, int timeOutTime)
        {
            // A nested call from HandleReadWriteCanCommandError re-enters this same lock on the
            // calling thread.
            lock (WriteCommandLock)
            {
                try
                {
                    if (m_CANOpened)
                    {
                        TPCANMsg CanMsg;
                        if ((index >= 0x2004) && (index <= 0x2006))
                        {
                            // pdo update
                            MakeSDOmsg(cs, index, subIndex, subAddress, out CanMsg, address);
                        }
                        else
                        {
                            // sdo update
                            MakeSDOmsg(cs, (Int16)(index + subAddress), subIndex, value, out CanMsg, address);
                        }

                        lock (m_InputCanSDOElementList)
                        {
                            // A reply that came after an earlier request timed out is dropped with
                            // its signal, so element 0 below answers this request.
                            m_InputCanSDOElementList.Clear();
                            m_CanOpenReceivedDataEvent.Reset();
                        }
                        // Clearing and resetting happen before this write, so a reply that arrives
                        // between the write and the wait still sets the event and is not lost.
                        PCANBasic.Write(m_PCAN_UsbBusPort, ref CanMsg);

                        // wait (intelligently) for response
                        if (m_CanOpenReceivedDataEvent.WaitOne(timeOutTime))
                        {
                            lock (m_InputCanSDOElementList)
                            {
                                outCANMsg = m_InputCanSDOElementList[0].CANMsg;
                                m_InputCanSDOElementList.Clear();
                            }
                        }
                        else
                        {
                            // On timeout the caller gets back the request frame, so
                            // GetSDODataAsInt32 on it returns the value that was sent, not device
                            // data.
                            outCANMsg = CanMsg;
                            return DeviceResult.DeviceTimeout;
                        }

                        // In CANopen a reply command byte of 0x80 is an SDO abort. Any value from
                        // 0x80 up takes the error path here.
                        if (outCANMsg.DATA[0] >= 0x80)
                        {
                            return HandleReadWriteCanCommandError(address, subAddress);
                        }
                        return DeviceResult.Ok;
                    }
                    outCANMsg = new TPCANMsg();
                    return DeviceResult.PortNotOpened;
                }
                catch
                {
                    outCANMsg = new TPCANMsg();
                    return DeviceResult.DeviceReadWriteError;
                }
            }
        }

        /// <summary>
        /// Writes at most the nine low bits of x, most significant first, with no leading zeros: 37
        /// → "100101", 0 → "". A negative value never shifts to zero, so -1 gives nine "1"s.
        /// </summary>
        public string ConvertBits(Int32 x)
        {
            string s = "";
            try
            {
                for (int i = 0; i < (5 + 1 + 3); i++)
                {
                    if (x == 0)
                    {
                        break;
                    }
                    s = s.Insert(0, (x & 1) == 1 ? "1" : "0");
                    x = x >> 1;
                }
            }
            catch
            {
                // fall through - no update
            }
            return s;
        }

        /// <summary>
        /// 0–15 always give four binary digits. Larger or negative values fall through to
        /// ConvertBits, so 16 → "10000".
        /// </summary>
        private string BitsToString(Int32 bits)
        {
            switch (bits)
            {
                case 0:
                    return "0000";
                case 1:
                    return "0001";
                case 2:
                    return "0010";
                case 3:
                    return "0011";
                case 4:
                    return "0100";
                case 5:
                    return "0101";
                case 6:
                    return "0110";
                case 7:
                    return "0111";
                case 8:
                    return "1000";
                case 9:
                    return "1001";
                case 10:
                    return "1010";
                case 11:
                    return "1011";
                case 12:
                    return "1100";
                case 13:
                    return "1101";
                case 14:
                    return "1110";
                case 15:
                    return "1111";
                default:
                    return ConvertBits(bits);
            }
        }

        /// <summary>
        /// Inverse of BitsToString for 0–15 only. Any other text, including "10000" or "101", maps
        /// to 0.
        /// </summary>
        private byte StringToBits(string chars)
        {
            switch (chars)
            {
                case "0000":
                    return 0;
                case "0001":
                    return 1;
                case "0010":
                    return 2;
                case "0011":
                    return 3;
                case "0100":
                    return 4;
                case "0101":
                    return 5;
                case "0110":
                    return 6;
                case "0111":
                    return 7;
                case "1000":
                    return 8;
                case "1001":
                    return 9;
                case "1010":
                    return 10;
                case "1011":
                    return 11;
                case "1100":
                    return 12;
                case "1101":
                    return 13;
                case "1110":
                    return 14;
                case "1111":
                    return 15;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// CG and CZ get a ten-second reply wait; every other command gets one second.
        /// </summary>
        private int TimeOutTime(CommandInfo commandInfo)
        {
            switch(commandInfo.COMCmd)
            {
                case "CG":
                case "CZ":
                    return m_Received_CZ_CG_DataTimeOut;
                default:
                    return m_ReceivedDataTimeOut;
            }

        }

        /// <summary>
        /// Sends a two-byte frame to COB-ID 0x300 + address, carrying subAddress and 0x80. It does
        /// not wait for any reply.
        /// </summary>
        private void SendSoftTrigger(byte address, byte subAddress)
        {
            TPCANMsg softTrigMsg = mkTPCANMsg((ushort)(0x300 + address), new byte[] { subAddress, 0x80 });
            PCANBasic.Write(m_PCAN_UsbBusPort, ref softTrigMsg);
        }

        /// <summary>
        /// NMT frames go to COB-ID 0 with the command byte and then the node address; 0x01 is
        /// CANopen "start remote node".
        /// </summary>
        private void SendNMTStart(byte address)
        {
            TPCANMsg CanMsg = mkTPCANMsg(0x0000, new byte[] { 0x01, address });
            PCANBasic.Write(m_PCAN_UsbBusPort, ref CanMsg);
        }

        /// <summary>
        /// Uses 0x80, the CANopen NMT "enter pre-operational" command, not 0x02 "stop". The node
        /// keeps answering SDOs after it.
        /// </summary>
        private void SendNMTStop(byte address)
        {
            TPCANMsg CanMsg = mkTPCANMsg(0x0000, new byte[] { 0x80, address });
            PCANBasic.Write(m_PCAN_UsbBusPort, ref CanMsg);
        }

        /// <summary>
        /// Builds a standard 11-bit frame. Data longer than eight bytes is cut to eight, and unused
        /// bytes stay zero.
        /// </summary>
        private TPCANMsg mkTPCANMsg(ushort ID, byte[] Data)
        {
            TPCANMsg CANMsg = new TPCANMsg();

            CANMsg.ID = ID;
            CANMsg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD;
            CANMsg.LEN = (Data.Length <= 8) ? (byte)Data.Length : (byte)8;
            CANMsg.DATA = new byte[8]; // initializes all bytes to 0; the advantage is that we need less valid data input variables for certain canopen commands
            
            if (CANMsg.LEN > 0)
            {
                Array.Copy(Data, CANMsg.DATA, CANMsg.LEN);
            }

            return CANMsg;
        }

        /// <summary>
        /// Builds an 8-byte SDO request to COB-ID 0x600 | node. The layout is command byte, index
        /// low then high, subindex, then four data bytes low first (BitConverter order on
        /// little-endian hosts). For cs 0x40, index 0x2302, subindex 0x0B, node 5 the result is ID
        /// 0x605 with data 40 02 23 0B 00 00 00 00.
        /// </summary>
        private void MakeSDOmsg(byte cs, Int16 index, byte subIndex, int data, out TPCANMsg CANMsg, uint CanAddr)
        {
            CANMsg = new TPCANMsg();

            CANMsg.ID = 0x600 | CanAddr;
            CANMsg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD;
            CANMsg.LEN = 8;

            CANMsg.DATA = new byte[CANMsg.LEN]; // initializes all bytes to 0; the advantage is that we need less valid data input variables for certain canopen commands
            CANMsg.DATA[0] = cs;
            BitConverter.GetBytes(index).CopyTo(CANMsg.DATA, 1);
            CANMsg.DATA[3] = subIndex;
            BitConverter.GetBytes(data).CopyTo(CANMsg.DATA, 4);
        }

        /// <summary>
        /// Reads data bytes 4–7 of an SDO frame as a little-endian Int32, so 2A 00 00 00 gives 42.
        /// </summary>
        public Int32 GetSDODataAsInt32(TPCANMsg CANMsg)
        {
            return BitConverter.ToInt32(CANMsg.DATA, 4);
        }
        /// <summary>
        /// Reads the same four bytes as an IEEE single, matching the way WriteCommand sends Single
        /// values.
        /// </summary>
        public Single GetSDODataAsSingle(TPCANMsg CANMsg)
        {
            return BitConverter.ToSingle(CANMsg.DATA, 4);
        }

        #endregion
        
        #region Multi Threading

        /// <summary>
        /// Runs on the background thread created by OpenPort. If registering the receive event
        /// fails, it shows a message and returns with m_ThreadRun still false.
        /// </summary>
        private void CanOpenReadThreadFunc()
        {
            // Register the receive event with the PCAN-Basic channel
            UInt64 Val = Convert.ToUInt64(m_CanOpenReceiveEvent.SafeWaitHandle.DangerousGetHandle().ToInt64());
            // From here on the driver signals m_CanOpenReceiveEvent whenever a frame is queued, so
            // the loop below doesn't need to poll the driver.
            TPCANStatus CANResult = PCANBasic.SetValue(m_PCAN_UsbBusPort, TPCANParameter.PCAN_RECEIVE_EVENT, ref Val, (uint)sizeof(UInt64));
            if (CANResult != TPCANStatus.PCAN_ERROR_OK)
            {
                MessageBox.Show("Got an error");
                return;
            }

            m_ThreadRun = true;

            // Read frames
            while (m_ThreadRun)
            {
                // The one-second timeout makes the loop recheck m_ThreadRun even when the bus is
                // silent.
                if (m_CanOpenReceiveEvent.WaitOne(m_ReceivedDataTimeOut))
                {
                    CanOpenReadAndCollectMessages();
                }
            }
        }

        /// <summary>
        /// Reads frames until the driver reports its receive queue empty, sorting each one by
        /// function code. Other error statuses without the empty flag go round the loop again.
        /// </summary>
        private void CanOpenReadAndCollectMessages()
        {
            // There may be more than one message per event, so go read the buffer until it is empty.
            TPCANMsg CANMsg;
            TPCANTimestamp CANTimeStamp;
            TPCANStatus CANReadResult;

            CanPDOElement canPDOelement;
            CanSDOElement canSDOelement;

            CanOpenFrameType canType;
            do
            {
                CANReadResult = PCANBasic.Read(m_PCAN_UsbBusPort, out CANMsg, out CANTimeStamp);
                if (CANReadResult == TPCANStatus.PCAN_ERROR_OK)
                {
                    // Bits 7–10 of the 11-bit ID are the CANopen function code. ID 0x585 gives
                    // (0x585 & 0x780) >> 7 = 11, and that number is compared with the
                    // CanOpenFrameType values.
                    canType = (CanOpenFrameType)((CANMsg.ID & 0x780) >> 7);
                    switch (canType)
                    {
                        // RPDO and TPDO frames and cutting off old frames 
                        case CanOpenFrameType.TPDO1:
                        case CanOpenFrameType.RPDO1:
                        case CanOpenFrameType.TPDO2:
                        case CanOpenFrameType.RPDO2:
                        case CanOpenFrameType.TPDO3:
                        case CanOpenFrameType.RPDO3:
                        case CanOpenFrameType.TPDO4:
                        case CanOpenFrameType.RPDO4:

                            // The low seven bits are the node ID; 0x185 gives node 5. Frames from
                            // nodes whose flag is false are dropped.
                            if (m_NMTStartedList[CANMsg.ID & 0x7F]) // per-device switch
                            {
                                canPDOelement.CanType = canType;
                                canPDOelement.CANMsg = CANMsg;
                                canPDOelement.CANTimeStamp = CANTimeStamp;

                                lock (m_InputCanPDOElementList)
                                {
                                    // Past the cap the whole backlog is discarded, not just the
                                    // oldest frame.
                                    if (m_InputCanPDOElementList.Count() > m_MaxInputCanPDOElementListItems)
                                    {
                                        m_InputCanPDOElementList.Clear();
                                    }
                                    m_InputCanPDOElementList.Add(canPDOelement);
                                }
                            }
                            break;
                        // SDO Tx and RX frames
                        case CanOpenFrameType.TSDO:
                        case CanOpenFrameType.RSDO:
                            // Both SDO directions are queued, and every frame sets the event.
                            // WriteCanCommand then takes only element 0 and clears the rest.
                            lock (m_InputCanSDOElementList)
                            {
                                canSDOelement.CANMsg = CANMsg;
                                canSDOelement.CANTimeStamp = CANTimeStamp;
                                // should theoretically only be one, but just add it to the list and let WriteCanCommand worry about the rest
                                m_InputCanSDOElementList.Add(canSDOelement);

                                // tell the writer that there is an element from a response waiting for them
                                m_CanOpenReceivedDataEvent.Set();
                            }
                            break;
                        default:
                            // We don't care, so do nothing
                            break;
                    }
                }
            } while (!Convert.ToBoolean(CANReadResult & TPCANStatus.PCAN_ERROR_QRCVEMPTY));
        }
        #endregion

        #region Timer

        /// <summary>
        /// Interval in milliseconds. The port must be open, as ClosePort disposes the timer until
        /// the next OpenPort, and System.Timers.Timer rejects values of 0 or less.
        /// </summary>
        public void SetPollTimerInterval(bool useDefault, int interval)
        {
            if (useDefault)
            {
                m_CAN_PDOR_DataPollTimer.Interval = m_CAN_PDOR_DataPollTimerInterval;
                return;
            }
            m_CAN_PDOR_DataPollTimer.Interval = interval;
        }

        /// <summary>
        /// AutoReset is false, so each Start gives a single tick. The tick handler decides whether
        /// to start it again.
        /// </summary>
        private void SetupCAN_PDOR_DataPollTimer()
        {
            m_CAN_PDOR_DataPollTimer = new System.Timers.Timer();
            m_CAN_PDOR_DataPollTimer.Elapsed += new System.Timers.ElapsedEventHandler(CAN_PDOR_DataPollTimer_Tick);
            m_CAN_PDOR_DataPollTimer.Interval = m_CAN_PDOR_DataPollTimerInterval;
            m_CAN_PDOR_DataPollTimer.Enabled = true;
            m_CAN_PDOR_DataPollTimer.AutoReset = false;
            m_CAN_PDOR_DataPollTimer.Start();
        }

        /// <summary>
        /// Runs on a thread-pool thread. It empties the PDO list and restarts the one-shot timer
        /// only while the continue flag is set and the timer still exists after ClosePort.
        /// </summary>
        private void CAN_PDOR_DataPollTimer_Tick(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (m_InputCanPDOElementList)
            {
                if (m_InputCanPDOElementList.Count > 0)
                {
                    m_InputCanPDOElementList.Clear();
                }
            }

            if (m_CAN_PDOR_DataPollTimerContinue && (m_CAN_PDOR_DataPollTimer != null))
            {
                m_CAN_PDOR_DataPollTimer.Start();
            }
        }

        #endregion

        #region Device Callback

        /// <summary>
        /// Reports Ok without registering anything; this interface has no device callbacks.
        /// </summary>
        public DeviceResult AddDeviceCallback(Device device)
        {
            try
            {
                return DeviceResult.Ok;
            }
            catch
            {
                return DeviceResult.DeviceCallbackError;
            }
        }

        /// <summary>
        /// Reports Ok without doing anything, like the other callback methods.
        /// </summary>
        public DeviceResult InitDeviceCallback(Device device)
        {
            return DeviceResult.Ok;
        }

        public DeviceResult RemoveDeviceCallback(Device device)
        {
            try
            {
                return DeviceResult.Ok;
            }
            catch
            {
                return DeviceResult.DeviceCallbackError;
            }
        }


        #endregion
    }

}
