/*
 * Reads and writes NVIDIA GPU settings through NVAPI entry points that the client resolves by
 * interface id, then fills telemetry or reports results. Clock offsets follow one pattern: clamp
 * the requested MHz to the driver's kHz bounds, write it, read P-state 2.0 data back, and compare
 * per editable clock. The telemetry readers send fixed-size byte buffers with a header word to
 * private queries. They only fill telemetry fields that are still empty, so a value set earlier by
 * another source is kept. They turn any exception into a false result. The TGP reader turns a
 * policy table entry into a capability with watt limits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.ServiceProcess;

namespace ElneTix.Core {
  public sealed partial class GpuOverclockController {
    private sealed partial class NvapiClient : IDisposable {
      /// <summary>
      /// Writes the core offset and then the memory offset through a separately resolved entry, and
      /// stops at the first failed write, so memory is not attempted if core fails. Bounds come
      /// from currentInfo. Success is reported only after a fresh read matches both targets, and
      /// the per-domain messages are appended to the final message.
      /// </summary>
      private static NvapiApplyResult TryApplyGpumonFrequencyDeltas(NvapiClient client, IntPtr gpu, NvapiPstates20Info currentInfo, int? coreOffset, int? memoryOffset) {
        var setFrequencyDelta = GetNvapiDelegate<NvapiGpuSetPstates20Delegate>(client._queryInterface, 0x0F4DAE6B);
        if (setFrequencyDelta == null) {
          return new NvapiApplyResult { available = false, success = false, message = "当前 NVIDIA 驱动未开放 GPUMON frequency delta 私有写入入口。" };
        }

        var messages = new List<string>();
        if (coreOffset.HasValue) {
          var coreResult = TryApplyGpumonFrequencyDelta(client, gpu, setFrequencyDelta, currentInfo, 0, coreOffset.Value, "核心频率偏移");
          if (!coreResult.success) return coreResult;
          messages.Add(coreResult.message);
        }
        if (memoryOffset.HasValue) {
          var memoryResult = TryApplyGpumonFrequencyDelta(client, gpu, setFrequencyDelta, currentInfo, 4, memoryOffset.Value, "显存频率偏移");
          if (!memoryResult.success) return memoryResult;
          messages.Add(memoryResult.message);
        }

        // Success codes from the writes are not trusted alone; the read-back below is what proves
        // the driver applied the values.
        var refreshed = CreatePstatesInfo(2);
        var refreshStatus = client._getPstates20(gpu, ref refreshed);
        if (refreshStatus != 0) {
          return new NvapiApplyResult { available = true, success = false, message = "GPUMON frequency delta 写入返回成功，但回读确认失败：" + NvapiStatusMessage(refreshStatus) };
        }
        string verifyReason;
        if (!VerifyRequestedOffsets(refreshed, coreOffset, memoryOffset, out verifyReason)) {
          return new NvapiApplyResult { available = true, success = false, message = "GPUMON frequency delta 写入后回读仍未匹配目标：" + verifyReason };
        }
        return new NvapiApplyResult { available = true, success = true, message = "GPUMON frequency delta 频率偏移：已应用并回读确认。" + (messages.Count > 0 ? " " + string.Join("；", messages) : string.Empty) };
      }

      /// <summary>
      /// Sends one delta for one domain (0 is core, 4 is memory, per the callers' labels). The
      /// current delta only supplies the clamp bounds. The request holds a single P-state with id 0
      /// and a single clock. It fails early if currentInfo has no editable clock for the domain.
      /// </summary>
      private static NvapiApplyResult TryApplyGpumonFrequencyDelta(NvapiClient client, IntPtr gpu, NvapiGpuSetPstates20Delegate setFrequencyDelta, NvapiPstates20Info currentInfo, uint domainId, int offsetMhz, string label) {
        NvapiPstates20ParamDelta currentDelta;
        if (!TryGetEditableOffsetDelta(currentInfo, domainId, out currentDelta)) {
          return new NvapiApplyResult { available = true, success = false, message = "NVAPI 没有开放" + label + "写入项。" };
        }
        // Example: offsetMhz 150 with bounds of ±1,000,000 kHz gives 150000 kHz, which is reported
        // back as 150 MHz.
        var deltaValue = ClampOffsetKHz(offsetMhz, currentDelta);
        var info = CreatePstatesInfo(3);
        info.numPstates = 1;
        info.numClocks = 1;
        info.pstates[0].pstateId = 0;
        info.pstates[0].clocks[0].domainId = domainId;
        info.pstates[0].clocks[0].freqDeltaKHz.value = deltaValue;
        var status = setFrequencyDelta(gpu, ref info);
        if (status != 0) {
          return new NvapiApplyResult { available = true, success = false, message = label + "：GPUMON frequency delta 写入失败：" + NvapiStatusMessage(status) };
        }
        return new NvapiApplyResult { available = true, success = true, message = label + "已发送 " + KHzToMHz(deltaValue).ToString(CultureInfo.InvariantCulture) + " MHz" };
      }

      /// <summary>
      /// Edits the caller's full P-state table in place (info is passed by value here, so the
      /// caller's copy is untouched). It writes the whole table, then reads it back and verifies.
      /// </summary>
      private static NvapiApplyResult TryApplyFullPstates20Offsets(NvapiClient client, IntPtr gpu, NvapiPstates20Info info, int? coreOffset, int? memoryOffset) {
        string modifyReason;
        // A non-empty reason means a requested domain had no editable clock even though the other
        // was changed. This is treated as failure, so a partial write is never sent.
        if (!SetRequestedOffsets(ref info, coreOffset, memoryOffset, out modifyReason) || !string.IsNullOrEmpty(modifyReason)) {
          return new NvapiApplyResult { available = true, success = false, message = modifyReason };
        }
        var setStatus = client._setPstates20(gpu, ref info);
        if (setStatus != 0) {
          return new NvapiApplyResult { available = true, success = false, message = "NVAPI P-State 2.0 写入失败：" + NvapiStatusMessage(setStatus) };
        }
        var refreshed = CreatePstatesInfo(2);
        int refreshStatus = client._getPstates20(gpu, ref refreshed);
        if (refreshStatus != 0) {
          return new NvapiApplyResult { available = true, success = false, message = "NVAPI P-State 2.0 写入返回成功，但回读确认失败：" + NvapiStatusMessage(refreshStatus) };
        }
        string verifyReason;
        if (!VerifyRequestedOffsets(refreshed, coreOffset, memoryOffset, out verifyReason)) {
          return new NvapiApplyResult { available = true, success = false, message = "NVAPI P-State 2.0 写入后回读仍未匹配目标：" + verifyReason };
        }
        return new NvapiApplyResult { available = true, success = true, message = "NVAPI P-State 2.0 频率偏移：已应用并回读确认。" };
      }

      /// <summary>
      /// Records only the first editable clock found for each domain; later P-states cannot
      /// overwrite it because the supported flags guard each branch. Driver limits in kHz are
      /// turned into MHz and then checked for plausibility against the GPUMON fallbacks.
      /// </summary>
      private static void UpdateCapabilityFromPstates(NvapiPstates20Info info, NvapiOffsetCapability capability) {
        // A count of 0 means every slot is scanned, and larger counts are capped to the array
        // sizes. Example: numPstates 3 scans 3 entries, 0 scans 16, and 20 scans 16.
        int numPstates = (int)Math.Max(0, Math.Min(16, info.numPstates == 0 ? 16 : info.numPstates));
        int numClocks = (int)Math.Max(0, Math.Min(8, info.numClocks == 0 ? 8 : info.numClocks));
        for (int i = 0; i < numPstates; i++) {
          var pstate = info.pstates[i];
          if (pstate.clocks == null) continue;
          for (int j = 0; j < numClocks; j++) {
            var clock = pstate.clocks[j];
            if (clock.bIsEditable == 0) continue;
            if (clock.domainId == 0 && !capability.coreSupported) {
              capability.coreSupported = true;
              capability.coreOffset = KHzToMHz(clock.freqDeltaKHz.value);
              capability.coreMin = NormalizeMin(KHzToMHz(clock.freqDeltaKHz.valueMin), GpuMonCoreClockOffsetMinMhz);
              capability.coreMax = NormalizeMax(KHzToMHz(clock.freqDeltaKHz.valueMax), GpuMonCoreClockOffsetMaxMhz);
            } else if (clock.domainId == 4 && !capability.memorySupported) {
              capability.memorySupported = true;
              capability.memoryOffset = KHzToMHz(clock.freqDeltaKHz.value);
              capability.memoryMin = NormalizeMin(KHzToMHz(clock.freqDeltaKHz.valueMin), GpuMonMemoryClockOffsetMinMhz);
              capability.memoryMax = NormalizeMax(KHzToMHz(clock.freqDeltaKHz.valueMax), GpuMonMemoryClockOffsetMaxMhz);
            }
          }
        }
      }

      /// <summary>
      /// Returns the delta of the first editable clock whose domain matches, searching P-states in
      /// order. On no match it returns false with a default delta.
      /// </summary>
      private static bool TryGetEditableOffsetDelta(NvapiPstates20Info info, uint domainId, out NvapiPstates20ParamDelta delta) {
        int numPstates = (int)Math.Max(0, Math.Min(16, info.numPstates == 0 ? 16 : info.numPstates));
        int numClocks = (int)Math.Max(0, Math.Min(8, info.numClocks == 0 ? 8 : info.numClocks));
        for (int i = 0; i < numPstates; i++) {
          var pstate = info.pstates[i];
          if (pstate.clocks == null) continue;
          for (int j = 0; j < numClocks; j++) {
            var clock = pstate.clocks[j];
            if (clock.bIsEditable == 0 || clock.domainId != domainId) continue;
            delta = clock.freqDeltaKHz;
            return true;
          }
        }
        delta = new NvapiPstates20ParamDelta();
        return false;
      }

      /// <summary>
      /// Writes the clamped offset into every editable clock of each requested domain across all
      /// P-states, not only the first one. A domain that was not requested counts as found from the
      /// start, so a null offset never triggers a missing-item message.
      /// </summary>
      private static bool SetRequestedOffsets(ref NvapiPstates20Info info, int? coreOffset, int? memoryOffset, out string message) {
        bool changed = false;
        bool foundCore = coreOffset == null;
        bool foundMemory = memoryOffset == null;
        int numPstates = (int)Math.Max(0, Math.Min(16, info.numPstates == 0 ? 16 : info.numPstates));
        int numClocks = (int)Math.Max(0, Math.Min(8, info.numClocks == 0 ? 8 : info.numClocks));
        for (int i = 0; i < numPstates; i++) {
          var pstate = info.pstates[i];
          if (pstate.clocks == null) continue;
          for (int j = 0; j < numClocks; j++) {
            var clock = pstate.clocks[j];
            if (clock.bIsEditable == 0) continue;
            if (clock.domainId == 0 && coreOffset != null) {
              // Writes through the indexed path so the change lands in info itself; the clamp
              // bounds come from the clock's own delta.
              info.pstates[i].clocks[j].freqDeltaKHz.value = ClampOffsetKHz(coreOffset.Value, clock.freqDeltaKHz);
              foundCore = true;
              changed = true;
            } else if (clock.domainId == 4 && memoryOffset != null) {
              info.pstates[i].clocks[j].freqDeltaKHz.value = ClampOffsetKHz(memoryOffset.Value, clock.freqDeltaKHz);
              foundMemory = true;
              changed = true;
            }
          }
        }
        if (!foundCore && !foundMemory) {
          message = "NVAPI 没有开放核心和显存频率偏移写入项。";
        } else if (!foundCore) {
          message = "NVAPI 没有开放核心频率偏移写入项。";
        } else if (!foundMemory) {
          message = "NVAPI 没有开放显存频率偏移写入项。";
        } else {
          // An empty message is the only success signal the caller accepts, together with a true
          // return.
          message = changed ? string.Empty : "没有需要写入的 NVAPI 频率偏移项。";
        }
        return changed;
      }

      /// <summary>
      /// Checks every editable clock of each requested domain. It re-clamps the request with that
      /// clock's own bounds and compares in MHz. Because of this, a value the driver clamped still
      /// passes, while a mismatch is listed per P-state.
      /// </summary>
      private static bool VerifyRequestedOffsets(NvapiPstates20Info info, int? coreOffset, int? memoryOffset, out string message) {
        var problems = new List<string>();
        bool foundCore = coreOffset == null;
        bool foundMemory = memoryOffset == null;
        int numPstates = (int)Math.Max(0, Math.Min(16, info.numPstates == 0 ? 16 : info.numPstates));
        int numClocks = (int)Math.Max(0, Math.Min(8, info.numClocks == 0 ? 8 : info.numClocks));
        for (int i = 0; i < numPstates; i++) {
          var pstate = info.pstates[i];
          if (pstate.clocks == null) continue;
          for (int j = 0; j < numClocks; j++) {
            var clock = pstate.clocks[j];
            if (clock.bIsEditable == 0) continue;
            if (clock.domainId == 0 && coreOffset != null) {
              foundCore = true;
              var expected = KHzToMHz(ClampOffsetKHz(coreOffset.Value, clock.freqDeltaKHz));
              var actual = KHzToMHz(clock.freqDeltaKHz.value);
              if (actual != expected) {
                problems.Add(string.Format("核心 P{0} 当前 {1} MHz，目标 {2} MHz", pstate.pstateId, actual, expected));
              }
            } else if (clock.domainId == 4 && memoryOffset != null) {
              foundMemory = true;
              var expected = KHzToMHz(ClampOffsetKHz(memoryOffset.Value, clock.freqDeltaKHz));
              var actual = KHzToMHz(clock.freqDeltaKHz.value);
              if (actual != expected) {
                problems.Add(string.Format("显存 P{0} 当前 {1} MHz，目标 {2} MHz", pstate.pstateId, actual, expected));
              }
            }
          }
        }
        if (!foundCore) problems.Add("回读未找到核心频率偏移项");
        if (!foundMemory) problems.Add("回读未找到显存频率偏移项");
        message = problems.Count > 0 ? string.Join("；", problems) : string.Empty;
        return problems.Count == 0;
      }

      /// <summary>
      /// Converts MHz to kHz and clamps it. A bound of 0 is read as absent and replaced by
      /// ±5,000,000 kHz. Example: 200 MHz with valueMax 0 and valueMin -100000 gives 200000; -300
      /// MHz gives -100000.
      /// </summary>
      private static int ClampOffsetKHz(int offsetMhz, NvapiPstates20ParamDelta delta) {
        var requested = offsetMhz * 1000;
        var min = delta.valueMin != 0 ? delta.valueMin : -5000000;
        var max = delta.valueMax != 0 ? delta.valueMax : 5000000;
        return Math.Max(min, Math.Min(max, requested));
      }

      private static int KHzToMHz(int value) {
        // Math.Round uses round-half-to-even by default. So 1500 kHz becomes 2 MHz and 2500 kHz
        // also becomes 2 MHz, while 2600 kHz becomes 3 MHz.
        return (int)Math.Round(value / 1000.0);
      }

      private static int NormalizeMin(int value, int fallback) {
        // Accepts only a strictly negative value above -10000 MHz. Zero or an extreme value falls
        // back to the given bound, for example 0 returns the fallback.
        return value < 0 && value > -10000 ? value : fallback;
      }

      private static int NormalizeMax(int value, int fallback) {
        // Accepts only a strictly positive value below 10000 MHz; otherwise it returns the
        // fallback.
        return value > 0 && value < 10000 ? value : fallback;
      }

      private static uint MakeNvapiVersion(int size, int version) {
        return (uint)(size | (version << NvapiMaxPstates));
      }

      /// <summary>
      /// Needs two queries in order. The info query must succeed first, because the status request
      /// carries the 32-bit field read from info offset 4.
      /// </summary>
      private bool ApplyGpuMonThermal(IntPtr gpu, GpuTelemetry telemetry) {
        try {
          var queryInfo = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateThermalChannelInfoId);
          var queryStatus = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateThermalChannelStatusId);
          if (queryInfo == null || queryStatus == null) return false;

          var info = new byte[2736];
          WriteUInt32(info, 0, 0x00020AB0);
          if (InvokePinned(info, ptr => queryInfo(gpu, ptr)) != 0) return false;

          var status = new byte[168];
          WriteUInt32(status, 0, 0x000200A8);
          WriteUInt32(status, 4, ReadUInt32(info, 4));
          if (InvokePinned(status, ptr => queryStatus(gpu, ptr)) != 0) return false;

          var temps = ExtractGpuMonTemperatures(status);
          if (temps.Count == 0) return false;
          // The first extracted temperature fills the GPU temperature. The highest of the
          // remaining ones fills memory temperature, which is set only when at least two readings
          // exist.
          telemetry.temperature = telemetry.temperature ?? temps[0];
          if (temps.Count > 1) telemetry.memoryTemperature = telemetry.memoryTemperature ?? temps.Skip(1).Max();
          return true;
        } catch {
          return false;
        }
      }

      /// <summary>
      /// The capability counts as available once the read entry resolves, and as writable only when
      /// the read, info and set entries all resolve. Every failure path copies its message into
      /// both outputs.
      /// </summary>
      private bool TryReadTgpWattCapability(IntPtr gpu, out NvapiTgpWattCapability capability, out string message) {
        capability = new NvapiTgpWattCapability {
          available = false,
          writable = false,
          message = "尚未检测到 GPUMON GPU TGP(W) watt policy。"
        };
        message = capability.message;
        var queryPolicy = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, 0x67F31384);
        var queryInfo = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateTgpWattControlInfoId);
        var setPolicy = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateTgpWattControlSetId);
        capability.available = queryPolicy != null;
        capability.writable = queryPolicy != null && queryInfo != null && setPolicy != null;
        if (queryPolicy == null) {
          message = "GPU TGP(W)：当前驱动未开放 GPUMON watt policy 私有读取入口。";
          capability.message = message;
          return false;
        }
        // The policy buffer is read in one call, and then min, current and max are picked from the
        // table row chosen by the index byte.
        var buffer = new byte[GpuMonTgpWattPolicyBufferSize];
        WriteUInt32(buffer, 0, 0x000F4BF4);
        int queryStatus = InvokePinned(buffer, ptr => queryPolicy(gpu, ptr));
        if (queryStatus != 0) {
          message = "GPU TGP(W)：读取 GPUMON watt policy 失败：" + NvapiStatusMessage(queryStatus);
          capability.message = message;
          return false;
        }
        int index = ReadByte(buffer, GpuMonTgpWattPolicyIndexOffset);
        // An index byte of 0xFF is replaced by row 2 before the offsets are computed.
        if (index == 0xFF) index = 2;
        var minOffset = GpuMonTgpWattPolicyMinOffset + index * GpuMonTgpWattPolicyStride;
        var currentOffset = GpuMonTgpWattPolicyCurrentOffset + index * GpuMonTgpWattPolicyStride;
        var maxOffset = GpuMonTgpWattPolicyMaxOffset + index * GpuMonTgpWattPolicyStride;
        // Guards against an index that would place any of the three 4-byte fields past the end of
        // the buffer.
        if (!IsRangeAvailable(buffer, minOffset, 4) || !IsRangeAvailable(buffer, currentOffset, 4) || !IsRangeAvailable(buffer, maxOffset, 4)) {
          message = "GPU TGP(W)：GPUMON watt policy index 超出已知表范围。";
          capability.message = message;
          return false;
        }
        var minMilliwatts = ReadInt32(buffer, minOffset);
        var currentMilliwatts = ReadInt32(buffer, currentOffset);
        var maxMilliwatts = ReadInt32(buffer, maxOffset);
        // Requires positive readings with max strictly above min; otherwise the raw milliwatt
        // values are put into the message.
        if (index < 0 || minMilliwatts <= 0 || maxMilliwatts <= minMilliwatts || currentMilliwatts <= 0) {
          message = string.Format("GPU TGP(W)：GPUMON watt policy 数据无效，policy={0} min={1} current={2} max={3} mW。", index, minMilliwatts, currentMilliwatts, maxMilliwatts);
          capability.message = message;
          return false;
        }
        capability.policyIndex = index;
        // Milliwatts become watts with one decimal, for example 250000 mW becomes 250.0 W. The
        // reset value is the current reading at detection time.
        capability.min = Math.Round(minMilliwatts / 1000.0, 1);
        capability.max = Math.Round(maxMilliwatts / 1000.0, 1);
        capability.current = Math.Round(currentMilliwatts / 1000.0, 1);
        capability.resetValue = capability.current;
        capability.message = capability.writable
            ? string.Format("已检测到 GPUMON GPU TGP(W) watt policy；policy {0}，default/rated TGP {1:0.#} W。", index, capability.resetValue)
            : string.Format("已读取 GPUMON GPU TGP(W) watt policy，但写入入口不完整；policy {0}，default/rated TGP {1:0.#} W。", index, capability.resetValue);
        message = capability.message;
        return true;
      }

      /// <summary>
      /// Proceeds only if bit 0 of info byte 4 is set. It then builds the status request from up to
      /// four entries described by the info buffer.
      /// </summary>
      private bool ApplyGpuMonTargetTemperature(IntPtr gpu, GpuTelemetry telemetry) {
        try {
          var queryInfo = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateTargetTempInfoId);
          var queryStatus = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateTargetTempStatusId);
          if (queryInfo == null || queryStatus == null) return false;

          var info = new byte[1400];
          WriteUInt32(info, 0, 0x00030578);
          if (InvokePinned(info, ptr => queryInfo(gpu, ptr)) != 0) return false;
          if ((ReadByte(info, 4) & 1) == 0) return false;

          // The entry count comes from info byte 5 and is capped at 4, and a count of 0 stops
          // here.
          var count = Math.Min((int)ReadByte(info, 5), 4);
          if (count <= 0) return false;
          var status = new byte[1352];
          WriteUInt32(status, 0, 0x00030548);
          status[4] = (byte)count;
          // Copies the first 4 bytes of each info entry (stride 348, starting at 8) into the
          // matching status entry (stride 336, starting at 8). Example: entry 1 copies info bytes
          // 356–359 to status bytes 344–347.
          for (int i = 0; i < count; i += 1) {
            int sourceOffset = 8 + i * 348;
            int targetOffset = 8 + i * 336;
            if (IsRangeAvailable(info, sourceOffset, 4) && IsRangeAvailable(status, targetOffset, 4)) {
              Buffer.BlockCopy(info, sourceOffset, status, targetOffset, 4);
            }
          }
          if (InvokePinned(status, ptr => queryStatus(gpu, ptr)) != 0) return false;

          var target = ExtractGpuMonTargetTemperature(status, count);
          if (target == null) return false;
          telemetry.targetTemperature = telemetry.targetTemperature ?? target;
          return telemetry.targetTemperature != null;
        } catch {
          return false;
        }
      }

      /// <summary>
      /// Reports success if either clock was extracted, even when the telemetry already held both.
      /// </summary>
      private bool ApplyGpuMonClocks(IntPtr gpu, GpuTelemetry telemetry) {
        try {
          var query = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateAllClocksId);
          if (query == null) return false;
          var buffer = new byte[1156];
          WriteUInt32(buffer, 0, 0x00020484);
          if (InvokePinned(buffer, ptr => query(gpu, ptr)) != 0) return false;
          var clocks = ExtractGpuMonClocks(buffer);
          telemetry.coreClock = telemetry.coreClock ?? clocks.core;
          telemetry.memoryClock = telemetry.memoryClock ?? clocks.memory;
          return clocks.core != null || clocks.memory != null;
        } catch {
          return false;
        }
      }

      private bool ApplyGpuMonSlowdown(IntPtr gpu, GpuTelemetry telemetry) {
        try {
          var query = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateGpcSlowdownId);
          if (query == null) return false;
          var buffer = new byte[48];
          WriteUInt32(buffer, 0, 0x00010030);
          if (InvokePinned(buffer, ptr => query(gpu, ptr)) != 0) return false;
          // Slowdown is numerator over denominator as a percentage, for example 3 over 4 gives
          // 75.0. A negative numerator, a non-positive denominator, or a result above 1000 % is
          // rejected.
          var numerator = ReadInt32(buffer, 8);
          var denominator = ReadInt32(buffer, 12);
          if (numerator < 0 || denominator <= 0) return false;
          var percent = Math.Round(numerator * 100.0 / denominator, 1);
          if (percent < 0 || percent > 1000) return false;
          telemetry.gpcSlowdown = telemetry.gpcSlowdown ?? percent;
          return true;
        } catch {
          return false;
        }
      }

      private bool ApplyGpuMonUtilization(IntPtr gpu, GpuTelemetry telemetry) {
        try {
          var query = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateDynamicPstatesId);
          if (query == null) return false;
          var buffer = new byte[136];
          WriteUInt32(buffer, 0, 0x00010088);
          if (InvokePinned(buffer, ptr => query(gpu, ptr)) != 0) return false;
          // Reads three percentages from fields 16 bytes apart in the returned buffer: GPU, frame
          // buffer and video engine. It succeeds if any one of them is present.
          var gpuUtil = ReadGpuMonPercent(buffer, 0x0C);
          var frameBufferUtil = ReadGpuMonPercent(buffer, 0x1C);
          var videoEngineUtil = ReadGpuMonPercent(buffer, 0x2C);
          telemetry.usage = telemetry.usage ?? gpuUtil;
          telemetry.memoryUsage = telemetry.memoryUsage ?? frameBufferUtil;
          telemetry.videoUsage = telemetry.videoUsage ?? videoEngineUtil;
          return gpuUtil != null || frameBufferUtil != null || videoEngineUtil != null;
        } catch {
          return false;
        }
      }

      private bool ApplyGpuMonPState(IntPtr gpu, GpuTelemetry telemetry) {
        try {
          var query = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivateCurrentPstateId);
          if (query == null) return false;
          var buffer = new byte[NvapiMaxPstates];
          int status = InvokePinned(buffer, ptr => query(gpu, ptr));
          if (status != 0) return false;
          int pstate = ReadInt32(buffer, 0);
          // Only P-state indexes 0–15 are accepted. The label is built as "P" plus the index, for
          // example 2 gives "P2", and only when no label exists yet.
          if (pstate < 0 || pstate > 15) return false;
          telemetry.pStateIndex = telemetry.pStateIndex ?? pstate;
          telemetry.pState = string.IsNullOrWhiteSpace(telemetry.pState) ? "P" + pstate.ToString(CultureInfo.InvariantCulture) : telemetry.pState;
          return true;
        } catch {
          return false;
        }
      }

      private bool ApplyGpuMonDNotifier(IntPtr gpu, GpuTelemetry telemetry) {
        try {
          int state;
          string label;
          int raw;
          string rawLabel;
          // The raw value and raw label from the reader are not used here; only the state and its
          // label reach telemetry.
          if (!TryReadDNotifierState(gpu, out state, out raw, out label, out rawLabel)) return false;
          telemetry.dNotifierLevel = telemetry.dNotifierLevel ?? state;
          telemetry.dNotifierLabel = string.IsNullOrWhiteSpace(telemetry.dNotifierLabel) ? label : telemetry.dNotifierLabel;
          return true;
        } catch {
          return false;
        }
      }

      private bool ApplyGpuMonPerfCapReason(IntPtr gpu, GpuTelemetry telemetry) {
        try {
          var queryInfo = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivatePerfPolicyInfoId);
          var queryStatus = GetNvapiDelegate<NvapiPrivateGpuBufferDelegate>(_queryInterface, NvapiPrivatePerfPolicyStatusId);
          if (queryInfo == null || queryStatus == null) return false;
          var info = new byte[76];
          WriteUInt32(info, 0, 0x0001004C);
          if (InvokePinned(info, ptr => queryInfo(gpu, ptr)) != 0) return false;

          var status = new byte[1360];
          WriteUInt32(status, 0, 0x00010550);
          // The status request carries the 32-bit field read from info offset 8, so the info query
          // must succeed first.
          WriteUInt32(status, 4, ReadUInt32(info, 8));
          if (InvokePinned(status, ptr => queryStatus(gpu, ptr)) != 0) return false;
          var flags = BuildGpuMonPerfCapFlags(ReadUInt32(status, NvapiMaxPstates));
          // The new flags replace an existing list only when that list is null or empty. The text
          // reason is those flags joined by spaces, unless a reason is already set.
          telemetry.perfCapReasonFlags = telemetry.perfCapReasonFlags == null || telemetry.perfCapReasonFlags.Count == 0
              ? flags
              : telemetry.perfCapReasonFlags;
          telemetry.perfCapReason = string.IsNullOrWhiteSpace(telemetry.perfCapReason) ? string.Join(" ", flags) : telemetry.perfCapReason;
          return true;
        } catch {
          return false;
        }
      }

      /// <summary>
      /// Runs both parameter sets every time, because |= does not short-circuit. It returns true if
      /// either call filled anything.
      /// </summary>
      private bool ApplyGpuMonPowerMonitor(IntPtr gpu, GpuTelemetry telemetry) {
        bool any = false;
        any |= ApplyGpuMonPowerMonitorCore(gpu, telemetry, 0x0005C428, 0x0000C428, 0xFC, 0x00052370, 0x00002370);
        any |= ApplyGpuMonPowerMonitorCore(gpu, telemetry, 0x000418A8, 0x000018A8, 0x38, 0x000124D8, 0x000024D8);
        return any;
      }
    }
  }
}
