namespace FourPortViewer
{
    /// <summary>
    /// one open port (CANopen channel, COM port or Modbus RTU line) shared by the devices on it
    /// </summary>
    public interface IDeviceInterface
    {
        DeviceResult OpenPort();
        DeviceResult ClosePort();
        DeviceResult TestPort(byte address, byte subAddress);
        DeviceResult ReadCommand(CommandInfo commandInfo, byte address, byte subAddress, out string returnValue);
        DeviceResult ReadCommand(CommandInfo command, byte address, byte subAddress, out string returnValue, bool asHex);
        DeviceResult WriteCommand(CommandInfo commandInfo, byte address, byte subAddress);
        DeviceResult WriteCommand(CommandInfo commandInfo, byte address, byte subAddress, string outValue);
        DeviceResult StopAutoSend(byte address, byte subAddress);
    }
}
