/*
 * Resets the shared state before each test: the module folder, the product registry key and both
 * GAC assemblies. It then builds a fresh scratch folder holding fake DMI files, the installer,
 * System.Management.dll and the sample cabinet. RunInstaller starts the installer under mono with
 * DMI_ID_DIR and TMPDIR pointing into that folder, and returns the single log the run wrote. xUnit
 * creates a new instance per test, so the constructor and Dispose wrap every test.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The jobs share the registry, the GAC and the module folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ACLMInstaller.Tests
{
    /// <summary>
    /// The install and uninstall jobs, each run as its users run it: the built ACLMInstaller.exe
    /// under mono, from a folder that holds it and the sample 1.cab, with the stand-ins that the
    /// Makefile puts on MONO_IOMAP, LD_LIBRARY_PATH and PATH.
    /// </summary>
    public class JobTests : IDisposable
    {
        private const string ModulesDir = "/MellaDor/IXVEVO Support Solutions/Modules/";
        private const string ProductKey = @"SOFTWARE\MellaDor\CPSS8";
        private static readonly string[] GacAssemblies = { "IXVEVO.ActiveCheckLocalMode.ServiceFacade", "IXVEVO.ActiveCheckLocalMode.SessionManager" };
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each instance gets its own
        /// folder.
        /// </summary>
        private readonly string scratch = Path.Combine(Path.GetTempPath(), "aclm-job-" + Guid.NewGuid().ToString("N"));

        public JobTests()
        {
            // Directory.Delete throws on a missing folder, hence the Exists check.
            if (Directory.Exists(ModulesDir)) Directory.Delete(ModulesDir, true);
            Registry.LocalMachine.DeleteSubKeyTree(ProductKey, false);
            foreach (string assembly in GacAssemblies) InstallUtilsTests.Gacutil("-u " + assembly);

            Directory.CreateDirectory(Path.Combine(scratch, "dmi"));
            // The two files that the WMI searcher maps to SystemFamily and BaseBoardProduct. The
            // trailing newline is removed by its Trim, and the board name comes back as SysID.
            File.WriteAllText(Path.Combine(scratch, "dmi", "product_family"), "103C_5336AN\n");
            File.WriteAllText(Path.Combine(scratch, "dmi", "board_name"), "8079\n");
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in new[] { "ACLMInstaller.exe", "System.Management.dll", "payload/1.cab" })
            {
                // GetFileName flattens payload/1.cab to scratch/1.cab, beside the installer.
                File.Copy(Path.Combine(bin, file), Path.Combine(scratch, Path.GetFileName(file)));
            }
        }

        public void Dispose()
        {
            Directory.Delete(scratch, true);
        }

        /// <summary>
        /// Runs the installer with the argument given and returns its log.
        /// </summary>
        private string RunInstaller(string argument)
        {
            // "/i" gives "logi" and "/u" gives "logu", so the install and uninstall runs in one
            // test keep separate logs.
            string logDir = Path.Combine(scratch, "log" + argument.Trim('/'));
            Directory.CreateDirectory(logDir);
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(scratch, "ACLMInstaller.exe") + "\" " + argument) { UseShellExecute = false, WorkingDirectory = scratch };
            psi.EnvironmentVariables["DMI_ID_DIR"] = Path.Combine(scratch, "dmi");
            // Path.GetTempPath follows TMPDIR on Unix, so the installer's log lands in logDir.
            psi.EnvironmentVariables["TMPDIR"] = logDir;
            using (Process installer = Process.Start(psi))
            {
                // Waits at most 120000 ms, two minutes, and fails if the process is still running.
                Assert.True(installer.WaitForExit(120000));
                Assert.Equal(0, installer.ExitCode);
            }
            // Assert.Single fails unless exactly one log file matches, and returns that file.
            return File.ReadAllText(Assert.Single(Directory.GetFiles(logDir, "ACLMInstallLog*.txt")));
        }

        [Fact]
        public void Install_DeploysPayload()
        {
            string log = RunInstaller("/i");

            Assert.Contains("Installation finished.", log);
            Assert.DoesNotContain("Error", log);
            // The sample cabinet yields 12 files in ActiveCheck.
            Assert.Equal(12, Directory.GetFiles(ModulesDir + "ActiveCheck").Length);
            foreach (string assembly in GacAssemblies)
            {
                Assert.Contains("Number of items = 1", InstallUtilsTests.Gacutil("-l " + assembly));
            }
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ProductKey + @"\ActiveCheck"))
            {
                Assert.Equal("8.2.5.1", key.GetValue("Version"));
                Assert.Equal("8079", key.GetValue("SysID"));
            }
            // The extraction folder must be cleaned up after the install.
            Assert.False(Directory.Exists(Path.Combine(scratch, "ACLMExtractedFiles")));
            Assert.True(File.Exists(ModulesDir + "ACLMInstaller.exe"));
        }

        [Fact]
        public void Uninstall_RemovesPayload()
        {
            // Installs first so the uninstall has something to remove.
            RunInstaller("/i");

            string log = RunInstaller("/u");

            Assert.Contains("Uninstallation finished.", log);
            Assert.DoesNotContain("Error", log);
            Assert.False(Directory.Exists(ModulesDir + "ActiveCheck"));
            foreach (string assembly in GacAssemblies)
            {
                Assert.Contains("Number of items = 0", InstallUtilsTests.Gacutil("-l " + assembly));
            }
            // The whole product key must be gone, not just its ActiveCheck subkey.
            Assert.Null(Registry.LocalMachine.OpenSubKey(ProductKey));
        }
    }
}
