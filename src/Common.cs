/*
 * Shared data model and helpers. FolderEntry, AppConfig and AuthData are DataContract shapes that
 * Json stores at the locations in Paths. Password turns an admin password into a salted
 * PBKDF2-SHA256 record and checks it later. AclLocker locks a folder by adding an inheritable Deny
 * rule for Everyone and unlocks it by removing that rule, after Privileges enables backup and
 * restore rights. PathUtil normalizes paths to a lower-case form, mapping drive letters to UNC, so
 * IsUnder can compare them, with UNC hosts matched by name or by cached DNS addresses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace FolderLock
{
    [DataContract]
    public class FolderEntry
    {
        [DataMember] public string Path;
        [DataMember] public bool IsNetwork;
        [DataMember] public bool Locked;
    }

    [DataContract]
    public class AppConfig
    {
        /// <summary>
        /// The initializer only applies to objects made with new; DataContractJsonSerializer does
        /// not run field initializers, so a deserialized config without this member has it null.
        /// </summary>
        [DataMember] public List<FolderEntry> Folders = new List<FolderEntry>();
    }

    [DataContract]
    public class AuthData
    {
        [DataMember] public string Salt;
        [DataMember] public string Hash;
        /// <summary>
        /// Stored with each record so Verify derives with the same count the hash was made with.
        /// </summary>
        [DataMember] public int Iterations;
    }

    public static class Paths
    {
        public const string TaskName = "FolderLock Agent";
        /// <summary>
        /// CommonApplicationData is machine-wide, so every user account reads the same config and
        /// auth files.
        /// </summary>
        public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FolderLock");
        public static readonly string ConfigFile = Path.Combine(DataDir, "config.json");
        public static readonly string AuthDir = Path.Combine(DataDir, "auth");
        public static readonly string AuthFile = Path.Combine(AuthDir, "auth.json");
        public static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "FolderLock");
    }

    public static class Json
    {
        public static T Read<T>(string file) where T : class
        {
            // These share flags allow the read while another handle has the file open for writing
            // or deletion.
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
                return (T)ser.ReadObject(fs);
            }
        }

        public static void Write<T>(string file, T obj)
        {
            // Writes a sibling .tmp file first and then swaps it in, so an interrupted write
            // leaves the previous file in place; FileMode.Create overwrites a leftover .tmp.
            string tmp = file + ".tmp";
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
                ser.WriteObject(fs, obj);
            }
            // File.Replace needs an existing target, and with a null backup path the old content
            // is discarded; the first save uses Move instead.
            if (File.Exists(file)) File.Replace(tmp, file, null);
            else File.Move(tmp, file);
        }
    }

    public static class Password
    {
        public static AuthData Create(string password)
        {
            byte[] salt = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            // Salt and hash are stored as Base64 so they fit in JSON strings.
            AuthData a = new AuthData { Salt = Convert.ToBase64String(salt), Iterations = 200000 };
            a.Hash = Convert.ToBase64String(Derive(password, salt, a.Iterations));
            return a;
        }

        public static bool Verify(string password, AuthData a)
        {
            if (a == null || password == null) return false;
            // A malformed Base64 Hash or Salt throws FormatException here instead of returning
            // false.
            byte[] want = Convert.FromBase64String(a.Hash);
            byte[] got = Derive(password, Convert.FromBase64String(a.Salt), a.Iterations);
            // Starts nonzero when the lengths differ, then ORs in every byte difference without
            // stopping early. Example: two equal 32-byte arrays give 0, and one differing bit
            // anywhere makes the result nonzero.
            int diff = want.Length ^ got.Length;
            for (int i = 0; i < Math.Min(want.Length, got.Length); i++) diff |= want[i] ^ got[i];
            return diff == 0;
        }

        private static byte[] Derive(string pw, byte[] salt, int it)
        {
            // PBKDF2 with HMAC-SHA256, taking 32 bytes, the SHA-256 output size.
            using (Rfc2898DeriveBytes d = new Rfc2898DeriveBytes(pw, salt, it, HashAlgorithmName.SHA256))
                return d.GetBytes(32);
        }
    }

    public static class AclLocker
    {
        /// <summary>
        /// Denies reading, writing and deleting of contents and attributes. ReadPermissions,
        /// ChangePermissions and TakeOwnership are not in the set, so the ACL stays readable and
        /// writable for Unlock.
        /// </summary>
        public const FileSystemRights DenyRights =
              FileSystemRights.ReadData
            | FileSystemRights.WriteData
            | FileSystemRights.AppendData
            | FileSystemRights.ReadExtendedAttributes
            | FileSystemRights.WriteExtendedAttributes
            | FileSystemRights.ExecuteFile
            | FileSystemRights.DeleteSubdirectoriesAndFiles
            | FileSystemRights.WriteAttributes
            | FileSystemRights.Delete;

        private static FileSystemAccessRule Rule()
        {
            SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // The Everyone SID with container and object inheritance and no propagation flags puts
            // the entry on the folder itself and lets all subfolders and files inherit it.
            return new FileSystemAccessRule(everyone, DenyRights,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Deny);
        }

        public static void Lock(string path)
        {
            Privileges.EnableBackupRestore();
            // Only the Access section (the DACL) is read and written back, so owner and audit
            // settings are left unchanged.
            DirectorySecurity ds = Directory.GetAccessControl(path, AccessControlSections.Access);
            ds.AddAccessRule(Rule());
            Directory.SetAccessControl(path, ds);
        }

        public static void Unlock(string path)
        {
            Privileges.EnableBackupRestore();
            DirectorySecurity ds = Directory.GetAccessControl(path, AccessControlSections.Access);
            // Removes DenyRights from Everyone's deny entry that has the same inheritance flags,
            // which is the entry Lock adds.
            ds.RemoveAccessRule(Rule());
            Directory.SetAccessControl(path, ds);
        }

        public static bool IsLocked(string path)
        {
            // Any failure to read the ACL, such as a missing folder or denied access, is reported
            // as not locked.
            try
            {
                SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                DirectorySecurity ds = Directory.GetAccessControl(path, AccessControlSections.Access);
                // Only explicit rules are listed, so a subfolder that merely inherits a parent's
                // deny reports as not locked.
                foreach (FileSystemAccessRule r in ds.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                {
                    // Only ReadData is tested, so any explicit Everyone deny that includes it
                    // counts as locked.
                    if (r.AccessControlType == AccessControlType.Deny && everyone.Equals(r.IdentityReference)
                        && (r.FileSystemRights & FileSystemRights.ReadData) != 0)
                        return true;
                }
            }
            catch { }
            return false;
        }
    }

    public static class Privileges
    {
        /// <summary>
        /// Set at the start of the first call, so the adjustment is attempted once per process
        /// whatever its outcome.
        /// </summary>
        private static bool done;

        [StructLayout(LayoutKind.Sequential)] private struct LUID { public uint Low; public int High; }
        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_PRIVILEGES { public int Count; public LUID Luid; public int Attr; }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr h, int access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string sys, string name, out LUID luid);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES p, int len, IntPtr prev, IntPtr retLen);
        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

        public static void EnableBackupRestore()
        {
            if (done) return;
            done = true;
            IntPtr tok;
            // If the token cannot be opened, the method returns quietly and the ACL calls proceed
            // without these privileges.
            if (!OpenProcessToken(GetCurrentProcess(), 0x28 /*ADJUST|QUERY*/, out tok)) return;
            try
            {
                string[] names = { "SeBackupPrivilege", "SeRestorePrivilege", "SeTakeOwnershipPrivilege" };
                foreach (string n in names)
                {
                    LUID luid;
                    if (!LookupPrivilegeValue(null, n, out luid)) continue;
                    // Count is 1 because the struct holds exactly one LUID and attribute pair, so
                    // each privilege gets its own call.
                    TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES { Count = 1, Luid = luid, Attr = 0x2 /*ENABLED*/ };
                    // The result is ignored, and a privilege the token does not hold cannot be
                    // added this way.
                    AdjustTokenPrivileges(tok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                }
            }
            finally { CloseHandle(tok); }
        }
    }

    public static class PathUtil
    {
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string local, StringBuilder remote, ref int len);

        public static bool LooksNetwork(string p)
        {
            if (string.IsNullOrEmpty(p)) return false;
            p = p.Trim().Replace('/', '\\');
            // "\\?\C:\x" is a local path; "\\?\UNC\srv\share" stays a network one.
            if (p.StartsWith(@"\\?\") && !p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) p = p.Substring(4);
            // A \\?\UNC\ path still starts with \\ after the check above, so it counts as network
            // here.
            if (p.StartsWith(@"\\")) return true;
            if (p.Length >= 2 && p[1] == ':')
            {
                // Only the drive letter is passed, and any exception from DriveInfo falls through
                // to false.
                try { return new DriveInfo(p.Substring(0, 1)).DriveType == DriveType.Network; } catch { }
            }
            return false;
        }

        // Normaliz.: převod M:\… na UNC (přes WNet), "\\?\" prefix, trailing sep, case (NTFS nerozlišuje)
        public static string Normalize(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return null;
            p = p.Trim().Trim('"').Replace('/', '\\');
            // \\?\UNC\srv\share becomes \\srv\share, and other \\?\ prefixes are stripped to the
            // plain path.
            if (p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) p = @"\\" + p.Substring(8);
            else if (p.StartsWith(@"\\?\")) p = p.Substring(4);
            if (p.Length >= 2 && p[1] == ':' && char.IsLetter(p[0]))
            {
                StringBuilder sb = new StringBuilder(1024);
                int len = sb.Capacity;
                // For M: mapped to \\srv\share, M:\docs becomes \\srv\share\docs; a local or
                // unmapped letter gets a nonzero result and is left as is.
                if (WNetGetConnection(p.Substring(0, 2), sb, ref len) == 0 && sb.Length > 0)
                    p = sb.ToString().TrimEnd('\\') + p.Substring(2);
            }
            // A bare "C:" would give the current folder on that drive, so it becomes the root "C:\".
            if (p.Length == 2 && p[1] == ':') p += "\\";
            // Resolves . and .. segments; if GetFullPath throws, the path is kept unchanged.
            try { p = Path.GetFullPath(p); } catch { }
            p = p.TrimEnd('\\');
            // Example: C: becomes C:\, then GetFullPath keeps C:\, trimming gives C: and the
            // result is c:; C:\Data\ and c:\data both end as c:\data.
            return p.ToLowerInvariant();
        }

        // proměnná cesta == vnitřní adresář pevné (v rámci téhož shared adresáře)?
        public static bool IsUnder(string child, string parent)
        {
            if (child == null || parent == null) return false;
            // A local path is never under a UNC one, or the other way round.
            bool cu = child.StartsWith(@"\\"), pu = parent.StartsWith(@"\\");
            if (cu != pu) return false;
            // Expects Normalize output; the added separator stops c:\data2 from counting as under
            // c:\data.
            if (!cu) return child == parent || child.StartsWith(parent + "\\");
            // UNC: host se porovnává s tolerancí (název PC vs. IP), share + podcesta exaktně
            string ch, cr, ph, pr;
            SplitUnc(child, out ch, out cr);
            SplitUnc(parent, out ph, out pr);
            // The child's share and subpath must equal the parent's or begin with it plus a
            // separator, and an empty parent rest (a bare \\host) accepts any path on that host.
            if (cr != pr && !cr.StartsWith(pr + "\\") && pr.Length != 0) return false;
            // The host is compared last because that comparison may need DNS.
            return HostsEqual(ch, ph);
        }

        private static void SplitUnc(string p, out string host, out string rest)
        {
            // Example: \\srv\share\a gives host srv and rest share\a, and \\srv gives rest as an
            // empty string.
            string body = p.Substring(2);
            int i = body.IndexOf('\\');
            if (i < 0) { host = body; rest = ""; return; }
            host = body.Substring(0, i);
            rest = body.Substring(i + 1);
        }

        /// <summary>
        /// Maps a host name to an expiry time and its addresses; it is shared across callers, so
        /// every access takes the lock.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<DateTime, IPAddress[]>> dns = new Dictionary<string, KeyValuePair<DateTime, IPAddress[]>>();

        // rezolvace s krátkým cache (10 minut)
        private static IPAddress[] Resolve(string host)
        {
            IPAddress ip;
            // IP literals skip both DNS and the cache.
            if (IPAddress.TryParse(host, out ip)) return new[] { ip };
            KeyValuePair<DateTime, IPAddress[]> c;
            // The lock is released during the DNS call, so two threads may resolve the same host
            // at once, and the later write replaces the earlier one.
            lock (dns) { if (dns.TryGetValue(host, out c) && c.Key > DateTime.UtcNow) return c.Value; }
            IPAddress[] a;
            // A failed lookup is cached as an empty array for the same 10 minutes, so that host
            // matches nothing by address until the entry expires.
            try { a = Dns.GetHostAddresses(host); } catch { a = new IPAddress[0]; }
            lock (dns) dns[host] = new KeyValuePair<DateTime, IPAddress[]>(DateTime.UtcNow.AddMinutes(10), a);
            return a;
        }

        // tolerantní porovnání hostů: zcela / bare název v 1. labelu / jakákoli překrývající se rezolve adresa
        public static bool HostsEqual(string a, string b)
        {
            if (a == b) return true;
            IPAddress parsed;
            // The name shortcut is used only when neither side is an IP literal; for example srv
            // and srv.corp.local share the first label srv and match without DNS.
            if (!IPAddress.TryParse(a, out parsed) && !IPAddress.TryParse(b, out parsed))
            {
                string s1 = a.Split('.')[0], s2 = b.Split('.')[0];
                if (s1 == s2) return true;                     // stejný host — rezolvovat není potřeba
            }
            IPAddress[] ia = Resolve(a), ib = Resolve(b);
            return ia.Any(x => !IPAddress.IsLoopback(x) && ib.Contains(x));
        }
    }
}
