/*
 * Each test sets up the file, GAC or registry state that one InstallUtils step depends on, then
 * calls that step and checks its bool result. All but the module-folder copy arrange a missing or
 * broken input and expect false. Gacutil is also used by JobTests to reset and inspect the GAC.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace ACLMInstaller.Tests
{
    /// <summary>
    /// The install and uninstall steps' results and error paths, run in this process: the
    /// installer's folder is the tests' own output folder.
    /// </summary>
    public class InstallUtilsTests
    {
        private readonly InstallUtils installUtils = new InstallUtils();

        /// <summary>
        /// Runs gacutil with the given arguments and returns its standard output. The exit code is
        /// never checked, so an uninstall of an assembly that is not present passes silently.
        /// </summary>
        internal static string Gacutil(string arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo("gacutil", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process gacutil = Process.Start(psi))
            {
                // Reading all output before WaitForExit keeps a full redirected pipe from blocking
                // the child while this process waits on it.
                string output = gacutil.StandardOutput.ReadToEnd();
                gacutil.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void ExtractAllCab_FailsWithoutCab()
        {
            // File.Delete does nothing when the file is absent, so this only ensures there is no
            // cabinet to find.
            File.Delete(InstallUtils.tempDir + @"\1.cab");

            Assert.False(installUtils.ExtractAllCab());
        }

        [Fact]
        public void ExtractAllCab_FailsWhenCabIsNoCabinet()
        {
            // Plain text makes SetupIterateCabinet fail, and the test expects the step to report
            // false rather than let the exception out.
            File.WriteAllText(InstallUtils.tempDir + @"\1.cab", "not a cabinet");
            try
            {
                Assert.False(installUtils.ExtractAllCab());
            }
            finally
            {
                File.Delete(InstallUtils.tempDir + @"\1.cab");
                // Removes anything a partial extraction may have left for later tests.
                installUtils.DeleteExtractedFiles();
            }
        }

        [Fact]
        public void MoveInstallerToModuleFolder_SucceedsWhenCopied()
        {
            // Creating the folder gives the copy a target, and deleting any earlier copy means the
            // existence check below can only pass because of this call.
            string moduleDir = InstallUtils.programFilesPath + @"\MellaDor\IXVEVO Support Solutions\Modules\";
            Directory.CreateDirectory(moduleDir);
            File.Delete(moduleDir + "ACLMInstaller.exe");

            Assert.True(installUtils.MoveInstallerToModuleFolder("ACLMInstaller.exe"));
            Assert.True(File.Exists(moduleDir + "ACLMInstaller.exe"));
        }

        [Fact]
        public void CopyFilesGac_FailsWhenAssembliesAreMissing()
        {
            // With no extracted files, CopyFilesGac has no assemblies to install.
            installUtils.DeleteExtractedFiles();

            Assert.False(installUtils.CopyFilesGac());
        }

        [Fact]
        public void DeleteFilesGac_FailsWhenNeitherAssemblyIsInstalled()
        {
            // With neither assembly installed, each uninstall gets S_FALSE, which DeployGAC counts
            // as 1, so the summed result signals failure.
            Gacutil("-u IXVEVO.ActiveCheckLocalMode.ServiceFacade");
            Gacutil("-u IXVEVO.ActiveCheckLocalMode.SessionManager");

            Assert.False(installUtils.DeleteFilesGac());
        }

        [Fact]
        public void DeleteRegistry_FailsWithoutKey()
        {
            // With false as the second argument, a missing key is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\MellaDor\CPSS8", false);

            Assert.False(installUtils.DeleteRegistry());
        }
    }
}
