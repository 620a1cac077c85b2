/*
 * Flag bits that select diagnostic areas; AllSafe (7) combines 1, 2 and 4.
 */
using System;

namespace ElneTix.Core
{
    [Flags]
    public enum HardwareDiagnosticAreas
    {
        None = 0,
        FnHotkey = 1,
        Battery = 2,
        ExtendedSensors = 4,
        AllSafe = 7
    }
}
