/*
 * Holds the install-time maintenance entry point and the checks it relies on for a native service.
 * BuildInfo maps an architecture and bundled file name to a fixed expected hash string.
 * VpnConflict lists adapters that are up, have a usable IPv4 address and look like a VPN by name
 * or description. InstallMaintenance.Main reads one mode argument, validates the folder the
 * executable runs from, then registers, stops or unregisters the service and deletes its profile
 * file. InstallPath verifies that a folder sits on a local NTFS drive, has no reparse points, and
 * is owned and writable only by LocalSystem, Administrators or one fixed service SID.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using TorneLix.WindowsClient;

namespace TorneLix.WindowsClient {
    internal static class BuildInfo {
        internal const string Version = "0.2.0-beta.6";
        /// <summary>
        /// Returns the same hash for geosite.dat on every architecture. Any other file is looked up
        /// by an "arch/file" key such as "x64/wintun.dll". An unknown pair, including an unlisted
        /// architecture, throws rather than returning null.
        /// </summary>
        internal static string Hash(string arch, string fileName) {
            if (fileName == "geosite.dat")
                return "8d401b06cde720cdfa9eb0e03751cc73ded08c6d53fa80f92d3f24798382eb92";
            switch (arch + "/" + fileName) {
                case "x64/mihomo.exe": return "cf894375dbc00ab6708c1314ac35bbd29059f4c37f315353aaca7f1a9c566de6";
                case "x86/mihomo.exe": return "a9dd8ad85b1f6f0206cef4b11a3094bf42ac1fb07e99ed88b2cb6b8932e54ac4";
                case "arm64/mihomo.exe": return "27a3132a81a53d41a027b2844b994f3f8eb08f9435e9b339c5507b37b5c548df";
                case "x64/wintun.dll": return "e5da8447dc2c320edc0fc52fa01885c103de8c118481f683643cacc3220dafce";
                case "x86/wintun.dll": return "d694fa46ab4cfebcb2632d094c7aa97278eef2f8052438621766d863ae98a931";
                case "arm64/wintun.dll": return "f7ba89005544be9d85231a9e0d5f23b2d15b3311667e2dad0debd344918a3f80";
                default: throw new InvalidOperationException("Unknown bundled asset");
            }
        }
    }

    internal static class VpnConflict {
        /// <summary>
        /// An adapter qualifies only when it is up, has a usable IPv4 address, and is not named
        /// TorneLix or TorneLixNative in any case. Its lowercased name plus description must also
        /// contain one of the markers. Because of the generic "vpn" marker, a description such as
        /// "Corporate VPN Adapter" counts.
        /// </summary>
        internal static bool IsCandidate(string name, string description, bool up, bool addressed) {
            if (!up || !addressed || string.Equals(name, "TorneLix", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "TorneLixNative", StringComparison.OrdinalIgnoreCase)) return false;
            // A null name or description becomes empty, so nulls never throw here.
            string text = ((name ?? "") + " " + (description ?? "")).ToLowerInvariant();
            foreach (string marker in new[] {"wireguard", "amnezia", "wintun", "openvpn",
                    "tap-windows", "tailscale", "zerotier", "nordlynx", "protonvpn",
                    "mullvad", "surfshark", "outline", "vpn"})
                if (text.Contains(marker)) return true;
            return false;
        }

        // Reports names only; never returns the raw connection metadata.
        internal static string[] Find() {
            var result = new List<string>();
            try {
                foreach (NetworkInterface card in NetworkInterface.GetAllNetworkInterfaces()) {
                    // This adapter name is skipped outright, before its addresses are read.
                    if (card.Name.Equals("TorneLixNativeBeta", StringComparison.OrdinalIgnoreCase)) continue;
                    bool addressed = false;
                    foreach (var address in card.GetIPProperties().UnicastAddresses) {
                        byte[] bytes = address.Address.GetAddressBytes();
                        if (address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                            bytes[0] != 127 && bytes[0] != 0 && (bytes[0] != 169 || bytes[1] != 254))
                            addressed = true;
                    }
                    // The adapter named "TorneLix" is reported when up and addressed, even though
                    // IsCandidate excludes it.
                    bool own = card.Name.Equals("TorneLix", StringComparison.OrdinalIgnoreCase) &&
                        card.OperationalStatus == OperationalStatus.Up && addressed;
                    if (own || IsCandidate(card.Name, card.Description,
                        card.OperationalStatus == OperationalStatus.Up, addressed)) {
                        // Labels are cut to 100 characters before CR and LF become spaces, so each
                        // reported name is one line, and a duplicate label is kept once.
                        string label = card.Name;
                        if (label.Length > 100) label = label.Substring(0, 100);
                        label = label.Replace("\r", " ").Replace("\n", " ");
                        if (!result.Contains(label)) result.Add(label);
                        // Stops scanning adapters once eight names are collected.
                        if (result.Count == 8) break;
                    }
                }
            } catch (NetworkInformationException) { }
            // If enumeration throws NetworkInformationException, the names gathered before the
            // failure are still returned.
            return result.ToArray();
        }
    }
}

/// <summary>
/// The exit code is the result: 0 on success, 2 on bad arguments, and 1 on any exception, in which
/// case only the exception type name goes to standard error.
/// </summary>
internal static class InstallMaintenance {
    /// <summary>
    /// These Service Control Manager calls delete the service registration. SetLastError lets
    /// Win32Exception pick up the failing call's error code.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string machine, string database, uint access);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr manager, string name, uint access);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError=true)]
    private static extern bool DeleteService(IntPtr service);
    [System.Runtime.InteropServices.DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr handle);

    static int Main(string[] args) {
        try {
            // --check-target validates an arbitrary path as a target not yet installed (installed
            // false) and returns 0 when nothing throws.
            if (args.Length == 2 && args[0] == "--check-target") {
                UpdateInstallPath.Check(args[1], false);
                return 0;
            }
            if (args.Length != 1) return 2;
            string mode = args[0];
            if (mode != "--register" && mode != "--prepare-update" && mode != "--uninstall") return 2;
            // The executable's own folder, normalized and without a trailing separator, is the
            // installation being maintained. It must pass the installed check, and neither it nor
            // any ancestor may be a reparse point.
            string directory = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
            UpdateInstallPath.Check(directory, true);
            for (DirectoryInfo walk = new DirectoryInfo(directory); walk != null; walk = walk.Parent)
                if ((walk.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Unsafe installation path");
            if (mode == "--register") { NativeAwgService.EnsureRegistered(); return 0; }

            // Registry.GetValue returns null when the key or its ImagePath value is absent, so the
            // stop and removal steps run only for a registered service.
            const string service = "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\" + NativeAwgService.Name;
            if (Microsoft.Win32.Registry.GetValue(service, "ImagePath", null) != null) {
                // EnsureRegistered runs before the stop in both --prepare-update and --uninstall.
                NativeAwgService.EnsureRegistered();
                using (var controller = new ServiceController(NativeAwgService.Name)) {
                    if (controller.Status != ServiceControllerStatus.Stopped) {
                        // Stop is skipped when the service is already stopping, but both cases
                        // wait up to 20 seconds. A timeout throws, so Main returns 1 before the
                        // registration or profile is touched.
                        if (controller.Status != ServiceControllerStatus.StopPending) controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                    }
                }
                // Only --uninstall deletes the registration; --prepare-update leaves the stopped
                // service registered.
                if (mode == "--uninstall") RemoveRegistration();
            }
            // Both --prepare-update and --uninstall delete the profile. The delete is refused if
            // the Root folder, any of its ancestors or the file itself is a reparse point.
            if (File.Exists(NativeAwgService.ProfilePath)) {
                for (DirectoryInfo walk = new DirectoryInfo(NativeAwgService.Root); walk != null; walk = walk.Parent)
                    if ((walk.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Unsafe profile path");
                if ((File.GetAttributes(NativeAwgService.ProfilePath) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Unsafe profile file");
                File.Delete(NativeAwgService.ProfilePath);
            }
            return 0;
        } catch (Exception ex) {
            Console.Error.WriteLine("Native service maintenance failed: " + ex.GetType().Name);
            return 1;
        }
    }

    /// <summary>
    /// Opens the Service Control Manager with connect access (1) and the service with the standard
    /// DELETE right (0x10000), then marks the service for deletion. Any failed step throws
    /// Win32Exception with the last error. The finally blocks close the service handle before the
    /// manager handle.
    /// </summary>
    private static void RemoveRegistration() {
        IntPtr manager = OpenSCManager(null, null, 1);
        if (manager == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
        try {
            IntPtr service = OpenService(manager, NativeAwgService.Name, 0x10000);
            if (service == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
            try { if (!DeleteService(service)) throw new System.ComponentModel.Win32Exception(); }
            finally { CloseServiceHandle(service); }
        } finally { CloseServiceHandle(manager); }
    }
}

internal static class InstallPath {
    /// <summary>
    /// Rights treated as write access to a folder or file; granting any of them to an untrusted
    /// identity fails the check.
    /// </summary>
    private static readonly FileSystemRights Writes = FileSystemRights.WriteData |
        FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes |
        FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes |
        FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    /// <summary>
    /// Accepts LocalSystem (S-1-5-18), the built-in Administrators group (S-1-5-32-544) and one
    /// fixed service SID; every other identity is untrusted.
    /// </summary>
    private static bool Trusted(SecurityIdentifier sid) {
        string value = sid.Value;
        return value == "S-1-5-18" || value == "S-1-5-32-544" ||
               value == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
    }

    /// <summary>
    /// Throws if the owner is untrusted, or if any allow rule, explicit or inherited, gives an
    /// untrusted identity any of the given rights; deny rules are ignored. With inheritedTarget
    /// set, the ACL belongs to an existing ancestor of a folder still to be created. The owner is
    /// then not checked, and only container-inheritable rules count, because those are what the new
    /// folder would receive. Otherwise inherit-only rules are skipped, because they do not apply to
    /// the object itself.
    /// </summary>
    private static void Acl(FileSystemSecurity acl, FileSystemRights rights, bool inheritedTarget) {
        if (!inheritedTarget && !Trusted((SecurityIdentifier)acl.GetOwner(typeof(SecurityIdentifier))))
            throw new IOException("Installation path has an untrusted owner");
        foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
            if (rule.AccessControlType != AccessControlType.Allow ||
                Trusted((SecurityIdentifier)rule.IdentityReference)) continue;
            if (inheritedTarget) {
                if ((rule.InheritanceFlags & InheritanceFlags.ContainerInherit) == 0) continue;
            } else if ((rule.PropagationFlags & PropagationFlags.InheritOnly) != 0) {
                continue;
            }
            if ((rule.FileSystemRights & rights) != 0)
                throw new IOException("Installation path permits non-administrator writes");
        }
    }

    internal static string Check(string path, bool installed) {
        // For example, "D:\Apps\TorneLix\" becomes "D:\Apps\TorneLix" with root "D:\". UNC paths,
        // quotes, a drive root itself and any colon after the root, such as a stream suffix, are
        // rejected.
        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        string root = Path.GetPathRoot(full);
        if (full.StartsWith(@"\\") || full.IndexOf('"') >= 0 || full.Length <= root.Length ||
            full.Substring(root.Length).Contains(":")) throw new IOException("Invalid installation path");
        var drive = new DriveInfo(root);
        if (drive.DriveType != DriveType.Fixed || !drive.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
            throw new IOException("A local NTFS drive is required");
        if (File.Exists(full)) throw new IOException("Installation path is a file");
        var target = new DirectoryInfo(full);
        // Walks up to the nearest folder that exists; the drive root exists once the drive check
        // passes, so the loop stops there at the latest.
        DirectoryInfo existing = target;
        while (!existing.Exists) existing = existing.Parent;
        if (installed && !target.Exists) throw new IOException("Installation folder is missing");
        // An existing target is checked for full write rights, while a missing one is judged by
        // the inheritable rules of its nearest existing ancestor.
        if (target.Exists) Acl(target.GetAccessControl(), Writes, false);
        else Acl(existing.GetAccessControl(), Writes, true);
        // Every existing folder from that ancestor up to the root must not be a reparse point and
        // must have a trusted owner. None may let others delete children, change permissions or
        // take ownership, since any of these would let them replace or re-permission the folders
        // below.
        for (DirectoryInfo walk = existing; walk != null; walk = walk.Parent) {
            if ((walk.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Reparse points are not allowed");
            Acl(walk.GetAccessControl(), FileSystemRights.DeleteSubdirectoriesAndFiles |
                FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership, false);
        }
        // An installed folder also has every file and subfolder checked, and the normalized path
        // is returned to the caller.
        if (installed) CheckContents(target);
        return full;
    }

    /// <summary>
    /// Recurses depth-first through the whole tree and throws on any reparse point, untrusted owner
    /// or untrusted write right found anywhere in it.
    /// </summary>
    private static void CheckContents(DirectoryInfo directory) {
        foreach (FileSystemInfo info in directory.GetFileSystemInfos()) {
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Reparse points are not allowed");
            var child = info as DirectoryInfo;
            if (child != null) {
                Acl(child.GetAccessControl(), Writes, false);
                CheckContents(child);
            } else {
                Acl(((FileInfo)info).GetAccessControl(), Writes, false);
            }
        }
    }
}
