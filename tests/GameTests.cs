/*
 * Exercise the app's game-side jobs: finding the game through Steam's library list to install the
 * telemetry plugin, patching window keys into live profiles, opening the runtime folder,
 * restarting, and importing an old config through the file dialog. All but the last go through
 * PageHost. The import test runs the app's entry point on a thread of its own so that it can
 * answer the dialog.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests {
    public class GameTests {
        [Fact]
        public void InstallPluginFindsTheGameInASteamLibrary() {
            using (Home home = new Home()) {
                string library = Path.Combine(home.Dir, "Library");
                string bin = Path.Combine(library, "steamapps", "common", "Euro Truck Simulator 2", "bin");
                // SteamPath goes into Mono's file-backed registry under HOME, and it points at a
                // Steam folder that holds no game.
                home.Write(".mono/registry/CurrentUser/software/valve/steam/values.xml", "<values><value name=\"SteamPath\" type=\"string\">" + Path.Combine(home.Dir, "Steam") + "</value></values>");
                // libraryfolders.vdf names a second library, so the game is found only by
                // following it to steamapps/common/Euro Truck Simulator 2/bin.
                home.Write("Steam/steamapps/libraryfolders.vdf", "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t}\n}\n");
                Directory.CreateDirectory(Path.Combine(bin, "win_x64"));
                Directory.CreateDirectory(Path.Combine(bin, "win_x86"));
                using (App app = new App(home)) {
                    Assert.True((bool)app.Reply("InstallPluginJson")["ok"]);
                    Assert.True((bool)app.State()["pluginInstalled"]);
                }
                // Each architecture gets the DLL in a plugins folder under its own bin subfolder.
                Assert.True(File.Exists(Path.Combine(bin, "win_x64", "plugins", "ets2-telemetry-server.dll")));
                Assert.True(File.Exists(Path.Combine(bin, "win_x86", "plugins", "ets2-telemetry-server.dll")));
            }
        }

        [Fact]
        public void BindWindowsPatchesLiveProfilesOnce() {
            const string controls = "config_lines[0]: \"mix lwinopen `semantical.lwinopen?0`\"\nconfig_lines[1]: \"mix lwinclose `semantical.lwinclose?0`\"\n"
                + "config_lines[2]: \"mix rwinopen `semantical.rwinopen?0`\"\nconfig_lines[3]: \"mix rwinclose `semantical.rwinclose?0`\"\n";
            using (Home home = new Home()) {
                // The same file sits under profiles and under backup; only the profiles copy may
                // be patched.
                string live = home.Write("Euro Truck Simulator 2/profiles/A1/controls.sii", controls);
                string backup = home.Write("Euro Truck Simulator 2/backup/A1/controls.sii", controls);
                using (App app = new App(home)) {
                    Assert.True((bool)app.Reply("BindWindowsJson")["ok"]);
                    // A second bind finds the keys already present and reports that instead of
                    // patching again.
                    Assert.Contains("已经安装过了", (string)app.Reply("BindWindowsJson")["message"]);
                }
                string patched = File.ReadAllText(live);
                Assert.Contains("mix lwinopen `keyboard.f8?0 | semantical.lwinopen?0`", patched);
                // Closing uses Ctrl with the opening key, F8 for the left window and F10 for the
                // right, each put in front of the existing semantical binding.
                Assert.Contains("mix lwinclose `modifier(ctrl_only, keyboard.f8?0) | semantical.lwinclose?0`", patched);
                Assert.Contains("mix rwinopen `keyboard.f10?0 | semantical.rwinopen?0`", patched);
                Assert.Contains("mix rwinclose `modifier(ctrl_only, keyboard.f10?0) | semantical.rwinclose?0`", patched);
                // The untouched text is kept beside the live file with a .welderex-bak suffix.
                Assert.Equal(controls, File.ReadAllText(live + ".welderex-bak"));
                Assert.Equal(controls, File.ReadAllText(backup));
            }
        }

        [Fact]
        public void OpenFolderRunsExplorer() {
            using (Home home = new Home())
            using (App app = new App(home)) {
                Assert.True((bool)app.Reply("OpenFolderJson")["ok"]);
                // Home.Start puts the stubs folder first on PATH. The test expects this
                // explorer.exe line on the app's stderr and polls for it up to 20 × 250 ms = 5 s.
                for (int i = 0; i < 20 && !app.Errors.ToString().Contains("explorer.exe: open " + home.Runtime); i++) Thread.Sleep(250);
                Assert.Contains("explorer.exe: open " + home.Runtime, app.Errors.ToString());
            }
        }

        [Fact]
        public void RestartAdminStartsTheAppAgain() {
            using (Home home = new Home())
            using (App app = new App(home)) {
                Assert.True((bool)app.Reply("RestartAdminJson")["ok"]);
                // The first instance must exit within 15 s for the restart to count.
                Assert.True(app.Process.WaitForExit(15000));
                // The new instance reads the same input.
                Assert.Equal("1.2.1", app.State()["version"]);
            }
        }

        [Fact]
        public void ImportConfigTakesTokenAndServerFromTheChosenFile() {
            using (Home home = new Home()) {
                string good = home.Write("old/config.json", "{\"server\":\"http://old.example\",\"token\":\"imported-1\"}");
                string bad = home.Write("bad/config.json", "{\"token\":\"short\"}");
                string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                // XDG_DATA_HOME points at the test home only while the form comes up. It is
                // restored before any import, so the final home.Config checks pass only if the app
                // fixed its data folder at start.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home.Dir, "data"));
                Thread ui = new Thread(delegate() { typeof(ElleNia.Bridge).Assembly.EntryPoint.Invoke(null, null); });
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                Form form = null;
                for (int i = 0; i < 100 && form == null; i++) {
                    Thread.Sleep(100);
                    foreach (Form f in Application.OpenForms) if (f.IsHandleCreated) form = f;
                }
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
                // Runs on the UI thread through Invoke, where ImportConfigJson blocks in a modal
                // file dialog. A WinForms timer still ticks inside that dialog's message loop.
                Func<string, string> import = file => (string)form.Invoke(new Func<string>(delegate() {
                    // Answers the file dialog, as a user would, once it shows.
                    System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer();
                    answer.Interval = 300;
                    answer.Tick += delegate {
                        foreach (Form f in Application.OpenForms) {
                            if (f == form) continue;
                            answer.Stop();
                            int boxes = 0;
                            // The path goes into the second ComboBox among the dialog's direct
                            // controls, and then its Open button is clicked.
                            foreach (Control c in f.Controls) if (c.GetType() == typeof(ComboBox) && ++boxes == 2) c.Text = file;
                            foreach (Control c in f.Controls) if (c is Button && c.Text == "Open") { ((Button)c).PerformClick(); break; }
                            return;
                        }
                    };
                    answer.Start();
                    return ((ElleNia.MainForm)form).ImportConfigJson();
                }));
                // The token "short" is not accepted.
                Assert.Contains("这个文件里没有有效令牌", import(bad));
                Assert.Contains("\"ok\":true", import(good));
                form.Invoke(new Action(form.Close));
                // Closing the form ends the entry point; the config is then read from the test
                // home.
                Assert.True(ui.Join(15000));
                Assert.Equal("imported-1", home.Config()["token"]);
                Assert.Equal("http://old.example", home.Config()["server"]);
            }
        }
    }
}
