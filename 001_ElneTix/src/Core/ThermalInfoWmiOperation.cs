/*
 * Holds the shared descriptors for thermal-info calls against the MSI_ACPI WMI instance: layout
 * constants, an immutable operation description, and a raw result record. An operation fixes a
 * method name with one or three byte parameters, an expected payload length and an optional output
 * index. A result pairs the operation with its bytes, a status and the local time of construction.
 */
using System;

namespace ElneTix.Core
{
    public sealed class ThermalInfoPackageLayout
    {
        public const string RootWmiNamespace = "root\\WMI";
        public const string MsiAcpiInstancePath = "MSI_ACPI.InstanceName='ACPI\\\\PNP0C14\\\\0_0'";
        public const int Package32Length = 32;
        public const int Package64Length = 80;
        public const int RangeHeaderLength = 2;

        /// <summary>
        /// The private constructor blocks instantiation, so the class serves only as a holder for
        /// its constants.
        /// </summary>
        private ThermalInfoPackageLayout()
        {
        }
    }

    public sealed class ThermalInfoWmiOperation
    {
        public string Key { get; }
        public string Category { get; }
        public ThermalInfoAccess Access { get; }
        public ThermalInfoWriteRisk WriteRisk { get; }
        public string MethodName { get; }
        public byte Parameter1 { get; }
        public byte? Parameter2 { get; }
        public byte? Parameter3 { get; }
        public int PayloadLength { get; }
        public int? OutputIndex { get; }
        public string Description { get; }

        public bool IsWrite => Access == ThermalInfoAccess.Write;
        /// <summary>
        /// An operation is a range only when both extra parameters are set; having one without the
        /// other falls back to the single-parameter form.
        /// </summary>
        public bool IsRange => Parameter2.HasValue && Parameter3.HasValue;

        public ThermalInfoWmiOperation(
            string key,
            string category,
            ThermalInfoAccess access,
            ThermalInfoWriteRisk writeRisk,
            string methodName,
            byte parameter1,
            byte? parameter2,
            byte? parameter3,
            int payloadLength,
            int? outputIndex,
            string description)
        {
            // Null strings become empty, so consumers can read Key, Category, MethodName and
            // Description without null checks.
            Key = key ?? string.Empty;
            Category = category ?? string.Empty;
            Access = access;
            WriteRisk = writeRisk;
            MethodName = methodName ?? string.Empty;
            Parameter1 = parameter1;
            Parameter2 = parameter2;
            Parameter3 = parameter3;
            PayloadLength = payloadLength;
            OutputIndex = outputIndex;
            Description = description ?? string.Empty;
        }

        public override string ToString()
        {
            // Uses the same test as IsRange. For example, method "M" with 5, 1, 2 renders as "M(5,
            // 1, 2)", and with 5 alone as "M(5)".
            if (Parameter2.HasValue && Parameter3.HasValue)
            {
                return string.Format("{0}({1}, {2}, {3})", MethodName, Parameter1, Parameter2.Value, Parameter3.Value);
            }
            return string.Format("{0}({1})", MethodName, Parameter1);
        }
    }

    public sealed class ThermalInfoRawResult
    {
        public ThermalInfoWmiOperation Operation { get; }
        public bool Success { get; }
        public byte[] Bytes { get; }
        public string Status { get; }
        public DateTime Timestamp { get; }

        /// <summary>
        /// The caller's byte array reference is stored as given. Timestamp is the local time when
        /// the result object is built, not when the WMI call ran.
        /// </summary>
        public ThermalInfoRawResult(ThermalInfoWmiOperation operation, bool success, byte[] bytes, string status)
        {
            Operation = operation;
            Success = success;
            Bytes = bytes;
            Status = status ?? string.Empty;
            Timestamp = DateTime.Now;
        }
    }
}
