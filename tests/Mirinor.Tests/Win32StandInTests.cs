/*
 * Checks platform-level calls as they behave in this test environment:
 * Authenticode.RequireDienerTech against certificates made with openssl and signatures made with
 * osslsigncode, hard-link merging in GameDiscovery.Normalize, path resolution in
 * ProcessLaunch.PhysicalFile, and WindowsHost with no windows registered. Run fails the test,
 * showing the command and its combined output, whenever a tool exits nonzero.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Mirinor.OpenXR;
using Xunit;
using static Mirinor.Tests.TestSupport;

namespace Mirinor.Tests;

/// <summary>The code's Windows calls as they run here through the stubs/win32 stand-in.</summary>
public class Win32StandInTests
{
    /// <summary>
    /// The C library's link creates a hard link and returns 0 on success.
    /// </summary>
    [DllImport("libc", SetLastError = true)] private static extern int link(string existing, string created);

    private static void Run(string folder, string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments)
            { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, file + " " + arguments + ": " + output);
    }

    [Fact]
    public void VectorSignatureNeedsDienerTechFromATrustedCa()
    {
        string folder = Folder();
        // Shared options for both end-entity certificates: the same subject, a new 2048-bit key
        // and no passphrase.
        const string Key = "-newkey rsa:2048 -nodes -days 2 -subj \"/CN=DienerTech LLC\"";
        Run(folder, "openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=Test-CA -keyout ca.key -out ca.pem");
        // This certificate is issued by the test CA through openssl req's -CA options; the next
        // line makes a self-signed certificate with the same subject.
        Run(folder, "openssl", $"req -x509 {Key} -CA ca.pem -CAkey ca.key -keyout leaf.key -out leaf.pem");
        Run(folder, "openssl", $"req -x509 {Key} -keyout self.key -out self.pem");
        // The test assembly's own file serves as an unsigned executable for signing.
        File.Copy(typeof(Authenticode).Assembly.Location, Path.Combine(folder, "unsigned.exe"));
        Run(folder, "osslsigncode", "sign -certs leaf.pem -key leaf.key -in unsigned.exe -out signed.exe");
        Run(folder, "osslsigncode", "sign -certs self.pem -key self.key -in unsigned.exe -out self.exe");
        void Refused(string name) => Assert.Contains("VectorXR's Windows signature could not be verified",
            Assert.Throws<InvalidDataException>(() => Authenticode.RequireDienerTech(Path.Combine(folder, name))).Message);

        Refused("signed.exe"); // the system's CAs did not issue the test's certificate
        // Only once the variable points at the test CA does signed.exe pass; the unsigned copy and
        // the self-signed one are still refused.
        Environment.SetEnvironmentVariable("MIRINOR_WIN32_CA", Path.Combine(folder, "ca.pem"));
        try
        {
            Authenticode.RequireDienerTech(Path.Combine(folder, "signed.exe"));
            Refused("unsigned.exe");
            Refused("self.exe");
        }
        finally { Environment.SetEnvironmentVariable("MIRINOR_WIN32_CA", null); }
    }

    [Fact]
    public void NormalizeMergesHardLinksOfOneExecutable()
    {
        string folder = Folder(), game = Path.Combine(folder, "FlightSimulator2024.exe");
        File.WriteAllText(game, "game");
        // alias.exe is a hard link to the same file, while copy.exe is a separate file with equal
        // content.
        Assert.Equal(0, link(game, Path.Combine(folder, "alias.exe")));
        File.Copy(game, Path.Combine(folder, "copy.exe"));
        // Path.Combine returns its second argument when that argument is already absolute, so the
        // full game path passes through unchanged.
        var state = new AppState { Games = [.. new[] { game, "alias.exe", "copy.exe" }.Select(name =>
            new GamePreset { Executable = Path.Combine(folder, name) })] };

        // One entry, the hard-linked alias, is merged away; the copy stays because it is a
        // different file.
        Assert.Equal(1, GameDiscovery.Normalize(state));
        Assert.Equal(new[] { game, Path.Combine(folder, "copy.exe") }, state.Games.Select(g => g.Executable));
    }

    [Fact]
    public void PhysicalFileResolvesAbsolutePathsOnly()
    {
        string folder = Folder(), file = Path.Combine(folder, "setup.exe");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(file, "installer");

        // The ".." segment is resolved to the real file path.
        Assert.Equal(file, ProcessLaunch.PhysicalFile(Path.Combine(folder, "sub", "..", "setup.exe")));
        // A relative name throws ArgumentException instead of resolving against the current
        // folder.
        Assert.Throws<ArgumentException>(() => ProcessLaunch.PhysicalFile("setup.exe"));
    }

    [Fact]
    public void NoTrayRunsAndNothingBlocksWhenNoWindowIsRegistered()
    {
        var host = new WindowsHost();
        // With no window registered, no tray is reported, and RequireIdle returns without throwing
        // for a game that is not running.
        Assert.Null(host.RunningTray());
        host.RequireIdle([new GamePreset { Executable = "/games/NotRunning.exe" }]);
    }
}
