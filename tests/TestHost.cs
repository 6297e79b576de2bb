using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tulpep.Boardgent.Utils.Tests
{
    /// <summary>
    /// Base of every test: a fresh temporary folder, and the policy and user keys of the registry
    /// emptied. HKLM lives in a temporary folder (MONO_REGISTRY_PATH) and HKCU under the HOME that
    /// test.runsettings sets, so the machine's own registry is never written.
    /// </summary>
    public abstract class TestHost : IDisposable
    {
        private static readonly string _registryPath = Path.Combine(Path.GetTempPath(), "boardgent-registry-" + Guid.NewGuid().ToString("N"));

        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "boardgent-test-" + Guid.NewGuid().ToString("N"));
        protected readonly Logging Logging = new Logging(true);

        static TestHost()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", _registryPath);
        }

        protected TestHost()
        {
            Directory.CreateDirectory(Folder);
            ClearRegistry();
        }

        public virtual void Dispose()
        {
            ClearRegistry();
            Directory.Delete(Folder, true);
        }

        private static void ClearRegistry()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Tulpep", false);
        }

        /// <summary>
        /// Sets a policy value as the domain would push it.
        /// </summary>
        protected static void Policy(string name, object value, string subKey = "")
        {
            Assert.True(RegKeys.SetBoardgentRegistrySetting(name, value, subKey));
        }

        /// <summary>
        /// Runs the action with the console captured and returns what it wrote.
        /// </summary>
        protected static string Console(Action action)
        {
            var previous = System.Console.Out;
            var writer = new StringWriter();
            System.Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(previous);
            }
            return writer.ToString();
        }
    }
}
