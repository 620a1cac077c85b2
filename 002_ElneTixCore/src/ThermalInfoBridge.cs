/*
 * Enums marking ThermalInfo operations as read or write, with a hardware risk level for writes.
 */
using System.Management;

namespace ElneTix.Core
{
    public enum ThermalInfoAccess
    {
        Read = 0,
        Write = 1
    }

    public enum ThermalInfoWriteRisk
    {
        None = 0,
        HardwarePolicy = 1,
        HardwareSwitch = 2
    }
}
