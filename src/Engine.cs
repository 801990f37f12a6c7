using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;

namespace RenraTo {

/// <summary>
/// Engine lists USB sticks through diskpart, writes the chosen one in a helper process, and seals a
/// Wi-Fi password for the node.
/// </summary>
static class Engine {
    internal sealed class Candidate {
        /// <summary>
        /// A null Reason marks a stick that can be written. Refresh marks a stick whose system is
        /// kept and which only gets a new soltato.json.
        /// </summary>
        internal int Disk; internal string Model; internal double SizeGB; internal string Reason; internal bool Refresh;
        // The stick picker lists candidates through this text.
        public override string ToString() { return Model + " (" + SizeGB.ToString("0.#") + " GB)"; }
    }
    internal sealed class WifiException: Exception { internal WifiException(string message, Exception inner = null): base(message, inner) { } }
    internal sealed class WindowsMediaException: Exception { internal WindowsMediaException(string message, Exception inner = null): base(message, inner) { } }
    /// <summary>
    /// The order matters. ListDisks scales by 1024 to the power of the index minus 3, so GB is a
    /// factor of 1, MB is 1/1024 and TB is 1024.
    /// </summary>
    static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

    /// <summary>
    /// Every USB disk is returned, whether it can be used or not, and disks of any other type are
    /// left out. The Wi-Fi state and saved profile names come back through the out parameters.
    /// </summary>
    internal static List<Candidate> Inspect(CancellationToken token, out bool wifiConnected, out List<string> wifiCandidates, string target) {
        // diskpart counts a stick sold as 8 GB as about 7.3 GB, and one sold as 16 GB as about 14.6 GB.
        bool windows = target == "windows-salad";
        List<Candidate> found = new List<Candidate>();
        foreach (KeyValuePair<int, double> disk in ListDisks()) {
            token.ThrowIfCancellationRequested();
            string detail;
            if (Diskpart("select disk " + disk.Key + "\r\ndetail disk", out detail) != 0) throw new InvalidOperationException("diskpart could not read disk " + disk.Key + ".");
            // Field gives an empty string when the line is missing, so a disk whose type cannot be
            // read is skipped.
            if (Field(detail, "Type") != "USB") continue;
            // The model is the line just above "Disk ID :". If there is no such line, the model is
            // empty.
            Candidate candidate = new Candidate{ Disk = disk.Key, SizeGB = disk.Value, Model = Regex.Match(detail, "^[ \\t]*(\\S[^\\r\\n]*?)\\s*\\r?\\n\\s*Disk ID\\s*:", RegexOptions.Multiline).Groups[1].Value };
            // A volume labelled SOLTATO is one that Make wrote before, so the stick only gains a new Soltato file.
            candidate.Refresh = Regex.IsMatch(detail, "^\\s*Volume \\d+\\s+(?:[A-Z]\\s+)?SOLTATO\\s", RegexOptions.Multiline);
            // A write-protected stick keeps that reason even when it is also too small. "7450 MB"
            // gives 7.28, which passes the 7 GB floor, and "14 GB" gives 14, which passes the 14
            // GB floor. 3800 MB gives 3.71 and fails.
            if (Field(detail, "Read-only") == "Yes") candidate.Reason = "Write-protected";
            else if (disk.Value < (windows ? 14 : 7)) candidate.Reason = windows ? "Smaller than 16 GB" : "Smaller than 8 GB";
            found.Add(candidate);
        }
        // A PC without a wireless interface makes netsh fail, which leaves Wi-Fi off with nothing to offer.
        string interfaces, profiles;
        // Connected means a State line that reads exactly "connected". If netsh fails, the result
        // is false.
        wifiConnected = Run("netsh", "wlan show interfaces", out interfaces) == 0 && Regex.IsMatch(interfaces, "^\\s*State\\s*:\\s*connected\\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        wifiCandidates = new List<string>();
        // Profile names keep their inner spaces, as in "Cafe Guest", and the lazy match drops
        // trailing blanks.
        if (Run("netsh", "wlan show profiles", out profiles) == 0) foreach (Match profile in Regex.Matches(profiles, "All User Profile\\s*:[ \\t]*(\\S.*?)\\s*$", RegexOptions.Multiline)) wifiCandidates.Add(profile.Groups[1].Value);
        return found;
    }

    /// <summary>
    /// The order is seal, download, startWriting, then the helper. An unreadable profile therefore
    /// fails before anything is fetched. A refusal in startWriting leaves the stick untouched, and
    /// finally still removes the downloaded installer.
    /// </summary>
    internal static void Make(Candidate candidate, string joinCode, string hostname, string origin, bool copyWifi, string wifiProfile, string wifiSsid, string wifiKey, string wifiAuth, CancellationToken token, Func<bool> startWriting, Action<string, int> progress, string target, string isoPath, string sha256) {
        Dictionary<string, object> soltato = new Dictionary<string, object>{{ "code", joinCode }, { "hostname", hostname }, { "origin", origin }};
        if (copyWifi) {
            // A named profile replaces any typed SSID, key and auth.
            if (wifiProfile != null) ReadProfile(wifiProfile, out wifiSsid, out wifiKey, out wifiAuth);
            soltato["wifi"] = Seal(wifiSsid, wifiAuth, wifiKey, joinCode);
        }
        string installer = null, job = null;
        try {
            // A Refresh stick keeps its system, so only the Soltato file is written and nothing is downloaded.
            if (!candidate.Refresh) installer = Download(origin + "/downloads/soltato-node-usb.zip", token, progress);
            token.ThrowIfCancellationRequested();
            // When startWriting returns false, the user has refused, and this is reported as a
            // cancellation, just like a token cancel.
            if (!startWriting()) throw new OperationCanceledException(token);
            job = Path.GetTempFileName();
            // The Soltato file is serialized to a string inside the job, so the helper writes it
            // verbatim without knowing its fields. The job file holds the join code and the sealed
            // Wi-Fi, so finally deletes it on every path.
            File.WriteAllText(job, new JavaScriptSerializer().Serialize(new Dictionary<string, object>{{ "disk", candidate.Disk }, { "size", candidate.SizeGB }, { "erase", !candidate.Refresh }, { "installer", installer }, { "file", new JavaScriptSerializer().Serialize(soltato) }}));
            // The helper is this program again; it prints each whole percent written on a line of its own.
            using (Process helper = Process.Start(new ProcessStartInfo(typeof(Engine).Assembly.Location, "--helper \"" + job + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })) {
                // Output is read to its end before WaitForExit, so a full pipe cannot stall the
                // helper. Lines that are not whole numbers are ignored. A Refresh stick prints no
                // percentages and therefore shows no writing progress.
                string line; int percent;
                while ((line = helper.StandardOutput.ReadLine()) != null) if (int.TryParse(line.Trim(), out percent)) progress("Writing the USB stick… " + percent + "%", percent);
                helper.WaitForExit();
                if (helper.ExitCode != 0) throw new InvalidOperationException("Writing the USB stick failed with exit code " + helper.ExitCode + ".");
            }
        } finally { if (job != null) File.Delete(job); if (installer != null) File.Delete(installer); }
    }

    /// <summary>
    /// Returns 0 on success, or diskpart's own exit code when diskpart fails. Each line printed
    /// here reaches Make as a percentage.
    /// </summary>
    internal static int Helper(string job) {
        Dictionary<string, object> work = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(job));
        // JavaScriptSerializer gives whole JSON numbers as int and true/false as bool, so these
        // casts hold for the job that Make writes.
        int disk = (int)work["disk"]; bool erase = (bool)work["erase"];
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), output;
        Directory.CreateDirectory(folder);
        int code;
        if (erase) {
            // diskpart formats FAT32 only up to 32 GB, so a larger stick gets a 32000 MB partition.
            double size = Convert.ToDouble(work["size"]);
            // size is in GB as ListDisks gave it. 14 GB is 14336 MB and takes the whole disk,
            // while 60 GB is 61440 MB and gets size=32000.
            code = Diskpart("select disk " + disk + "\r\nclean\r\ncreate partition primary" + (size * 1024 > 32000 ? " size=32000" : "") + "\r\nformat fs=fat32 quick label=SOLTATO\r\nassign mount=\"" + folder + "\"", out output);
        } else code = Diskpart("select disk " + disk + "\r\nselect partition 1\r\nassign mount=\"" + folder + "\"", out output);
        // On failure the folder is still empty, so the non-recursive Delete succeeds.
        if (code != 0) { Directory.Delete(folder); return code; }
        if (erase) using (ZipArchive zip = ZipFile.OpenRead((string)work["installer"])) {
            long total = 0, done = 0; int shown = -1;
            // Progress counts uncompressed bytes. Folder entries have a length of 0 and an empty
            // Name, so they only create their directory.
            foreach (ZipArchiveEntry entry in zip.Entries) total += entry.Length;
            foreach (ZipArchiveEntry entry in zip.Entries) {
                string path = Path.Combine(folder, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (entry.Name.Length > 0) entry.ExtractToFile(path, true);
                done += entry.Length;
                // Long arithmetic keeps 100 * done from overflowing, and 3 MB of 8 MB gives 37. An
                // empty archive reports 100.
                int percent = total == 0 ? 100 : (int)(100 * done / total);
                // Each percent is printed once, so Make receives at most 101 lines.
                if (percent != shown) { Console.WriteLine(percent); shown = percent; }
            }
        }
        // This is written after the installer, and on a Refresh stick it replaces the previous
        // soltato.json.
        File.WriteAllText(Path.Combine(folder, "soltato.json"), (string)work["file"]);
        // The folder is deleted only after diskpart removes the mount. If that fails, the code is
        // returned and the folder stays.
        code = Diskpart("select disk " + disk + "\r\nselect partition 1\r\nremove mount=\"" + folder + "\"", out output);
        if (code != 0) return code;
        Directory.Delete(folder);
        return 0;
    }

