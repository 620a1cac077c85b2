// Replacement for MSI's MSIWMIACPI2.dll (class WmiAcpiLib2), which no registry serves. Only the
// members ElneTix calls are here; each one makes the real call on root\WMI class MSI_ACPI through
// System.Management. The 32-byte package carries the command in byte 0; the firmware's reply
// carries its status flag in byte 0 and the data after it.
using System;
using System.Management;

namespace MSIWMIACPI2
{
    public class WmiAcpiLib2
    {
        private const int PackageLength = 32;
        private readonly object _syncRoot = new object();
        private ManagementObject _msiAcpi;

        public enum Methods
        {
            Get_Data,
            Set_Data,
            Get_AP,
            WMAB
        }

        public class InvokeResults
        {
            public bool InvokeMethodResult { get; set; }
            public byte Flag { get; set; }
            public string Message { get; set; } = string.Empty;
            public byte[] Data { get; set; } = new byte[0];
        }

        public WmiAcpiLib2()
            : this(true)
        {
        }

        /// <summary>
        /// With connectNow the MSI_ACPI instance is looked up here and its absence throws;
        /// otherwise the lookup waits for the first call.
        /// </summary>
        public WmiAcpiLib2(bool connectNow)
        {
            if (connectNow)
            {
                GetInstance();
            }
        }

        /// <summary>
        /// Sends the command and its data; Flag is the reply's status byte and Data the bytes after it.
        /// </summary>
        public InvokeResults InvokeWmiMethod(Methods method, byte command, byte[] data)
        {
            var results = new InvokeResults();
            try
            {
                var reply = Invoke(method.ToString(), BuildPackage(data, command));
                if (reply == null || reply.Length == 0)
                {
                    results.Message = method + " returned no data";
                    return results;
                }

                results.InvokeMethodResult = true;
                results.Flag = reply[0];
                results.Data = new byte[reply.Length - 1];
                Array.Copy(reply, 1, results.Data, 0, results.Data.Length);
            }
            catch (Exception ex)
            {
                results.Message = method + ": " + ex.Message;
            }

            return results;
        }

        /// <summary>Sends parameter then data; bytes is the whole reply, status byte included.</summary>
        public bool ExecuteWmiMethod(string method, byte parameter, byte[] data, out byte[] bytes)
        {
            bytes = Invoke(method, BuildPackage(data, parameter));
            return bytes != null;
        }

        /// <summary>
        /// Range form: the two range bytes lead the package and the data follows; parameter1 names the
        /// policy family and is not part of the package.
        /// </summary>
        public bool ExecuteWmiMethod(string method, byte parameter1, byte parameter2, byte parameter3, byte[] data, out byte[] bytes)
        {
            bytes = Invoke(method, BuildPackage(data, parameter2, parameter3));
            return bytes != null;
        }

        private static byte[] BuildPackage(byte[] data, params byte[] header)
        {
            var package = new byte[PackageLength];
            Array.Copy(header, package, header.Length);
            if (data != null)
            {
                Array.Copy(data, 0, package, header.Length, Math.Min(data.Length, PackageLength - header.Length));
            }

            return package;
        }

        private byte[] Invoke(string method, byte[] package)
        {
            lock (_syncRoot)
            {
                var instance = GetInstance();
                var inParams = instance.GetMethodParameters(method);
                SetBytes(inParams, package);
                return GetBytes(instance.InvokeMethod(method, inParams, null));
            }
        }

        private ManagementObject GetInstance()
        {
            lock (_syncRoot)
            {
                if (_msiAcpi != null)
                {
                    return _msiAcpi;
                }

                var scope = new ManagementScope(@"root\WMI");
                scope.Connect();
                using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSI_ACPI")))
                {
                    foreach (ManagementObject instance in searcher.Get())
                    {
                        _msiAcpi = instance;
                        return _msiAcpi;
                    }
                }

                throw new InvalidOperationException("MSI_ACPI WMI class not found");
            }
        }

        // MSI_ACPI methods take and return a Package_32 object "Data" holding "Bytes"; older
        // firmware puts "Bytes" on the parameters directly.
        private static void SetBytes(ManagementBaseObject parameters, byte[] package)
        {
            if (parameters == null)
            {
                return;
            }

            if (HasProperty(parameters, "Data") && parameters["Data"] is ManagementBaseObject data)
            {
                data["Bytes"] = package;
                parameters["Data"] = data;
                return;
            }

            parameters["Bytes"] = package;
        }

        private static byte[] GetBytes(ManagementBaseObject result)
        {
            if (result == null)
            {
                return null;
            }

            if (HasProperty(result, "Data") && result["Data"] is ManagementBaseObject data)
            {
                return data["Bytes"] as byte[];
            }

            return result["Bytes"] as byte[];
        }

        private static bool HasProperty(ManagementBaseObject target, string name)
        {
            foreach (PropertyData property in target.Properties)
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
