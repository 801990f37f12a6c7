using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

// The tests share the stand-ins' folders through environment variables, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RenraTo.Tests {

static class StandIns {
    /// <summary>A new folder named by the variable that stubs/bin/diskpart or netsh reads.</summary>
    internal static string Folder(string variable) {
        string path = Path.Combine(Path.GetTempPath(), "renrato-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path); Environment.SetEnvironmentVariable(variable, path); return path;
    }

    /// <summary>A stand-in disk; with a label it holds a formatted volume. Returns the volume's folder.</summary>
    internal static string Disk(string disks, int number, string model, int sizeMb, string type = "USB", bool readOnly = false, string label = null) {
        string folder = Path.Combine(disks, number.ToString()); Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "disk.json"), new JavaScriptSerializer().Serialize(new Dictionary<string, object>{{ "model", model }, { "size_mb", sizeMb }, { "type", type }, { "read_only", readOnly }}));
        if (label != null) { Directory.CreateDirectory(Path.Combine(folder, "volume")); File.WriteAllText(Path.Combine(folder, "label"), label); File.WriteAllText(Path.Combine(folder, "partition_mb"), sizeMb.ToString()); }
        return Path.Combine(folder, "volume");
    }

    /// <summary>A saved Wi-Fi profile as Windows keeps it; sharedKey is the XML of its key, empty for an open network.</summary>
    internal static void Profile(string wlan, string name, string authentication, string sharedKey) {
        Directory.CreateDirectory(Path.Combine(wlan, "profiles"));
        File.WriteAllText(Path.Combine(wlan, "profiles", name + ".xml"), "<?xml version=\"1.0\"?>\n<WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\"><name>" + name + "</name><SSIDConfig><SSID><name>" + name + "</name></SSID></SSIDConfig><MSM><security><authEncryption><authentication>" + authentication + "</authentication><encryption>AES</encryption></authEncryption>" + sharedKey + "</security></MSM></WLANProfile>");
    }

    /// <summary>Opens the sealed Wi-Fi password the way the node does, with the join code.</summary>
    internal static string Open(Dictionary<string, object> wifi, string joinCode) {
        using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(joinCode, Convert.FromBase64String((string)wifi["salt"]), 100000, HashAlgorithmName.SHA256))
        using (Aes aes = Aes.Create()) {
            aes.Key = derive.GetBytes(32); aes.IV = Convert.FromBase64String((string)wifi["iv"]);
            byte[] sealedKey = Convert.FromBase64String((string)wifi["key"]);
            using (ICryptoTransform decrypt = aes.CreateDecryptor()) return Encoding.UTF8.GetString(decrypt.TransformFinalBlock(sealedKey, 0, sealedKey.Length));
        }
    }
}

}
