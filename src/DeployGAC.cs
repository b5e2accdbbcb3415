using System;
using System.Runtime.InteropServices;

namespace ACLMInstaller
{
    /// <summary>
    /// Installs and uninstalls assemblies in the GAC through Fusion's IAssemblyCache. Each call
    /// returns 0 when the cache answers S_OK and 1 otherwise, so callers can sum the results.
    /// </summary>
    internal class DeployGAC
    {
        [DllImport("fusion.dll")]
        private static extern int CreateAssemblyCache(out IAssemblyCache ppAsmCache, int reserved);

        private static IAssemblyCache GetAssemblyCache()
        {
            IAssemblyCache assemblyCache;
            Marshal.ThrowExceptionForHR(CreateAssemblyCache(out assemblyCache, 0));
            return assemblyCache;
        }

        internal int InstallFileToGac(string assemblyPath)
        {
            // Force replaces an assembly of the same identity that is already in the GAC.
            return GetAssemblyCache().InstallAssembly((int)AssemblyCommitFlags.Force, assemblyPath, null) == 0 ? 0 : 1;
        }

        internal int UninstallFileFromGac(string assemblyName)
        {
            // S_FALSE, returned when no assembly of that name was installed, counts as a failure.
            AssemblyCacheUninstallDisposition disposition;
            return GetAssemblyCache().UninstallAssembly(0, assemblyName, null, out disposition) == 0 ? 0 : 1;
        }
    }
}
