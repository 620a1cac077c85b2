/*
 * Tests that build MainForm directly and talk to it only through HandleWebMessage, as the page
 * does. They check the response envelope, window visibility and disposal, settings files under the
 * user's local application data folder, and that a hidden start runs hardware start-up once. Tests
 * that write app-behavior.json delete it before and after, so each one starts from the default
 * settings.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using Xunit;

// Mono's WinForms driver and libgdiplus are not safe across threads: forms built by test classes
// running side by side crash or hang the test host, so the classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElneTix.Tests
{
    /// <summary>
    /// MainForm as Program builds it, driven through its message entry the way the page's web
    /// messages reach it. Needs a display: the test command runs under Xvfb.
    /// </summary>
    public class MainFormShellTests
    {
        /// <summary>
        /// Wraps the call in a request with the fixed id 7. The reply must echo type "response" and
        /// the same id and carry no error key. The method and argsJson are pasted in raw, so
        /// argsJson must be JSON array text. The result is cloned because the parsed document is
        /// disposed when the using block ends.
        /// </summary>
        private static JsonElement Call(MainForm form, string method, string argsJson = "[]")
        {
            string reply = form.HandleWebMessage("{\"id\":7,\"method\":\"" + method + "\",\"args\":" + argsJson + "}");
            using (var doc = JsonDocument.Parse(reply))
            {
                Assert.Equal("response", doc.RootElement.GetProperty("type").GetString());
                Assert.Equal(7, doc.RootElement.GetProperty("id").GetInt32());
                Assert.False(doc.RootElement.TryGetProperty("error", out var error), error.ToString());
                return doc.RootElement.GetProperty("result").Clone();
            }
        }

        private static string SettingsPath(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElneTix", name);
        }

        [Fact]
        public void MessageEntry_ReturnsTheResultAsIs_OrAnErrorForBadMessages()
        {
            using (var form = new MainForm(false))
            {
                // An unknown method yields a null result rather than an error envelope.
                Assert.Equal(JsonValueKind.Null, Call(form, "noSuchMethod").ValueKind);
                // A string where a bool is expected produces an error reply instead of a result.
                Assert.Contains("\"error\"", form.HandleWebMessage("{\"id\":1,\"method\":\"setFullBlast\",\"args\":[\"yes\"]}"));
                Assert.Contains("\"error\"", form.HandleWebMessage("not json"));
                // Even with no method, the reply keeps the caller's id in its original type, here
                // a string.
                Assert.Contains("\"id\":\"a\"", form.HandleWebMessage("{\"id\":\"a\",\"args\":[]}"));
            }
        }

        [Fact]
        public void WindowCalls_AnswerAndMinimizeHidesToTheTray()
        {
            using (var form = new MainForm(false))
            {
                // The form is shown first, so a hidden form after minimize can only come from the
                // minimize call.
                form.Show();
                // Xvfb has no window manager to maximize the window; the call must still answer.
                Assert.True(Call(form, "maximize").GetBoolean());
                Assert.True(Call(form, "beginDrag").GetBoolean());
                Assert.True(Call(form, "minimize").GetBoolean());
                Assert.False(form.Visible);
            }
        }

        [Fact]
        public void HiddenStart_ThenShownFromTheTray_RunsStartUpOnce()
        {
            // The private start-up field is read by reflection. Its object identity shows whether
            // start-up ran more than once.
            var started = typeof(MainForm).GetField("_hardwareInitialization", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            using (var form = new MainForm(true))
            {
                // A form built for a hidden start stays hidden on the first attempt to make it
                // visible, yet start-up has already begun.
                form.Visible = true;
                Assert.False(form.Visible);
                object firstStart = started.GetValue(form);
                Assert.NotNull(firstStart);

                form.Show();
                Application.DoEvents();

                Assert.True(form.Visible);
                // Showing the form later keeps the same start-up object, so no second start-up
                // happened.
                Assert.Same(firstStart, started.GetValue(form));
                // forceClose really closes the form. DoEvents runs the queued work before the
                // using block disposes it.
                Call(form, "forceClose");
                Application.DoEvents();
            }
        }

        [Fact]
        public void Close_GoesToTheTrayOnlyWhileCloseToTrayIsOn()
        {
            // Removes any file left by another test, so the close behavior comes only from the
            // call argument.
            File.Delete(SettingsPath("app-behavior.json"));
            using (var form = new MainForm(false))
            {
                form.Show();
                Assert.True(Call(form, "close", "[{\"closeToTray\":true}]").GetBoolean());
                Application.DoEvents();
                Assert.False(form.Visible);
                Assert.False(form.IsDisposed);

                form.Show();
                // With the flag off, the same call disposes the form once the message loop has
                // run.
                Assert.True(Call(form, "close", "[{\"closeToTray\":false}]").GetBoolean());
                Application.DoEvents();
                Assert.True(form.IsDisposed);
            }

            File.Delete(SettingsPath("app-behavior.json"));
        }

        [Fact]
        public void AppBehaviorAndShortcutSettings_RoundTripThroughTheirFiles()
        {
            File.Delete(SettingsPath("app-behavior.json"));
            using (var form = new MainForm(false))
            {
                // The argument is a JSON string that holds the settings object, so its quotes are
                // escaped twice.
                var applied = Call(form, "applyAppBehaviorSettings", "[\"{\\\"closeToTray\\\":false,\\\"startMinimized\\\":true}\"]");
                Assert.True(applied.GetProperty("success").GetBoolean());
                var shortcuts = Call(form, "setShortcutBindings", "[\"{\\\"fullBlast\\\":\\\"Ctrl+F\\\"}\"]");
                // The request for Ctrl+F still answers Fn+Up, so this binding is not taken from
                // the request.
                Assert.Equal("Fn+Up", shortcuts.GetProperty("bindings").GetProperty("fullBlast").GetString());
            }

            // A second form reads the values the first one saved, which shows the settings persist
            // through the file.
            using (var reloaded = new MainForm(false))
            {
                var settings = Call(reloaded, "getAppBehaviorSettings");
                Assert.False(settings.GetProperty("closeToTray").GetBoolean());
                Assert.True(settings.GetProperty("startMinimized").GetBoolean());
                // The touchpad binding was never set, so it reports F4.
                Assert.Equal("F4", Call(reloaded, "getShortcutBindings").GetProperty("touchpad").GetString());
                var all = Call(reloaded, "getSettings");
                Assert.False(all.GetProperty("appBehavior").GetProperty("closeToTray").GetBoolean());
            }

            File.Delete(SettingsPath("app-behavior.json"));
        }

        [Fact]
        public void ThemeLanguageAdminAndExternalCalls_AnswerWithTheirState()
        {
            using (var form = new MainForm(false))
            {
                // No theme values in this machine's registry: dark, as IsWindowsDarkTheme's rule says.
                Assert.Equal("dark", Call(form, "getWindowsTheme").GetProperty("theme").GetString());
                Assert.True(Call(form, "setNativeWindowTheme", "[\"dark\"]").GetBoolean());
                Assert.Equal("dark", Call(form, "getWindowsTheme").GetProperty("nativeTheme").GetString());
                Assert.True(Call(form, "setLanguage", "[\"en-US\"]").GetBoolean());
                Assert.Equal("en-US", Call(form, "getSettings").GetProperty("language").GetString());
                var admin = Call(form, "checkAdminPrivilege");
                // The expected message follows the reported flag, so the check holds with or
                // without admin rights.
                Assert.Equal(admin.GetProperty("isAdmin").GetBoolean() ? "当前以管理员权限运行" : "当前未以管理员权限运行，部分硬件控制功能可能无法使用", admin.GetProperty("message").GetString());
                // A file: URL is refused.
                Assert.False(Call(form, "openExternal", "[\"file:///etc/passwd\"]").GetBoolean());
                Assert.True(Call(form, "dumpErrors", "[\"page error\"]").GetBoolean());
                // The text written by dumpErrors must be exactly the file's whole content, in the
                // app's base directory.
                Assert.Equal("page error", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "errors_js.txt")));
            }
        }
    }
}
