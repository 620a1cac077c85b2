/*
 * Gives each test a new MainForm(false), which is disposed after the test, plus a Call that sends
 * a request with id 1 and fails on any error reply. Invoke reaches any method by name and argument
 * count.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace ElneTix.Tests
{
    /// <summary>
    /// A MainForm as Program builds it, a call through its message entry, and a member called by name.
    /// </summary>
    public abstract class MainFormTestBase : IDisposable
    {
        protected const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;
        protected readonly MainForm _form = new MainForm(false);

        public void Dispose()
        {
            _form.Dispose();
        }

        protected JsonElement Call(string method, string argsJson = "[]")
        {
            using (var doc = JsonDocument.Parse(_form.HandleWebMessage("{\"id\":1,\"method\":\"" + method + "\",\"args\":" + argsJson + "}")))
            {
                Assert.False(doc.RootElement.TryGetProperty("error", out var error), method + ": " + error);
                return doc.RootElement.GetProperty("result").Clone();
            }
        }

        protected static object Invoke(Type type, object target, string name, params object[] args)
        {
            var method = type.GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length);
            // Static methods get a null target. Instance methods run on the given target.
            return method.Invoke(method.IsStatic ? null : target, args);
        }
    }
}