    /// <summary>
    /// diskpart's list disk gives each disk's number and size in GB. diskpart picks the unit itself,
    /// for example "7450 MB" or "14 GB".
    /// </summary>
    static Dictionary<int, double> ListDisks() {
        // Sizes are returned in GB. 7450 MB becomes 7.28, and 14 GB stays 14, so any fraction that
        // diskpart drops is lost. A disk number listed twice keeps its last row. The optional
        // asterisk lets the selected disk's row match too.
        string output;
        if (Diskpart("list disk", out output) != 0) throw new InvalidOperationException("diskpart could not list the disks.");
        Dictionary<int, double> disks = new Dictionary<int, double>();
        foreach (Match row in Regex.Matches(output, "^\\s*\\*?\\s*Disk (\\d+)\\s.*?\\s(\\d+) (B|KB|MB|GB|TB)\\b", RegexOptions.Multiline))
            disks[int.Parse(row.Groups[1].Value)] = double.Parse(row.Groups[2].Value) * Math.Pow(1024, Array.IndexOf(Units, row.Groups[3].Value) - 3);
        return disks;
    }

    /// <summary>
    /// Only the first word after the colon is returned. When the field is absent, the result is an
    /// empty string.
    /// </summary>
    static string Field(string detail, string name) { return Regex.Match(detail, "^\\s*" + Regex.Escape(name) + "\\s*:[ \\t]*(\\S*)", RegexOptions.Multiline).Groups[1].Value; }

