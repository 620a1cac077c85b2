/*
 * Turns technical failures into Chinese-language message boxes for the user. A UserFriendlyError
 * holds a title, message, optional solution and technical details, a severity and the source
 * exception; Show builds one dialog text from them and picks an icon from the severity.
 * ErrorHelper's factory methods each fill in fixed title, message and solution text for one
 * feature area, copying only the exception's message into Details, and callers then call Show or
 * ShowWithDetails on the result.
 */
using System;
using System.Windows.Forms;

namespace ElneTix.UI
{
    /// <summary>
    /// Only the dialog icon depends on this: Info maps to the information icon, Warning to the
    /// warning icon, and both Error and Critical to the error icon.
    /// </summary>
    public enum ErrorSeverity
    {
        Info,
        Warning,
        Error,
        Critical
    }

    /// <summary>
    /// 用户友好的错误信息类
    /// 将技术性错误转换为用户可理解的描述
    /// </summary>
    public class UserFriendlyError
    {
        /// <summary>
        /// 错误标题（简短描述）
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// 详细错误消息（用户可读）
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 技术详情（给开发者看的）
        /// </summary>
        public string Details { get; set; }

        /// <summary>
        /// 建议的解决方案
        /// </summary>
        public string Solution { get; set; }

        /// <summary>
        /// 错误严重级别
        /// </summary>
        public ErrorSeverity Severity { get; set; }

        /// <summary>
        /// 原始异常
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// 创建用户友好的错误
        /// </summary>
        public UserFriendlyError(string title, string message, ErrorSeverity severity = ErrorSeverity.Error)
        {
            // Details, Solution and Exception start null and are set through object initializers,
            // as the ErrorHelper factories do.
            Title = title;
            Message = message;
            Severity = severity;
        }

        /// <summary>
        /// 显示错误对话框
        /// </summary>
        public DialogResult Show(bool showDetails = false)
        {
            // Text is built as message, then a solution section, then a details section; for
            // example a message plus a solution with showDetails false yields the message, a blank
            // line, the solution heading and the solution, with details left out.
            var displayMessage = Message;
            if (!string.IsNullOrEmpty(Solution))
            {
                displayMessage += "\n\n💡 解决方案：\n" + Solution;
            }
            if (showDetails && !string.IsNullOrEmpty(Details))
            {
                displayMessage += "\n\n📋 详细信息：\n" + Details;
            }

            // Any value outside the four named ones falls back to the information icon.
            var icon = Severity switch
            {
                ErrorSeverity.Info => MessageBoxIcon.Information,
                ErrorSeverity.Warning => MessageBoxIcon.Warning,
                ErrorSeverity.Error => MessageBoxIcon.Error,
                ErrorSeverity.Critical => MessageBoxIcon.Error,
                _ => MessageBoxIcon.Information
            };

            var buttons = Severity == ErrorSeverity.Critical
                ? MessageBoxButtons.OK
                : MessageBoxButtons.OK;

            // Returns the DialogResult of the button the user pressed.
            return MessageBox.Show(displayMessage, Title, buttons, icon);
        }

        /// <summary>
        /// 显示错误对话框（带详细信息按钮）
        /// </summary>
        public void ShowWithDetails()
        {
            // Can show up to three dialogs in sequence: the error without details, then, only when
            // Details is non-empty, a yes/no question, and on Yes the same error again with
            // details appended after the solution.
            Show(false);
            if (!string.IsNullOrEmpty(Details))
            {
                var showDetails = MessageBox.Show(
                    "是否查看技术详情？",
                    "详细信息",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (showDetails == DialogResult.Yes)
                {
                    Show(true);
                }
            }
        }
    }

    /// <summary>
    /// 常见错误到用户友好错误的映射
    /// </summary>
    public static class ErrorHelper
    {
        /// <summary>
        /// 风扇控制错误
        /// </summary>
        public static UserFriendlyError FanControlError(Exception ex)
        {
            // Details takes only ex?.Message, so a null exception leaves Details null and
            // ShowWithDetails then skips its question; the full exception is kept separately in
            // Exception.
            return new UserFriendlyError(
                "风扇控制失败",
                "无法设置风扇转速。这可能是因为驱动未安装或硬件不支持。",
                ErrorSeverity.Error)
            {
                Details = ex?.Message,
                Solution = "1. 确保以管理员身份运行\n2. 检查 PawnIO 驱动是否已安装\n3. 查看设备管理器中是否有 MSI ACPI 相关设备\n4. 尝试重启电脑",
                Exception = ex
            };
        }

        /// <summary>
        /// GPU 模式切换错误
        /// </summary>
        public static UserFriendlyError GpuModeError(Exception ex)
        {
            return new UserFriendlyError(
                "GPU 模式切换失败",
                "无法切换显卡模式。请确保您的笔记本支持 MUX 开关。",
                ErrorSeverity.Error)
            {
                Details = ex?.Message,
                Solution = "1. 确保以管理员身份运行\n2. 检查您的机型是否支持 GPU 模式切换\n3. 查看兼容性列表确认支持情况\n4. 切换后需要重启电脑才能生效",
                Exception = ex
            };
        }

