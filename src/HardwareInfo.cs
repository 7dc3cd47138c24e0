namespace FourPortViewer
{
    /// <summary>
    /// a device family, from a row of Config\HardwareInfo.txt
    /// </summary>
    public class HardwareInfo
    {
        public string family;
        public string Trademark;

        public HardwareInfo(string[] cells)
        {
            family = cells[0];
            Trademark = cells[1];
        }
    }
}