    static int Diskpart(string script, out string output) {
        string path = Path.GetTempFileName();
        // The trailing line break ends the last command. The script file is deleted whether or not
        // diskpart runs.
        try { File.WriteAllText(path, script + "\r\n"); return Run("diskpart", "/s \"" + path + "\"", out output); }
        finally { File.Delete(path); }
    }

    static int Run(string file, string arguments, out string output) {
        using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })) {
            // Output is read in full before waiting, so a tool that fills its pipe cannot block
            // the wait.
            output = process.StandardOutput.ReadToEnd(); process.WaitForExit(); return process.ExitCode;
        }
    }

    /// <summary>
    /// netsh exports the profile as WLAN profile XML. With key=clear the password stands in
    /// keyMaterial only when this user may read it; otherwise it stays protected and is of no use.
    /// </summary>
    static void ReadProfile(string profile, out string ssid, out string key, out string auth) {
        // The export goes into a fresh folder, so the single XML found there belongs to this
        // profile. The folder holds the password in clear text and is deleted recursively in
        // finally.
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), output;
        Directory.CreateDirectory(folder);
        try {
            if (Run("netsh", "wlan export profile name=\"" + profile + "\" key=clear folder=\"" + folder + "\"", out output) != 0) throw new WifiException("netsh could not export the Wi-Fi profile " + profile + ".");
            string[] exported = Directory.GetFiles(folder, "*.xml");
            if (exported.Length != 1) throw new WifiException("netsh exported no Wi-Fi profile.");
            XmlDocument xml = new XmlDocument(); xml.Load(exported[0]);
            // The profile XML has a default namespace, which plain element names would not match,
            // so the paths use local-name().
            Func<string, string> read = delegate(string path) { XmlNode node = xml.SelectSingleNode(path); return node == null ? null : node.InnerText; };
            ssid = read("//*[local-name()='SSID']/*[local-name()='name']");
            string authentication = read("//*[local-name()='authentication']");
            // Anything other than open or WPA3SAE, including a missing element, is treated as
            // wpa2.
            auth = authentication == "open" ? "open" : authentication == "WPA3SAE" ? "wpa3" : "wpa2";
            key = auth == "open" ? "" : read("//*[local-name()='keyMaterial']");
            // An open network needs no key and passes with an empty one.
            if (ssid == null || key == null || (auth != "open" && read("//*[local-name()='protected']") == "true")) throw new WifiException("The Wi-Fi profile " + profile + " has no readable password.");
        } finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// The password is sealed with AES-256-CBC under a PBKDF2-SHA256 key of the join code, which
    /// the stick carries too, so the node that reads the code can open it.
    /// </summary>
    static Dictionary<string, object> Seal(string ssid, string auth, string password, string joinCode) {
        // A fresh 16-byte salt and IV on each call make two seals of the same password differ.
        // StandIns.Open repeats the iteration count, hash and 32-byte key length, so changing any
        // of them here breaks opening.
        byte[] salt = new byte[16];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(salt);
        using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(joinCode, salt, 100000, HashAlgorithmName.SHA256))
        using (Aes aes = Aes.Create()) {
            aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7; aes.Key = derive.GetBytes(32); aes.GenerateIV();
            byte[] plain = Encoding.UTF8.GetBytes(password), sealedKey;
            using (ICryptoTransform encrypt = aes.CreateEncryptor()) sealedKey = encrypt.TransformFinalBlock(plain, 0, plain.Length);
            return new Dictionary<string, object>{{ "ssid", ssid }, { "auth", auth }, { "salt", Convert.ToBase64String(salt) }, { "iv", Convert.ToBase64String(aes.IV) }, { "key", Convert.ToBase64String(sealedKey) }};
        }
    }

    static string Download(string address, CancellationToken token, Action<string, int> progress) {
        // This sets the protocol for the whole process, not only for this request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
        // As in the link exchange, a redirect is not followed, so only the validated origin serves the installer.
        request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 15000;
        string path = Path.GetTempFileName();
        // On any failure, including cancellation, the partial file is deleted before the exception
        // moves on.
        try {
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                // Redirects are not followed, so a 3xx answer lands here and fails the download.
                if (response.StatusCode != HttpStatusCode.OK) throw new InvalidOperationException("The Soltato installer could not be downloaded.");
                using (Stream source = response.GetResponseStream()) using (FileStream saved = File.Create(path)) {
                    byte[] buffer = new byte[81920]; long done = 0; int count, shown = -1;
                    while ((count = source.Read(buffer, 0, buffer.Length)) > 0) {
                        // Cancellation is checked once per chunk of up to 80 KB.
                        token.ThrowIfCancellationRequested();
                        saved.Write(buffer, 0, count); done += count;
                        // Without a Content-Length the percent stays at 0. With one, 30 MB of 60
                        // MB gives 50.
                        int percent = response.ContentLength > 0 ? (int)(100 * done / response.ContentLength) : 0;
                        if (percent != shown) { progress("Downloading the Soltato installer… " + percent + "%", percent); shown = percent; }
                    }
                }
            }
            return path;
        } catch { File.Delete(path); throw; }
    }
}

}
