/*
 * Runs the uninstaller inside a driver process against a throwaway home folder, then checks what
 * it left behind. The driver loads the uninstaller, runs its entry point on a UI thread, waits for
 * the first window, prints its texts, and clicks through the confirmation with a timer. Run sets
 * up the install folder, leftover files and a running ETS2-Box process, and checks the driver's
 * output. Each fact then checks which files and folders remain.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests {
    /// <summary>
    /// Runs the uninstaller's own Main in this process (mono Tests.exe uninstaller.exe OK|Cancel),
    /// so that it gets a HOME of its own: prints its title and labels,
    /// clicks 确认卸载, answers the confirmation, and with Cancel then clicks 取消.
    /// </summary>
    public static class UninstallDriver {
        /// <summary>
        /// args[0] is the uninstaller path and args[1] is OK or Cancel; "closed" is printed only
        /// after the UI thread ends.
        /// </summary>
        public static int Main(string[] args) {
            MethodInfo main = Assembly.LoadFrom(args[0]).EntryPoint;
            Thread ui = new Thread(delegate() { main.Invoke(null, null); });
            // WinForms windows and modal dialogs need an STA thread.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Form form = null;
            // Polls every 100 ms until a form has a window handle, because Invoke needs one.
            while (form == null) {
                Thread.Sleep(100);
                foreach (Form f in Application.OpenForms) if (f.IsHandleCreated) form = f;
            }
            // Runs on the form's own thread, so reading controls and creating the timer happen
            // where WinForms requires.
            form.Invoke(new Action(delegate() {
                Console.WriteLine(form.Text);
                foreach (Control c in form.Controls) Console.WriteLine(c.Text);
                // A Forms timer ticks on the UI thread, so it keeps firing inside the modal
                // dialog's message loop.
                System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer();
                answer.Interval = 300;
                bool asked = false;
                // Any other open form counts as the confirmation, and setting its DialogResult
                // closes it. With OK the timer stops at once; with Cancel it keeps ticking until
                // no other form is open, then clicks 取消 once.
                answer.Tick += delegate {
                    foreach (Form f in Application.OpenForms) {
                        if (f == form) continue;
                        asked = true;
                        if (args[1] == "OK") answer.Stop();
                        f.DialogResult = args[1] == "OK" ? DialogResult.OK : DialogResult.Cancel;
                        return;
                    }
                    if (asked) { answer.Stop(); Click(form, "取消"); }
                };
                answer.Start();
                // Queued rather than called, so Invoke returns and the timer is running before the
                // click opens the modal dialog.
                form.BeginInvoke(new Action(delegate() { Click(form, "确认卸载"); }));
            }));
            ui.Join();
            Console.WriteLine("closed");
            return 0;
        }

        static void Click(Form form, string text) {
            // Clicks every Button whose text matches exactly; if none match, nothing happens.
            foreach (Control c in form.Controls) if (c is Button && c.Text == text) ((Button)c).PerformClick();
        }
    }

    public class UninstallTests {
        /// <summary>
        /// File form of the uninstall registry entry under the home folder, so it can be planted as
        /// a leftover.
        /// </summary>
        const string Key = ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/ets2-box/values.xml";

        static string Run(Home home, string answer, string[] leftovers) {
            string install = Path.Combine(home.Dir, "Program Files", "ETS2-Box");
            Directory.CreateDirectory(install);
            // The driver goes into the install folder too: the window takes its folder from the
            // program that runs it.
            foreach (string exe in new[] { "Ets2BoxUninstall.exe", "Tests.exe" }) File.Copy(Path.Combine(Home.Bin, exe), Path.Combine(install, exe));
            foreach (string file in leftovers) home.Write(file, "x");
            // A copy of /bin/sleep named ETS2-Box runs for 60 s; with OK it is expected to end
            // within 3 s, with Cancel to stay.
            File.Copy("/bin/sleep", Path.Combine(home.Dir, "ETS2-Box"));
            using (Process app = Process.Start(Path.Combine(home.Dir, "ETS2-Box"), "60"))
            using (Process driver = home.Start(Path.Combine(install, "Tests.exe"), "\"" + Path.Combine(install, "Ets2BoxUninstall.exe") + "\" " + answer)) {
                // Reading to the end before waiting keeps the driver from blocking on a full
                // output pipe.
                string shown = driver.StandardOutput.ReadToEnd();
                Assert.True(driver.WaitForExit(30000));
                Assert.Contains("卸载欧卡虚拟中控盒", shown);
                Assert.Contains(install, shown);
                Assert.EndsWith("closed", shown.TrimEnd());
                Assert.Equal(answer == "OK", app.WaitForExit(3000));
                if (!app.HasExited) app.Kill();
            }
            // Waits up to 50 × 100 ms = 5 s for the folder to go; with Cancel it stays, so the
            // full 5 s pass.
            for (int i = 0; i < 50 && Directory.Exists(install); i++) Thread.Sleep(100);
            return install;
        }

        [Fact]
        public void ConfirmRemovesShortcutsKeyAppAndFolder() {
            using (Home home = new Home()) {
                string[] leftovers = { "Desktop/欧卡虚拟中控盒.lnk", "Desktop/林晓峰工具站 驾驶舱.lnk", "config/Microsoft/Windows/Start Menu/Programs/欧卡虚拟中控盒/欧卡虚拟中控盒.lnk", Key };
                string install = Run(home, "OK", leftovers);
                foreach (string file in leftovers) Assert.False(File.Exists(Path.Combine(home.Dir, file)), file);
                Assert.False(Directory.Exists(Path.Combine(home.Dir, "config/Microsoft/Windows/Start Menu/Programs/欧卡虚拟中控盒")));
                Assert.False(Directory.Exists(install));
            }
        }

        [Fact]
        public void CancelChangesNothingAndCloses() {
            using (Home home = new Home()) {
                string[] leftovers = { "Desktop/欧卡虚拟中控盒.lnk", Key };
                string install = Run(home, "Cancel", leftovers);
                foreach (string file in leftovers) Assert.True(File.Exists(Path.Combine(home.Dir, file)), file);
                Assert.True(Directory.Exists(install));
            }
        }
    }
}
