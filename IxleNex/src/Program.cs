/*
 * Starts the ObroFen desktop app and lets only one instance run per data folder, using a named
 * mutex. It opens a LocalApi that is disposed on exit. Then it either runs the main window or,
 * with "--self-test", runs an unattended check. The check seeds demo data when needed, renders
 * each screen and the tag designer off-screen to PNG files, runs the form's verification routines
 * and writes result.txt. In self-test mode any exception is written to an error file and sets exit
 * code 1.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace IxleNex {
    public static class Program {
        [STAThread]
        public static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool selfTest = args.Contains("--self-test");
            // In self-test mode, unhandled UI exceptions are thrown instead of showing the
            // WinForms error dialog, so they reach the catch below.
            if (selfTest) Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            try {
                // OBROFEN_DATA, when set, overrides the per-user default folder.
                string dataRoot = Environment.GetEnvironmentVariable("OBROFEN_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObroFen");
                // Using the full, upper-cased path means different spellings of one folder produce
                // the same mutex name.
                string mutexName = "IxleNex-" + Path.GetFullPath(dataRoot).ToUpperInvariant().GetHashCode();
                bool createdNew;
                // The mutex is requested as initially owned and stays held until the window
                // closes. createdNew is false when the name already exists.
                using (new Mutex(true, mutexName, out createdNew)) {
                    if (!createdNew) { MessageBox.Show("ObroFen is already open for this data folder. Return to the existing window.", "ObroFen"); return; }
                    using (LocalApi api = new LocalApi()) {
                        if (selfTest) { SelfTest(api, args); return; }
                        Application.Run(new MainForm(api, false));
                    }
                }
            } catch (Exception ex) {
                // The error file sits next to the output folder path: args[1] = "C:\qa" gives
                // "C:\qa.error.txt".
                if (selfTest) { File.WriteAllText(args.Length > 1 ? args[1] + ".error.txt" : "self-test.error.txt", ex.ToString()); Environment.ExitCode = 1; }
                else MessageBox.Show(ex.Message, "ObroFen could not start", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        static void SelfTest(LocalApi api, string[] args) {
            object st = api.Request("/api/state",null);
            // An empty store is filled with demo data and the state is re-read, so the First()
            // call below has a site to use.
            if (JsonHelper.Rows(JsonHelper.Get(st,"companies")).Count==0) { api.Action("demo", JsonHelper.D()); st=api.Request("/api/state",null); }
            var site=JsonHelper.Rows(JsonHelper.Get(st,"sites")).First();
            // Pins the workspace to the first site so every captured screen shows data.
            api.Setting("workspace", JsonHelper.D("company_id", JsonHelper.Get(site,"company_id"), "site_id", JsonHelper.Get(site,"id"), "profile","C", "location","QA", "type","Class I"));
            TagDesigner.VerifyTextFit();
            // Deletes the old result.txt first so a stale success marker cannot remain if a later
            // step throws.
            string folder=args.Length>1?args[1]:Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"desktop-qa"); Directory.CreateDirectory(folder); File.Delete(Path.Combine(folder,"result.txt"));
            using(var form=new MainForm(api,true)) {
                // Placing the window far off-screen lets it lay out and paint without being seen.
                // DoEvents processes pending paint and layout messages before each capture.
                form.ShowInTaskbar=false; form.StartPosition=FormStartPosition.Manual; form.Location=new Point(-20000,-20000); form.Show(); Application.DoEvents(); form.CaptureImage(Path.Combine(folder,"dashboard.png"));
                form.Navigate("Testing"); Application.DoEvents(); form.CaptureImage(Path.Combine(folder,"testing.png"));
                form.Navigate("Fire Safety"); Application.DoEvents(); form.CaptureImage(Path.Combine(folder,"fire.png"));
                form.Navigate("Settings"); Application.DoEvents(); form.CaptureImage(Path.Combine(folder,"settings.png"));
                using(var designer=new TagDesigner(form,null,false)) {
                    designer.ShowInTaskbar=false; designer.StartPosition=FormStartPosition.Manual; designer.Location=new Point(-20000,-20000); designer.Show(); Application.DoEvents();
                    designer.VerifyFlexibleDesign();
                    // Orientation is checked by aspect ratio: a vertical tag must be taller than
                    // it is wide.
                    designer.SetVertical(true); using(Bitmap vertical=designer.RenderPreview()) { if(vertical.Height<=vertical.Width) throw new Exception("Vertical tag failed"); vertical.Save(Path.Combine(folder,"tag-vertical.png")); }
                    designer.SetVertical(false); using(Bitmap horizontal=designer.RenderPreview()) { if(horizontal.Width<=horizontal.Height) throw new Exception("Horizontal tag failed"); }
                    using(Bitmap preview=designer.RenderPreview()) preview.Save(Path.Combine(folder,"tag-preview.png"));
                    using(Bitmap designerBmp=new Bitmap(designer.Width, designer.Height)) { designer.DrawToBitmap(designerBmp,new Rectangle(0,0,designer.Width,designer.Height)); designerBmp.Save(Path.Combine(folder,"tag-designer.png")); }
                    designer.Close();
                }
                form.VerifyWorkflow(); form.VerifyInvoiceAndLayout(); form.VerifyCompanySwitch(); form.AuditWorkflows(folder); form.VerifyLargeRegister(folder);
                form.Close();
            }
            // This line is reached only if every step above returned without throwing.
            File.WriteAllText(Path.Combine(folder,"result.txt"),"Native Windows forms constructed and rendered. Tag designer preview rendered successfully. Native autosave, asset save and retest verified.");
        }
    }
}
