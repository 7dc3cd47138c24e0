namespace FourPortViewer
{
    /// <summary>
    /// one command of one device ID on one bus, from a row of Config\DeviceInfoList.txt
    /// </summary>
    public class DeviceInfo
    {
        public string ID;
        public string Family;
        /// <summary>
        /// CANopen, SerialCmd, ModbusUDP or ProfiBus
        /// </summary>
        public string Interface;
        public string CmdGroup;
        /// <summary>
        /// the CommandInfo.Name this row gives the device
        /// </summary>
        public string CName;
        public string Min;
        public string Max;

        public DeviceInfo(string[] cells)
        {
            ID = cells[0];
            Family = cells[1];
            Interface = cells[2];
            CmdGroup = cells[3];
            CName = cells[4];
            Min = cells[5];
            Max = cells[6];
        }
    }
}
