/*
 * Keeps the list of open devices and the port interfaces behind them, and decides when a port is
 * opened, shared or closed. CreateDevice, under a lock, first looks for a listed device with the
 * same port settings. Failing that, it reuses the interface of any device on the same port and
 * baud rate, or creates and opens a new one, retrying a failed COM open on the parent's background
 * worker. It then builds, lists and initialises the Device. RemoveDevice stops and exits a device
 * and closes its port only when no remaining device still matches it. Open results pass through
 * the parent's m_OpenPortWorkerResult field, which this class and the parent's worker both use.
 */
using System.Collections.Generic;
namespace FourPortViewer
{
    /// <summary>
    /// manages all available devices
    /// </summary>
    public class DeviceManager
    {
        /// <summary>
        /// device list
        /// </summary>
        private List<Device> m_DeviceList;
        /// <summary>
        /// command info handler
        /// </summary>
        public CommandInfoHandler m_commandInfoHandler;
        /// <summary>
        /// parent object, for message boxes and other things
        /// </summary>
        public FourPortViewer m_Parent;

        /// <summary>
        /// Only CreateDevice takes this lock within this class. A Monitor lock is reentrant for the
        /// thread that holds it, so it only keeps other threads out.
        /// </summary>
        public object CreateDeviceLock;

