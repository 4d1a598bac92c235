/*
 * Finishes an update that was downloaded earlier. It checks the handoff arguments, the cache
 * folder and the install folder. It re-verifies the signed release metadata and the installer's
 * hash, waits for the calling application to exit, then runs the installer silently. On success it
 * relaunches the application and deletes the cached files. UpdateProtocol parses and verifies
 * releases. UpdateCache owns the per-download folders under ProgramData. UpdateDownload fills one
 * such folder with installer.exe and release.json. UpdateInstallPath rejects any path, ancestor or
 * file whose owner or access rules let accounts outside a fixed SID set write or take over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using TorneLix.WindowsClient;

internal static class UpdateRunner
{
    /// <summary>
    /// Set once from the fourth argument before any message is shown, so every Text call after that
    /// point picks one language.
    /// </summary>
    static bool russian = true;

    static string Text(string ru, string en)
    {
        return russian ? ru : en;
    }

    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        try
        {
            // Expects exactly four arguments: parent process id, parent start time in UTC ticks,
            // install folder as Base64 UTF-8, and "ru" or "en". Anything else ends in the generic
            // failure message, shown in Russian because the flag is still at its default.
            if (args.Length != 4 || args[3] != "ru" && args[3] != "en")
                throw new IOException("Invalid update handoff");
            russian = args[3] == "ru";
            // The runner executes from inside the cache folder it will install from. Validate
            // makes that folder a GUID-named child of UpdateCache.Root that passes the ACL checks.
            string cache = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            UpdateCache.Validate(cache);
            // With installed set to true, Check also walks every file and subfolder of the install
            // folder. It rejects a quote character, which keeps the quoted /DIR argument below
            // intact.
            string installDirectory = UpdateInstallPath.Check(
                Encoding.UTF8.GetString(Convert.FromBase64String(args[2])), true);
            string application = Path.Combine(installDirectory, "TorneLix.exe");
            if (!File.Exists(application)) throw new IOException("Installed application missing");

            UpdateRelease release;
            using (FileStream metadata = File.OpenRead(Path.Combine(cache, "release.json")))
            {
                // release.json holds the whole signed envelope, so the signature is checked again
                // here rather than trusting what the download step saw.
                release = UpdateProtocol.Parse(UpdateProtocol.ReadLimited(metadata, 131072));
            }
            // Only a strictly higher beta number proceeds. With CurrentCode 6, beta.6 is refused
            // and beta.7 is accepted.
            if (release.Code <= UpdateProtocol.CurrentCode) throw new IOException("Update is not newer");

            string installer = Path.Combine(cache, "installer.exe");
            // The stream stays open until the installer has exited. FileShare.Read stops other
            // openers from writing the file between the hash check and the launch.
            using (FileStream locked = File.Open(installer, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                UpdateProtocol.VerifyFile(locked, release);
                int parentId = int.Parse(args[0]);
                long parentStart = long.Parse(args[1]);
                Process parent = null;
                try
                {
                    // GetProcessById throws ArgumentException when no such process runs. In that
                    // case the parent has already exited and installation continues without
                    // waiting.
                    parent = Process.GetProcessById(parentId);
                }
                catch (ArgumentException) { }
                if (parent != null)
                {
                    using (parent)
                    {
                        // The start-time and image-path checks keep a reused process id from being
                        // mistaken for the application. A mismatch aborts before anything is
                        // installed.
                        if (parent.StartTime.ToUniversalTime().Ticks != parentStart ||
                            !String.Equals(parent.MainModule.FileName, application, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Invalid parent process");
                        // Waits at most 60 seconds so the installer never replaces files of a
                        // running application.
                        if (!parent.WaitForExit(60000))
                            throw new IOException("Application did not close; no installation started");
                    }
                }

                // The installer is told to report a pending reboot as exit code 3010. That value
                // is tested below.
                string arguments = "/SILENT /SP- /NORESTART /RESTARTEXITCODE=3010 /NOCLOSEAPPLICATIONS /NORESTARTAPPLICATIONS /ZARDOUPDATE=1 /LANG=" +
                    (russian ? "russian" : "english") + " /DIR=\"" + installDirectory + "\" /LOG=\"" +
                    Path.Combine(cache, "install.log") + "\"";
                var setupStart = new ProcessStartInfo(installer, arguments);
                setupStart.UseShellExecute = true;
                setupStart.WorkingDirectory = cache;
                int exitCode;
                using (Process setup = Process.Start(setupStart))
                {
                    if (setup == null) throw new IOException("Installer did not start");
                    setup.WaitForExit();
                    exitCode = setup.ExitCode;
                }
                // On a pending reboot the method returns early. It skips the relaunch and leaves
                // the cached files in place.
                if (exitCode == 3010)
                {
                    MessageBox.Show(Text("Для завершения обновления перезагрузите Windows.", "Restart Windows to finish updating."),
                        "TORNELIX", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                if (exitCode != 0) throw new IOException("Installer exit " + exitCode);
            }

            // Runs only after a zero exit code. The relaunch is started before the cleanup, so a
            // cleanup failure cannot block it.
            var relaunch = new ProcessStartInfo(application, "--update-complete");
            relaunch.UseShellExecute = true;
            relaunch.WorkingDirectory = installDirectory;
            Process.Start(relaunch);
            // Only the two files are deleted; the GUID folder remains. UpdateCache.Create removes
            // such folders once their last write time is over a day old.
            try
            {
                File.Delete(installer);
                File.Delete(Path.Combine(cache, "release.json"));
            }
            catch (IOException) { }
        }
        catch (Exception error)
        {
            // Any failure, including a wrong signature, hash or parent, ends here. Only the
            // exception type name is appended to the localized message.
            MessageBox.Show(Text("Обновление не завершено. Откройте TORNELIX снова и повторите обновление. Компьютер не будет перезагружен.",
                "Update did not finish. Reopen TORNELIX and try again. Windows will not restart.") + "\n\n" + error.GetType().Name,
                "TORNELIX", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
    }
}

namespace TorneLix.WindowsClient
{
    /// <summary>
    /// Holds one verified release. All fields are set by ParseWithKey after the signature has been
    /// checked.
    /// </summary>
    internal sealed class UpdateRelease
    {
        internal string Version;
        internal string Url;
        internal string Hash;
        /// <summary>
        /// The raw signed JSON as received. It is written to release.json so Main can verify it
        /// again independently.
        /// </summary>
        internal string Envelope;
        internal string[] Ru;
        internal string[] En;
        internal long Bytes;
        /// <summary>
        /// The numeric beta suffix of Version, for example 7 for "0.2.0-beta.7". It is used for the
        /// newer-than check.
        /// </summary>
        internal int Code;
    }

    /// <summary>
    /// Builds requests, reads bounded metadata, checks the RSA signature on release envelopes and
    /// checks installer files against the signed size and SHA-256.
    /// </summary>
    internal static class UpdateProtocol
    {
        internal const int CurrentCode = 6;
        internal const string ManifestUrl = "https://downloads.example/static/downloads/jalmelio-windows/latest.json";

        /// <summary>
        /// Requests bypass any proxy, refuse redirects, time out after 15 seconds for connecting
        /// and for each read, and never use the HTTP cache.
        /// </summary>
        internal static HttpWebRequest Request(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Proxy = null;
            request.AllowAutoRedirect = false;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return request;
        }

        /// <summary>
        /// Reads a whole stream into memory and decodes it as strict UTF-8, which throws on invalid
        /// byte sequences.
        /// </summary>
        internal static string ReadLimited(Stream input, int limit)
        {
            using (var memory = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The size is checked before the chunk is written. With a limit of 131072, 32
                    // full 4096-byte reads fit exactly, and any further byte throws.
                    if (memory.Length + read > limit) throw new IOException("Update metadata too large");
                    memory.Write(buffer, 0, read);
                }
                return new UTF8Encoding(false, true).GetString(memory.ToArray());
            }
        }

        /// <summary>
        /// Deserializes JSON with a length cap and a nesting limit of 12. It requires the top level
        /// to be an object; arrays or scalars throw.
        /// </summary>
        static Dictionary<string, object> Json(string text)
        {
            if (text.Length > 131072) throw new IOException("Invalid update metadata");
            var script = new JavaScriptSerializer();
            script.MaxJsonLength = 131072;
            script.RecursionLimit = 12;
            var root = script.DeserializeObject(text) as Dictionary<string, object>;
            if (root == null) throw new IOException("Invalid update metadata");
            return root;
        }

        /// <summary>
        /// A missing key and a non-string value, such as a number or null, both throw.
        /// </summary>
        static string Str(Dictionary<string, object> d, string key)
        {
            object value;
            if (!d.TryGetValue(key, out value) || !(value is string))
                throw new IOException("Missing update field");
            return (string)value;
        }

        /// <summary>
        /// Accepts an array of at most 10 strings of at most 600 characters each. An empty array is
        /// allowed; a non-string element throws.
        /// </summary>
        static string[] Notes(Dictionary<string, object> d, string key)
        {
            object value;
            if (!d.TryGetValue(key, out value)) throw new IOException("Missing release notes");
            object[] source = value as object[];
            if (source == null || source.Length > 10) throw new IOException("Invalid release notes");
            var result = new List<string>();
            foreach (object item in source)
            {
                string text = item as string;
                if (text == null || text.Length > 600) throw new IOException("Invalid release notes");
                result.Add(text);
            }
            return result.ToArray();
        }

        internal static UpdateRelease Parse(string envelope)
        {
            return ParseWithKey(envelope, UpdateKey.Xml);
        }

        /// <summary>
        /// The envelope is an object with Base64 "payload" and "signature" fields. The fields of
        /// the release are read only from the payload bytes after the signature over exactly those
        /// bytes verifies.
        /// </summary>
        static UpdateRelease ParseWithKey(string envelope, string publicKey)
        {
            var root = Json(envelope);
            byte[] payload = Convert.FromBase64String(Str(root, "payload"));
            byte[] signature = Convert.FromBase64String(Str(root, "signature"));
            // Both size limits are checked before any RSA work. The signature must be exactly 384
            // bytes.
            if (payload.Length > 32768 || signature.Length != 384)
                throw new IOException("Invalid update signature");

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey);
                // The signature is an RSA signature over SHA-256 of the payload bytes. The key is
                // an in-memory public key and is not stored in a key container.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new CryptographicException("Update signature mismatch");
            }

            string text = new UTF8Encoding(false, true).GetString(payload);
            var document = Json(text);
            var release = new UpdateRelease();
            release.Version = Str(document, "version");
            release.Url = Str(document, "url");
            release.Hash = Str(document, "sha256");
            release.Envelope = envelope;
            release.Ru = Notes(document, "changes_ru");
            release.En = Notes(document, "changes_en");
            // Allows only "0.2.0-beta." followed by 1 to 6 digits without a leading zero. That
            // keeps the int.Parse below in range and non-zero.
            if (!Regex.IsMatch(release.Version, @"\A0\.2\.0-beta\.[1-9][0-9]{0,5}\z"))
                throw new IOException("Invalid update version");
            // Takes the text after the last dot. For "0.2.0-beta.42" this gives Code 42.
            release.Code = int.Parse(release.Version.Substring(release.Version.LastIndexOf('.') + 1), CultureInfo.InvariantCulture);
            // Only lowercase hex is accepted, matching the exact form VerifyFile produces, because
            // the two are compared as ordinal strings.
            if (!Regex.IsMatch(release.Hash, @"\A[0-9a-f]{64}\z"))
                throw new IOException("Invalid update checksum");
            object bytes;
            // JavaScriptSerializer yields int or long for integer literals. A fractional or string
            // size is rejected.
            if (!document.TryGetValue("bytes", out bytes) || !(bytes is int || bytes is long))
                throw new IOException("Invalid update size");
            release.Bytes = Convert.ToInt64(bytes, CultureInfo.InvariantCulture);
            // Allows 1024 bytes up to 150 MiB (157286400 = 150 × 1048576).
            if (release.Bytes < 1024 || release.Bytes > 157286400)
                throw new IOException("Invalid update size");
            // The URL must equal the one derived from the signed version, so a payload cannot
            // point the download at another path.
            string expectedUrl = "https://downloads.example/static/downloads/jalmelio-windows/" + release.Version +
                "/TORNELIX-Windows-" + release.Version + "-Setup.exe";
            if (release.Url != expectedUrl) throw new IOException("Invalid update address");
            return release;
        }

        /// <summary>
        /// Checks the length first, then hashes the whole stream from the start. The position is
        /// reset to 0 afterwards so callers can keep using the stream.
        /// </summary>
        internal static void VerifyFile(Stream file, UpdateRelease release)
        {
            if (file.Length != release.Bytes) throw new IOException("Incomplete update");
            file.Position = 0;
            using (var sha = SHA256.Create())
            {
                // BitConverter renders bytes as "AB-CD-…". Removing dashes and lowering the case
                // gives the 64-character form stored in Hash.
                string actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                if (actual != release.Hash) throw new CryptographicException("Update checksum mismatch");
            }
            file.Position = 0;
        }
    }

    /// <summary>
    /// Manages per-download folders named by a GUID in "N" form, directly under one protected root.
    /// </summary>
    internal static class UpdateCache
    {
        /// <summary>
        /// The folder "TORNELIX Updates" under the CommonApplicationData folder (ProgramData on a
        /// standard Windows install).
        /// </summary>
        internal static string Root
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "TORNELIX Updates");
            }
        }

        /// <summary>
        /// When the root is first created, it gets an explicit ACL. That ACL is used only at
        /// creation; an existing root is only checked.
        /// </summary>
        internal static string Create()
        {
            if (!Directory.Exists(Root))
            {
                var security = new DirectorySecurity();
                // Protecting the ACL drops inherited entries. Only the two rules added below
                // apply, and they are inherited by every child.
                security.SetAccessRuleProtection(true, false);
                var owner = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                security.SetOwner(owner);
                foreach (SecurityIdentifier sid in new[] {
                    owner, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
                {
                    security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                }
                Directory.CreateDirectory(Root, security);
            }
            // Even a root that already exists must pass the owner and ACL checks, including a
            // recursive walk of everything under it.
            UpdateInstallPath.Check(Root, true);
            // Prunes stale download folders by last write time older than one day. Non-GUID
            // entries are left alone.
            foreach (string path in Directory.GetDirectories(Root))
            {
                Guid parsed;
                if (Guid.TryParseExact(Path.GetFileName(path), "N", out parsed) &&
                    Directory.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddDays(-1))
                    Remove(path);
            }
            // A fresh GUID name gives each download its own folder, so concurrent or leftover
            // downloads never share files.
            string directory = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            Validate(directory);
            return directory;
        }

        /// <summary>
        /// Accepts only a direct child of Root whose name parses as a GUID in "N" form, compared
        /// case-insensitively. It then applies the full installed-path checks.
        /// </summary>
        internal static void Validate(string path)
        {
            string trimmed = Path.GetFullPath(path).TrimEnd('\\');
            Guid id;
            if (!String.Equals(Path.GetDirectoryName(trimmed), Root, StringComparison.OrdinalIgnoreCase) ||
                !Guid.TryParseExact(Path.GetFileName(trimmed), "N", out id))
                throw new IOException("Invalid update cache");
            UpdateInstallPath.Check(trimmed, true);
        }

        /// <summary>
        /// Validation runs first, so only folders Validate accepts are ever deleted recursively. IO
        /// and access errors are swallowed, leaving the folder for a later prune.
        /// </summary>
        internal static void Remove(string path)
        {
            try
            {
                Validate(path);
                Directory.Delete(path, true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Downloads one release into a new cache folder and verifies it there. It can be cancelled
    /// from another thread.
    /// </summary>
    internal sealed class UpdateDownload
    {
        readonly Func<string, HttpWebRequest> requestFactory;
        /// <summary>
        /// Volatile because Cancel sets it from a different thread than Run reads it on.
        /// </summary>
        volatile bool cancelled;
        HttpWebRequest request;

        internal UpdateDownload() : this(UpdateProtocol.Request) { }

        internal UpdateDownload(Func<string, HttpWebRequest> factory)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            requestFactory = factory;
        }

        /// <summary>
        /// Copies the field to a local first. Run's finally block may null the field at the same
        /// moment, and the local avoids dereferencing null.
        /// </summary>
        internal void Cancel()
        {
            cancelled = true;
            HttpWebRequest current = request;
            if (current != null) current.Abort();
        }

        /// <summary>
        /// Returns the cache folder path after installer.exe and release.json are both in place. On
        /// any failure the folder is removed and the exception is rethrown.
        /// </summary>
        internal string Run(UpdateRelease release, Action<long> progress)
        {
            // Create runs outside the try block, so a failure there has no folder to clean up.
            string directory = UpdateCache.Create();
            try
            {
                if (cancelled) throw new OperationCanceledException();
                var drive = new DriveInfo(Path.GetPathRoot(directory));
                // Requires three times the installer size plus 50 MiB free. For a 100 MiB
                // installer that is 350 MiB.
                if (drive.AvailableFreeSpace < release.Bytes * 3 + 50 * 1048576)
                    throw new IOException("Insufficient disk space");
                string partial = Path.Combine(directory, "installer.part");
                request = requestFactory(release.Url);
                if (cancelled) throw new OperationCanceledException();
                DateTime deadline = DateTime.UtcNow.AddMinutes(10);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Only a plain 200 is accepted. A missing length (-1) passes here; the running
                    // total and VerifyFile enforce the exact size.
                    if (response.StatusCode != HttpStatusCode.OK ||
                        (response.ContentLength >= 0 && response.ContentLength != release.Bytes))
                        throw new IOException("Invalid download response");
                    using (Stream source = response.GetResponseStream())
                    using (var destination = new FileStream(partial, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                    {
                        byte[] buffer = new byte[65536];
                        int read;
                        long total = 0;
                        // MinValue makes the first chunk report progress at once. Later reports
                        // are spaced at least 150 ms apart.
                        DateTime nextProgress = DateTime.MinValue;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Cancellation and the 10-minute overall deadline are checked after
                            // each read, before its bytes are written.
                            if (cancelled) throw new OperationCanceledException();
                            if (DateTime.UtcNow > deadline) throw new IOException("Download timed out");
                            total += read;
                            // Stops as soon as the running total passes the signed size, instead
                            // of writing an oversized file.
                            if (total > release.Bytes) throw new IOException("Download exceeds expected size");
                            destination.Write(buffer, 0, read);
                            if (DateTime.UtcNow >= nextProgress)
                            {
                                progress(total);
                                nextProgress = DateTime.UtcNow.AddMilliseconds(150);
                            }
                        }
                        if (cancelled) throw new OperationCanceledException();
                        // Flushes to disk before hashing. The same handle is read back for
                        // hashing, which is why it was opened ReadWrite.
                        destination.Flush(true);
                        UpdateProtocol.VerifyFile(destination, release);
                        progress(total);
                    }
                }
                // The file gets the name Main looks for only after it matches the signed hash. Any
                // interrupted download is left as installer.part.
                File.Move(partial, Path.Combine(directory, "installer.exe"));
                File.WriteAllText(Path.Combine(directory, "release.json"), release.Envelope, new UTF8Encoding(false));
                return directory;
            }
            catch
            {
                // If cancellation was requested, any resulting error, such as the one from an
                // aborted request, becomes OperationCanceledException.
                UpdateCache.Remove(directory);
                if (cancelled) throw new OperationCanceledException();
                throw;
            }
            finally
            {
                // Clears the request so a later Cancel has nothing to abort.
                request = null;
            }
        }
    }
}

/// <summary>
/// Checks that a directory, every ancestor and (optionally) all contents grant write-like rights
/// only to three fixed SIDs. It also rejects UNC paths, non-NTFS or non-fixed drives, and reparse
/// points.
/// </summary>
internal static class UpdateInstallPath
{
    /// <summary>
    /// Rights that would let another account change, delete, re-permission or take ownership of an
    /// entry.
    /// </summary>
    static readonly FileSystemRights Writes =
        FileSystemRights.WriteData | FileSystemRights.AppendData |
        FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles |
        FileSystemRights.WriteAttributes | FileSystemRights.Delete |
        FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    static bool Trusted(SecurityIdentifier sid)
    {
        string value = sid.Value;
        return value == "S-1-5-18" || value == "S-1-5-32-544" ||
            value == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
    }

    /// <summary>
    /// Allow rules for SIDs outside the fixed set fail the check if they grant any of the given
    /// rights. Deny rules are ignored. When inheritedTarget is set, the folder does not exist yet,
    /// so the existing ancestor's rules that a new subfolder would inherit are checked instead.
    /// </summary>
    static void Acl(FileSystemSecurity acl, FileSystemRights rights, bool inheritedTarget)
    {
        // The owner is checked only for objects that exist, since a folder not yet created has no
        // owner.
        if (!inheritedTarget && !Trusted((SecurityIdentifier)acl.GetOwner(typeof(SecurityIdentifier))))
            throw new IOException("Installation path has an untrusted owner");
        // Explicit and inherited rules are both read, so a permissive rule coming from a parent is
        // caught too.
        foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType != AccessControlType.Allow || Trusted((SecurityIdentifier)rule.IdentityReference))
                continue;
            // For a future child only container-inheritable rules matter. For the object itself,
            // inherit-only rules do not apply and are skipped.
            if (inheritedTarget)
            {
                if ((rule.InheritanceFlags & InheritanceFlags.ContainerInherit) == 0) continue;
            }
            else if ((rule.PropagationFlags & PropagationFlags.InheritOnly) != 0)
                continue;
            if ((rule.FileSystemRights & rights) != 0)
                throw new IOException("Installation path permits non-administrator writes");
        }
    }

    /// <summary>
    /// Returns the full path without a trailing separator. installed requires the folder to exist
    /// and also checks everything inside it.
    /// </summary>
    internal static string Check(string path, bool installed)
    {
        string trimmed = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        string root = Path.GetPathRoot(trimmed);
        // Rejects UNC paths, quote characters, a bare drive root (for "C:\" the trimmed "C:" is no
        // longer than its root), and any colon after the root, such as a stream name.
        if (trimmed.StartsWith(@"\\") || trimmed.IndexOf('"') >= 0 || trimmed.Length <= root.Length ||
            trimmed.Substring(root.Length).Contains(":"))
            throw new IOException("Invalid installation path");
        var drive = new DriveInfo(root);
        // Only local fixed NTFS drives qualify, since the checks read NTFS ACLs.
        if (drive.DriveType != DriveType.Fixed || !drive.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
            throw new IOException("A local NTFS drive is required");
        if (File.Exists(trimmed)) throw new IOException("Installation path is a file");
        var target = new DirectoryInfo(trimmed);
        // Climbs to the nearest existing folder. A drive root that passed the DriveInfo checks
        // ends the loop.
        var existing = target;
        while (!existing.Exists) existing = existing.Parent;
        if (installed && !target.Exists) throw new IOException("Installation folder is missing");
        if (target.Exists) Acl(target.GetAccessControl(), Writes, false);
        else Acl(existing.GetAccessControl(), Writes, true);
        // Each existing ancestor up to the drive root must not be a reparse point. It must not let
        // another account delete children, change permissions or take ownership, since that would
        // allow a folder on the path to be replaced.
        for (DirectoryInfo current = existing; current != null; current = current.Parent)
        {
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Reparse points are not allowed");
            Acl(current.GetAccessControl(), FileSystemRights.DeleteSubdirectoriesAndFiles |
                FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership, false);
        }
        if (installed) CheckContents(target);
        return trimmed;
    }

    /// <summary>
    /// Recurses through every file and subfolder. A reparse point is rejected before descending, so
    /// links are never followed.
    /// </summary>
    static void CheckContents(DirectoryInfo directory)
    {
        foreach (FileSystemInfo entry in directory.GetFileSystemInfos())
        {
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Reparse points are not allowed");
            var child = entry as DirectoryInfo;
            if (child != null)
            {
                Acl(child.GetAccessControl(), Writes, false);
                CheckContents(child);
            }
            else Acl(((FileInfo)entry).GetAccessControl(), Writes, false);
        }
    }
}
