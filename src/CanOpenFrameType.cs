using Peak.Can.Basic;

namespace FourPortViewer
{
    /// <summary>
    /// CANopen function code, bits 7 to 10 of the frame ID
    /// </summary>
    public enum CanOpenFrameType
    {
        TPDO1 = 3,
        RPDO1 = 4,
        TPDO2 = 5,
        RPDO2 = 6,
        TPDO3 = 7,
        RPDO3 = 8,
        TPDO4 = 9,
        RPDO4 = 10,
        TSDO = 11,
        RSDO = 12
    }

    /// <summary>
    /// a received PDO frame
    /// </summary>
    public struct CanPDOElement
    {
        public CanOpenFrameType CanType;
        public TPCANMsg CANMsg;
        public TPCANTimestamp CANTimeStamp;
    }

    /// <summary>
    /// a received SDO frame
    /// </summary>
    public struct CanSDOElement
    {
        public TPCANMsg CANMsg;
        public TPCANTimestamp CANTimeStamp;
    }
}
