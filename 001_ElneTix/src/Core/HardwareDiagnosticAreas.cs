/*
 * Bit flags choosing hardware diagnostic areas; AllSafe sets all three bits (7).
 */
using System;

namespace ElneTix.Core
{
    [Flags]
    public enum HardwareDiagnosticAreas
    {
        None = 0,
        FnHotkey = 1 << 0,
        Battery = 1 << 1,
        ExtendedSensors = 1 << 2,
        AllSafe = FnHotkey | Battery | ExtendedSensors
    }

}
