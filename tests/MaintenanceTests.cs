using System;
using System.Diagnostics;
using System.IO;
using TorneLix.WindowsClient;
using Xunit;

public class MaintenanceTests {
    static int Run(string arguments, out string error) {
        var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallMaintenance.exe"), arguments);
        start.UseShellExecute = false;
        start.RedirectStandardError = true;
        using (Process process = Process.Start(start)) {
            error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    [Theory]
    [InlineData("")]
    [InlineData("--repair")]
    public void UnknownArgumentsExitTwo(string arguments) {
        string error;
        Assert.Equal(2, Run(arguments, out error));
    }

    // Each mode gets past its argument checks and, off Windows, stops at the NTFS check.
    [Theory]
    [InlineData("--check-target /tmp/x")]
    [InlineData("--register")]
    [InlineData("--prepare-update")]
    [InlineData("--uninstall")]
    public void ModesFailWithTheExceptionType(string arguments) {
        string error;
        Assert.Equal(1, Run(arguments, out error));
        Assert.Equal("Native service maintenance failed: IOException", error.Trim());
    }

    [Fact]
    public void VpnConflictCandidates() {
        Assert.False(VpnConflict.IsCandidate("WireGuard", "", false, true));
        Assert.False(VpnConflict.IsCandidate("WireGuard", "", true, false));
        Assert.False(VpnConflict.IsCandidate("tornelix", "Wintun Userspace Tunnel", true, true));
        Assert.False(VpnConflict.IsCandidate("Ethernet", "Intel Network Adapter", true, true));
        Assert.True(VpnConflict.IsCandidate("Ethernet 2", "TAP-Windows Adapter V9", true, true));
        Assert.True(VpnConflict.IsCandidate("OpenVPN", null, true, true));
    }

    [Fact]
    public void BundledFileHashes() {
        Assert.Equal(BuildInfo.Hash("x64", "geosite.dat"), BuildInfo.Hash("arm64", "geosite.dat"));
        Assert.NotEqual(BuildInfo.Hash("x64", "mihomo.exe"), BuildInfo.Hash("x86", "mihomo.exe"));
        Assert.Equal("f7ba89005544be9d85231a9e0d5f23b2d15b3311667e2dad0debd344918a3f80", BuildInfo.Hash("arm64", "wintun.dll"));
        Assert.Throws<InvalidOperationException>(() => BuildInfo.Hash("x64", "geoip.dat"));
    }
}
