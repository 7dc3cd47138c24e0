/*
 * Defines two result enums. DeviceResult is returned by the interfaces and DeviceManager for port,
 * device and command steps, and Device narrows it to COMMAND_RETVAL for its callers. No member has
 * an explicit number, so both enums count up from zero in declaration order.
 */
namespace FourPortViewer
{
    /// <summary>
    /// result of a port, device or command operation
    /// </summary>
    public enum DeviceResult
    {
        /// <summary>
        /// Being first, Ok is 0 and is the default of an unset DeviceResult.
        /// </summary>
        Ok,
        PortOpenError,
        PortAlreadyOpened,
        PortCloseError,
        PortAlreadyClosed,
        PortNotOpened,
        PortInitError,
        NoDevice,
        DeviceFound,
        DeviceCreated,
        DeviceRemoved,
        DeviceRemoveError,
        DeviceInterfaceFound,
        NoDeviceInterface,
        PortWrongBaudrate,
        WriteBadInputPar,
        WriteBadCmdERR,
        DeviceReadError,
        DeviceTimeout,
        DeviceReadWriteError,
        DeviceCallbackError,
        CanErrorButOK,
        CanErrorNotImplemented,
        CanErrorNotReady,
        CanErrorBaud,
        CanErrorCalNotOpen,
        CanErrorCalId,
        CanErrorCalValue,
        CanErrorTimeOut,
        CanErrorNotStable,
        CanErrorFillParamId,
        CanErrorFillParamValue,
        CanErrorGenValueId,
        CanErrorGenParamValue,
        CanErrorTrigParamId,
        CanErrorTrigParamValue,
        CanErrorGeneral
    }

    /// <summary>
    /// result of a Device command call
    /// </summary>
    public enum COMMAND_RETVAL
    {
        /// <summary>
        /// Is 0, and so the default of an unset COMMAND_RETVAL.
        /// </summary>
        COMM_PORT_SUCCESS,
        COMM_PORT_ERROR,
        COMM_PORT_NO_COMMAND
    }
}
