using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace RenraTo.Tests {

// Finding and making the stick through Engine, over stubs/bin/diskpart and netsh (on PATH).
public class StickTests {
    /// <summary>
    /// The join code has the five-group form that the link exchange returns, and both Seal and
    /// StandIns.Open derive their key from it.
    /// </summary>
    const string JoinCode = "7K3M-QX9P-2HRT-WB4N-8ZCV", Origin = "https://fleet.soltato.example";
    const string HomeKey = "<sharedKey><keyType>passPhrase</keyType><protected>false</protected><keyMaterial>correct horse</keyMaterial></sharedKey>";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty disk and Wi-Fi
    /// folders.
    /// </summary>
    readonly string disks = StandIns.Folder("RENRATO_DISKS"), wlan = StandIns.Folder("RENRATO_WLAN");

    Engine.Candidate Find(int disk) {
        bool connected; List<string> profiles;
        // The target "ubuntu" sets the 7 GB floor. The result is null when the disk is not listed.
        return Engine.Inspect(CancellationToken.None, out connected, out profiles, "ubuntu").Find(delegate(Engine.Candidate c) { return c.Disk == disk; });
    }

    void Make(Engine.Candidate candidate, string origin, bool copyWifi, string profile, string ssid, string key, string auth, Func<bool> startWriting, List<string> steps) {
        // Only step texts are kept, and isoPath and sha256 are passed empty.
        Engine.Make(candidate, JoinCode, "soltato-node-test", origin, copyWifi, profile, ssid, key, auth, CancellationToken.None, startWriting, delegate(string step, int percent) { steps.Add(step); }, "ubuntu", "", "");
    }

    static Dictionary<string, object> SoltatoFile(string volume) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(volume, "soltato.json"))); }

    [Fact]
    public void InspectListsUsbSticksWithTheirReasonsAndTheWifi() {
        // Disk 0 is SATA and must not be listed at all.
        StandIns.Disk(disks, 0, "Samsung SSD 860 EVO", 238475, "SATA");
        StandIns.Disk(disks, 1, "Generic Flash Disk", 3800);
        StandIns.Disk(disks, 2, "Locked Stick", 14950, readOnly: true);
        StandIns.Disk(disks, 3, "Soltato Stick", 14950, label: "SOLTATO");
        // A volume with another label is not a Refresh stick. 7450 MB shows as 7.3 GB and passes
        // the 7 GB floor.
        StandIns.Disk(disks, 4, "Eight Stick", 7450, label: "BACKUP");
        StandIns.Profile(wlan, "HomeNet", "WPA2PSK", HomeKey); StandIns.Profile(wlan, "Cafe Guest", "open", "");
        File.WriteAllText(Path.Combine(wlan, "connected"), "HomeNet");
        bool connected; List<string> profiles;
        List<Engine.Candidate> found = Engine.Inspect(CancellationToken.None, out connected, out profiles, "ubuntu");
        Assert.Equal(new[]{ 1, 2, 3, 4 }, found.ConvertAll(delegate(Engine.Candidate c) { return c.Disk; }));
        Assert.Equal(new[]{ "Smaller than 8 GB", "Write-protected", null, null }, found.ConvertAll(delegate(Engine.Candidate c) { return c.Reason; }));
        Assert.Equal(new[]{ false, false, true, false }, found.ConvertAll(delegate(Engine.Candidate c) { return c.Refresh; }));
        Assert.Equal("Eight Stick (7.3 GB)", found[3].ToString());
        // The stub reports this disk in whole GB, so 14950 MB is listed as 14 GB.
        Assert.Equal("Soltato Stick (14 GB)", found[2].ToString());
        Assert.True(connected);
        Assert.Equal(new[]{ "Cafe Guest", "HomeNet" }, profiles);
    }

    [Fact]
    public void InspectWithoutAWirelessInterfaceOffersNoWifi() {
        // Pointing the variable at a folder that does not exist makes the stub netsh fail, as on a
        // PC without a wireless interface.
        Environment.SetEnvironmentVariable("RENRATO_WLAN", Path.Combine(wlan, "none"));
        bool connected; List<string> profiles;
        // No disks were made in this test, so the list is empty too.
        Assert.Empty(Engine.Inspect(CancellationToken.None, out connected, out profiles, "ubuntu"));
        Assert.False(connected);
        Assert.Empty(profiles);
    }

    [Fact]
    public void MakeWritesTheInstallerAndTheSealedWifiFromAProfile() {
        string volume = StandIns.Disk(disks, 1, "SanDisk Cruzer Blade", 14950);
        StandIns.Profile(wlan, "HomeNet", "WPA2PSK", HomeKey);
        List<string> steps = new List<string>();
        Make(Find(1), Origin, true, "HomeNet", null, null, null, delegate { return true; }, steps);
        // grub.cfg on the volume shows that the installer archive was extracted, and the label
        // shows that the stick was formatted.
        Assert.True(File.Exists(Path.Combine(volume, "boot", "grub", "grub.cfg")));
        Assert.Equal("SOLTATO", File.ReadAllText(Path.Combine(Path.GetDirectoryName(volume), "label")));
        Dictionary<string, object> file = SoltatoFile(volume), wifi = (Dictionary<string, object>)file["wifi"];
        Assert.Equal(new object[]{ JoinCode, "soltato-node-test", Origin }, new[]{ file["code"], file["hostname"], file["origin"] });
        Assert.Equal(new object[]{ "HomeNet", "wpa2" }, new[]{ wifi["ssid"], wifi["auth"] });
        // Opening the password with the join code proves it was sealed under that code rather than
        // stored in clear.
        Assert.Equal("correct horse", StandIns.Open(wifi, JoinCode));
        Assert.Contains("Downloading the Soltato installer… 100%", steps);
        // The helper's last percentage is 100, and no step follows it.
        Assert.Equal("Writing the USB stick… 100%", steps[steps.Count - 1]);
    }

    [Fact]
    public void RefreshKeepsTheStickAndOnlyAddsTheFileWithTypedWifi() {
        string volume = StandIns.Disk(disks, 1, "Soltato Stick", 14950, label: "SOLTATO");
        // kept.txt must survive because a Refresh stick is never cleaned.
        File.WriteAllText(Path.Combine(volume, "kept.txt"), "Ubuntu");
        // Nothing answers at this origin, so a download would fail the make.
        Make(Find(1), "https://nothing.invalid", true, null, "Office", "s3cret", "wpa3", delegate { return true; }, new List<string>());
        Assert.Equal("Ubuntu", File.ReadAllText(Path.Combine(volume, "kept.txt")));
        Dictionary<string, object> wifi = (Dictionary<string, object>)SoltatoFile(volume)["wifi"];
        // Typed values are used as given when no profile name is passed.
        Assert.Equal(new object[]{ "Office", "wpa3" }, new[]{ wifi["ssid"], wifi["auth"] });
        Assert.Equal("s3cret", StandIns.Open(wifi, JoinCode));
    }

    [Fact]
    public void RefusedWritingLeavesTheStickUnchanged() {
        string volume = StandIns.Disk(disks, 1, "SanDisk Cruzer Blade", 14950);
        // When startWriting returns false, the make stops after the download and before the helper
        // runs.
        Assert.Throws<OperationCanceledException>(delegate { Make(Find(1), Origin, false, null, null, null, null, delegate { return false; }, new List<string>()); });
        // No volume folder means diskpart never formatted the disk.
        Assert.False(Directory.Exists(volume));
    }

    [Fact]
    public void ProfileWithoutAClearKeyIsAWifiFailure() {
        StandIns.Disk(disks, 1, "SanDisk Cruzer Blade", 14950);
        // A protected key cannot be read, so the profile must be refused before any download.
        StandIns.Profile(wlan, "Locked", "WPA2PSK", "<sharedKey><keyType>passPhrase</keyType><protected>true</protected><keyMaterial>01000000D08C9DDF0115D1118C7A</keyMaterial></sharedKey>");
        Assert.Throws<Engine.WifiException>(delegate { Make(Find(1), Origin, true, "Locked", null, null, null, delegate { return true; }, new List<string>()); });
        // A profile that does not exist fails in the netsh export and raises the same exception.
        Assert.Throws<Engine.WifiException>(delegate { Make(Find(1), Origin, true, "Missing", null, null, null, delegate { return true; }, new List<string>()); });
    }

    [Fact]
    public void HelperForAMissingDiskExitsNonZero() {
        string job = Path.Combine(disks, "job.json");
        File.WriteAllText(job, "{\"disk\":7,\"erase\":false,\"installer\":null,\"file\":\"{}\"}");
        using (Process helper = Process.Start(new ProcessStartInfo(typeof(Engine).Assembly.Location, "--helper \"" + job + "\"") { UseShellExecute = false, RedirectStandardOutput = true })) {
            helper.StandardOutput.ReadToEnd(); helper.WaitForExit();
            // The helper passes on diskpart's failing exit code.
            Assert.NotEqual(0, helper.ExitCode);
        }
    }
}

}
