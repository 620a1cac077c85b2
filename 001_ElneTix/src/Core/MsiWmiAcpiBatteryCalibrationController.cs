/*
 * Runs a battery calibration cycle by switching a virtual AC adapter online and offline through
 * WmiAcpiLib2 while watching the Windows battery percentage, and saves progress to a JSON file so
 * a run that ended early can be found and undone later. Start raises the charge limit to
 * gSetBatteryMax through the injected delegates, picks an entry stage and arms a timer. Each timer
 * tick and each GetState call run AdvanceCalibrationLocked, which moves through the mos-protect,
 * charge-to-full, discharge-to-five and charge-to-ten stages. Completion, cancel and recovery turn
 * the adapter back online and restore the saved charge limit. A failed adapter switch in any stage
 * parks the run in needs-recovery. Public entry points and the timer callback all serialize on
 * _syncRoot, and a Windows power request keeps the machine and display awake during a run.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using MSIWMIACPI2;
using ElneTix.Services;

namespace ElneTix.Core
{
    /// <summary>
    /// Methods whose names end in Locked expect the caller to already hold _syncRoot. Public
    /// methods take the lock themselves. Monitor locks are re-entrant, so SetVirtualAdapterOnline
    /// can also be called from inside those methods.
    /// </summary>
    public sealed class MsiWmiAcpiBatteryCalibrationController : IDisposable
    {
        /// <summary>
        /// Data command sent with every WMAB call in SetVirtualAdapterOnline. Its single argument
        /// byte is 1 to force the adapter offline and 0 to let it back online.
        /// </summary>
        private const byte BatteryCalibrationAdapterDataCommand = 191;
        /// <summary>
        /// Charge limit applied for the length of a run. It is also the percentage at which
        /// charge-to-full hands over to discharge-to-five, and the ceiling used to clamp
        /// percentages.
        /// </summary>
        private const int gSetBatteryMax = 100;
        /// <summary>
        /// Discharge-to-five ends once the battery reads this percentage or lower.
        /// </summary>
        private const int gSetBatteryMin = 5;
        /// <summary>
        /// Charge-to-ten completes the run once the battery reaches this percentage; it is also the
        /// divisor for that stage's progress band.
        /// </summary>
        private const int gSetBatteryDone = 10;
        /// <summary>
        /// A run started at this percentage or above, below 100 and not charging, first drains in
        /// the mos-protect stage.
        /// </summary>
        private const int gMOSProtectOn = 95;
        /// <summary>
        /// The mos-protect stage ends, and charging resumes, once the battery falls to this
        /// percentage or below.
        /// </summary>
        private const int gMOSProtectOff = 90;
        private const string StateFileName = "battery-calibration-state.json";
        /// <summary>
        /// Stage strings are stored in the state file and copied into the DTO, so renaming one
        /// strands any run already saved under the old value.
        /// </summary>
        private const string StageIdle = "idle";
        private const string StageMosProtectDischarge = "mos-protect-discharge";
        private const string StageChargeToFull = "charge-to-full";
        private const string StageDischargeToFive = "discharge-to-five";
        private const string StageChargeToTen = "charge-to-ten";
        private const string StageCompleted = "completed";
        private const string StageNeedsRecovery = "needs-recovery";
        /// <summary>
        /// Values for the Windows power request API: the simple-string reason flag, the two request
        /// types that are set and cleared, and the INVALID_HANDLE_VALUE that PowerCreateRequest
        /// returns on failure.
        /// </summary>
        private const uint PowerRequestContextSimpleString = 0x1;
        private const int PowerRequestDisplayRequired = 0;
        private const int PowerRequestSystemRequired = 1;
        private static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

        /// <summary>
        /// Guards _state, _reader, _worker and the power request. The timer callback takes it too,
        /// so a tick never runs in the middle of an operation.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// These delegates read and write the user's charge limit. Reads outside 50..gSetBatteryMax
        /// are treated as unreadable, and a write reports success as a bool.
        /// </summary>
        private readonly Func<int> _getChargeLimit;
        private readonly Func<byte, bool> _setChargeLimit;
        private readonly string _statePath;
        /// <summary>
        /// Created on first use by GetReaderLocked and then reused. If construction fails, the next
        /// call tries again.
        /// </summary>
        private WmiAcpiLib2 _reader;
        /// <summary>
        /// In-memory copy of the JSON state file; changes are written back through SaveState.
        /// </summary>
        private PersistedState _state;
        /// <summary>
        /// Exists only while a run is active. EnsureWorkerLocked creates it, and completion, a
        /// failed adapter switch, a successful recovery and Dispose each clear it.
        /// </summary>
        private Timer _worker;
        /// <summary>
        /// Tracks whether this process holds the power request. Unlike _state.AssistActive it is
        /// not persisted, so a new process starts without a request.
        /// </summary>
        private bool _calibrationAssistActive;
        /// <summary>
        /// Handle from PowerCreateRequest, or IntPtr.Zero when no request is held.
        /// </summary>
        private IntPtr _powerRequest;

        /// <summary>
        /// Holds the message from the latest failed adapter call, reader creation, snapshot read or
        /// state save. A successful adapter call or reader creation clears it.
        /// </summary>
        public string LastError { get; private set; } = string.Empty;

        /// <summary>
        /// Uses the default state path under local application data.
        /// </summary>
        public MsiWmiAcpiBatteryCalibrationController(MsiWmiAcpiBatteryChargeController chargeLimitController)
            : this(chargeLimitController, null)
        {
        }

        /// <summary>
        /// The null check sits in the first delegate argument, so it throws before the second
        /// argument dereferences the controller.
        /// </summary>
        internal MsiWmiAcpiBatteryCalibrationController(MsiWmiAcpiBatteryChargeController chargeLimitController, string statePath)
            : this(
                (chargeLimitController ?? throw new ArgumentNullException(nameof(chargeLimitController))).GetBatteryChargeLimit,
                chargeLimitController.SetBatteryChargeLimit,
                statePath)
        {
        }

        internal MsiWmiAcpiBatteryCalibrationController(Func<int> getChargeLimit, Func<byte, bool> setChargeLimit)
            : this(getChargeLimit, setChargeLimit, null)
        {
        }

        /// <summary>
        /// A null or whitespace path falls back to BuildDefaultStatePath. The state file is read
        /// once here, so a run left active by an earlier process is visible straight away.
        /// </summary>
        internal MsiWmiAcpiBatteryCalibrationController(Func<int> getChargeLimit, Func<byte, bool> setChargeLimit, string statePath)
        {
            _getChargeLimit = getChargeLimit ?? throw new ArgumentNullException(nameof(getChargeLimit));
            _setChargeLimit = setChargeLimit ?? throw new ArgumentNullException(nameof(setChargeLimit));
            _statePath = string.IsNullOrWhiteSpace(statePath) ? BuildDefaultStatePath() : statePath;
            _state = LoadState();
        }

        /// <summary>
        /// The steps run in a fixed order. The charge limit is raised before the adapter is
        /// touched, and the limit is put back if the adapter switch fails, so a refused start
        /// leaves the hardware as it was. Once the state is saved, the timer is armed and
        /// AdvanceCalibrationLocked runs once, so a stage change can already happen inside this
        /// call.
        /// </summary>
        public CalibrationOperationResult Start()
        {
            lock (_syncRoot)
            {
                if (_state.NeedsRecovery)
                {
                    return Operation(false, "检测到上次校准未正常结束，请先恢复硬件控制状态。");
                }
                if (_state.Active)
                {
                    return Operation(false, "电池校准已在进行中。");
                }

                var power = ReadBatteryPowerSnapshot();
                if (power.NoSystemBattery)
                {
                    return Operation(false, "没有检测到系统电池，未开始校准。");
                }

                // The limit is captured before it is overwritten so that recovery can restore it.
                // A value outside 50..gSetBatteryMax aborts the start before anything is changed.
                var originalLimit = _getChargeLimit();
                if (originalLimit < 50 || originalLimit > gSetBatteryMax)
                {
                    return Operation(false, "无法读取当前电池保护档位，未开始校准。");
                }
                if (!_setChargeLimit((byte)gSetBatteryMax))
                {
                    return Operation(false, "无法把电池保护档位临时切到 100%，校准未开始。");
                }

                // Only charge-to-full begins with the adapter online; mos-protect and
                // discharge-to-five both begin with it forced offline.
                var stage = ResolveInitialStage(power);
                var adapterOnline = stage == StageChargeToFull;
                if (!SetVirtualAdapterOnline(adapterOnline))
                {
                    RestoreOriginalChargeLimit(originalLimit);
                    return Operation(false, "无法切换校准用适配器控制，已恢复原电池保护档位。");
                }

                _state.Active = true;
                _state.NeedsRecovery = false;
                _state.Stage = stage;
                _state.OriginalChargeLimit = originalLimit;
                _state.StartedUtc = DateTime.UtcNow;
                _state.UpdatedUtc = DateTime.UtcNow;
                _state.AdapterForcedOffline = !adapterOnline;
                // Started before the message and the save, so the assist fields are part of the
                // first saved state.
                StartCalibrationAssistLocked();
                _state.Message = BuildStageMessage(stage, power);
                SaveState();
                EnsureWorkerLocked();
                AdvanceCalibrationLocked();
                return Operation(true, "电池校准已开始。");
            }
        }

        /// <summary>
        /// Returns success without touching the hardware when nothing is running or pending.
        /// Otherwise it runs the same recovery as Recover.
        /// </summary>
        public CalibrationOperationResult CancelAndRecover()
        {
            lock (_syncRoot)
            {
                if (!_state.Active && !_state.NeedsRecovery)
                {
                    return Operation(true, "当前没有正在进行的电池校准。");
                }

                var recovered = RecoverLocked("已安全取消电池校准，并恢复硬件控制状态。");
                return Operation(recovered, recovered ? "已安全取消并恢复。" : "恢复时有步骤失败，请重试立即恢复。");
            }
        }

        /// <summary>
        /// Unlike CancelAndRecover, this re-sends adapter-online and the saved limit even when no
        /// run is recorded.
        /// </summary>
        public CalibrationOperationResult Recover()
        {
            lock (_syncRoot)
            {
                var recovered = RecoverLocked("已恢复适配器控制和原电池保护档位。");
                return Operation(recovered, recovered ? "已恢复硬件控制状态。" : "恢复时有步骤失败，请重试。");
            }
        }

        /// <summary>
        /// Attempts recovery only when a run or a pending recovery exists. The result is discarded,
        /// so a failure leaves NeedsRecovery set in the file.
        /// </summary>
        public void RecoverForExit()
        {
            lock (_syncRoot)
            {
                if (!_state.Active && !_state.NeedsRecovery)
                {
                    return;
                }
                RecoverLocked("程序退出时已恢复电池校准控制状态。");
            }
        }

        /// <summary>
        /// Polling this method also drives the stage machine, on top of the timer.
        /// </summary>
        public CalibrationStateDto GetState()
        {
            lock (_syncRoot)
            {
                AdvanceCalibrationLocked();
                return BuildStateLocked(null);
            }
        }

        /// <summary>
        /// A run still marked active in the loaded file has no timer in this process. It is turned
        /// into needs-recovery and saved, and OriginalChargeLimit is kept so Recover can restore
        /// it.
        /// </summary>
        public void InitializeBatteryCalibrationState()
        {
            lock (_syncRoot)
            {
                if (_state.Active)
                {
                    _state.Active = false;
                    _state.NeedsRecovery = true;
                    _state.Stage = StageNeedsRecovery;
                    _state.Message = "检测到上次校准未正常结束，建议立即恢复硬件控制状态。";
                    _state.AssistActive = false;
                    _state.AssistStatus = "需要恢复";
                    _state.AssistDetails = "上次校准未正常结束，已要求恢复硬件控制状态。";
                    _state.UpdatedUtc = DateTime.UtcNow;
                    SaveState();
                }
            }
        }

        /// <summary>
        /// Stops the timer and releases the power request but sends no adapter or charge-limit
        /// change; RecoverForExit is the call that restores the hardware. Dropping _reader makes
        /// the next adapter call build a new reader.
        /// </summary>
        public void Dispose()
        {
            lock (_syncRoot)
            {
                StopWorkerLocked();
                StopCalibrationAssistLocked("已停止校准辅助策略。");
                _reader = null;
            }
        }

        /// <summary>
        /// The state is built from a fresh battery read and charge-limit read, and the operation
        /// message overrides the usual message.
        /// </summary>
        private CalibrationOperationResult Operation(bool success, string message)
        {
            return new CalibrationOperationResult
            {
                success = success,
                message = message,
                state = BuildStateLocked(message),
            };
        }

        /// <summary>
        /// Runs one step of the stage machine; it is called by the timer, GetState and Start. Each
        /// branch first re-sends the adapter state its stage needs, then checks that stage's
        /// threshold; when the threshold is crossed, it switches the adapter for the next stage.
        /// Example: in discharge-to-five at 5%, offline is re-sent; 5 &lt;= gSetBatteryMin, so the
        /// stage becomes charge-to-ten and the adapter is set online. A null percentage never
        /// crosses a threshold, so the stage simply waits.
        /// </summary>
        private void AdvanceCalibrationLocked()
        {
            if (!_state.Active)
            {
                return;
            }

            // Requests the wake lock again on each step. When the lock is already held, this only
            // refreshes the persisted flag.
            StartCalibrationAssistLocked();
            var power = ReadBatteryPowerSnapshot();
            // A blank stored stage is treated as charge-to-full.
            var stage = string.IsNullOrWhiteSpace(_state.Stage) ? StageChargeToFull : _state.Stage;
            var shouldPersist = false;

            if (stage == StageMosProtectDischarge)
            {
                // A false result means EnsureVirtualAdapterLocked has already moved the run to
                // needs-recovery and saved it, so the step must stop here.
                if (!EnsureVirtualAdapterLocked(false, "无法保持虚拟断开 AC，校准已暂停并需要恢复。"))
                {
                    return;
                }
                if (power.Percent.HasValue && power.Percent.Value <= gMOSProtectOff)
                {
                    stage = StageChargeToFull;
                    if (!EnsureVirtualAdapterLocked(true, "无法恢复 AC 充电控制，校准已暂停并需要恢复。"))
                    {
                        return;
                    }
                    shouldPersist = true;
                }
            }
            else if (stage == StageChargeToFull)
            {
                if (!EnsureVirtualAdapterLocked(true, "无法保持 AC 充电控制，校准已暂停并需要恢复。"))
                {
                    return;
                }
                if (power.Percent.HasValue && power.Percent.Value >= gSetBatteryMax)
                {
                    stage = StageDischargeToFive;
                    if (!EnsureVirtualAdapterLocked(false, "无法虚拟断开 AC 放电，校准已暂停并需要恢复。"))
                    {
                        return;
                    }
                    shouldPersist = true;
                }
            }
            else if (stage == StageDischargeToFive)
            {
                if (!EnsureVirtualAdapterLocked(false, "无法保持虚拟断开 AC，校准已暂停并需要恢复。"))
                {
                    return;
                }
                if (power.Percent.HasValue && power.Percent.Value <= gSetBatteryMin)
                {
                    stage = StageChargeToTen;
                    if (!EnsureVirtualAdapterLocked(true, "无法恢复 AC 充电控制，校准已暂停并需要恢复。"))
                    {
                        return;
                    }
                    shouldPersist = true;
                }
            }
            else if (stage == StageChargeToTen)
            {
                if (!EnsureVirtualAdapterLocked(true, "无法保持 AC 充电控制，校准已暂停并需要恢复。"))
                {
                    return;
                }
                // Returns early because CompleteCalibrationLocked writes the stage, the message
                // and the file itself.
                if (power.Percent.HasValue && power.Percent.Value >= gSetBatteryDone)
                {
                    CompleteCalibrationLocked();
                    return;
                }
            }

            // An unrecognised stage string falls through every branch and is kept unchanged; only
            // the message and timestamp are refreshed.
            _state.Stage = stage;
            _state.Message = BuildStageMessage(stage, power);
            _state.UpdatedUtc = DateTime.UtcNow;
            // A stage change saves immediately. Otherwise the file is rewritten only once more
            // than 20 seconds have passed since LastPersistUtc, which SaveState stamps.
            if (shouldPersist || DateTime.UtcNow - _state.LastPersistUtc > TimeSpan.FromSeconds(20))
            {
                SaveState();
            }
        }

        /// <summary>
        /// On success, records whether the adapter is now forced offline. On failure, the run stops
        /// in needs-recovery: the assist is released, the state is saved and the timer is disposed,
        /// and the caller must return without changing _state further.
        /// </summary>
        private bool EnsureVirtualAdapterLocked(bool online, string failureMessage)
        {
            if (SetVirtualAdapterOnline(online))
            {
                _state.AdapterForcedOffline = !online;
                return true;
            }

            _state.Active = false;
            _state.NeedsRecovery = true;
            _state.Stage = StageNeedsRecovery;
            _state.Message = failureMessage;
            StopCalibrationAssistLocked("校准辅助已暂停，等待恢复。");
            _state.UpdatedUtc = DateTime.UtcNow;
            SaveState();
            StopWorkerLocked();
            return false;
        }

        /// <summary>
        /// Both restore steps run even if the first one fails. The run counts as completed only
        /// when both succeed; otherwise it lands in needs-recovery and LastCompletedUtc keeps its
        /// earlier value.
        /// </summary>
        private void CompleteCalibrationLocked()
        {
            var adapterRestored = SetVirtualAdapterOnline(true);
            var chargeRestored = RestoreOriginalChargeLimit(_state.OriginalChargeLimit);
            var restored = adapterRestored && chargeRestored;
            StopCalibrationAssistLocked(restored ? "校准完成，已恢复用户电源状态。" : "校准完成但恢复硬件控制失败，辅助策略已停止。");
            _state.Active = false;
            _state.NeedsRecovery = !restored;
            _state.Stage = restored ? StageCompleted : StageNeedsRecovery;
            _state.LastCompletedUtc = restored ? DateTime.UtcNow : _state.LastCompletedUtc;
            _state.AdapterForcedOffline = false;
            _state.Message = restored ? "电池校准已完成，并已恢复原电池保护档位。" : "电池校准已到达完成阈值，但恢复硬件控制时失败。";
            _state.UpdatedUtc = DateTime.UtcNow;
            SaveState();
            StopWorkerLocked();
        }

        /// <summary>
        /// Uses the same pair of restore steps as completion but ends in idle. The timer is
        /// disposed only on success; on failure it is left in place, but AdvanceCalibrationLocked
        /// does nothing once Active is false.
        /// </summary>
        private bool RecoverLocked(string message)
        {
            var adapterRestored = SetVirtualAdapterOnline(true);
            var chargeRestored = RestoreOriginalChargeLimit(_state.OriginalChargeLimit);
            var recovered = adapterRestored && chargeRestored;
            StopCalibrationAssistLocked(recovered ? "已恢复用户电源状态。" : "恢复硬件控制失败，辅助策略已停止。");
            _state.Active = false;
            _state.NeedsRecovery = !recovered;
            _state.Stage = recovered ? StageIdle : StageNeedsRecovery;
            _state.AdapterForcedOffline = false;
            _state.Message = recovered ? message : "恢复硬件控制时有步骤失败。";
            _state.UpdatedUtc = DateTime.UtcNow;
            SaveState();
            if (recovered)
            {
                StopWorkerLocked();
            }
            return recovered;
        }

        /// <summary>
        /// Returns true when there is no usable saved limit, so a missing or out-of-range value
        /// does not block recovery. Only a value in 50..gSetBatteryMax is written back.
        /// </summary>
        private bool RestoreOriginalChargeLimit(int? originalChargeLimit)
        {
            if (!originalChargeLimit.HasValue || originalChargeLimit.Value < 50 || originalChargeLimit.Value > gSetBatteryMax)
            {
                return true;
            }
            return _setChargeLimit((byte)originalChargeLimit.Value);
        }

        /// <summary>
        /// Can be called repeatedly: when the request is already held, it only copies the flag into
        /// _state.
        /// </summary>
        private void StartCalibrationAssistLocked()
        {
            if (_calibrationAssistActive)
            {
                _state.AssistActive = true;
                return;
            }

            // Keep the system and display awake for as long as the run lasts. The power request is
            // not tied to a thread, so it can be cleared from any thread. An inactive assist holds
            // no request, so a new one is created here.
            var context = new ReasonContext { Version = 0, Flags = PowerRequestContextSimpleString, SimpleReasonString = "Battery calibration in progress" };
            var handle = PowerCreateRequest(ref context);
            _powerRequest = handle == InvalidHandleValue ? IntPtr.Zero : handle;
            // Because of short-circuit evaluation, display-required is set only after
            // system-required succeeds. A partial success is treated as failure, and the handle is
            // released.
            _calibrationAssistActive = _powerRequest != IntPtr.Zero
                && PowerSetRequest(_powerRequest, PowerRequestSystemRequired)
                && PowerSetRequest(_powerRequest, PowerRequestDisplayRequired);
            if (!_calibrationAssistActive)
            {
                ReleasePowerRequestLocked();
            }
            // The assist is best-effort: a failure only changes the status text, and the run
            // continues.
            _state.AssistActive = _calibrationAssistActive;
            _state.AssistStatus = _calibrationAssistActive ? "已启用校准辅助" : "辅助策略未启用";
            _state.AssistDetails = _calibrationAssistActive
                ? "保持系统唤醒、防止屏幕自动关闭；不会制造 CPU 负载。"
                : "Windows 拒绝防睡眠请求，校准核心流程仍会继续。";
        }

        /// <summary>
        /// Clears the persisted assist flag and status even when this process held no request, so a
        /// state loaded from file is reset too.
        /// </summary>
        private void StopCalibrationAssistLocked(string details)
        {
            if (_calibrationAssistActive)
            {
                ReleasePowerRequestLocked();
                _calibrationAssistActive = false;
            }
            _state.AssistActive = false;
            _state.AssistStatus = "未启用";
            _state.AssistDetails = string.IsNullOrWhiteSpace(details) ? "校准辅助策略未启用。" : details;
        }

        /// <summary>
        /// Clears both request types before closing the handle. With no handle held, it does
        /// nothing.
        /// </summary>
        private void ReleasePowerRequestLocked()
        {
            if (_powerRequest == IntPtr.Zero)
            {
                return;
            }
            PowerClearRequest(_powerRequest, PowerRequestDisplayRequired);
            PowerClearRequest(_powerRequest, PowerRequestSystemRequired);
            CloseHandle(_powerRequest);
            _powerRequest = IntPtr.Zero;
        }

        /// <summary>
        /// Sends one WMAB call through the lazily created reader. Success needs both a completed
        /// invocation and a returned flag of 1. On failure, LastError takes the library's message,
        /// or a formatted text with the command and flag when that message is blank; exceptions are
        /// caught and reported as false.
        /// </summary>
        public bool SetVirtualAdapterOnline(bool online)
        {
            lock (_syncRoot)
            {
                try
                {
                    var reader = GetReaderLocked();
                    if (reader == null)
                    {
                        return false;
                    }

                    var adapterOffline = (byte)(online ? 0 : 1);
                    var result = reader.InvokeWmiMethod(WmiAcpiLib2.Methods.WMAB, BatteryCalibrationAdapterDataCommand, new[] { adapterOffline });
                    var success = result.InvokeMethodResult && result.Flag == 1;
                    LastError = success
                        ? string.Empty
                        : string.IsNullOrWhiteSpace(result.Message)
                            ? string.Format("MSIWMIACPI2 Set_Data(0x{0:X2}) failed, flag={1}", BatteryCalibrationAdapterDataCommand, result.Flag)
                            : result.Message;
                    return success;
                }
                catch (Exception exception)
                {
                    LastError = exception.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the cached reader or creates one. If the constructor throws, it records the
        /// message and returns null, and the next call tries again.
        /// </summary>
        private WmiAcpiLib2 GetReaderLocked()
        {
            if (_reader != null)
            {
                return _reader;
            }
            try
            {
                _reader = new WmiAcpiLib2();
                LastError = string.Empty;
                return _reader;
            }
            catch (Exception exception)
            {
                LastError = exception.Message;
                return null;
            }
        }

        /// <summary>
        /// Examples: 100% gives discharge-to-five; 97% on battery and not charging gives
        /// mos-protect; 97% while charging, 60%, or an unknown percentage all give charge-to-full.
        /// </summary>
        private static string ResolveInitialStage(BatteryPowerSnapshot power)
        {
            if (power.Percent.HasValue && power.Percent.Value >= 100)
            {
                return StageDischargeToFive;
            }

            if (power.Percent.HasValue && power.Percent.Value >= gMOSProtectOn && power.Percent.Value < 100 && !power.Charging)
            {
                return StageMosProtectDischarge;
            }

            return StageChargeToFull;
        }

        /// <summary>
        /// Needs-recovery takes precedence over the stored stage, and the stage shows as idle
        /// whenever no run is active, so a completed run also shows as idle here with progress 0.
        /// Without an override, the message is chosen in this order: the no-battery text, the live
        /// stage text, the stored recovery message, then the default advice.
        /// </summary>
        private CalibrationStateDto BuildStateLocked(string overrideMessage)
        {
            var power = ReadBatteryPowerSnapshot();
            var chargeLimit = _getChargeLimit();
            var stage = _state.NeedsRecovery ? StageNeedsRecovery : (_state.Active ? _state.Stage : StageIdle);
            var progress = CalculateProgressPercent(stage, power.Percent);
            var message = overrideMessage;
            if (string.IsNullOrWhiteSpace(message))
            {
                message = power.NoSystemBattery
                    ? "未检测到系统电池，无法进行校准。"
                    : _state.Active
                        ? BuildStageMessage(stage, power)
                        : _state.NeedsRecovery
                            ? _state.Message
                            : "建议每 3 个月执行一次完整充放电循环，用于校准电量估算。";
            }

            // The mos-protect stage is not counted in stageCount, and StageIndex maps it to 1. A
            // charge-limit reading outside 50..gSetBatteryMax is shown as null. The action stays
            // enabled when recovery is needed, even if no battery is detected.
            return new CalibrationStateDto
            {
                supported = !power.NoSystemBattery,
                active = _state.Active,
                needsRecovery = _state.NeedsRecovery,
                status = _state.NeedsRecovery ? "recovery" : (_state.Active ? "running" : StageIdle),
                stage = stage,
                stageIndex = StageIndex(stage),
                stageCount = 3,
                title = _state.NeedsRecovery ? "校准需要恢复" : (_state.Active ? "电池校准进行中" : "电池校准"),
                message = message,
                batteryPercent = power.Percent,
                batteryStatus = power.StatusText,
                adapterControl = _state.AdapterForcedOffline ? "虚拟断开 AC" : "正常 AC 控制",
                originalChargeLimit = _state.OriginalChargeLimit,
                currentChargeLimit = chargeLimit < 50 || chargeLimit > gSetBatteryMax ? (int?)null : chargeLimit,
                lastCalibration = FormatLocalTime(_state.LastCompletedUtc),
                estimated = _state.Active ? "通常需要数小时，取决于电池容量和当前负载。" : "约数小时",
                progressPercent = progress,
                action = _state.NeedsRecovery ? "recover" : (_state.Active ? "cancel" : "start"),
                actionEnabled = !power.NoSystemBattery || _state.NeedsRecovery,
                steps = new[] { "准备与充满", "放电到 5%", "充回 10%" },
                assistStatus = BuildAssistStatusLocked(),
                assistDetails = BuildAssistDetailsLocked(),
                lockedSettings = _state.Active || _state.NeedsRecovery ? "充电上限、USB 共享供电" : "未锁定",
                canMinimize = true,
            };
        }

        /// <summary>
        /// Needs-recovery takes precedence over everything else. An active run without the wake
        /// lock reports the assist as not enabled.
        /// </summary>
        private string BuildAssistStatusLocked()
        {
            if (_state.NeedsRecovery)
            {
                return "需要恢复";
            }
            if (_state.Active && _state.AssistActive)
            {
                return string.IsNullOrWhiteSpace(_state.AssistStatus) ? "已启用校准辅助" : _state.AssistStatus;
            }
            if (_state.Active)
            {
                return "辅助策略未启用";
            }
            return "待命";
        }

        /// <summary>
        /// Stored details take precedence whenever present, so the text last passed to
        /// StopCalibrationAssistLocked keeps showing after a stop.
        /// </summary>
        private string BuildAssistDetailsLocked()
        {
            if (!string.IsNullOrWhiteSpace(_state.AssistDetails))
            {
                return _state.AssistDetails;
            }
            if (_state.Active)
            {
                return "保持系统唤醒、防止屏幕自动关闭；不会制造 CPU 负载。";
            }
            return "开始校准后会启用防睡眠辅助，不会锁死系统。";
        }

        /// <summary>
        /// Maps the stage and clamped percentage onto a single bar: mos-protect 0..18,
        /// charge-to-full 0..33, discharge-to-five 33..67, charge-to-ten 67..100, completed 100,
        /// and anything else 0. Examples: charge-to-full at 60% gives round(19.8) = 20;
        /// discharge-to-five at 50% gives 33 + round(17.9) = 51; charge-to-ten at 8% gives 67 +
        /// round(26.4) = 93; mos-protect at 90% gives 18.
        /// </summary>
        private static int CalculateProgressPercent(string stage, int? percent)
        {
            var value = percent.HasValue ? Math.Max(0, Math.Min(gSetBatteryMax, percent.Value)) : 0;
            if (stage == StageChargeToFull)
            {
                return Math.Min(33, (int)Math.Round(value / (double)gSetBatteryMax * 33));
            }
            if (stage == StageDischargeToFive)
            {
                // 95 is the span from gSetBatteryMax down to gSetBatteryMin, so reaching 5% fills
                // the band exactly; lower readings are capped at 34.
                return 33 + Math.Min(34, (int)Math.Round((gSetBatteryMax - value) / 95.0 * 34));
            }
            if (stage == StageChargeToTen)
            {
                return 67 + Math.Min(33, (int)Math.Round(value / (double)gSetBatteryDone * 33));
            }
            if (stage == StageMosProtectDischarge)
            {
                return Math.Min(18, (int)Math.Round((gSetBatteryMax - value) / 10.0 * 18));
            }
            return stage == StageCompleted ? gSetBatteryMax : 0;
        }

        /// <summary>
        /// Idle, completed, needs-recovery and mos-protect all report 1.
        /// </summary>
        private static int StageIndex(string stage)
        {
            if (stage == StageDischargeToFive)
            {
                return 2;
            }
            if (stage == StageChargeToTen)
            {
                return 3;
            }
            return 1;
        }

        /// <summary>
        /// An unknown percentage is rendered as placeholder text. Idle and unrecognised stages get
        /// the default advice.
        /// </summary>
        private static string BuildStageMessage(string stage, BatteryPowerSnapshot power)
        {
            var percent = power.Percent.HasValue ? power.Percent.Value + "%" : "未知电量";
            if (stage == StageMosProtectDischarge)
            {
                return "准备阶段：当前 " + percent + "，先放到 90% 解除高电量保护区。";
            }
            if (stage == StageChargeToFull)
            {
                return "阶段 1/3：准备与充满，当前 " + percent + "。";
            }
            if (stage == StageDischargeToFive)
            {
                return "阶段 2/3：虚拟断开 AC，放电到 5%，当前 " + percent + "。";
            }
            if (stage == StageChargeToTen)
            {
                return "阶段 3/3：恢复 AC，充回 10%，当前 " + percent + "。";
            }
            if (stage == StageCompleted)
            {
                return "电池校准已完成。";
            }
            return "建议每 3 个月执行一次完整充放电循环，用于校准电量估算。";
        }

        /// <summary>
        /// BatteryLifePercent is a 0..1 fraction, and any value outside that range leaves Percent
        /// null. Example: 0.874 becomes round(87.4) = 87. If reading the power status throws, the
        /// snapshot has a null percentage and NoSystemBattery false, so callers treat a battery as
        /// present but cross no threshold.
        /// </summary>
        private BatteryPowerSnapshot ReadBatteryPowerSnapshot()
        {
            try
            {
                var status = System.Windows.Forms.SystemInformation.PowerStatus;
                var noBattery = (status.BatteryChargeStatus & System.Windows.Forms.BatteryChargeStatus.NoSystemBattery)
                    == System.Windows.Forms.BatteryChargeStatus.NoSystemBattery;
                int? percent = null;
                if (!noBattery && status.BatteryLifePercent >= 0f && status.BatteryLifePercent <= 1f)
                {
                    percent = Math.Max(0, Math.Min(gSetBatteryMax, (int)Math.Round(status.BatteryLifePercent * 100.0)));
                }

                return new BatteryPowerSnapshot
                {
                    Percent = percent,
                    Charging = (status.BatteryChargeStatus & System.Windows.Forms.BatteryChargeStatus.Charging) == System.Windows.Forms.BatteryChargeStatus.Charging,
                    Online = status.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online,
                    NoSystemBattery = noBattery,
                    StatusText = BuildPowerStatusText(status),
                };
            }
            catch (Exception exception)
            {
                LastError = exception.Message;
                return new BatteryPowerSnapshot
                {
                    StatusText = "电池状态未知",
                };
            }
        }

        /// <summary>
        /// Checks run in priority order: no battery, charging, plugged in, on battery, then
        /// unknown.
        /// </summary>
        private static string BuildPowerStatusText(System.Windows.Forms.PowerStatus status)
        {
            if ((status.BatteryChargeStatus & System.Windows.Forms.BatteryChargeStatus.NoSystemBattery) == System.Windows.Forms.BatteryChargeStatus.NoSystemBattery)
            {
                return "未检测到电池";
            }
            if ((status.BatteryChargeStatus & System.Windows.Forms.BatteryChargeStatus.Charging) == System.Windows.Forms.BatteryChargeStatus.Charging)
            {
                return "正在充电";
            }
            if (status.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online)
            {
                return "已接入电源";
            }
            if (status.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Offline)
            {
                return "正在放电";
            }
            return "电池状态未知";
        }

        /// <summary>
        /// The first tick comes 20 seconds after arming and then every 30 seconds. The callback
        /// takes _syncRoot, so it waits for any operation in progress. When a timer already exists,
        /// nothing happens.
        /// </summary>
        private void EnsureWorkerLocked()
        {
            if (_worker != null)
            {
                return;
            }

            _worker = new Timer(_ =>
            {
                lock (_syncRoot)
                {
                    AdvanceCalibrationLocked();
                }
            }, null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Detaches the field before disposing, so a second call finds null and does nothing. This
        /// method is also reached from inside the timer's own callback through
        /// AdvanceCalibrationLocked. A dispose exception is only logged.
        /// </summary>
        private void StopWorkerLocked()
        {
            var worker = _worker;
            _worker = null;
            try
            {
                worker?.Dispose();
            }
            catch (Exception exception)
            {
                Logger.LogWarning(exception, "Failed to dispose calibration worker timer");
            }
        }

        /// <summary>
        /// A missing, unreadable or malformed file, or a JSON null, yields a fresh idle state.
        /// Errors are logged, not thrown.
        /// </summary>
        private PersistedState LoadState()
        {
            try
            {
                if (!File.Exists(_statePath))
                {
                    return new PersistedState();
                }
                return JsonSerializer.Deserialize<PersistedState>(File.ReadAllText(_statePath)) ?? new PersistedState();
            }
            catch (Exception exception)
            {
                Logger.LogWarning(exception, "Failed to load battery calibration state file");
                return new PersistedState();
            }
        }

        /// <summary>
        /// LastPersistUtc is stamped before serializing, so the file carries the new value and the
        /// 20-second gap in AdvanceCalibrationLocked restarts. A write failure is only recorded in
        /// LastError, so the in-memory state and the file can then differ.
        /// </summary>
        private void SaveState()
        {
            try
            {
                var directory = Path.GetDirectoryName(_statePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                _state.LastPersistUtc = DateTime.UtcNow;
                File.WriteAllText(_statePath, JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception exception)
            {
                LastError = exception.Message;
            }
        }

        /// <summary>
        /// Resolves to an ElneTix folder under the user's local application data.
        /// </summary>
        private static string BuildDefaultStatePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElneTix", StateFileName);
        }

        /// <summary>
        /// Converts to the local time zone for display; a null value becomes the not-recorded text.
        /// </summary>
        private static string FormatLocalTime(DateTime? utc)
        {
            return utc.HasValue ? utc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "未记录";
        }

        /// <summary>
        /// Mirrors the Windows REASON_CONTEXT layout in its simple-string form: version, flags,
        /// then a pointer to a UTF-16 string. The field order must stay as it is for marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ReasonContext
        {
            public uint Version;
            public uint Flags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string SimpleReasonString;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr PowerCreateRequest(ref ReasonContext context);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool PowerSetRequest(IntPtr powerRequest, int requestType);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool PowerClearRequest(IntPtr powerRequest, int requestType);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Holds one reading of the battery, taken fresh for every step and every state build.
        /// Percent is null when the level is unknown.
        /// </summary>
        private sealed class BatteryPowerSnapshot
        {
            public int? Percent { get; set; }
            public bool Charging { get; set; }
            public bool Online { get; set; }
            public bool NoSystemBattery { get; set; }
            public string StatusText { get; set; }
        }

        /// <summary>
        /// Serialized by System.Text.Json under these property names. A file written before a
        /// property existed loads that property with its initializer or default value.
        /// </summary>
        private sealed class PersistedState
        {
            public int Version { get; set; } = 1;
            public bool Active { get; set; }
            public bool NeedsRecovery { get; set; }
            public string Stage { get; set; } = StageIdle;
            public int? OriginalChargeLimit { get; set; }
            public bool AdapterForcedOffline { get; set; }
            public DateTime? StartedUtc { get; set; }
            public DateTime? LastCompletedUtc { get; set; }
            public DateTime UpdatedUtc { get; set; }
            /// <summary>
            /// Sets the save interval in AdvanceCalibrationLocked. Its default value makes the next
            /// step save.
            /// </summary>
            public DateTime LastPersistUtc { get; set; }
            public string Message { get; set; }
            public bool AssistActive { get; set; }
            public string AssistStatus { get; set; }
            public string AssistDetails { get; set; }
        }

        /// <summary>
        /// System.Text.Json's default naming keeps these lower-case property names, so they appear
        /// exactly as written in serialized output.
        /// </summary>
        public sealed class CalibrationOperationResult
        {
            public bool success { get; set; }
            public string message { get; set; }
            public CalibrationStateDto state { get; set; }
        }

        /// <summary>
        /// Display snapshot built by BuildStateLocked; every field is recomputed on each call.
        /// </summary>
        public sealed class CalibrationStateDto
        {
            public bool supported { get; set; }
            public bool active { get; set; }
            public bool needsRecovery { get; set; }
            public string status { get; set; }
            public string stage { get; set; }
            public int stageIndex { get; set; }
            public int stageCount { get; set; }
            public string title { get; set; }
            public string message { get; set; }
            public int? batteryPercent { get; set; }
            public string batteryStatus { get; set; }
            public string adapterControl { get; set; }
            public int? originalChargeLimit { get; set; }
            public int? currentChargeLimit { get; set; }
            public string lastCalibration { get; set; }
            public string estimated { get; set; }
            public int progressPercent { get; set; }
            public string action { get; set; }
            public bool actionEnabled { get; set; }
            public string[] steps { get; set; }
            public string assistStatus { get; set; }
            public string assistDetails { get; set; }
            public string lockedSettings { get; set; }
            public bool canMinimize { get; set; }
        }
    }
}
