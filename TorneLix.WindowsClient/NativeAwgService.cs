using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace TorneLix.WindowsClient {
    internal static class NativeAwgService {
        internal const string Name = "TorneLixNativeBeta";

        [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machine, string database, uint access);
        [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr manager, string name, uint access);
        [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern IntPtr CreateService(IntPtr manager, string name, string displayName, uint access,
            uint serviceType, uint startType, uint errorControl, string binaryPath, string loadOrderGroup,
            IntPtr tagId, string dependencies, string account, string password);
        [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern bool ChangeServiceConfig(IntPtr service, uint serviceType, uint startType, uint errorControl,
            string binaryPath, string loadOrderGroup, IntPtr tagId, string dependencies, string account,
            string password, string displayName);
        [DllImport("advapi32.dll")]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// The native tunnel's folder in the machine-wide application data folder.
        /// </summary>
        internal static string Root {
            get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORNELIX Native");
            }
        }

        internal static string ProfilePath { get { return Path.Combine(Root, Name + ".conf"); } }

        internal static void EnsureRegistered() {
            // The tunnel service in the install folder, the running executable's own folder, runs
            // on the profile.
            string directory = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
            string binary = "\"" + Path.Combine(directory, "amneziawg.exe") + "\" /tunnelservice \"" + ProfilePath + "\"";
            // Access 1 | 2 is SC_MANAGER_CONNECT and SC_MANAGER_CREATE_SERVICE. 0x10 is
            // SERVICE_WIN32_OWN_PROCESS, 3 demand start, 1 normal error control, and 2 is
            // SERVICE_CHANGE_CONFIG.
            IntPtr manager = OpenSCManager(null, null, 1 | 2);
            if (manager == IntPtr.Zero) throw new Win32Exception();
            try {
                IntPtr service = OpenService(manager, Name, 2);
                if (service == IntPtr.Zero) {
                    int error = Marshal.GetLastWin32Error();
                    // 1060 is ERROR_SERVICE_DOES_NOT_EXIST. A null account means LocalSystem.
                    if (error != 1060) throw new Win32Exception(error);
                    service = CreateService(manager, Name, Name, 2, 0x10, 3, 1, binary, null, IntPtr.Zero, null, null, null);
                    if (service == IntPtr.Zero) throw new Win32Exception();
                    CloseServiceHandle(service);
                    return;
                }
                // An existing registration that points elsewhere is repaired.
                try {
                    if (!ChangeServiceConfig(service, 0x10, 3, 1, binary, null, IntPtr.Zero, null, null, null, null))
                        throw new Win32Exception();
                } finally { CloseServiceHandle(service); }
            } finally { CloseServiceHandle(manager); }
        }
    }
}
