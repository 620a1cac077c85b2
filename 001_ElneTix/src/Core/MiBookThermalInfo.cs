/*
 * Enums that mark thermal-info access as read or write and grade write risk.
 */
using System.Management;

namespace ElneTix.Core
{
    public enum ThermalInfoAccess
    {
        Read,
        Write
    }

    public enum ThermalInfoWriteRisk
    {
        None,
        HardwarePolicy,
        HardwareSwitch
    }

}
