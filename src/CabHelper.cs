using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ACLMInstaller
{
    /// <summary>
    /// Extracts a cabinet through SetupAPI's SetupIterateCabinet.
    /// </summary>
    internal class CabHelper
    {
        private const uint SPFILENOTIFY_FILEINCABINET = 0x00000011;
        private const uint NO_ERROR = 0;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct FILE_IN_CABINET_INFO
        {
            public string NameInCabinet;
            public uint FileSize;
            public uint Win32Error;
            public ushort DosDate;
            public ushort DosTime;
            public ushort DosAttribs;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string FullTargetName;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupIterateCabinet(string cabinetFile, uint reserved, PSP_FILE_CALLBACK msgHandler, uint context);

        /// <summary>
        /// Extracts every file of cabFile into destDir, which must end with a backslash. Throws
        /// when the cabinet cannot be read.
        /// </summary>
        internal static void Extract(string cabFile, string destDir)
        {
            PSP_FILE_CALLBACK callback = delegate(uint context, uint notification, IntPtr param1, IntPtr param2)
            {
                if (notification != SPFILENOTIFY_FILEINCABINET)
                {
                    return NO_ERROR;
                }

                FILE_IN_CABINET_INFO info = (FILE_IN_CABINET_INFO)Marshal.PtrToStructure(param1, typeof(FILE_IN_CABINET_INFO));
                info.FullTargetName = destDir + info.NameInCabinet;
                // fDeleteOld is false: NameInCabinet belongs to SetupAPI and must not be freed.
                Marshal.StructureToPtr(info, param1, false);
                return (uint)FILEOP.FILEOP_DOIT;
            };

            if (!SetupIterateCabinet(cabFile, 0, callback, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            GC.KeepAlive(callback);
        }
    }
}