        /// <summary>
        /// constructor
        /// </summary>
        public DeviceManager(FourPortViewer parent)
        {
            // save parent
            m_Parent = parent;
            // create the device list
            m_DeviceList = new List<Device>();
            // create the command info handler
            m_commandInfoHandler = new CommandInfoHandler();

            // Created before the info lists load, so the lock exists even when loading fails.
            CreateDeviceLock = new object();

            // init info lists
            if (!m_commandInfoHandler.InitInfoLists())
            {
                // Construction goes on after a failure. InitInfoLists reads hardware, groups,
                // commands and then devices, so lists read before the failing file stay filled and
                // later ones stay empty.
                System.Windows.Forms.MessageBox.Show("Error when reading or initializing device info lists");
            }
        }
        /// <summary>
        /// seach for a device interface in list
        /// </summary>
        /// <param name="portinfo"></param>
        /// <returns></returns>
        public DeviceResult FindDeviceInterface(PortInfo portinfo, out IDeviceInterface deviceInterface)
        {
            // The out value must be set on every path; null is what callers get for
            // NoDeviceInterface.
            deviceInterface = null;
            // look for a device
            foreach (Device device in m_DeviceList)
            {
                // get the port info
                PortInfo p1 = device.GetOrgPortInfo();
                // check for interface type
                if (p1.hardwareType == portinfo.hardwareType)
                {
                    // ModBus and ProfiBus have no case here, so devices of those types never match
                    // and the result is NoDeviceInterface.
                    switch (portinfo.hardwareType)
                    {
                        case HardwareType.CanOpen:
                            // A CAN interface is matched by USB bus port and baud rate only.
                            // Address and subAddress are not compared, so devices at different
                            // addresses on one bus share one interface.
                            if (portinfo.pCAN_UsbBusPort == p1.pCAN_UsbBusPort)
                            {
                                if (portinfo.pCANBaudrate == p1.pCANBaudrate)
                                {
                                    // ok, found the device interface
                                    deviceInterface = device.GetDeviceInterface();
                                    // The first matching device in list order supplies the
                                    // interface.
                                    return DeviceResult.DeviceInterfaceFound;
                                }
                            }
                            break;
                        case HardwareType.ComPort:
                        case HardwareType.ModBusRtu:
                            // COM and Modbus RTU devices share an interface when both the COM port
                            // and the baud rate match.
                            if (portinfo.comPort == p1.comPort)
                            {
                                if (portinfo.comBaudRate == p1.comBaudRate)
                                {
                                    // ok, found the device interface
                                    deviceInterface = device.GetDeviceInterface();
                                    return DeviceResult.DeviceInterfaceFound;
                                }
                            }
                            break;
                    }
                }
            }
            // not on list
            return DeviceResult.NoDeviceInterface;
        }
        /// <summary>
        /// seach for a device in list
        /// </summary>
        /// <param name="portinfo"></param>
        /// <returns></returns>
        public DeviceResult FindDevice(PortInfo portinfo, out Device device)
        {
            // Stays null for every result except DeviceFound.
            device = null;
            // look for a device
            foreach (Device dev in m_DeviceList)
            {
                // get the port info
                PortInfo p1 = dev.GetOrgPortInfo();
                // check for interface type
                if (p1.hardwareType == portinfo.hardwareType)
                {
                    // Unlike FindDeviceInterface, a port match with a different baud rate ends the
                    // search at once. For example, with a device listed on COM3 at 9600, a request
                    // for COM3 at 19200 returns PortWrongBaudrate even if a later entry would
                    // match.
                    switch (portinfo.hardwareType)
                    {
                        case HardwareType.CanOpen:
                            if (portinfo.pCAN_UsbBusPort == p1.pCAN_UsbBusPort)
                            {
                                if (portinfo.pCANBaudrate == p1.pCANBaudrate)
                                {
                                    // A CAN device is identified by bus port, baud rate, address
                                    // and subAddress. A mismatch in address only moves on to the
                                    // next device.
                                    if (portinfo.address == p1.address)
                                    {
                                        if (portinfo.subAddress == p1.subAddress)
                                        {
                                            // ok, found the device
                                            device = dev;
                                            return DeviceResult.DeviceFound;
                                        }
                                    }
                                }
                                else
                                {
                                    // Returned before any later device is checked; CreateDevice
                                    // passes this value back unchanged.
                                    return DeviceResult.PortWrongBaudrate;
                                }
                            }
                            break;
                        case HardwareType.ComPort:
                        case HardwareType.ModBusRtu:
                            if (portinfo.comPort == p1.comPort)
                            {
                                if (portinfo.comBaudRate == p1.comBaudRate)
                                {
                                    // Serial devices are told apart by subAddress alone; the
                                    // address field is not compared.
                                    if (portinfo.subAddress == p1.subAddress)
                                    {
                                        // ok, found the device
                                        device = dev;
                                        return DeviceResult.DeviceFound;
                                    }
                                }
                                else
                                {
                                    return DeviceResult.PortWrongBaudrate;
                                }

                            }
                            break;
                    }
                }
            }
            // not on list
            return DeviceResult.NoDevice;
        }
        /// <summary>
        /// creates the device
        /// </summary>
        /// <returns></returns>
        public DeviceResult CreateDevice(PortInfo portinfo, bool initSystem80Com, out Device device)
        {
            // Holding the lock covers the whole find, open and create sequence, including the
            // two-second retry wait.
            lock (CreateDeviceLock)
            {
                // upate return value and findDevice
                m_Parent.m_OpenPortWorkerResult = FindDevice(portinfo, out device);
                // The FindDevice result goes into the parent's shared field. NoDevice leads to
                // creation, DeviceFound is reported as DeviceCreated, and any other value, such as
                // PortWrongBaudrate, is returned as is.
                if (m_Parent.m_OpenPortWorkerResult == DeviceResult.NoDevice)
                {
                    // look for an existing device interface
                    IDeviceInterface devInterface = null;
                    // When another device already uses this port and baud rate, its open interface
                    // is reused. Opening is skipped and control goes straight to building the
                    // Device.
                    if (FindDeviceInterface(portinfo, out devInterface) == DeviceResult.NoDeviceInterface)
                    {
                        // create the suitable interface
                        switch (portinfo.hardwareType)
                        {
                            // ModBus and ProfiBus have no case, so devInterface stays null and the
                            // call returns NoDeviceInterface. ModBusRtu is served by
                            // ModBusInterface.
                            case HardwareType.CanOpen:
                                devInterface = new CanOpenInterface(portinfo);
                                break;
                            case HardwareType.ComPort:
                                devInterface = new ComPortInterface(portinfo);
                                break;
                            case HardwareType.ModBusRtu:
                                devInterface = new ModBusInterface(portinfo);
                                break;
                        }
                        // create a new device interface
                        if (devInterface != null)
                        {
                            // open the port
                            m_Parent.m_OpenPortWorkerResult = devInterface.OpenPort();
                            // Every result other than Ok goes into the error handling below, even
                            // codes for which no message is shown.
                            if (m_Parent.m_OpenPortWorkerResult != DeviceResult.Ok)
                            {
                                switch (portinfo.hardwareType)
                                {
                                    case HardwareType.CanOpen:
                                        // Only these two CAN errors show a message; any other
                                        // failure code still returns below without one.
                                        switch (m_Parent.m_OpenPortWorkerResult)
                                        {
                                            case DeviceResult.PortOpenError:
                                                System.Windows.Forms.MessageBox.Show("Error: Opening CANopen Bus");
                                                break;
                                            case DeviceResult.PortAlreadyOpened:
                                                System.Windows.Forms.MessageBox.Show("Error: Port already open");
                                                break;
                                        }
                                        break;
                                    case HardwareType.ComPort:
                                    case HardwareType.ModBusRtu:
                                        switch (m_Parent.m_OpenPortWorkerResult)
                                        {
                                            case DeviceResult.PortOpenError:
                                                // retry opening the port in the background
                                                m_Parent.m_WorkIsDone = false;
                                                // A retry of an earlier call that still runs keeps
                                                // the worker busy; this call then shows its own
                                                // error at once.
                                                if (!m_Parent.OpenPortBackground.IsBusy)
                                                {
                                                    // The interface is handed to the parent's worker as
                                                    // its argument. From here on, the outcome depends on
                                                    // what m_WorkIsDone and m_OpenPortWorkerResult hold
                                                    // when the wait ends.
                                                    m_Parent.OpenPortBackground.RunWorkerAsync(devInterface);
                                                    // Up to 20 waits of 100 ms each, about 2 seconds.
                                                    // DoEvents keeps the UI responsive and lets
                                                    // completion events run while the lock is held.
                                                    // The window takes no input meanwhile, so no click
                                                    // starts a nested connect or disconnect.
                                                    m_Parent.Enabled = false;
                                                    for (int i = 0; i < 20; i++)//wait 2 seconds to open port
                                                    {
                                                        System.Threading.Thread.Sleep(100);
                                                        System.Windows.Forms.Application.DoEvents();
                                                        if (m_Parent.m_WorkIsDone)
                                                        {
                                                            break;
                                                        }
                                                    }
                                                    m_Parent.Enabled = true;
                                                }
                                                // The result is read again after the wait. If it now
                                                // holds Ok, no message is shown and the device is
                                                // created on this interface. If it still holds
                                                // PortOpenError, for example because the wait timed
                                                // out, the retry message appears and the call fails
                                                // below.
                                                switch (m_Parent.m_OpenPortWorkerResult)
                                                {
                                                    case DeviceResult.PortOpenError:
                                                        System.Windows.Forms.MessageBox.Show("Error: Open COM port.\r\nPlease retry.");
                                                        break;
                                                    case DeviceResult.PortAlreadyOpened:
                                                        System.Windows.Forms.MessageBox.Show("Error: Port already open");
                                                        break;
                                                }
                                                break;
                                            case DeviceResult.PortAlreadyOpened:
                                                System.Windows.Forms.MessageBox.Show("Error: Port already open");
                                                break;
                                        }
                                        break;
                                }
                                // we have an error
                                if (m_Parent.m_OpenPortWorkerResult != DeviceResult.Ok)
                                {
                                    // On failure the caller gets a null device and the error code;
                                    // the device list is unchanged.
                                    device = null;
                                    return m_Parent.m_OpenPortWorkerResult;
                                }
                            }
                        }
                        else
                        {
                            // Reached only for hardware types without an interface case above.
                            return DeviceResult.NoDeviceInterface;
                        }
                    }

                    // create the device
                    device = new Device(portinfo, m_commandInfoHandler, devInterface);
                    // add device to list
                    m_DeviceList.Add(device);
                    // init device
                    if (device.InitDevice(initSystem80Com))
                    {
                        // The device is listed before InitDevice runs. When init fails,
                        // RemoveDevice stops and exits it, closes the port when no other listed
                        // device still matches it, and the call returns NoDevice.
                        return DeviceResult.DeviceCreated;
                    }
                    else
                    {
                        // remove the device
                        RemoveDevice(device);
                        // return result
                        return DeviceResult.NoDevice;
                    }
                }
                else if (m_Parent.m_OpenPortWorkerResult == DeviceResult.DeviceFound)
                {
                    // everything ok
                    return DeviceResult.DeviceCreated;
                }
                // return result
                return m_Parent.m_OpenPortWorkerResult;
            }
        }
        /// <summary>
        /// find and remove the device from the list
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        private DeviceResult FindAndRemoveDevice(Device device)
        {
            // check param
            if (device != null)
            {
                // exit the device
                device.ExitDevice();

                // remove from list
                if (m_DeviceList.Remove(device))
                {
                    // close the port, if there should be no other devices with this port
                    IDeviceInterface devInterface = null;
                    // This runs after the device has left the list, so only the remaining devices
                    // are searched. With two CAN devices on bus port 1 at the same baud rate,
                    // removing the first leaves the port open and removing the second closes it.
                    // Types that FindDeviceInterface does not handle always take the close path.
                    if (FindDeviceInterface(device.GetOrgPortInfo(), out devInterface) == DeviceResult.NoDeviceInterface)
                    {
                        // get the device interface
                        devInterface = device.GetDeviceInterface();
                        // close port
                        if (devInterface != null)
                        {
                            // Only these two close errors produce a message. The removal is
                            // reported as DeviceRemoved whatever ClosePort returns.
                            DeviceResult portResult = devInterface.ClosePort();
                            switch (portResult)
                            {
                                case DeviceResult.PortCloseError:
                                    System.Windows.Forms.MessageBox.Show("Error: Closing port!");
                                    break;
                                case DeviceResult.PortAlreadyClosed:
                                    System.Windows.Forms.MessageBox.Show("Error: Port already closed!");
                                    break;
                            }
                        }
                    }
                    // return result
                    return DeviceResult.DeviceRemoved;
                }
            }
            // Returned for a null device or one not in the list. A non-null device that is not
            // listed has still had ExitDevice called.
            return DeviceResult.NoDevice;
        }
        /// <summary>
        /// remove this device
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public DeviceResult RemoveDevice(Device device)
        {
            // remove
            try
            {
                // stop
                device.StopAuto();
                // remove and return result
                return FindAndRemoveDevice(device);
            }
            catch
            {
                // Any exception from StopAuto, ExitDevice or ClosePort ends here. A null device
                // throws at StopAuto, so it also yields DeviceRemoveError and never reaches the
                // null check in FindAndRemoveDevice.
                return DeviceResult.DeviceRemoveError;
            }
        }
    }
}