        /// <summary>
        /// GPU 超频错误
        /// </summary>
        public static UserFriendlyError GpuOverclockError(Exception ex)
        {
            // Overclocking failures are reported at Warning severity rather than Error, so the
            // dialog uses the warning icon.
            return new UserFriendlyError(
                "GPU 超频失败",
                "无法应用 GPU 超频设置。",
                ErrorSeverity.Warning)
            {
                Details = ex?.Message,
                Solution = "1. 确保已安装 NVIDIA 显卡驱动\n2. 降低超频幅度\n3. 检查显卡是否支持超频\n4. 尝试关闭其他 GPU 控制软件（如 MSI Afterburner）",
                Exception = ex
            };
        }

        /// <summary>
        /// 电池充电上限设置错误
        /// </summary>
        public static UserFriendlyError BatteryLimitError(Exception ex)
        {
            return new UserFriendlyError(
                "电池充电上限设置失败",
                "无法设置电池充电上限。",
                ErrorSeverity.Error)
            {
                Details = ex?.Message,
                Solution = "1. 确保以管理员身份运行\n2. 检查您的机型是否支持此功能\n3. 确保电池健康状态正常\n4. 尝试重启电脑后再试",
                Exception = ex
            };
        }

        /// <summary>
        /// 键盘灯效设置错误
        /// </summary>
        public static UserFriendlyError LightingError(Exception ex)
        {
            // Like overclocking, lighting failures use Warning severity; the solution steps are
            // fixed text, independent of the exception.
            return new UserFriendlyError(
                "键盘灯效设置失败",
                "无法设置键盘灯效。请确保您的键盘支持 RGB 灯效。",
                ErrorSeverity.Warning)
            {
                Details = ex?.Message,
                Solution = "1. 确认键盘是否为 SteelSeries 键盘\n2. 检查驱动是否正常安装\n3. 查看设备管理器中的 HID 设备\n4. 尝试重启电脑",
                Exception = ex
            };
        }

        /// <summary>
        /// 权限不足错误
        /// </summary>
        public static UserFriendlyError PermissionError()
        {
            // No exception is involved, so Details and Exception stay null and ShowWithDetails
            // shows only the first dialog.
            return new UserFriendlyError(
                "权限不足",
                "当前未以管理员身份运行，部分功能可能无法使用。",
                ErrorSeverity.Warning)
            {
                Solution = "右键程序图标，选择\"以管理员身份运行\"，或在快捷方式属性中设置默认以管理员运行。"
            };
        }

        /// <summary>
        /// 功能不支持错误
        /// </summary>
        public static UserFriendlyError FeatureUnavailable(string featureName, string reason)
        {
            // The caller-supplied featureName forms the title and reason becomes the message
            // verbatim; for example featureName "GPU" gives the title "GPU 不可用". Severity is Info,
            // so the information icon is used.
            return new UserFriendlyError(
                $"{featureName} 不可用",
                reason,
                ErrorSeverity.Info)
            {
                Solution = "请查看兼容性列表确认您的机型是否支持此功能。"
            };
        }

        /// <summary>
        /// 驱动未安装错误
        /// </summary>
        public static UserFriendlyError DriverMissing(string driverName)
        {
            // driverName is interpolated into both the message and the first line of the solution;
            // Details stays null.
            return new UserFriendlyError(
                "驱动未安装",
                $"检测到 {driverName} 驱动未安装或未正常工作。",
                ErrorSeverity.Error)
            {
                Solution = $"请安装 {driverName} 驱动后重试。\n安装方法：\n1. 运行安装程序会自动安装驱动\n2. 或在设备管理器中手动安装\n3. 安装后需要重启电脑"
            };
        }

        /// <summary>
        /// 网络连接错误
        /// </summary>
        public static UserFriendlyError NetworkError(Exception ex)
        {
            // Network failures use Warning severity; Details holds the exception message when one
            // is passed.
            return new UserFriendlyError(
                "网络连接失败",
                "无法连接到服务器，请检查网络连接。",
                ErrorSeverity.Warning)
            {
                Details = ex?.Message,
                Solution = "1. 检查网络连接是否正常\n2. 检查防火墙设置\n3. 稍后重试",
                Exception = ex
            };
        }

        /// <summary>
        /// 通用错误包装
        /// </summary>
        public static UserFriendlyError GenericError(string title, string message, Exception ex = null)
        {
            // Caller supplies title and message; the exception is optional, and when omitted
            // Details and Exception stay null.
            return new UserFriendlyError(title, message, ErrorSeverity.Error)
            {
                Details = ex?.Message,
                Solution = "如果问题持续存在，请：\n1. 生成诊断报告\n2. 在 GitHub Issues 中反馈\n3. 附上诊断报告和错误截图",
                Exception = ex
            };
        }
    }
}
