namespace FourPortViewer
{
    /// <summary>
    /// one command, from a row of Config\CommandInfoList.txt; MinValue and MaxValue come from the
    /// device's row in DeviceInfoList.txt
    /// </summary>
    public class CommandInfo
    {
        public string Name;
        public string CmdGroup;
        public string CmdTxt;
        public string ShortDesc;
        public string CmdAccess;
        /// <summary>
        /// Boolean, Int32, Single or String
        /// </summary>
        public string CmdAccessType;
        public string Unit;
        public string Color;
        public string Protect;
        public string SaveCmd;
        public string TimeoutMS;
        /// <summary>
        /// the command's two letters on a COM port, and its name in the program
        /// </summary>
        public string COMCmd;
        public string COMStartStr;
        public string COMEndStr;
        /// <summary>
        /// "SDO" + index + 3 characters + sub-index, or "RPDO" + number + 1 character + value
        /// </summary>
        public string CANopen;
        /// <summary>
        /// holding register of the value's high word
        /// </summary>
        public string MODbus;
        public string PROFIbus;
        public string MinValue;
        public string MaxValue;

        public CommandInfo()
        {
        }

        public CommandInfo(string[] cells)
        {
            Name = cells[0];
            CmdGroup = cells[1];
            CmdTxt = cells[2];
            ShortDesc = cells[3];
            CmdAccess = cells[4];
            CmdAccessType = cells[5];
            Unit = cells[6];
            Color = cells[7];
            Protect = cells[8];
            SaveCmd = cells[9];
            TimeoutMS = cells[10];
            COMCmd = cells[11];
            COMStartStr = cells[12];
            COMEndStr = cells[13];
            CANopen = cells[14];
            MODbus = cells[15];
            PROFIbus = cells[16];
        }
    }
}
