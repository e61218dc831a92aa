/*
 * Installs a bundled application for the current Windows user by extracting an embedded zip into a
 * uniquely named stage folder beside the target, checking the files listed in its hash manifest,
 * then moving the stage into place. Any existing install is first renamed to a timestamped backup,
 * which is restored if the final move fails. It then writes an install record and, outside test
 * mode, runs a bundled PowerShell registration script. It returns 0 on success or cancellation and
 * 1 on any error, after removing the stage.
 */
using System;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

public static class Setup
{
    [STAThread]
    public static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        // Test mode needs exactly two arguments, such as "--test-root C:\tmp\app". It installs
        // there, skips the dialogs and the registration script, and writes errors to standard
        // error.
        bool testMode = args.Length == 2 && args[0] == "--test-root";
        // The trailing separator is trimmed so the stage and backup suffixes extend the folder
        // name instead of naming a subfolder.
        string target = testMode ? Path.GetFullPath(args[1]).TrimEnd(Path.DirectorySeparatorChar) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ObroFen");
        // Stage and backup share the target's parent, so each Directory.Move is a rename on one
        // volume.
        string stage = target + ".stage-" + Guid.NewGuid().ToString("N");
        // The timestamp goes down to milliseconds, giving each run its own backup name.
        string backup = target + ".previous-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
        bool backedUp = false;
        try
        {
            if (!Environment.Is64BitOperatingSystem) throw new Exception("ObroFen requires 64-bit Windows.");
            if (!testMode && MessageBox.Show("Install ObroFen 3.9 for this Windows account?" + "\n\nLocation: " + target + "\nYour saved business records remain separate and will not be removed.\n\nIncludes a three-day trial. A separate licence is required for each laptop. This installer is currently unsigned.", "ObroFen Setup", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return 0;
            // Each existing file is opened with FileShare.None, which throws if any file is in
            // use. This stops setup before anything has been changed.
            if (Directory.Exists(target))
                foreach (string file in Directory.GetFiles(target, "*", SearchOption.AllDirectories))
                    using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None)) { }
            Directory.CreateDirectory(stage);
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string full = Path.GetFullPath(Path.Combine(stage, entry.FullName));
                    // Entries that resolve outside the stage, such as "../x", are rejected. The
                    // appended separator keeps a sibling folder like "stage2" from passing the
                    // prefix test.
                    if (!full.StartsWith(stage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid installer path.");
                    Directory.CreateDirectory(Path.GetDirectoryName(full));
                    // A folder entry (a name ending in a separator) needs only its folder.
                    if (entry.Name.Length == 0) continue;
                    using (Stream input = entry.Open()) using (FileStream output = File.Create(full)) input.CopyTo(output);
                }
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The manifest maps relative paths to hex SHA-256 digests. Extracted files that it
            // doesn't list are not checked.
            var expected = serializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(File.ReadAllText(Path.Combine(stage, "payload-hashes.json")));
            foreach (var item in expected)
            {
                string full = Path.GetFullPath(Path.Combine(stage, item.Key));
                if (!full.StartsWith(stage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid manifest path.");
                using (SHA256 hash = SHA256.Create())
                using (FileStream extracted = File.OpenRead(full))
                {
                    // BitConverter yields "AB-CD-…", so removing the dashes leaves 64 hex
                    // characters. These are compared without regard to case.
                    string actual = BitConverter.ToString(hash.ComputeHash(extracted)).Replace("-", "");
                    if (!actual.Equals(item.Value, StringComparison.OrdinalIgnoreCase)) throw new Exception("Installer integrity check failed: " + item.Key);
                }
            }
            // The two entry points must exist even if the manifest leaves them out.
            if (!File.Exists(Path.Combine(stage, "ObroFen.exe")) || !File.Exists(Path.Combine(stage, "runtime", "node.exe"))) throw new Exception("Incomplete installer.");
            if (Directory.Exists(target)) { Directory.Move(target, backup); backedUp = true; }
            try { Directory.Move(stage, target); }
            catch
            {
                // The backup is restored only while the target name is still free, so it never
                // lands on a partly moved folder.
                if (backedUp && !Directory.Exists(target)) Directory.Move(backup, target);
                throw;
            }
            // previousPath records the backup, which this code keeps rather than deletes.
            File.WriteAllText(Path.Combine(target, ".obrofen-install.json"), serializer.Serialize(new { version = "3.9.0", installedAt = DateTime.UtcNow.ToString("o"), previousPath = backedUp ? backup : null }));
            if (!testMode)
            {
            string registrar = Path.Combine(target, "Register-Install.ps1");
            ProcessStartInfo info = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + registrar + "\"");
            info.UseShellExecute = false; info.CreateNoWindow = true;
            Process registration = Process.Start(info); registration.WaitForExit();
            // On failure the files stay installed, and the message points to the executable.
            if (registration.ExitCode != 0) throw new Exception("Program installed, but shortcut registration failed. Open ObroFen.exe from " + target);
            MessageBox.Show("ObroFen installed. Open the ObroFen shortcut from Start.\n\nYour records are stored separately in your local ObroFen data folder.", "Setup complete");
            }
            return 0;
        }
        catch (Exception ex)
        {
            // A failed run leaves no extracted stage beside the install folder.
            try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { }
            if (testMode) Console.Error.WriteLine(ex);
            else MessageBox.Show("Setup could not finish. Close ObroFen and try again.\n\n" + ex.Message, "ObroFen Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
