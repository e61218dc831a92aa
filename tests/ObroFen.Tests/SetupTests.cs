/*
 * Installs the application into a fresh temporary folder by running the built Setup.exe under mono
 * with --test-root, capturing its standard error and exit code, and removes that folder on
 * Dispose. One test installs twice and checks the .obrofen-install.json stamp and the
 * ObroFen.previous-* backup. Another holds ObroFen.exe locked while calling Setup.Main through
 * reflection. The third compiles Setup.cs with mcs around a hand-built payload.zip and expects the
 * integrity check to refuse it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

namespace ObroFen.Tests {
/// <summary>Runs the built Setup.exe in its unattended mode against temporary folders.</summary>
public class SetupTests : IDisposable {
    /// <summary>
    /// Five parent steps lead from the test output folder to the folder against which both
    /// Setup/bin/Release/net48/Setup.exe and Setup/src/Setup.cs are resolved.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
    static readonly string SetupExe = Path.Combine(Root, "Setup/bin/Release/net48/Setup.exe");
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own GUID-named folder and
    /// sees no backup, stage folder or stamp left by another.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "obrofen-setup-" + Guid.NewGuid().ToString("N"));
    string Target { get { return Path.Combine(dir, "ObroFen"); } }
    public SetupTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }
    static int Run(string exe, string target, out string error) {
        // Standard error is read to the end before WaitForExit, so a child that fills the pipe
        // cannot stall while the test waits on it.
        using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --test-root \"" + target + "\"") { UseShellExecute = false, RedirectStandardError = true })) { error = p.StandardError.ReadToEnd(); p.WaitForExit(); return p.ExitCode; }
    }

    [Fact] public void AnUnattendedInstallTwiceKeepsThePreviousCopy() {
        string error; Assert.Equal(0, Run(SetupExe, Target, out error));
        foreach (var f in new[] { "ObroFen.exe", "ObroFen.exe.config", "PdfSharp.dll", "ClosedXML.dll", "Register-Install.ps1", "runtime/node.exe" }) Assert.True(File.Exists(Path.Combine(Target, f)), f);
        // On a first install nothing existed to move aside, so the stamp records previousPath as
        // JSON null.
        Assert.Contains("\"previousPath\":null", File.ReadAllText(Path.Combine(Target, ".obrofen-install.json")));
        Assert.Equal(0, Run(SetupExe, Target, out error));
        // Single fails on zero or several matches, so the second run must have moved the first
        // install to exactly one sibling backup, and the stamp must record that backup's full
        // path.
        var previous = Directory.GetDirectories(dir, "ObroFen.previous-*").Single();
        Assert.Equal(previous, new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,string>>(File.ReadAllText(Path.Combine(Target, ".obrofen-install.json")))["previousPath"]);
        Assert.True(File.Exists(Path.Combine(previous, "ObroFen.exe")));
    }

    [Fact] public void AnInstalledFileInUseStopsSetupBeforeAnythingChanges() {
        string error; Assert.Equal(0, Run(SetupExe, Target, out error)); var stamp = File.ReadAllText(Path.Combine(Target, ".obrofen-install.json"));
        var setup = Assembly.LoadFrom(SetupExe).GetType("Setup").GetMethod("Main");
        // While the test holds ObroFen.exe open with FileShare.None, Main must return 1. The
        // unchanged stamp and the absence of previous and stage folders show it stopped before
        // staging or moving anything.
        using (new FileStream(Path.Combine(Target, "ObroFen.exe"), FileMode.Open, FileAccess.Read, FileShare.None)) Assert.Equal(1, setup.Invoke(null, new object[] { new[] { "--test-root", Target } }));
        Assert.Equal(stamp, File.ReadAllText(Path.Combine(Target, ".obrofen-install.json")));
        Assert.Empty(Directory.GetDirectories(dir, "ObroFen.previous-*")); Assert.Empty(Directory.GetDirectories(dir, "ObroFen.stage-*"));
    }

    [Fact] public void APayloadFileThatDoesNotMatchItsHashIsRefused() {
        var zip = Path.Combine(dir, "payload.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create)) {
            z.CreateEntry("runtime/"); // a folder entry, as archive tools write them
            foreach (var name in new[] { "ObroFen.exe", "runtime/node.exe" }) using (var w = new StreamWriter(z.CreateEntry(name).Open())) w.Write("tampered " + name);
            // The manifest lists both payload files against fixed hash strings, and the run below
            // must reject ObroFen.exe on them.
            using (var w = new StreamWriter(z.CreateEntry("payload-hashes.json").Open())) w.Write("{\"ObroFen.exe\":\"" + new string('0', 64) + "\",\"runtime/node.exe\":\"" + new string('0', 64) + "\"}");
        }
        var exe = Path.Combine(dir, "TamperedSetup.exe");
        // mcs compiles Setup.cs with the zip embedded under the resource name payload.zip. A
        // non-zero compiler exit fails the test before the installer ever runs.
        using (var mcs = Process.Start(new ProcessStartInfo("mcs", "-nologo -out:\"" + exe + "\" -r:System.Windows.Forms -r:System.Web.Extensions -r:System.IO.Compression -resource:\"" + zip + "\",payload.zip \"" + Path.Combine(Root, "Setup/src/Setup.cs") + "\"") { UseShellExecute = false })) { mcs.WaitForExit(); Assert.Equal(0, mcs.ExitCode); }
        string error; Assert.Equal(1, Run(exe, Target, out error));
        // The refusal is reported on standard error, and the target folder must never be created.
        Assert.Contains("Installer integrity check failed: ObroFen.exe", error); Assert.False(Directory.Exists(Target));
    }
}
}
