namespace FourPortViewer
{
    /// <summary>
    /// the kind of bus a device is reached through
    /// </summary>
    public enum HardwareType
    {
        CanOpen,
        ComPort,
        ModBus,
        ModBusRtu,
        ProfiBus
    }
}
