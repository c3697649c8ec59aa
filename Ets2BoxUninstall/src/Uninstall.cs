/*
 * Runs a small Windows Forms uninstaller. Its single window shows the folder it was started from
 * and, after a confirmation dialog, removes the installed program. Uninstall drives the sequence:
 * it kills the app's processes and any PowerShell hosts whose command line names them, deletes
 * desktop and Start Menu shortcuts, and removes the per-user uninstall registry key. It then hands
 * folder deletion to a detached cmd.exe and closes the form. Folder removal runs last and outside
 * this process because the uninstaller's own executable sits in the folder being removed. Most
 * cleanup steps swallow their own exceptions, so a missing file or process does not stop the run.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Ets2BoxUninstall
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The message loop ends when this form closes, which is how a successful uninstall
            // exits the process.
            Application.Run(new UninstallForm());
        }
    }

    public class UninstallForm : Form
    {
        /// <summary>
        /// The folder the executable started from is both shown to the user and passed to
        /// ScheduleDelete, so running the uninstaller from another location deletes that location
        /// instead.
        /// </summary>
        private readonly string _dir;
        private Label _status;
        private Button _go;
        /// <summary>
        /// Blocks re-entry while a run is in progress, because DoEvents below lets further clicks
        /// be processed. It is reset only on failure.
        /// </summary>
        private bool _working;

        public UninstallForm()
        {
            _dir = Application.StartupPath;
            Text = "卸载欧卡虚拟中控盒";
            Width = 580; Height = 330;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(7, 17, 20);
            ForeColor = Color.FromArgb(233, 245, 243);
            Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Regular, GraphicsUnit.Pixel);
            // Reuses the executable's own icon. If extraction throws, the form keeps the default
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Label title = new Label();
            title.Text = "卸载欧卡虚拟中控盒";
            title.Font = new Font("Microsoft YaHei UI", 26F, FontStyle.Bold, GraphicsUnit.Pixel);
            title.AutoSize = true;
            title.Location = new Point(26, 24);
            Controls.Add(title);

            Label note = new Label();
            note.Text = "将删除程序文件、桌面/开始菜单快捷方式、卸载注册表和本机账号配置。\r\n游戏里的遥测插件和 controls.sii 车窗快捷键不会自动删除。";
            note.Font = new Font("Microsoft YaHei UI", 12.5F, FontStyle.Regular, GraphicsUnit.Pixel);
            note.ForeColor = Color.FromArgb(141, 172, 172);
            note.SetBounds(28, 70, 520, 52);
            Controls.Add(note);

            Label pathLabel = new Label();
            pathLabel.Text = _dir;
            pathLabel.Font = new Font("Consolas", 12F, FontStyle.Regular, GraphicsUnit.Pixel);
            pathLabel.ForeColor = Color.FromArgb(215, 239, 234);
            pathLabel.BackColor = Color.FromArgb(13, 29, 33);
            pathLabel.SetBounds(28, 136, 510, 34);
            pathLabel.TextAlign = ContentAlignment.MiddleLeft;
            pathLabel.Padding = new Padding(9, 0, 9, 0);
            Controls.Add(pathLabel);

            _status = new Label();
            _status.Text = "点「确认卸载」后，程序会在几秒内退出并删除自己。";
            _status.Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Regular, GraphicsUnit.Pixel);
            _status.ForeColor = Color.FromArgb(126, 160, 160);
            _status.SetBounds(28, 188, 510, 28);
            Controls.Add(_status);

            _go = new Button();
            _go.Text = "确认卸载";
            _go.Font = new Font("Microsoft YaHei UI", 13F, FontStyle.Bold, GraphicsUnit.Pixel);
            _go.ForeColor = Color.FromArgb(5, 33, 28);
            _go.BackColor = Color.FromArgb(255, 130, 114);
            _go.FlatStyle = FlatStyle.Flat;
            _go.FlatAppearance.BorderSize = 0;
            _go.SetBounds(300, 240, 230, 42);
            _go.Click += delegate { Uninstall(); };
            Controls.Add(_go);

            Button cancel = new Button();
            cancel.Text = "取消";
            cancel.ForeColor = Color.FromArgb(215, 239, 234);
            cancel.BackColor = Color.FromArgb(16, 38, 42);
            cancel.FlatStyle = FlatStyle.Flat;
            cancel.FlatAppearance.BorderColor = Color.FromArgb(39, 71, 76);
            cancel.SetBounds(210, 240, 80, 42);
            cancel.Click += delegate { Close(); };
            Controls.Add(cancel);
        }

        private void Uninstall()
        {
            if (_working) return;
            DialogResult confirm = MessageBox.Show(this,
                "确认卸载欧卡虚拟中控盒？\r\n\r\n本机账号配置会一并删除，游戏里的遥测插件需要手动清理。",
                "确认卸载", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            if (confirm != DialogResult.OK) return;
            _working = true;
            _go.Enabled = false;
            _status.Text = "正在停止程序并清理…";
            _status.ForeColor = Color.FromArgb(255, 206, 138);
            // Pumps pending messages so the new status text is painted before the blocking cleanup
            // calls run on the UI thread.
            Application.DoEvents();
            try
            {
                KillApp();
                RemoveShortcuts();
                RemoveRegistry();
                // ScheduleDelete only starts the delayed shell and returns. The actual removal
                // happens after this process has exited.
                ScheduleDelete(_dir);
                _status.Text = "已开始卸载，程序即将退出。";
                _status.ForeColor = Color.FromArgb(95, 227, 198);
                Application.DoEvents();
                // The short pause keeps the final message visible. The shell's own ping delay
                // gives this process time to exit and release its files before rmdir runs.
                Thread.Sleep(350);
                Close();
            }
            catch (Exception ex)
            {
                // Most steps catch their own errors, so this mainly reports a failure to start the
                // shell. The button is re-enabled so the user can retry.
                _status.Text = "卸载失败：" + ex.Message;
                _status.ForeColor = Color.FromArgb(255, 156, 142);
                _go.Enabled = true;
                _working = false;
            }
        }

        private static void KillApp()
        {
            string[] names = new string[] { "ETS2-Box", "WELDEREX-Cockpit" };
            foreach (string name in names)
            {
                try
                {
                    foreach (Process process in Process.GetProcessesByName(name))
                    {
                        // The wait is bounded to 2.5 seconds per process so the app's executable
                        // is likely unlocked before deletion. A process that has already exited
                        // makes Kill throw, and that is ignored.
                        try { process.Kill(); process.WaitForExit(2500); }
                        catch { }
                    }
                }
                catch { }
            }
            try
            {
                // WMI is used because Process exposes no command line for other processes.
                // PowerShell instances whose command line mentions either app name, compared
                // case-insensitively, are killed too.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='powershell.exe'"))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        try
                        {
                            // Convert.ToString turns a null CommandLine into an empty string,
                            // which fails both matches and is skipped.
                            string commandLine = Convert.ToString(item["CommandLine"]);
                            if (commandLine.IndexOf("ETS2-Box", StringComparison.OrdinalIgnoreCase) < 0 && commandLine.IndexOf("WELDEREX-Cockpit", StringComparison.OrdinalIgnoreCase) < 0)
                                continue;
                            int pid = Convert.ToInt32(item["ProcessId"]);
                            try { Process.GetProcessById(pid).Kill(); } catch { }
                        }
                        catch { }
                        finally { try { item.Dispose(); } catch { } }
                    }
                }
            }
            catch { }
        }

        private static void RemoveShortcuts()
        {
            TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "欧卡虚拟中控盒.lnk"));
            TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "林晓峰工具站 驾驶舱.lnk"));
            // This is the per-user Start Menu under roaming AppData. The whole program folder
            // there is deleted recursively.
            string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft\\Windows\\Start Menu\\Programs\\欧卡虚拟中控盒");
            try { if (Directory.Exists(programs)) Directory.Delete(programs, true); } catch { }
        }

        private static void RemoveRegistry()
        {
            try
            {
                // The first attempt goes through a writable handle. Any failure is ignored, and
                // the direct delete below runs regardless.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ETS2-Box", true))
                {
                    if (key != null) key.DeleteSubKeyTree("", false);
                }
            }
            catch { }
            // Passing false makes a key that is already gone, for example after the attempt above,
            // a no-op instead of an error.
            try { Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ETS2-Box", false); } catch { }
        }

        private static void TryDelete(string file)
        {
            try { if (File.Exists(file)) File.Delete(file); } catch { }
        }

        private static void ScheduleDelete(string dir)
        {
            // Three ping echoes to the loopback address wait roughly two seconds, then rmdir /s /q
            // removes the folder without prompting. The path is read from an environment variable
            // rather than spliced into the command text.
            string args = "/c ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"%ETS2BOX_UNINSTALL_DIR%\"";
            ProcessStartInfo info = new ProcessStartInfo("cmd.exe", args);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            // The shell starts outside the folder, since rmdir cannot remove its own current
            // directory.
            info.WorkingDirectory = Path.GetTempPath();
            // Set only in the child's environment. cmd expands it when it parses the command line.
            info.EnvironmentVariables["ETS2BOX_UNINSTALL_DIR"] = dir;
            // The returned process is not waited on, so the shell keeps running after the form
            // closes.
            Process.Start(info);
        }
    }
}
