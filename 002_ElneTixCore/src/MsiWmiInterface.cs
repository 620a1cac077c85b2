/*
 * Implements IEcInterface over WMI. Connect locates a management object in root\WMI that exposes
 * EC read and write methods, and every later register call invokes methods on that one stored
 * object. ReadEc and WriteEc pass a register and value in a four-byte array. The feature methods
 * build read-modify-write bit operations on single registers from these two calls. SetGpuMode also
 * rewrites a UEFI variable before its register writes. Register calls report failure through
 * return values and LastError rather than exceptions, and they fail until Connect has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;

namespace ElneTix.Core
{
    /// <summary>
    /// MSI WMI接口实现类
    /// 通过WMI与MSI EC通信，支持多种接口变体
    /// </summary>
    public class MsiWmiInterface : IEcInterface, IDisposable
    {
        private const string WmiNamespace = @"root\WMI";
        /// <summary>
        /// Connect sets this object, and every register call uses it. It stays null until a connect
        /// strategy succeeds; the register methods turn the resulting exception into their failure
        /// value in their catch blocks.
        /// </summary>
        private ManagementObject _msiAcpi;
        private bool _disposed;
        /// <summary>
        /// A backlight register value counts as valid when bit 7 (0x80) is set. Its low two bits
        /// (0x03) hold the level. The two backlight registers are tried in the listed order.
        /// </summary>
        private const byte KeyboardBacklightStateBaseValue = 0x80;
        private const byte KeyboardBacklightStateMask = 0x03;
        private static readonly byte[] KeyboardBacklightRegisters = { 0xD3, 0xF3 };

        /// <summary>
        /// 接口是否已连接
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// 最后的错误信息
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// 使用的实例名称
        /// </summary>
        public string InstanceName { get; private set; }

        /// <summary>
        /// 使用的类名称
        /// </summary>
        public string ClassName { get; private set; }

        /// <summary>
        /// 诊断信息（未找到时显示）
        /// </summary>
        public string DiagnosticInfo { get; private set; }

        /// <summary>
        /// 构造函数，初始化接口状态
        /// </summary>
        public MsiWmiInterface()
        {
            IsConnected = false;
            LastError = string.Empty;
            DiagnosticInfo = string.Empty;
        }

        /// <summary>
        /// 连接到WMI接口
        /// 尝试多种类名和实例名组合
        /// </summary>
        /// <returns>是否成功</returns>
        public bool Connect()
        {
            // The three strategies run in order, and the first non-null object wins; each strategy
            // sets InstanceName and ClassName itself. A failed scope connection, or any exception
            // not caught inside the helpers, lands in the outer catch with IsConnected false.
            try
            {
                var scope = new ManagementScope(WmiNamespace);
                scope.Connect();

                // 1. 先尝试已知的类名
                _msiAcpi = FindByKnownClassNames(scope);
                if (_msiAcpi != null)
                {
                    IsConnected = true;
                    LastError = string.Empty;
                    return true;
                }

                // 2. 通过枚举MSI类来查找
                _msiAcpi = FindByEcMethods(scope);
                if (_msiAcpi != null)
                {
                    IsConnected = true;
                    LastError = string.Empty;
                    return true;
                }

                // 3. 搜索PNP 0C14设备对应的WMI类
                _msiAcpi = FindByPnp0c14(scope);
                if (_msiAcpi != null)
                {
                    IsConnected = true;
                    LastError = string.Empty;
                    return true;
                }

                // 收集诊断信息
                DiagnosticInfo = CollectDiagnostics(scope);
                LastError = "未找到MSI EC WMI接口。可能需要安装MSI Center。";
                IsConnected = false;
                return false;
            }
            catch (Exception ex)
            {
                IsConnected = false;
                LastError = "连接MSI WMI接口失败: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 尝试已知的类名和常见实例名
        /// </summary>
        private ManagementObject FindByKnownClassNames(ManagementScope scope)
        {
            // 已知的MSI EC WMI类名
            string[] classNames = new[] { "MSI_ACPI", "MSI_ACPI2", "MsiWmi_CYCLED", "WmiAcpiMof_CYCLED" };

            // Each class is queried, and its first instance whose class has an EC read method is
            // returned. A failed query for one class is swallowed so the next name is tried.
            foreach (string className in classNames)
            {
                try
                {
                    ObjectQuery query = new ObjectQuery($"SELECT * FROM {className}");
                    using (var searcher = new ManagementObjectSearcher(scope, query))
                    {
                        foreach (ManagementObject obj in searcher.Get())
                        {
                            if (HasEcMethods(obj))
                            {
                                // InstanceName falls back to the class name when the object has no
                                // InstanceName value.
                                InstanceName = obj["InstanceName"]?.ToString() ?? className;
                                ClassName = className;
                                return obj;
                            }
                        }
                    }
                }
                catch
                {
                    // 该类不存在或查询失败，继续尝试下一个
                }
            }

            // 尝试常见实例路径
            string[] instancePatterns = new[]
            {
                @"\\.\root\WMI:MSI_ACPI.InstanceName='ACPI\\PNP0C14\\0_0'",
                @"\\.\root\WMI:MSI_ACPI.InstanceName='ACPI\\PNP0C14\\1_0'",
                @"\\.\root\WMI:MSI_ACPI2.InstanceName='ACPI\\PNP0C14\\0_0'",
            };

            // A direct instance path is accepted as soon as Get succeeds, without the HasEcMethods
            // check used above. InstanceName falls back to the path string.
            foreach (string pattern in instancePatterns)
            {
                try
                {
                    ManagementObject obj = new ManagementObject(pattern);
                    obj.Get();
                    InstanceName = obj["InstanceName"]?.ToString() ?? pattern;
                    ClassName = obj.ClassPath.ClassName;
                    return obj;
                }
                catch
                {
                    // 该实例不存在
                }
            }

            return null;
        }

        /// <summary>
        /// 通过枚举WMI类查找带有Get_EC方法的类
        /// </summary>
        private ManagementObject FindByEcMethods(ManagementScope scope)
        {
            try
            {
                // 枚举所有WMI类
                ObjectQuery query = new ObjectQuery("SELECT * FROM meta_class");
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    // Classes matching the prefix list are skipped before any instance query, so
                    // only the remaining classes cost a query each.
                    foreach (ManagementObject classObj in searcher.Get())
                    {
                        string className = classObj["__CLASS"]?.ToString();
                        if (string.IsNullOrEmpty(className)) continue;

                        // 跳过系统类
                        if (className.StartsWith("__") ||
                            className.StartsWith("Win32_") ||
                            className.StartsWith("CIM_") ||
                            className.StartsWith("MSFT_") ||
                            className.StartsWith("MSiSCSI") ||
                            className.StartsWith("MSIde") ||
                            className.StartsWith("MSNdis") ||
                            className.StartsWith("MSSerial") ||
                            className.StartsWith("MSParallel") ||
                            className.StartsWith("MSKeyboard") ||
                            className.StartsWith("MSMouse") ||
                            className.StartsWith("MSPower") ||
                            className.StartsWith("MSSmBios") ||
                            className.StartsWith("MSAcpi_") ||
                            className.StartsWith("MSStorageDriver") ||
                            className.StartsWith("MSWmi") ||
                            className.StartsWith("WMI") ||
                            className.StartsWith("Wmi"))
                            continue;

                        try
                        {
                            // 查找该类的实例
                            ObjectQuery instQuery = new ObjectQuery($"SELECT * FROM {className}");
                            using (var instSearcher = new ManagementObjectSearcher(scope, instQuery))
                            {
                                // Only the first instance of each class is inspected, because
                                // HasEcMethods looks at the class, not the instance. That instance
                                // is returned on a match and otherwise disposed before moving to
                                // the next class.
                                foreach (ManagementObject obj in instSearcher.Get())
                                {
                                    if (HasEcMethods(obj))
                                    {
                                        InstanceName = obj["InstanceName"]?.ToString() ?? className;
                                        ClassName = className;
                                        return obj;
                                    }
                                    obj.Dispose();
                                    break; // 只需要一个实例来获取类的信息
                                }
                            }
                        }
                        catch
                        {
                            // 查询实例失败，继续下一个类
                        }
                    }
                }
            }
            catch
            {
                // 枚举类失败
            }

            return null;
        }

        /// <summary>
        /// 通过PNP 0C14设备查找对应的WMI类
        /// </summary>
        private ManagementObject FindByPnp0c14(ManagementScope scope)
        {
            try
            {
                // 查找PNP设备
                ManagementScope cimScope = new ManagementScope(@"root\CIMV2");
                cimScope.Connect();

                // PnP devices are searched in root\CIMV2, while each instance built from a device
                // ID is bound in the root\WMI scope passed in.
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%PNP0C14%'");
                using (var searcher = new ManagementObjectSearcher(cimScope, query))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string deviceId = obj["DeviceID"]?.ToString();
                        if (string.IsNullOrEmpty(deviceId))
                        {
                            obj.Dispose();
                            continue;
                        }

                        // 尝试构造WMI实例路径
                        string normalizedId = deviceId.Replace("\\", "\\\\") + "_0";

                        // 尝试使用不同的类名
                        string[] classNames = new[] { "MSI_ACPI", "MSI_ACPI2" };
                        foreach (string wmiClass in classNames)
                        {
                            try
                            {
                                // The device ID has its backslashes doubled for the key literal in
                                // the object path, with _0 appended. For example, ACPI\PNP0C14\0
                                // becomes ACPI\\PNP0C14\\0_0, and InstanceName stores that escaped
                                // form. Get throws when no such instance exists, which moves on to
                                // the next class name.
                                string instancePath = $"{wmiClass}.InstanceName='{normalizedId}'";
                                ManagementObject mobj = new ManagementObject(scope, new ManagementPath(instancePath), null);
                                mobj.Get();
                                InstanceName = normalizedId;
                                ClassName = wmiClass;
                                return mobj;
                            }
                            catch
                            {
                                // 该组合不存在
                            }
                        }

                        obj.Dispose();
                    }
                }
            }
            catch
            {
                // CIMV2查询失败
            }

            return null;
        }

        /// <summary>
        /// 检查对象是否有EC读写方法
        /// </summary>
        private bool HasEcMethods(ManagementObject obj)
        {
            try
            {
                // Methods are read from the class definition at the object's class path, so every
                // instance of a class gets the same answer. Any failure counts as having no
                // method.
                var cls = new ManagementClass(obj.ClassPath);
                foreach (MethodData method in cls.Methods)
                {
                    if (method.Name == "Get_EC" || method.Name == "GetEC" || method.Name == "get_ec")
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // 检查失败
            }
            return false;
        }

        /// <summary>
        /// 收集诊断信息（仅用于未找到时的提示）
        /// </summary>
        private string CollectDiagnostics(ManagementScope scope)
        {
            // The text has two independent sections followed by fixed advice. Each section has its
            // own try, so a failure in one adds a message and the other still runs. The class skip
            // list here is longer than the one in FindByEcMethods.
            var sb = new StringBuilder();

            try
            {
                // PNP 0C14设备
                sb.AppendLine("=== PNP0C14 (WMI ACPI) 设备 ===");
                try
                {
                    ManagementScope cimScope = new ManagementScope(@"root\CIMV2");
                    cimScope.Connect();
                    ObjectQuery query = new ObjectQuery("SELECT DeviceID, Name, Status FROM Win32_PnPEntity WHERE DeviceID LIKE '%PNP0C14%'");
                    using (var searcher = new ManagementObjectSearcher(cimScope, query))
                    {
                        var results = searcher.Get();
                        if (results.Count == 0)
                        {
                            sb.AppendLine("  未找到PNP0C14设备");
                            sb.AppendLine("  (MSI EC WMI驱动可能未安装)");
                        }
                        else
                        {
                            sb.AppendLine($"  找到 {results.Count} 个设备:");
                            foreach (ManagementObject obj in results)
                            {
                                sb.AppendLine($"  - {obj["DeviceID"]}");
                                sb.AppendLine($"    名称: {obj["Name"]}");
                                sb.AppendLine($"    状态: {obj["Status"]}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"  查询失败: {ex.Message}");
                }

                sb.AppendLine();

                // 列出root\WMI中的非系统类
                sb.AppendLine("=== root\\WMI 非标准WMI类 ===");
                List<string> wmiClasses = new List<string>();
                try
                {
                    ObjectQuery query = new ObjectQuery("SELECT * FROM meta_class");
                    using (var searcher = new ManagementObjectSearcher(scope, query))
                    {
                        foreach (ManagementObject cls in searcher.Get())
                        {
                            string name = cls["__CLASS"]?.ToString();
                            if (string.IsNullOrEmpty(name)) continue;
                            // 跳过常见的系统类
                            if (name.StartsWith("__") ||
                                name.StartsWith("Win32_") ||
                                name.StartsWith("CIM_") ||
                                name.StartsWith("MSFT_") ||
                                name.StartsWith("MSiSCSI") ||
                                name.StartsWith("MSIde") ||
                                name.StartsWith("MSNdis") ||
                                name.StartsWith("MSSerial") ||
                                name.StartsWith("MSParallel") ||
                                name.StartsWith("MSKeyboard") ||
                                name.StartsWith("MSMouse") ||
                                name.StartsWith("MSPower") ||
                                name.StartsWith("MSSmBios") ||
                                name.StartsWith("MSAcpi_") ||
                                name.StartsWith("MSStorageDriver") ||
                                name.StartsWith("MSWmi") ||
                                name.StartsWith("WMI") ||
                                name.StartsWith("Wmi") ||
                                name.StartsWith("MS_") ||
                                name.StartsWith("MSSQL") ||
                                name.StartsWith("MSVerifier") ||
                                name.StartsWith("BatteryRuntime") ||
                                name.StartsWith("BatteryStatic") ||
                                name.StartsWith("BatteryFull") ||
                                name.StartsWith("BatteryStatus") ||
                                name.StartsWith("BatteryTag") ||
                                name.StartsWith("Thermal") ||
                                name.StartsWith("ProcessorBios") ||
                                name.StartsWith("Sysid_"))
                                continue;

                            wmiClasses.Add(name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"  枚举失败: {ex.Message}");
                }

                // After a failed enumeration, both the error line and this section are written,
                // using whatever names were collected before the failure.
                if (wmiClasses.Count == 0)
                {
                    sb.AppendLine("  未找到非标准WMI类");
                }
                else
                {
                    sb.AppendLine($"  找到 {wmiClasses.Count} 个非标准类:");
                    foreach (string cls in wmiClasses)
                    {
                        sb.AppendLine($"  - {cls}");
                    }
                }

                sb.AppendLine();
                sb.AppendLine("=== 建议 ===");
                sb.AppendLine("请尝试以下操作:");
                sb.AppendLine("1. 安装 MSI Center 或 Dragon Center");
                sb.AppendLine("2. 安装后重启电脑");
                sb.AppendLine("3. 再次运行本程序");
                sb.AppendLine();
                sb.AppendLine("MSI Center下载:");
                sb.AppendLine("https://www.msi.com/Landing/MSI-Center");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"诊断过程出错: {ex.Message}");
            }

            return sb.ToString();
        }

        // ==================== EC 读写方法 ====================

        /// <summary>
        /// 读取EC寄存器
        /// </summary>
        public int ReadEc(byte register)
        {
            // Sends a four-byte array with the register in byte 0 and returns byte 0 of the reply
            // (0–255), or -1 when no bytes come back. A NotFound error moves on to the next method
            // name. Any other exception, including the null reference before Connect, ends the
            // read with -1 and sets LastError.
            try
            {
                // 尝试 Get_EC
                string[] methodNames = new[] { "Get_EC", "GetEC" };
                foreach (string method in methodNames)
                {
                    try
                    {
                        ManagementBaseObject inParams = _msiAcpi.GetMethodParameters(method);
                        byte[] bytes = new byte[4];
                        bytes[0] = register;
                        inParams["Bytes"] = bytes;

                        ManagementBaseObject result = _msiAcpi.InvokeMethod(method, inParams, null);
                        byte[] resultBytes = (byte[])result["Bytes"];
                        return resultBytes != null && resultBytes.Length > 0 ? (int)resultBytes[0] : -1;
                    }
                    catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.NotFound)
                    {
                        continue;
                    }
                }

                LastError = $"读取EC寄存器0x{register:X2}失败: 未找到可用的EC读取方法";
                return -1;
            }
            catch (Exception ex)
            {
                LastError = $"读取EC寄存器0x{register:X2}失败: {ex.Message}";
                return -1;
            }
        }

        /// <summary>
        /// 写入EC寄存器
        /// </summary>
        public bool WriteEc(byte register, byte value)
        {
            // Byte 0 carries the register and byte 1 the value. Success means only that
            // InvokeMethod returned without throwing, since its output is not examined. NotFound
            // tries the next name; other errors return false with LastError set.
            try
            {
                string[] methodNames = new[] { "Set_EC", "SetEC" };
                foreach (string method in methodNames)
                {
                    try
                    {
                        ManagementBaseObject inParams = _msiAcpi.GetMethodParameters(method);
                        byte[] bytes = new byte[4];
                        bytes[0] = register;
                        bytes[1] = value;
                        inParams["Bytes"] = bytes;

                        _msiAcpi.InvokeMethod(method, inParams, null);
                        return true;
                    }
                    catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.NotFound)
                    {
                        continue;
                    }
                }

                LastError = $"写入EC寄存器0x{register:X2}失败: 未找到可用的EC写入方法";
                return false;
            }
            catch (Exception ex)
            {
                LastError = $"写入EC寄存器0x{register:X2}失败: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// 批量读取连续的EC寄存器
        /// </summary>
        public byte[] ReadEcRange(byte startRegister, int count)
        {
            // Reads one register per call and returns null at the first failed byte, so callers
            // get all count bytes or nothing. Addresses wrap through the byte cast, e.g. start
            // 0xFE with count 3 reads 0xFE, 0xFF, 0x00. A count of 0 returns an empty array.
            byte[] buffer = new byte[count];
            for (int i = 0; i < count; i++)
            {
                int value = ReadEc((byte)(startRegister + i));
                if (value < 0)
                {
                    return null;
                }

                buffer[i] = (byte)value;
            }

            return buffer;
        }

        public byte[] InvokeWmiMethod(string methodName, byte[] inputBytes)
        {
            // A null input is replaced by four zero bytes. The method returns null when the call
            // throws, with LastError set. It also returns null when the output has no byte array,
            // and in that case LastError is left unchanged.
            try
            {
                ManagementBaseObject inParams = _msiAcpi.GetMethodParameters(methodName);
                SetMethodBytes(inParams, inputBytes ?? new byte[4]);

                ManagementBaseObject result = _msiAcpi.InvokeMethod(methodName, inParams, null);
                return ExtractMethodBytes(result);
            }
            catch (Exception ex)
            {
                LastError = $"调用WMI方法{methodName}失败: {ex.Message}";
                return null;
            }
        }

        public bool SetDataCommand(byte command, byte value)
        {
            return SetDataCommand(command, new byte[] { value });
        }

        public byte[] GetDataCommand(byte command)
        {
            // The request is a 32-byte array with the command in byte 0 and zeros after it. An
            // empty reply is folded into null, the same as a failed call.
            byte[] requestPayload = new byte[32];
            requestPayload[0] = command;
            byte[] response = InvokeWmiMethod("Get_Data", requestPayload);
            if (response == null || response.Length == 0)
            {
                return null;
            }

            return response;
        }

        public bool SetDataCommand(byte command, byte[] payload)
        {
            // Payload bytes go after the command byte, at most 31 of them, so a 40-byte payload
            // loses its last 9. The result is true whenever InvokeWmiMethod returned a byte array;
            // its contents are not checked.
            byte[] requestPayload = new byte[32];
            requestPayload[0] = command;
            if (payload != null && payload.Length > 0)
            {
                int copyLength = Math.Min(payload.Length, requestPayload.Length - 1);
                Array.Copy(payload, 0, requestPayload, 1, copyLength);
            }

            return InvokeWmiMethod("Set_Data", requestPayload) != null;
        }

        private static void SetMethodBytes(ManagementBaseObject inParams, byte[] inputBytes)
        {
            if (inParams == null)
            {
                return;
            }

            // Two parameter shapes are handled: bytes nested in an embedded Data object, or a
            // Bytes property directly on the parameters. The nested form is preferred, and the
            // embedded object is assigned back to Data after its Bytes is set. When neither shape
            // is present, the input is not stored anywhere.
            if (inParams.Properties["Data"] != null)
            {
                ManagementBaseObject dataObj = inParams["Data"] as ManagementBaseObject;
                if (dataObj != null && dataObj.Properties["Bytes"] != null)
                {
                    dataObj["Bytes"] = inputBytes;
                    inParams["Data"] = dataObj;
                    return;
                }
            }

            if (inParams.Properties["Bytes"] != null)
            {
                inParams["Bytes"] = inputBytes;
            }
        }

        private static byte[] ExtractMethodBytes(ManagementBaseObject outParams)
        {
            if (outParams == null)
            {
                return null;
            }

            // Reads the output in the same order SetMethodBytes writes it, nested Data.Bytes
            // before a top-level Bytes. A value that is not a byte array yields null.
            if (outParams.Properties["Data"] != null)
            {
                ManagementBaseObject dataObj = outParams["Data"] as ManagementBaseObject;
                if (dataObj != null && dataObj.Properties["Bytes"] != null)
                {
                    return dataObj["Bytes"] as byte[];
                }
            }

            if (outParams.Properties["Bytes"] != null)
            {
                return outParams["Bytes"] as byte[];
            }

            return null;
        }

        // ==================== 风扇读取 ====================

        /// <summary>
        /// 获取风扇RPM
        /// </summary>
        public int GetFanRpm(byte highRegister)
        {
            // The low byte is read from the address after highRegister, and the two bytes form a
            // 16-bit counter. The result is 480000 divided by the counter with integer truncation,
            // e.g. high 0x01 and low 0xE0 give 480 and so 1000. A zero counter returns 0 rather
            // than dividing, and a failed read of either byte returns -1.
            int high = ReadEc(highRegister);
            int low = ReadEc((byte)(highRegister + 1));
            if (high < 0 || low < 0)
            {
                return -1;
            }

            int counter = (high << 8) | low;
            if (counter == 0)
            {
                return 0;
            }

            return 480000 / counter;
        }

        // ==================== 性能模式 ====================

        /// <summary>
        /// 获取性能模式 (0x00=Sport, 0x01=Comfort, 0x02=ECO, 0x04=Turbo)
        /// </summary>
        public int GetShiftMode()
        {
            // Returns the raw byte at the same address as Registers.ShiftMode, or -1 on a failed
            // read. No mapping to the enum is done here.
            return ReadEc(0xD2);
        }

        /// <summary>
        /// 获取静音模式状态（D4 bit4）
        /// </summary>
        public bool GetSilenceMode()
        {
            // A failed read reports false, the same as silence off, so callers cannot tell the two
            // apart.
            int value = ReadEc(0xD4);
            if (value < 0) return false;
            return (value & 0x10) != 0;
        }

        /// <summary>
        /// 设置静音模式（D4 bit4）
        /// true=开启静音, false=关闭静音
        /// </summary>
        public bool SetSilenceMode(bool enabled)
        {
            // The read-modify-write keeps the other seven bits of 0xD4: enabling turns 0x05 into
            // 0x15, and disabling turns 0x15 back into 0x05. A failed read returns false before
            // any write.
            int value = ReadEc(0xD4);
            if (value < 0) return false;

            byte newValue;
            if (enabled)
                newValue = (byte)(value | 0x10);
            else
                newValue = (byte)(value & ~0x10);

            return WriteEc(0xD4, newValue);
        }

        /// <summary>
        /// 设置性能模式
        /// </summary>
        public bool SetShiftMode(byte mode)
        {
            // The mode byte is written as given, without checking it against the ShiftMode values.
            return WriteEc(0xD2, mode);
        }

        // ==================== 键盘背光 ====================

        /// <summary>
        /// 获取键盘背光亮度 (0x00=关, 0x01=暗, 0x02=中, 0x03=亮)
        /// </summary>
        public int GetKeyboardBacklight()
        {
            // The first register holding a valid value supplies the level, e.g. a raw 0x82 gives
            // 2. A result of -1 means neither register held a valid value.
            foreach (byte register in KeyboardBacklightRegisters)
            {
                int rawValue = ReadEc(register);
                if (IsKeyboardBacklightRegisterValue(register, rawValue))
                {
                    return NormalizeKeyboardBacklightValue(rawValue);
                }
            }

            return -1;
        }

        /// <summary>
        /// 设置键盘背光亮度
        /// </summary>
        public bool SetKeyboardBacklight(byte level)
        {
            bool success = false;
            // The level is capped at 3, so 5 becomes 3 and is stored as 0x83. Every register that
            // currently reads as valid is written, and the result is true if at least one write
            // succeeded.
            level = (byte)Math.Max(0, Math.Min(3, (int)level));

            foreach (byte register in KeyboardBacklightRegisters)
            {
                int currentValue = ReadEc(register);
                if (!IsKeyboardBacklightRegisterValue(register, currentValue))
                {
                    continue;
                }

                success |= WriteEc(register, BuildKeyboardBacklightRegisterValue(level));
            }

            return success;
        }

        /// <summary>
        /// A value is valid when bit 7 is set on either register, or, on 0xF3 only, when it is a
        /// plain 0–3 with bit 7 clear. Negative values from failed reads are never valid. Writes
        /// always set bit 7, so a plain 0xF3 value such as 2 is rewritten as 0x82.
        /// </summary>
        private static bool IsKeyboardBacklightRegisterValue(byte register, int value)
        {
            if (value < 0)
            {
                return false;
            }

            if ((value & KeyboardBacklightStateBaseValue) != 0)
            {
                return true;
            }

            return register == 0xF3 && value >= 0 && value <= KeyboardBacklightStateMask;
        }

        private static int NormalizeKeyboardBacklightValue(int value)
        {
            return value & KeyboardBacklightStateMask;
        }

        private static byte BuildKeyboardBacklightRegisterValue(int level)
        {
            return (byte)(KeyboardBacklightStateBaseValue | (level & KeyboardBacklightStateMask));
        }

        // ==================== 电池充电限制 ====================

        /// <summary>
        /// 获取电池充电限制百分比 (50-100)
        /// </summary>
        public int GetBatteryChargeLimit()
        {
            // Bit 7 must be set for a limit to be reported; otherwise -1 is returned. With bit 7
            // set, the low seven bits are the percentage, e.g. 0xBC gives 60.
            int value = ReadEc(0xD7);
            if (value < 0)
            {
                return -1;
            }

            if ((value & 0x80) == 0)
            {
                return -1;
            }

            return value & 0x7F;
        }

        /// <summary>
        /// 设置电池充电限制百分比 (50-100)
        /// </summary>
        public bool SetBatteryChargeLimit(byte percent)
        {
            // Input is clamped to 50–100, so 30 is written as 50. Because 100 fits in seven bits,
            // the percentage never reaches bit 7.
            if (percent < 50) percent = 50;
            if (percent > 100) percent = 100;

            // The current value is read first so the bits above bit 7 survive the write.
            int currentValue = ReadEc(0xD7);
            if (currentValue < 0)
            {
                return false;
            }

            return WriteEc(0xD7, BuildBatteryChargeLimitWriteValue(currentValue, percent));
        }

        /// <summary>
        /// Since currentValue is a single byte, subtracting its low seven bits leaves only its bit
        /// 7. The written byte therefore equals 0x80 + percent whatever was read, e.g. percent 80
        /// gives 0xD0.
        /// </summary>
        private static byte BuildBatteryChargeLimitWriteValue(int currentValue, byte percent)
        {
            int batteryLimitBits = currentValue & 0x7F;
            // This replaces the low seven bits and sets bit 7. Example: current 0xD0 and percent 60
            // give 0xD0 - 0x50 + 0x3C = 0xBC.
            return (byte)((currentValue - batteryLimitBits + percent) | 0x80);
        }

        // ==================== Win/Fn键交换 ====================

        /// <summary>
        /// 获取Win/Fn键交换状态
        /// </summary>
        public bool GetWinFnSwap()
        {
            // Bit 4 (0x10) of 0xE8 holds the swap state. A failed read reports false.
            int value = ReadEc(0xE8);
            if (value < 0) return false;
            return (value & 0x10) != 0;
        }

        /// <summary>
        /// 设置Win/Fn键交换
        /// </summary>
        public bool SetWinFnSwap(bool swap)
        {
            // Only bit 4 changes, e.g. 0x01 becomes 0x11 when swapping. The method returns false
            // without writing if the read fails.
            int value = ReadEc(0xE8);
            if (value < 0) return false;

            byte newValue;
            if (swap)
                newValue = (byte)(value | 0x10);
            else
                newValue = (byte)(value & ~0x10);

            return WriteEc(0xE8, newValue);
        }

        // ==================== Full Blast (Cooler Boost) ====================

        /// <summary>
        /// 获取Full Blast (Cooler Boost)状态
        /// </summary>
        public bool GetFullBlast()
        {
            // Uses bit 7 of 0x98, the address named CpuThermalSetting in the register table. A
            // failed read reports false.
            int value = ReadEc(0x98);
            if (value < 0) return false;
            return (value & 0x80) != 0;
        }

        /// <summary>
        /// 设置Full Blast (Cooler Boost)状态
        /// </summary>
        public bool SetFullBlast(bool enabled)
        {
            // Only bit 7 changes, e.g. enabling turns 0x05 into 0x85. The other bits are written
            // back as read.
            int value = ReadEc(0x98);
            if (value < 0) return false;

            byte newValue;
            if (enabled)
                newValue = (byte)(value | 0x80);
            else
                newValue = (byte)(value & ~0x80);

            return WriteEc(0x98, newValue);
        }

        // ==================== GPU模式 ====================

        /// <summary>
        /// 获取GPU模式 (0=Discrete独显, 1=Optimus/混合显卡, 2=Integrated核显)
        /// </summary>
        public int GetGpuMode()
        {
            // The mode comes from two bits: 0x40 in 0x2E and 0x04 in 0xD1. Both set gives 1, only
            // the 0xD1 bit gives 0, and a clear 0xD1 bit gives 2 whatever 0x2E holds. A result of
            // -1 means either read failed.
            int ec2E = ReadEc(0x2E);
            int ecD1 = ReadEc(0xD1);
            if (ec2E < 0 || ecD1 < 0) return -1;

            bool hybrid = (ec2E & 0x40) != 0;
            bool discrete = (ecD1 & 0x04) != 0;

            if (hybrid && discrete) return 1; // Optimus
            if (!hybrid && discrete) return 0; // Discrete
            if (!discrete) return 2; // Integrated
            return 0;
        }

        /// <summary>
        /// 设置GPU模式 (0=Discrete独显, 1=Optimus/混合显卡, 2=Integrated核显)
        /// </summary>
        public bool SetGpuMode(int mode)
        {
            if (mode < 0 || mode > 2)
            {
                LastError = "无效的GPU模式";
                return false;
            }

            // The UEFI variable is written before the registers are read. Its outcome does not
            // stop the register writes, but a failure leaves its message in LastError until a
            // later error replaces it.
            WriteGpuModeUefiVariable(mode);

            int ec2E = ReadEc(0x2E);
            int ecD1 = ReadEc(0xD1);
            if (ec2E < 0 || ecD1 < 0) return false;

            byte ec2E_new = (byte)ec2E;
            byte ecD1_new = (byte)ecD1;

            // Bit 6 of 0x2E is set only for mode 1, and bit 2 of 0xD1 only for modes 0 and 1. All
            // other bits keep the values read.
            switch (mode)
            {
                case 0: // Discrete only
                    ec2E_new = (byte)(ec2E & ~0x40);
                    ecD1_new = (byte)(ecD1 | 0x04 | 0x02);
                    break;
                case 1: // Optimus
                    ec2E_new = (byte)(ec2E | 0x40);
                    ecD1_new = (byte)(ecD1 | 0x04 | 0x02);
                    break;
                case 2: // Integrated
                    ec2E_new = (byte)(ec2E & ~0x40);
                    ecD1_new = (byte)((ecD1 & ~0x04) | 0x02);
                    break;
            }

            // Bit 1 of 0xD1 is set and bit 0 cleared in every mode before the first write.
            ecD1_new |= 0x02;
            ecD1_new &= unchecked((byte)~0x01);

            // The writes go 0xD1 with bit 0 clear, then 0x2E, then 0xD1 again with bit 0 set, and
            // they stop at the first failure. For example, both registers at 0x00 with mode 1 give
            // 0xD1 = 0x06, then 0x2E = 0x40, then 0xD1 = 0x07.
            if (!WriteEc(0xD1, ecD1_new)) return false;
            if (!WriteEc(0x2E, ec2E_new)) return false;

            ecD1_new |= 0x01;
            if (!WriteEc(0xD1, ecD1_new)) return false;

            return true;
        }

        private bool WriteGpuModeUefiVariable(int mode)
        {
            // The variable is requested with a size of 4096. The returned data must have at least
            // six bytes, since byte 5 is changed.
            byte[] data = UefiVariable.GetVariable("MsiDCVarData", "{DD96BAAF-145E-4F56-B1CF-193256298E99}", 4096u);
            if (data == null || data.Length < 6)
            {
                LastError = "无法读取UEFI变量MsiDCVarData，可能需要先安装MSI Feature Manager初始化该变量";
                return false;
            }

            // Only the low two bits of byte 5 take the mode, and the rest of the data is written
            // back as read, e.g. 0xA1 with mode 2 becomes 0xA2.
            data[5] = (byte)((data[5] & 0xFC) | (mode & 0x03));
            if (!UefiVariable.SetVariable("MsiDCVarData", "{DD96BAAF-145E-4F56-B1CF-193256298E99}", data))
            {
                LastError = $"写入UEFI变量MsiDCVarData失败 (错误码: {UefiVariable.GetLastError()})";
                return false;
            }

            return true;
        }

        // ==================== IDisposable ====================

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Releases the stored object on the first call only. IsConnected keeps its value.
            if (!_disposed)
            {
                _msiAcpi?.Dispose();
                _disposed = true;
            }
        }
    }
}
