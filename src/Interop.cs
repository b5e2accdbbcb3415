/*
 * Declares the COM interfaces, structures and enumerations used to call the native assembly cache
 * and to walk cabinet files through a callback. The interfaces carry fixed GUIDs and are declared
 * as IUnknown-based, so the runtime calls their methods by position in the declared order. Every
 * method uses PreserveSig, so each returns its raw HRESULT as an int, and callers must test that
 * value instead of catching exceptions.
 */
using System;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace ACLMInstaller
{
    /// <summary>
    /// Field order and sizes must match the native structure exactly. currentAssemblyPath is
    /// marshalled as a pointer to a wide-character buffer whose length goes in cchBuf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct AssemblyInfo
    {
        public int cbAssemblyInfo;
        public int assemblyFlags;
        public long assemblySizeInKB;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string currentAssemblyPath;
        public int cchBuf; // size of path buf.
    }

    [ComImport]
    [Guid("CD193BC0-B4BC-11d2-9833-00C04FC31D2E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAssemblyName
    {
        /// <summary>
        /// Methods are reached by vtable position, so none of them may be removed or reordered.
        /// </summary>
        [PreserveSig]
        int SetProperty(
            int PropertyId,
            IntPtr pvProperty,
            int cbProperty);

        [PreserveSig]
        int GetProperty(
            int PropertyId,
            IntPtr pvProperty,
            ref int pcbProperty);

        [PreserveSig]
        int Finalize();

        [PreserveSig]
        int GetDisplayName(
            StringBuilder pDisplayName,
            ref int pccDisplayName,
            int displayFlags);

        /// <summary>
        /// Placeholder that holds a vtable slot, so GetName and the methods after it land at the
        /// right positions.
        /// </summary>
        [PreserveSig]
        int Reserved(
            ref Guid guid,
            Object obj1,
            Object obj2,
            String string1,
            Int64 llFlags,
            IntPtr pvReserved,
            int cbReserved,
            out IntPtr ppv);

        [PreserveSig]
        int GetName(
            ref int pccBuffer,
            StringBuilder pwzName);

        [PreserveSig]
        int GetVersion(
            out int versionHi,
            out int versionLow);

        [PreserveSig]
        int IsEqual(
            IAssemblyName pAsmName,
            int cmpFlags);

        [PreserveSig]
        int Clone(
            out IAssemblyName pAsmName);
    }

    public enum AssemblyCommitFlags
    {
        /// <summary>
        /// Force takes the implicit value 2, one above Default.
        /// </summary>
        Default = 1,
        /// <summary>
        /// This option will replace existing assemblies.
        /// </summary>
        Force
    }

    /// <summary>
    /// Marked as flags but defines only GAC, with value 2.
    /// </summary>
    [Flags]
    internal enum AssemblyCacheFlags
    {
        // Flags for displayName
        GAC = 2
    }

    [Flags]
    internal enum AssemblyNameDisplayFlags
    {
        VERSION = 0x00000001,
        CULTURE = 0x00000002,
        PUBLIC_KEY_TOKEN = 0x00000004,
        PROCESSORARCHITECTURE = 0x00000020,
        RETARGETABLE = 0x00000080,
        /// <summary>
        /// Combines all five flags: 0x01 | 0x02 | 0x04 | 0x20 | 0x80 gives 0xA7.
        /// </summary>
        ALL = VERSION | CULTURE | PUBLIC_KEY_TOKEN | PROCESSORARCHITECTURE | RETARGETABLE
    };

    internal enum CreateAssemblyNameObjectFlags
    {
        CANOF_DEFAULT = 0,
        CANOF_PARSE_DISPLAY_NAME = 1
    }

    /// <summary>
    /// Values reported through the out parameter of IAssemblyCache.UninstallAssembly, alongside its
    /// returned HRESULT.
    /// </summary>
    public enum AssemblyCacheUninstallDisposition
    {
        Unknown = 0,
        Uninstalled = 1,
        StillInUse = 2,
        AlreadyUninstalled = 3,
        DeletePending = 4,
        HasInstallReference = 5,
        ReferenceNotFound = 6
    }

    /// <summary>
    /// Values a cabinet callback returns to abort the walk, process the current file, or skip it.
    /// </summary>
    internal enum FILEOP : uint
    {
        FILEOP_ABORT = 0,
        FILEOP_DOIT = 1,
        FILEOP_SKIP = 2
    }
    /// <summary>
    /// Callback signature for cabinet iteration. Context and notification are unsigned 32-bit
    /// values, and the two pointers carry data whose meaning depends on the notification.
    /// </summary>
    internal delegate uint PSP_FILE_CALLBACK(
       [In()] uint context,
       [In()] uint notification,
       [In()] IntPtr param1,
       [In()] IntPtr param2
    );

    internal enum SetupIterateCabinetAction : uint
    {
        /// <summary>
        /// Iterate Cabinet
        /// </summary>
        Iterate = 0,
        /// <summary>
        /// Extract Source Files
        /// </summary>
        Extract = 1
    }

    [ComImport]
    [Guid("21b8916c-f28e-11d2-a473-00c04f8ef448")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAssemblyEnum
    {
        [PreserveSig]
        int GetNextAssembly(IntPtr pvReserved, out IAssemblyName ppName, int flags);

        [PreserveSig]
        int Reset();

        [PreserveSig]
        int Clone(out IAssemblyEnum ppEnum);
    }

    [ComImport]
    [Guid("56b1a988-7c0c-4aa2-8639-c3eb5a90226f")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IInstallReferenceEnum
    {
        [PreserveSig]
        int GetNextInstallReferenceItem(out IInstallReferenceItem ppRefItem, Int32 flags, IntPtr pvReserced);
    }

    [ComImport]
    [Guid("582dac66-e678-449f-aba6-6faaec8a9394")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IInstallReferenceItem
    {
        [PreserveSig]
        int GetReference(out IntPtr pRefData, Int32 flags, IntPtr pvReserced);
    }

    [ComImport]
    [Guid("e707dcde-d1cd-11d2-bab9-00c04f8eceae")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAssemblyCache
    {
        [PreserveSig]
        int UninstallAssembly(
            Int32 flags,
            [MarshalAs(UnmanagedType.LPWStr)] string assemblyName,
            InstallReference refData,
            out AssemblyCacheUninstallDisposition disposition);

        [PreserveSig]
        int QueryAssemblyInfo(
            Int32 flags,
            [MarshalAs(UnmanagedType.LPWStr)] string assemblyName,
            ref AssemblyInfo assemblyInfo);

        /// <summary>
        /// This Reserved overload and the next one fill the slots before InstallAssembly, so
        /// InstallAssembly is called at its native position.
        /// </summary>
        [PreserveSig]
        int Reserved(int flags, IntPtr pvReserved, out Object ppAsmItem,
            [MarshalAs(UnmanagedType.LPWStr)] string assemblyName);

        [PreserveSig]
        int Reserved(out Object ppAsmScavenger);

        [PreserveSig]
        int InstallAssembly(
            Int32 flags,
            [MarshalAs(UnmanagedType.LPWStr)] string assemblyFilePath,
            InstallReference refData);
    }
}
