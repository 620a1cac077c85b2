/*
 * Reads, reports and changes NVIDIA GPU tuning settings for one GPU picked by index. Live readings
 * combine three sources: NvapiClient's GPUMON-style data, NVML through the P/Invoke bindings, and
 * the Smi helpers, with MergeTelemetry folding them together. Each public entry point starts NVML
 * on its own and shuts it down in a finally block, so no NVML session is kept between calls. Apply
 * parses a JSON request and runs a fixed sequence of writers that share a message list and the
 * changed/failure flags. It also updates the instance's _compatibility setting, which stays in
 * place after the call. BuildReadOnlyDiagnostics only turns an existing state snapshot into
 * display sections and never touches hardware.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json.Serialization;
using ElneTix.Core;
using ElneTix.Services;

namespace ElneTix.Core
{
	public sealed partial class GpuOverclockController
	{
		/// <summary>
		/// NVML enum values passed as the sensor and clock type arguments: the GPU temperature
		/// sensor is 0, the graphics clock is 0 and the memory clock is 2.
		/// </summary>
		private const int NvmlTemperatureGpu = 0;
		private const int NvmlClockGraphics = 0;
		private const int NvmlClockMem = 2;
		/// <summary>
		/// NVAPI public clock-domain ids: graphics is 0 and memory is 4.
		/// </summary>
		private const int NvapiClockGraphics = 0;
		private const int NvapiClockMemory = 4;
		/// <summary>
		/// Fixed array lengths for NVAPI structures; they must match the driver's layout, or
		/// marshalled structs would be read at the wrong offsets.
		/// </summary>
		private const int NvapiMaxPhysicalGpus = 64;
		private const int NvapiMaxPstates = 16;
		private const int NvapiMaxClocks = 8;
		private const int NvapiMaxBaseVoltages = 4;
		/// <summary>
		/// Allowed gap in watts between a requested power limit and the value read back afterwards.
		/// </summary>
		private const double PowerLimitVerifyToleranceWatts = 1.0;
		/// <summary>
		/// Lifetime in milliseconds, 60 seconds, for the GPU identity cache below.
		/// </summary>
		private const int GpuIdentityCacheMs = 60000;
		/// <summary>
		/// Offset bounds in MHz, asymmetric for memory: -1000 to +3000, against ±300 for the core.
		/// </summary>
		private const int GpuMonCoreClockOffsetMinMhz = -300;
		private const int GpuMonCoreClockOffsetMaxMhz = 300;
		private const int GpuMonMemoryClockOffsetMinMhz = -1000;
		private const int GpuMonMemoryClockOffsetMaxMhz = 3000;
		/// <summary>
		/// Target temperature range in °C, 60 to 87; the default sits at the upper bound.
		/// </summary>
		private const int GpuMonTargetTemperatureMinCelsius = 60;
		private const int GpuMonTargetTemperatureMaxCelsius = 87;
		private const int GpuMonTargetTemperatureDefaultCelsius = 87;
		/// <summary>
		/// D-Notifier levels run from 1 to 5, and the default is the lowest.
		/// </summary>
		private const int GpuMonDNotifierDefaultLevel = 1;
		private const int GpuMonDNotifierMinLevel = 1;
		private const int GpuMonDNotifierMaxLevel = 5;
		/// <summary>
		/// Source and reason text reported with power-limit controls.
		/// </summary>
		private const string GpuMonPowerLimitSource = "GPUMON / NVIDIA 驱动边界";
		private const string GpuMonPowerLimitReason = "GPUMON / NVIDIA 驱动边界：优先对齐 GPUMON GPU TGP(W) 的 watt policy 私有 NVAPI；上下限、当前值和 default/rated TGP 都来自 queryPowerPolicy。";

		/// <summary>
		/// Static, so every controller instance in the process shares this cache.
		/// </summary>
		private static List<GpuOverclockGpu> _gpuIdentityCache;

		#region NVML P/Invoke

		/// <summary>
		/// All NVML imports use Cdecl. If nvml.dll is absent, the first call throws
		/// DllNotFoundException; if an export is absent, it throws EntryPointNotFoundException.
		/// GetState turns both into the Smi-only fallback.
		/// </summary>
		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlInit_v2")]
		private static extern NvmlReturn nvmlInit_v2();

		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlShutdown")]
		private static extern NvmlReturn nvmlShutdown();

		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlDeviceGetCount_v2")]
		private static extern NvmlReturn nvmlDeviceGetCount_v2(out uint deviceCount);

		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlDeviceGetHandleByIndex_v2")]
		private static extern NvmlReturn nvmlDeviceGetHandleByIndex_v2(uint index, out IntPtr device);

		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlDeviceGetName")]
		private static extern NvmlReturn nvmlDeviceGetName(IntPtr device, StringBuilder name, uint length);

		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlDeviceGetTemperature")]
		private static extern NvmlReturn nvmlDeviceGetTemperature(IntPtr device, int sensorType, out uint temp);

		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlDeviceGetUtilizationRates")]
		private static extern NvmlReturn nvmlDeviceGetUtilizationRates(IntPtr device, out NvmlUtilization utilization);

		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlDeviceGetClockInfo")]
		private static extern NvmlReturn nvmlDeviceGetClockInfo(IntPtr device, int type, out uint clock);

		/// <summary>
		/// NVML reports power usage and power limits in milliwatts, so watt values must be
		/// converted before they are compared or written.
		/// </summary>
		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlDeviceGetPowerUsage")]
		private static extern NvmlReturn nvmlDeviceGetPowerUsage(IntPtr device, out uint power);

		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlDeviceGetPowerManagementLimit")]
		private static extern NvmlReturn nvmlDeviceGetPowerManagementLimit(IntPtr device, out uint limit);

		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlDeviceGetPowerManagementDefaultLimit")]
		private static extern NvmlReturn nvmlDeviceGetPowerManagementDefaultLimit(IntPtr device, out uint limit);

		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlDeviceGetPowerManagementLimitConstraints")]
		private static extern NvmlReturn nvmlDeviceGetPowerManagementLimitConstraints(IntPtr device, out uint minLimit, out uint maxLimit);

		/// <summary>
		/// The limit argument is in milliwatts and must lie within the range returned by the
		/// constraints query above.
		/// </summary>
		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlDeviceSetPowerManagementLimit")]
		private static extern NvmlReturn nvmlDeviceSetPowerManagementLimit(IntPtr device, uint limit);

		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlDeviceGetFanSpeed")]
		private static extern NvmlReturn nvmlDeviceGetFanSpeed(IntPtr device, out uint speed);

		/// <summary>
		/// These return the allowed VF offset window in MHz, which the get/set offset calls below
		/// must respect.
		/// </summary>
		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlDeviceGetGpcClkMinMaxVfOffset")]
		private static extern NvmlReturn nvmlDeviceGetGpcClkMinMaxVfOffset(IntPtr device, out int minOffset, out int maxOffset);

		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlDeviceGetMemClkMinMaxVfOffset")]
		private static extern NvmlReturn nvmlDeviceGetMemClkMinMaxVfOffset(IntPtr device, out int minOffset, out int maxOffset);

		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlDeviceGetGpcClkVfOffset")]
		private static extern NvmlReturn nvmlDeviceGetGpcClkVfOffset(IntPtr device, out int offset);

		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlDeviceGetMemClkVfOffset")]
		private static extern NvmlReturn nvmlDeviceGetMemClkVfOffset(IntPtr device, out int offset);

		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlDeviceSetGpcClkVfOffset")]
		private static extern NvmlReturn nvmlDeviceSetGpcClkVfOffset(IntPtr device, int offset);

		[DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvmlDeviceSetMemClkVfOffset")]
		private static extern NvmlReturn nvmlDeviceSetMemClkVfOffset(IntPtr device, int offset);

		#endregion

		/// <summary>
		/// Gathers telemetry from all three sources. When NVML is unavailable or throws, it still
		/// returns NVAPI data merged with Smi data.
		/// </summary>
		public GpuTelemetry GetTelemetry(int selectedIndex = 0)
		{
			try
			{
				var nvml = TryNvmlInit();
				if (nvml.success)
				{
					try
					{
						var device = GetNvmlDevice(selectedIndex);
						// Sources are nested with NVAPI outermost, then NVML, then Smi.
						// MergeTelemetry's argument order decides which source wins each field.
						return MergeTelemetry(
							NvapiClient.TryGetGpuMonTelemetry(selectedIndex),
							MergeTelemetry(BuildNvmlTelemetry(device), BuildSmiTelemetry(selectedIndex)));
					}
					finally
					{
						// The finally block pairs shutdown with the successful init even when the
						// device lookup or a read throws.
						TryNvmlShutdown();
					}
				}
			}
			catch (Exception ex)
			{
				// The exception is logged, not rethrown, and control falls through to the
				// NVML-free return below.
				Logger.LogWarning(ex, "Failed to collect GPU telemetry via NVML");
			}

			// This line is also reached when init reports failure without throwing; the result
			// then simply lacks the NVML fields.
			return MergeTelemetry(NvapiClient.TryGetGpuMonTelemetry(selectedIndex), BuildSmiTelemetry(selectedIndex));
		}

		/// <summary>
		/// Never throws. Any failure building the full NVML state becomes an Smi-only state, with a
		/// message that tells a missing library, a missing entry point and other errors apart.
		/// </summary>
		public GpuOverclockState GetState(int selectedIndex = 0)
		{
			try
			{
				return BuildNvmlState(selectedIndex);
			}
			catch (DllNotFoundException)
			{
				return BuildSmiOnlyState(selectedIndex, "未找到 NVIDIA NVML 驱动库，已切换到系统显卡工具检测。");
			}
			catch (EntryPointNotFoundException)
			{
				return BuildSmiOnlyState(selectedIndex, "当前 NVIDIA 驱动的 NVML 接口不完整，已切换到系统显卡工具检测。");
			}
			catch (Exception ex)
			{
				return BuildSmiOnlyState(selectedIndex, "显卡超频模块初始化失败：" + ex.Message);
			}
		}

		/// <summary>
		/// Static and side-effect free. A null state, or any null part of it, is replaced by an
		/// empty default, so every item still renders and its status falls to "pending". Each
		/// item's status is either "ok" or "pending".
		/// </summary>
		public static List<GpuReadOnlyDiagnosticSection> BuildReadOnlyDiagnostics(GpuOverclockState state)
		{
			var telemetry = state?.telemetry ?? new GpuTelemetry();
			var controls = state?.controls ?? new GpuOverclockControls();
			var msiPlatform = state?.msiPlatform ?? GpuMsiPlatformState.Empty(string.Empty, string.Empty, "未读取到 MSI 平台状态。");
			var privateState = state?.nvapiPrivate ?? GpuNvapiPrivateBackendState.Unavailable("尚未探测 NVAPI 私有接口。");
			var nbFoundation = state?.nbFoundation;
			var vfCurve = state?.vfCurve;
			// Probe results are looked up by key once here, then passed to the Probe* helpers
			// together with a fallback computed locally from controls or platform state.
			var dynamicBoostProbe = FindPrivateProbe(privateState, "dynamicBoostPoll");
			var whisperProbe = FindPrivateProbe(privateState, "whisperPoll");
			var dNotifierProbe = FindPrivateProbe(privateState, "dNotifierRead");
			var rtd3Probe = FindPrivateProbe(privateState, "rtd3Coproc");
			var dcPowerProbe = FindPrivateProbe(privateState, "dcPowerTable");
			var batteryProbe = FindPrivateProbe(privateState, "bb2Battery");

			// In the first section, every item shares the telemetry source label. Each item is
			// "ok" as soon as any of its telemetry fields is present.
			var sections = new List<GpuReadOnlyDiagnosticSection>
			{
				new GpuReadOnlyDiagnosticSection
				{
					id = "gpumon-telemetry",
					title = "GPUMON 同款遥测",
					summary = "优先通过 nvapi64.dll 私有只读接口读取；读不到的字段再由 NVML / SMI 兜底。",
					items = new List<GpuReadOnlyDiagnosticItem>
					{
						DiagnosticItem(
							"GPU / Memory Temp",
							BuildGpuMonTemperatureValue(telemetry),
							HasAnyGpuMonTemperature(telemetry) ? "ok" : "pending",
							BuildGpuMonTelemetrySource(telemetry),
							"GPU Tj 与显存温度优先走 GPUMON 的 thermal channel info/status；不接入温度模拟。"),
						DiagnosticItem(
							"GPC / Memory Clock / Slowdown",
							BuildGpuMonClockValue(telemetry),
							HasAnyGpuMonClock(telemetry) ? "ok" : "pending",
							BuildGpuMonTelemetrySource(telemetry),
							"核心/显存频率来自 GPUMON all-clocks，GPC Slowdown 由 slowdown 计数换算。"),
						DiagnosticItem(
							"GPU / FB / Video Util",
							BuildGpuMonUtilizationValue(telemetry),
							HasAnyGpuMonUtilization(telemetry) ? "ok" : "pending",
							BuildGpuMonTelemetrySource(telemetry),
							"GPU、显存控制器和 Video Engine 占用率来自 dynamic P-states/utilization。"),
						DiagnosticItem(
							"P-State / PerfCap",
							BuildGpuMonPolicyValue(telemetry),
							HasAnyGpuMonPolicy(telemetry) ? "ok" : "pending",
							BuildGpuMonTelemetrySource(telemetry),
							"只读当前 P-State 和 PerfCap/Capping Reason，不开放 Set PState 写入链。"),
						DiagnosticItem(
							"TGP / Rail Power",
							BuildGpuMonPowerValue(telemetry),
							HasAnyGpuMonPower(telemetry) ? "ok" : "pending",
							BuildGpuMonTelemetrySource(telemetry),
							"TGP、NVVDD、FBVDD、MSVDD 等电源轨走 GPUMON power monitor，第一帧 N/A 会自然等待后续采样。"),
						DiagnosticItem(
							"NVVDD / MSVDD / NVVDDS Voltage",
							BuildGpuMonVoltageValue(telemetry),
							HasAnyGpuMonVoltage(telemetry) ? "ok" : "pending",
							BuildGpuMonTelemetrySource(telemetry),
							"电压只做监控展示；不会启用电压写入或温度模拟。")
					}
				}
			};

			// A data-commands item counts as "ok" when USB power share, Win/Fn or Fn Lock is
			// available. The berserk flags show in the value text but do not affect the status.
			sections.Add(new GpuReadOnlyDiagnosticSection
			{
				id = "msi-nbfoundation",
				title = "MSI NBFoundation",
				summary = "只读展示已随包导入的 NBFoundation 能力，不依赖 MSI Center 安装目录。",
				items = new List<GpuReadOnlyDiagnosticItem>
				{
					DiagnosticItem(
						"GInf / GInf2",
						BuildNbFoundationGInfValue(nbFoundation),
						HasAnyNbFoundationGInf(nbFoundation) ? "ok" : "pending",
						"Lib\\NBFoundation",
						BuildNbFoundationGInfDetail(nbFoundation)),
					DiagnosticItem(
						"WhisperModeList.txt",
						nbFoundation?.whisper?.whisperModeListed == true ? "白名单命中" : "未命中",
						nbFoundation?.whisper?.available == true ? "ok" : "pending",
						"ElneTix 本地白名单",
						nbFoundation?.whisper?.message ?? "未读取本地 WhisperModeList.txt。"),
					DiagnosticItem(
						"OmApSvcBroker / WinAndFnChange",
						BuildNbFoundationDataCommandValue(nbFoundation),
						(nbFoundation?.dataCommands?.usbPowerShareAvailable == true ||
						 nbFoundation?.dataCommands?.winFnAvailable == true ||
						 nbFoundation?.dataCommands?.fnLockAvailable == true)
							? "ok"
							: "pending",
						"MSIWMIACPI2 Get_Data / UEFI",
						nbFoundation?.dataCommands?.message ?? "未读取 NBFoundation 状态位。")
				}
			});

			// For D-Notifier, the telemetry label is shown first. Failing that, a controls level
			// is shown with a "D" prefix, so a level of 3 shows as "D3". Otherwise placeholder
			// text appears. The status is "ok" if the level is writable or telemetry has a level.
			sections.Add(new GpuReadOnlyDiagnosticSection
			{
				id = "max-q-policy",
				title = "Max-Q / 平台策略",
				summary = "只读汇总当前笔记本 GPU 策略入口，不在这里写入硬件。",
				items = new List<GpuReadOnlyDiagnosticItem>
				{
					DiagnosticItem(
						"Dynamic Boost / PPAB / QBoost",
						ProbeValue(dynamicBoostProbe, controls.dynamicBoost?.writable == true ? "可尝试" : "未开放"),
						ProbeStatus(dynamicBoostProbe, controls.dynamicBoost?.writable == true ? "ok" : "pending"),
						ProbeSource(dynamicBoostProbe, BuildPrivateNvapiSource(privateState, "Dynamic Boost")),
						ProbeDetail(dynamicBoostProbe, controls.dynamicBoost?.reason ?? "未读取到 Dynamic Boost 写入入口；后续只读探针会补 QBoost 状态。")),
					DiagnosticItem(
						"Whisper Mode / Battery Boost",
						ProbeValue(whisperProbe, BuildPairValue(controls.whisperMode?.writable == true, controls.batteryBoost?.writable == true)),
						ProbeStatus(whisperProbe, controls.whisperMode?.writable == true || controls.batteryBoost?.writable == true ? "ok" : "pending"),
						ProbeSource(whisperProbe, BuildPrivateNvapiSource(privateState, "Whisper Mode")),
						ProbeDetail(whisperProbe, "未验证写入结构体前只做入口探测，暂不显示灰色控制卡。")),
					DiagnosticItem(
						"D-Notifier",
						ProbeValue(dNotifierProbe, !string.IsNullOrWhiteSpace(telemetry.dNotifierLabel) ? telemetry.dNotifierLabel : controls.dNotifierLevel != null ? "D" + FormatNumber(controls.dNotifierLevel.value) : "待接入"),
						ProbeStatus(dNotifierProbe, controls.dNotifierLevel?.writable == true || telemetry.dNotifierLevel.HasValue ? "ok" : "pending"),
						ProbeSource(dNotifierProbe, BuildPrivateNvapiSource(privateState, "D-Notifier")),
						ProbeDetail(dNotifierProbe, controls.dNotifierLevel?.reason ?? "读取并可选写入 GPUMON D-Notifier policy。"))
				}
			});

			// RTD3 always falls back to "pending", and battery telemetry always falls back to
			// "ok". Only the DC power item depends on whether the MSI platform was detected.
			sections.Add(new GpuReadOnlyDiagnosticSection
			{
				id = "runtime-power",
				title = "省电 / 电源状态",
				summary = "只读记录运行时电源与省电状态，危险 PCIe 写入不进入控制台。",
				items = new List<GpuReadOnlyDiagnosticItem>
				{
					DiagnosticItem(
						"RTD3 / GC6 / GCOFF / GC8",
						ProbeValue(rtd3Probe, "待接入"),
						ProbeStatus(rtd3Probe, "pending"),
						ProbeSource(rtd3Probe, BuildPrivateNvapiSource(privateState, "RTD3")),
						ProbeDetail(rtd3Probe, "需要只读 NVAPI runtime D3 / GC6 / GCOFF 探针；不会接入 Root Port 侧 PCIe 省电写入。")),
					DiagnosticItem(
						"DB-DC / ROS / DC Power Table",
						ProbeValue(dcPowerProbe, msiPlatform.detected ? "平台可识别" : "未识别平台"),
						ProbeStatus(dcPowerProbe, msiPlatform.detected ? "ok" : "pending"),
						ProbeSource(dcPowerProbe, msiPlatform.platformBackend ?? "MSI EC"),
						ProbeDetail(dcPowerProbe, msiPlatform.detected ? "已读取 MSI 机型和 GPU 模式；DC 表只读解析待补。" : msiPlatform.message)),
					DiagnosticItem(
						"Battery Telemetry",
						ProbeValue(batteryProbe, "仪表盘通道"),
						ProbeStatus(batteryProbe, "ok"),
						ProbeSource(batteryProbe, "Battery / EC / WMI"),
						ProbeDetail(batteryProbe, "电池容量、循环和供电状态由仪表盘与电池页读取；GPU 页只显示关联入口。"))
				}
			});

			// The CPU item is a fixed placeholder. The GPU and EC items are built from the
			// telemetry, controls, VF curve and MSI platform state gathered above.
			sections.Add(new GpuReadOnlyDiagnosticSection
			{
				id = "limits-readback",
				title = "限制 / 回读",
				summary = "读取当前限制来源，用来判断驱动、VBIOS 或 EC 是否锁住写入。",
				items = new List<GpuReadOnlyDiagnosticItem>
				{
					DiagnosticItem(
						"GPU TGP / Target Temp / P-State / Clock Limit",
						BuildGpuLimitValue(telemetry, controls, vfCurve),
						HasAnyGpuLimitReadback(telemetry, controls, vfCurve) ? "ok" : "pending",
						BuildLimitSource(state),
						BuildGpuLimitDetail(telemetry, controls, vfCurve)),
					DiagnosticItem(
						"CPU PL1/PL2 / PROCHOT / CPU Power",
						"待接入",
						"pending",
						"ThermalInfo / MSR / EC",
						"CPU 只读功耗摘要已有仪表盘链路；GPU 诊断层后续只引用，不在这里强写 PL。"),
					DiagnosticItem(
						"MSI EC GPU 边界",
						BuildEcBoundaryValue(msiPlatform),
						HasEcBoundary(msiPlatform) ? "ok" : "pending",
						msiPlatform.platformBackend ?? "MSI EC",
						BuildEcBoundaryDetail(msiPlatform))
				}
			});

			// The list always holds five sections, in this display order.
			return sections;
		}

		/// <summary>
		/// Null-tolerant: a missing foundation, or a missing GInf or GInf2 entry, counts as
		/// unavailable.
		/// </summary>
		private static bool HasAnyNbFoundationGInf(MsiNbFoundationCapabilities nbFoundation)
		{
			return nbFoundation?.gInf?.available == true ||
				nbFoundation?.gInf2?.available == true;
		}

		private static string BuildNbFoundationGInfValue(MsiNbFoundationCapabilities nbFoundation)
		{
			// The combined label needs both entries to be available; otherwise the first available
			// one is named.
			if (nbFoundation?.gInf?.available == true &&
				nbFoundation?.gInf2?.available == true)
			{
				return "两项可用";
			}
			if (nbFoundation?.gInf?.available == true)
			{
				return "GInf 可用";
			}
			if (nbFoundation?.gInf2?.available == true)
			{
				return "GInf2 可用";
			}
			return "待接入";
		}

		/// <summary>
		/// Joins whichever DLL messages exist. For example, if only GInf has a message, the result
		/// is that message alone; with neither, a fixed notice is returned.
		/// </summary>
		private static string BuildNbFoundationGInfDetail(MsiNbFoundationCapabilities nbFoundation)
		{
			var details = new List<string>();
			if (!string.IsNullOrWhiteSpace(nbFoundation?.gInf?.message))
			{
				details.Add("GInf.dll：" + nbFoundation.gInf.message);
			}
			if (!string.IsNullOrWhiteSpace(nbFoundation?.gInf2?.message))
			{
				details.Add("GInf2.dll：" + nbFoundation.gInf2.message);
			}
			if (details.Count <= 0)
			{
				return "GInf/GInf2 仅作为随包导入的可选通道探测，写入型能力默认不启用。";
			}
			return string.Join("；", details.ToArray());
		}

		/// <summary>
		/// Lists each available command with " / ", so USB power share plus Fn Lock gives "USB
		/// Power Share / Fn Lock".
		/// </summary>
		private static string BuildNbFoundationDataCommandValue(MsiNbFoundationCapabilities nbFoundation)
		{
			var values = new List<string>();
			if (nbFoundation?.dataCommands?.usbPowerShareAvailable == true)
			{
				values.Add("USB Power Share");
			}
			if (nbFoundation?.dataCommands?.winFnAvailable == true)
			{
				values.Add("Win/Fn");
			}
			if (nbFoundation?.dataCommands?.fnLockAvailable == true)
			{
				values.Add("Fn Lock");
			}
			// Either berserk flag adds the single "APEX/Berserk" entry, so it appears at most
			// once.
			if (nbFoundation?.dataCommands?.berserkFlagsAvailable == true ||
				nbFoundation?.dataCommands?.berserkModeAvailable == true)
			{
				values.Add("APEX/Berserk");
			}
			return values.Count > 0 ? string.Join(" / ", values.ToArray()) : "待接入";
		}

		/// <summary>
		/// Writes requested settings in a fixed order, collecting one message per outcome. It
		/// returns a failure result only for empty input or an exception; otherwise the outcome is
		/// summarised by the changed and failure flags.
		/// </summary>
		public GpuOverclockApplyResult Apply(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
			{
				return GpuOverclockApplyResult.Fail("没有收到显卡超频参数。");
			}

			try
			{
				// Every JsonElement read below belongs to this document, so all use of them must
				// stay inside the using block.
				using (var doc = JsonDocument.Parse(json))
				{
					var root = doc.RootElement;
					// With no "index" property, the first GPU (index 0) is targeted.
					int selectedIndex = ReadInt(root, "index", 0);
					// Settings may be nested under "settings" or placed directly at the root.
					var settings = root.TryGetProperty("settings", out var settingsElement) ? settingsElement : root;
					if (settings.TryGetProperty("compatibility", out var compatibilityElement))
					{
						// This is updated before any hardware write, so the writers below already
						// see the new compatibility values. It also persists on the instance after
						// this call.
						_compatibility = ReadCompatibility(compatibilityElement, _compatibility);
					}

					var messages = new List<string>();
					bool changed = false;
					bool hasFailure = false;
					// Smi data is collected before NVML is started, so it is available even when
					// NVML init fails.
					var smiTelemetry = BuildSmiTelemetry(selectedIndex);
					var smiCapabilities = BuildSmiCapabilities(selectedIndex, smiTelemetry);
					// Only checks whether the keys are present. A value of 0 still counts as a
					// request.
					bool hasOffsetRequest =
						settings.TryGetProperty("coreClockOffset", out _) ||
						settings.TryGetProperty("memoryClockOffset", out _);

					// NVAPI gets the first attempt at clock offsets; when it reports success, the
					// NVML offset writes below are skipped so the offsets are not written twice.
					var nvapiOffsetsApplied = ApplyNvapiOffsets(settings, selectedIndex, messages, ref changed, ref hasFailure);
					var nvml = TryNvmlInit();
					IntPtr device = IntPtr.Zero;
					// Starts as Smi-only and gains NVML fields when a device is open; the VF-curve
					// planner receives whichever version results.
					var planningTelemetry = smiTelemetry;
					try
					{
						if (nvml.success)
						{
							device = GetNvmlDevice(selectedIndex);
							planningTelemetry = MergeTelemetry(BuildNvmlTelemetry(device), smiTelemetry);
							if (!nvapiOffsetsApplied)
							{
								// The lambdas capture the NVML handle, so they must run before the
								// finally block shuts NVML down.
								ApplyOffset(settings, "coreClockOffset", "核心频率偏移", value => nvmlDeviceSetGpcClkVfOffset(device, value), messages, ref changed, ref hasFailure);
								ApplyOffset(settings, "memoryClockOffset", "显存频率偏移", value => nvmlDeviceSetMemClkVfOffset(device, value), messages, ref changed, ref hasFailure);
							}
						}
						else if (!nvapiOffsetsApplied && hasOffsetRequest)
						{
							// An NVML init failure counts as a failure only when offsets were
							// requested and NVAPI did not handle them.
							messages.Add(nvml.message);
							hasFailure = true;
						}

						// Without NVML, the power-limit writer receives IntPtr.Zero instead of a
						// device handle and has only the index and Smi capabilities to work with.
						ApplyPowerLimit(settings, nvml.success ? device : IntPtr.Zero, selectedIndex, smiCapabilities, messages, ref changed, ref hasFailure);
						ApplyDynamicBoost(settings, selectedIndex, messages, ref changed, ref hasFailure);
						ApplyTargetTemperature(settings, selectedIndex, messages, ref changed, ref hasFailure);
						ApplyPStateIndex(settings, selectedIndex, messages, ref changed, ref hasFailure);
						ApplyDNotifierLevel(settings, selectedIndex, messages, ref changed, ref hasFailure);
						// Clock locks use the clock lists from the Smi capabilities, with "-lgc"
						// for the core and "-lmc" for memory.
						ApplySmiClockLock(settings, "coreClockLock", "核心锁定频率", "-lgc", smiCapabilities.graphicsClocks, selectedIndex, messages, ref changed, ref hasFailure);
						ApplySmiClockLock(settings, "memoryClockLock", "显存锁定频率", "-lmc", smiCapabilities.memoryClocks, selectedIndex, messages, ref changed, ref hasFailure);

						// ApplyVfCurveOffsets sets this flag and ApplyVfCurveLock reads it, so the
						// two calls must stay in this order.
						bool vfCurveOffsetsRequested = false;
						ApplyVfCurveOffsets(settings, selectedIndex, smiCapabilities, planningTelemetry, messages, ref changed, ref hasFailure, ref vfCurveOffsetsRequested);
						ApplyVfCurveLock(settings, smiCapabilities, selectedIndex, vfCurveOffsetsRequested, messages, ref changed, ref hasFailure);

						// Voltage and temperature-limit requests only produce an explanatory
						// message; nothing is written and the flags are not changed.
						if (settings.TryGetProperty("coreVoltage", out _) || settings.TryGetProperty("temperatureLimit", out _))
						{
							messages.Add("电压调节和温度墙需要显卡 VBIOS/驱动公开写入能力；当前通用后端未检测到安全写入接口，已跳过。");
						}

						if (settings.TryGetProperty("compatibility", out _))
						{
							messages.Add("兼容性设置已进入本次控制策略，实际写入能力仍按当前显卡和驱动动态检测。");
						}

						// Success means at least one write took effect. Partial means at least one
						// took effect and at least one failed; for example, a power limit applied
						// alongside a rejected offset gives success true and partial true. If
						// nothing changed, success is false.
						return new GpuOverclockApplyResult
						{
							success = changed,
							partial = changed && hasFailure,
							message = BuildApplyMessage(messages, changed, hasFailure),
							details = messages
						};
					}
					finally
					{
						// Shutdown runs only after a successful init, and it runs even when a
						// writer throws.
						if (nvml.success)
						{
							TryNvmlShutdown();
						}
					}
				}
			}
			catch (Exception ex)
			{
				// JSON parse errors and exceptions from any writer, including the finally block,
				// end up here as a single failure message.
				return GpuOverclockApplyResult.Fail("应用显卡超频失败：" + ex.Message);
			}
		}
	}
}
