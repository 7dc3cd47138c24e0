using System.IO.Ports;

namespace FourPortViewer
{
    /// <summary>
    /// The serial port that ComPortInterface and ModBusInterface open, close and exchange their
    /// requests on; each request and answer holds WriteCommandLock.
    /// </summary>
    public abstract class SerialPortInterface
    {
        public object WriteCommandLock;

        /// <summary>
        /// Answer timeout in milliseconds when a row's TimeoutMS is not a number.
        /// </summary>
        protected const int m_DefaultTimeOut = 1000;

        private string m_ComPort;
        private int m_ComBaudRate;
        protected SerialPort m_SerialPort = null;

        /// <summary>
        /// Only stores the settings; the port is opened in OpenPort.
        /// </summary>
        protected SerialPortInterface(PortInfo portinfo)
        {
            WriteCommandLock = new object();
            m_ComPort = portinfo.comPort;
            m_ComBaudRate = portinfo.comBaudRate;
        }

        /// <summary>
        /// A failed open leaves no port behind, so DeviceManager's background retry can call this
        /// again.
        /// </summary>
        public DeviceResult OpenPort()
        {
            if (m_SerialPort != null)
            {
                return DeviceResult.PortAlreadyOpened;
            }
            SerialPort serialPort = new SerialPort(m_ComPort, m_ComBaudRate);
            serialPort.NewLine = "\n";
            try
            {
                serialPort.Open();
                m_SerialPort = serialPort;
                return DeviceResult.Ok;
            }
            catch
            {
                serialPort.Dispose();
                return DeviceResult.PortOpenError;
            }
        }

        public DeviceResult ClosePort()
        {
            if (m_SerialPort == null)
            {
                return DeviceResult.PortAlreadyClosed;
            }
            try
            {
                m_SerialPort.Close();
                m_SerialPort = null;
                return DeviceResult.Ok;
            }
            catch
            {
                return DeviceResult.PortCloseError;
            }
        }

        /// <summary>
        /// Nothing auto-sends on a serial line.
        /// </summary>
        public DeviceResult StopAutoSend(byte address, byte subAddress)
        {
            return DeviceResult.Ok;
        }

        /// <summary>
        /// The row's TimeoutMS, or the default when it is not a number.
        /// </summary>
        protected int TimeOutTime(CommandInfo commandInfo)
        {
            int timeOut;
            return int.TryParse(commandInfo.TimeoutMS, out timeOut) ? timeOut : m_DefaultTimeOut;
        }
    }
}
