using System.Runtime.InteropServices;

namespace ACLMInstaller
{
    /// <summary>
    /// Fusion's FUSION_INSTALL_REFERENCE, named by IAssemblyCache. DeployGAC passes null, so the
    /// assemblies it installs carry no install reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class InstallReference
    {
    }
}
