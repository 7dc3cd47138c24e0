using Peak.Can.Basic;

namespace FourPortViewer
{
    /// <summary>
    /// where a device is found: the bus, its port and baud rate, and the device's addresses
    /// </summary>
    public struct PortInfo
    {
        public HardwareType hardwareType;
        /// <summary>
        /// PCAN-USB channel
        /// </summary>
        public int pCAN_UsbBusPort;
        public TPCANBaudrate pCANBaudrate;
        /// <summary>
        /// serial port name or path
        /// </summary>
        public string comPort;
        public int comBaudRate;
        /// <summary>
        /// CANopen node
        /// </summary>
        public byte address;
        /// <summary>
        /// port of a four-port CANopen node, or the device's address on a serial line
        /// </summary>
        public byte subAddress;
    }
}
