/*
 * Runs the desktop side of a cockpit for a truck-simulation game: it unpacks embedded files (a
 * PowerShell agent, two telemetry plugin DLLs, a readme) into a per-user folder, hashes the agent
 * against its embedded copy, and shows an embedded HTML page with a Bridge object as its script
 * target. A 500 ms timer and several events call PushState, which merges config.json, the
 * status.json file and in-memory account fields into one JSON snapshot and passes it to the page's
 * updateState function. Logging in, or the background account check, fetches a device token from
 * the server, saves it to config.json and starts the agent as a hidden child process whose output
 * feeds the log. Stopping writes stop.flag and kills the process after a timeout. Other helpers
 * find the game install and its profiles to copy the plugin and add key bindings to controls.sii;
 * public *Json methods answer with {ok,message} or {ok,error} JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ElleNia {
    public class MainForm : Form {
        private const string AppName = "欧卡虚拟中控盒";
        private const string AppVersion = "1.2.1";
        /// <summary>
        /// Read once when the type initialises: the WELDEREX_SERVER environment variable wins,
        /// otherwise the built-in address. Every HTTP call and OpenSiteJson use it, and
        /// SaveConfigValues rewrites config "server" to it on each save.
        /// </summary>
        private static readonly string ServerUrl = Environment.GetEnvironmentVariable("WELDEREX_SERVER") ?? "https://cockpit-server.example";
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        /// <summary>
        /// The two attribute calls need a real window handle, so they run here and not in the
        /// constructor. Both return values are ignored, and any exception, such as a failed native
        /// load, is swallowed so window creation goes on.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            try {
                int dark = 1;
                DwmSetWindowAttribute(this.Handle, 20, ref dark, 4);
                DwmSetWindowAttribute(this.Handle, 19, ref dark, 4);
            } catch {}
        }
        private readonly string _baseDir;
        private readonly string _agentPath;
        private readonly string _configPath;
        /// <summary>
        /// Only read and deleted by this class. StartAgentJson deletes it before each launch so
        /// data from an earlier run is not shown as current.
        /// </summary>
        private readonly string _statusPath;
        /// <summary>
        /// Its presence is the stop request: StopAgentJson and OnFormClosing write it, and
        /// StartAgentJson deletes it before launching so a new agent does not start with an old
        /// request in place.
        /// </summary>
        private readonly string _stopFlag;
        private readonly JavaScriptSerializer _json;
        /// <summary>
        /// In-memory log shown to the page, capped in AppendLog; every append is also written to
        /// desktop.log.
        /// </summary>
        private readonly StringBuilder _log;
        /// <summary>
        /// Guards _log and the desktop.log append together, because log lines arrive from the UI
        /// thread, thread-pool work and the child process's output callbacks.
        /// </summary>
        private readonly object _logLock;
        /// <summary>
        /// Guards the _agent reference, which is assigned on the launching thread and read by
        /// IsRunning, StopAgentJson and OnFormClosing.
        /// </summary>
        private readonly object _agentLock;
        private WebBrowser _browser;
        private Process _agent;
        private System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Set once a stop is requested so the Exited handler does not suggest restarting;
        /// StartAgentJson clears it.
        /// </summary>
        private bool _stopping;
        private bool _closing;
        /// <summary>
        /// Starts true and stays true until a login or a successful background check clears it;
        /// every failure path sets it back.
        /// </summary>
        private bool _needLogin = true;
        /// <summary>
        /// Stops a second account check from being queued while one is in flight; the worker's
        /// finally block clears it.
        /// </summary>
        private bool _accountChecking;
        private string _accountName = "";
        private string _accountEmail = "";
        private string _accountError = "";
        private bool _shieldAgentOk;
        private bool _deviceBound;
        private string _shieldError = "";
        /// <summary>
        /// Cached game root from FindGameRoot, reused while it still passes IsGameRoot.
        /// </summary>
        private string _gameRoot;
        /// <summary>
        /// With _gameRunning, throttles process scans in GameRunning to one per 1.5 s; MinValue
        /// makes the first call always scan.
        /// </summary>
        private DateTime _gameCheckAt = DateTime.MinValue;
        private bool _gameRunning;

        /// <summary>
        /// Step order matters: the browser emulation value is written before the browser exists,
        /// files are extracted before the agent is hashed, and the page is loaded before the timer
        /// starts pushing state. Any exception in that chain, such as a missing embedded resource,
        /// skips the rest and closes the form once it loads.
        /// </summary>
        public MainForm() {
            this.Text = AppName;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Size is clamped to the primary work area less 30 px; a 1366x728 work area gives
            // 1180x698. MinimumSize still wins on smaller screens, so 600 px stays the least
            // height.
            this.Width = Math.Min(1180, wa.Width - 30);
            this.Height = Math.Min(900, wa.Height - 30);
            this.MinimumSize = new Size(820, 600);
            StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(7, 17, 20);
            this.Font = new Font("Microsoft YaHei UI", 9F);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
            _baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ETS2-Box");
            _agentPath = Path.Combine(_baseDir, "agent.ps1");
            _configPath = Path.Combine(_baseDir, "config.json");
            _statusPath = Path.Combine(_baseDir, "status.json");
            _stopFlag = Path.Combine(_baseDir, "stop.flag");
            _json = new JavaScriptSerializer();
            _log = new StringBuilder();
            _logLock = new object();
            _agentLock = new object();
            try {
                SetBrowserEmulation();
                EnsureRuntime();
                _shieldAgentOk = VerifyAgentFile();
                // Seeds the shield's deviceBound flag from the saved config; a value
                // Convert.ToBoolean cannot read counts as false.
                try { Dictionary<string, object> cfg = ReadConfig(); _deviceBound = cfg.ContainsKey("deviceBound") && Convert.ToBoolean(cfg["deviceBound"]); } catch { _deviceBound = false; }
                if (!_shieldAgentOk) { _shieldError = "代理文件完整性校验失败，可能被替换或损坏"; AppendLog("[护盾] " + _shieldError); }
                BuildBrowser();
                StartTimer();
                // Runs once after the first display: logs window and DPI metrics, pushes a first
                // snapshot and starts the server account check.
                Shown += delegate {
                    AppendLog("[桌面] 窗口信息 " + Width + "x" + Height + " client=" + ClientSize.Width + "x" + ClientSize.Height + " dpi=" + (int)CreateGraphics().DpiX + " bounds=" + Bounds + " screen=" + Screen.FromControl(this).Bounds + " browser=" + (_browser == null ? "null" : _browser.Bounds.ToString()));
                    PushState();
                    BeginAccountCheck();
                };
            } catch (Exception ex) {
                MessageBox.Show("电脑端初始化失败：\n" + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The failure message has already been shown; closing on Load makes the form go
                // away as soon as it loads instead of staying open half built.
                Load += delegate {
                    Close();
                };
            }
            // Attached on both the success and failure paths, so the agent is still asked to stop
            // if the form closes.
            FormClosing += OnFormClosing;
        }

        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so PushState can touch the browser
        /// directly; each tick re-reads config.json and status.json from disk.
        /// </summary>
        private void StartTimer() {
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 500;
            _timer.Tick += delegate { PushState(); };
            _timer.Start();
        }

        /// <summary>
        /// The page is read from the embedded "WELDEREX.ui.html" resource and set as DocumentText;
        /// a missing resource throws into the constructor's catch. Scripts in the page reach the
        /// Bridge through window.external, and each completed load scrolls to the top and pushes a
        /// fresh snapshot.
        /// </summary>
        private void BuildBrowser() {
            _browser = new WebBrowser();
            _browser.Dock = DockStyle.Fill;
            _browser.ScriptErrorsSuppressed = true;
            _browser.IsWebBrowserContextMenuEnabled = false;
            _browser.AllowWebBrowserDrop = false;
            _browser.WebBrowserShortcutsEnabled = false;
            _browser.ObjectForScripting = new Bridge(this);
            _browser.DocumentCompleted += delegate {
                try { _browser.Document.Window.ScrollTo(0, 0); } catch {}
                PushState();
            };
            Controls.Add(_browser);
            string html;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WELDEREX.ui.html")) {
                if (stream == null) throw new Exception("缺少内置界面资源");
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) html = reader.ReadToEnd();
            }
            _browser.DocumentText = html;
        }

        /// <summary>
        /// Writes a DWORD under the current user's FEATURE_BROWSER_EMULATION key, named after this
        /// executable's file name. The constructor calls it before BuildBrowser so the value is
        /// already in place when the control is created; registry errors are ignored.
        /// </summary>
        private static void SetBrowserEmulation() {
            try {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION")) {
                    if (key != null) key.SetValue(Path.GetFileName(Application.ExecutablePath), 11001, RegistryValueKind.DWord);
                }
            } catch {}
        }

        /// <summary>
        /// Extracts all embedded files again on every call, so each startup and each StartAgentJson
        /// overwrites local copies. config.json is never overwritten: if it is missing it is copied
        /// from the old LocalAppData\ElleNia folder, then from the program folder, and only if both
        /// fail is a fresh file written with the server and an empty token.
        /// </summary>
        private void EnsureRuntime() {
            Directory.CreateDirectory(_baseDir);
            ExtractResource("WELDEREX.agent.ps1", _agentPath);
            ExtractResource("WELDEREX.plugin64.dll", Path.Combine(_baseDir, "plugin", "win_x64", "plugins", "ets2-telemetry-server.dll"));
            ExtractResource("WELDEREX.plugin32.dll", Path.Combine(_baseDir, "plugin", "win_x86", "plugins", "ets2-telemetry-server.dll"));
            ExtractResource("WELDEREX.README.txt", Path.Combine(_baseDir, "README.txt"));
            if (!File.Exists(_configPath)) {
                string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElleNia", "config.json");
                if (File.Exists(old)) {
                    try { File.Copy(old, _configPath, false); AppendLog("[桌面] 已从旧版目录迁移 config.json"); } catch {}
                }
            }
            if (!File.Exists(_configPath)) {
                string oldExe = Path.Combine(Application.StartupPath, "config.json");
                if (File.Exists(oldExe)) { try { File.Copy(oldExe, _configPath, false); } catch {} }
            }
            if (!File.Exists(_configPath)) {
                Dictionary<string, object> cfg = new Dictionary<string, object>();
                cfg["server"] = ServerUrl; cfg["token"] = "";
                File.WriteAllText(_configPath, _json.Serialize(cfg), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// FileMode.Create truncates any existing target, so the extracted copy always matches the
        /// embedded resource byte for byte. A missing resource throws instead of leaving an empty
        /// file.
        /// </summary>
        private static void ExtractResource(string name, string target) {
            string dir = Path.GetDirectoryName(target);
            if (!String.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                if (src == null) throw new Exception("缺少内置资源：" + name);
                using (FileStream dst = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None)) src.CopyTo(dst);
            }
        }

        /// <summary>
        /// Hashes the embedded agent and the extracted file with SHA-256 and compares lowercase
        /// hex; 32 hash bytes print as "AB-CD-…", which becomes 64 hex characters once dashes go
        /// and case is lowered. A missing file, a missing resource or any I/O error returns false,
        /// which blocks StartAgentJson.
        /// </summary>
        private bool VerifyAgentFile() {
            try {
                if (!File.Exists(_agentPath)) return false;
                string expected;
                using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream("WELDEREX.agent.ps1")) {
                    if (src == null) return false;
                    using (SHA256 sha = SHA256.Create()) expected = BitConverter.ToString(sha.ComputeHash(src)).Replace("-", "").ToLowerInvariant();
                }
                string actual;
                using (FileStream fs = new FileStream(_agentPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (SHA256 sha = SHA256.Create()) actual = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                return expected.Length == 64 && actual == expected;
            } catch { return false; }
        }

        /// <summary>
        /// Never returns null: a missing file, unreadable JSON or a literal null all give an empty
        /// dictionary, so callers can test keys without null checks.
        /// </summary>
        private Dictionary<string, object> ReadConfig() {
            try {
                if (!File.Exists(_configPath)) return new Dictionary<string, object>();
                Dictionary<string, object> obj = _json.Deserialize<Dictionary<string, object>>(File.ReadAllText(_configPath, Encoding.UTF8));
                return obj == null ? new Dictionary<string, object>() : obj;
            } catch { return new Dictionary<string, object>(); }
        }

        /// <summary>
        /// Gives "" for a missing or null key, otherwise the value's text trimmed of spaces.
        /// </summary>
        private string GetConfigString(string key) {
            Dictionary<string, object> cfg = ReadConfig();
            if (cfg.ContainsKey(key) && cfg[key] != null) return Convert.ToString(cfg[key]).Trim();
            return "";
        }

        /// <summary>
        /// Read, merge, write: keys not in values are kept, the given ones replace or add, and
        /// "server" is forced to ServerUrl on each save. Written as UTF-8 without a BOM.
        /// </summary>
        private void SaveConfigValues(Dictionary<string, object> values) {
            Dictionary<string, object> cfg = ReadConfig();
            foreach (KeyValuePair<string, object> kv in values) cfg[kv.Key] = kv.Value;
            cfg["server"] = ServerUrl;
            File.WriteAllText(_configPath, _json.Serialize(cfg), new UTF8Encoding(false));
        }

        private string GetToken() {
            return GetConfigString("token");
        }

        private string GetAccountToken() {
            return GetConfigString("accountToken");
        }

        private bool HasToken() {
            return GetToken().Length > 0;
        }

        /// <summary>
        /// HasExited throws for a Process that was never started or can no longer be queried; that
        /// case counts as not running.
        /// </summary>
        private bool IsRunning() {
            lock (_agentLock) {
                try { return _agent != null && !_agent.HasExited; } catch { return false; }
            }
        }

        /// <summary>
        /// When the buffer passes 90000 characters, the oldest text is cut so 70000 remain; at
        /// 90050 the first 20050 characters go. The file append adds a local timestamp, and file
        /// errors are ignored so logging never throws.
        /// </summary>
        private void AppendLog(string line) {
            if (line == null) return;
            lock (_logLock) {
                _log.AppendLine(line);
                if (_log.Length > 90000) _log.Remove(0, _log.Length - 70000);
                try { File.AppendAllText(Path.Combine(_baseDir, "desktop.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine, new UTF8Encoding(false)); } catch {}
            }
        }

        public string GetLogText() {
            lock (_logLock) return _log.ToString();
        }

        /// <summary>
        /// Builds the snapshot the page receives. Missing status or an unparseable "at" leaves age
        /// at 9999, and "connected" needs status connected=true, an "at" under 5 s old and a live
        /// agent; a 3.2 s old status counts, a 6 s old one does not. It also fills empty account
        /// name/email from config and, while the agent runs, takes deviceBound from status "bound".
        /// </summary>
        public string GetStateJson() {
            Dictionary<string, object> status = ReadStatus();
            Dictionary<string, object> config = ReadConfig();
            // Convert.ToString of a null value gives "", so a null token reads as no token.
            string token = config.ContainsKey("token") ? Convert.ToString(config["token"]).Trim() : "";
            string accountToken = config.ContainsKey("accountToken") ? Convert.ToString(config["accountToken"]).Trim() : "";
            if (String.IsNullOrEmpty(_accountName) && config.ContainsKey("accountName")) _accountName = Convert.ToString(config["accountName"]);
            if (String.IsNullOrEmpty(_accountEmail) && config.ContainsKey("accountEmail")) _accountEmail = Convert.ToString(config["accountEmail"]);
            bool running = IsRunning();
            double age = 9999;
            bool connected = false;
            object telemetry = null;
            string foreground = "";
            string agentVersion = "";
            string telemetryError = "";
            if (status != null) {
                try {
                    string at = status.ContainsKey("at") ? Convert.ToString(status["at"]) : "";
                    DateTimeOffset t;
                    if (DateTimeOffset.TryParse(at, out t)) age = (DateTimeOffset.UtcNow - t).TotalSeconds;
                    connected = status.ContainsKey("connected") && Convert.ToBoolean(status["connected"]) && age < 5;
                    if (status.ContainsKey("telemetry")) telemetry = status["telemetry"];
                    if (status.ContainsKey("foreground")) foreground = Convert.ToString(status["foreground"]);
                    if (status.ContainsKey("version")) agentVersion = Convert.ToString(status["version"]);
                    if (status.ContainsKey("telemetryError")) telemetryError = Convert.ToString(status["telemetryError"]);
                } catch {}
            }
            if (!running) connected = false;
            if (running && status != null && status.ContainsKey("bound")) { try { _deviceBound = Convert.ToBoolean(status["bound"]); } catch {} }
            Dictionary<string, object> outp = new Dictionary<string, object>();
            outp["appName"] = AppName;
            outp["version"] = AppVersion;
            outp["running"] = running;
            outp["connected"] = connected;
            outp["hasToken"] = token.Length > 0;
            outp["tokenMasked"] = MaskToken(token);
            // needLogin and loggedIn differ: loggedIn also needs a saved account token, so while a
            // check is still pending both can be false.
            outp["needLogin"] = _needLogin;
            outp["loggedIn"] = accountToken.Length > 0 && !_needLogin;
            outp["accountName"] = _accountName;
            outp["accountEmail"] = _accountEmail;
            outp["accountError"] = _accountError;
            outp["accountChecking"] = _accountChecking;
            outp["foreground"] = foreground;
            outp["telemetry"] = telemetry;
            outp["telemetryError"] = telemetryError;
            outp["agentVersion"] = agentVersion;
            // GameRunning is throttled, but PluginInstalled rescans the registry and candidate
            // folders on every tick until a game root is found and cached.
            outp["gameRunning"] = GameRunning();
            outp["pluginInstalled"] = PluginInstalled();
            outp["admin"] = IsAdministrator();
            outp["runtime"] = _baseDir;
            outp["statusAge"] = Math.Round(age, 1);
            // "on" and "updateVerified" are always true here; only agent, deviceBound, antiDebug
            // and error vary.
            Dictionary<string, object> shield = new Dictionary<string, object>();
            shield["on"] = true;
            shield["agent"] = _shieldAgentOk;
            shield["deviceBound"] = _deviceBound;
            shield["updateVerified"] = true;
            shield["antiDebug"] = !Debugger.IsAttached;
            shield["error"] = _shieldError;
            outp["shield"] = shield;
            return _json.Serialize(outp);
        }

        /// <summary>
        /// Unlike ReadConfig this returns null for a missing or unreadable file, which GetStateJson
        /// treats as no agent status.
        /// </summary>
        private Dictionary<string, object> ReadStatus() {
            try {
                if (!File.Exists(_statusPath)) return null;
                return _json.Deserialize<Dictionary<string, object>>(File.ReadAllText(_statusPath, Encoding.UTF8));
            } catch { return null; }
        }

        /// <summary>
        /// Tokens of 12 characters or fewer show at most the first 4 ("abcdefgh" gives "abcd••••",
        /// "abc" gives "abc••••"); longer ones show the first and last 4 with eight dots between,
        /// so at most 8 real characters are ever shown.
        /// </summary>
        private static string MaskToken(string token) {
            if (String.IsNullOrEmpty(token)) return "";
            if (token.Length <= 12) return token.Substring(0, Math.Min(4, token.Length)) + "••••";
            return token.Substring(0, 4) + "••••••••" + token.Substring(token.Length - 4);
        }

        /// <summary>
        /// Scans for either game process name at most once per 1.5 s; between scans the cached
        /// result is returned. A failed scan reports not running.
        /// </summary>
        private bool GameRunning() {
            if ((DateTime.UtcNow - _gameCheckAt).TotalMilliseconds < 1500) return _gameRunning;
            _gameCheckAt = DateTime.UtcNow;
            try { _gameRunning = Process.GetProcessesByName("eurotrucks2").Length > 0 || Process.GetProcessesByName("amtrucks").Length > 0; }
            catch { _gameRunning = false; }
            return _gameRunning;
        }

        /// <summary>
        /// Only the 64-bit plugin copy is checked; FindGameRoot(false) never shows a folder prompt.
        /// </summary>
        private bool PluginInstalled() {
            string root = FindGameRoot(false);
            if (root == null) return false;
            return File.Exists(Path.Combine(root, "bin", "win_x64", "plugins", "ets2-telemetry-server.dll"));
        }

        /// <summary>
        /// Finds powershell.exe processes through WMI whose command line holds this agent's path,
        /// ignoring case, and kills each one. A process whose command line cannot be read gives ""
        /// and is skipped. Errors on one process do not stop the scan of the rest.
        /// </summary>
        private void KillStaleAgents() {
            try {
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='powershell.exe'")) {
                    foreach (System.Management.ManagementObject mo in searcher.Get()) {
                        try {
                            string cmd = Convert.ToString(mo["CommandLine"]);
                            if (cmd.IndexOf(_agentPath, StringComparison.OrdinalIgnoreCase) < 0) continue;
                            int pid = Convert.ToInt32(mo["ProcessId"]);
                            if (pid == Process.GetCurrentProcess().Id) continue;
                            AppendLog("[桌面] 清理旧代理进程 " + pid);
                            try { Process.GetProcessById(pid).Kill(); } catch {}
                        } catch {} finally { try { mo.Dispose(); } catch {} }
                    }
                }
            } catch {}
        }

        /// <summary>
        /// PushState touches the WebBrowser, which must be used on the thread that created it, so
        /// callers on worker threads queue it onto the UI thread; before the handle exists nothing
        /// is queued.
        /// </summary>
        private void PushStateAsync() {
            try { if (IsHandleCreated) BeginInvoke(new Action(PushState)); } catch {}
        }

        /// <summary>
        /// Status 0 means no HTTP response. Error statuses such as 401 arrive as a WebException
        /// with a response, so their body and code are still returned. A failure during GetResponse
        /// without a response gives "", while failures earlier, such as writing the request body,
        /// fall to the outer catch and give {"error":...}.
        /// </summary>
        private string HttpJson(string method, string path, string body, string bearer, out int status) {
            status = 0;
            try {
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(ServerUrl + path);
                req.Method = method;
                req.Timeout = 12000;
                req.ReadWriteTimeout = 12000;
                req.UserAgent = "ETS2-Box/" + AppVersion;
                req.Accept = "application/json";
                if (!String.IsNullOrEmpty(bearer)) req.Headers["Authorization"] = "Bearer " + bearer;
                if (body != null) {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = bytes.Length;
                    using (Stream rs = req.GetRequestStream()) rs.Write(bytes, 0, bytes.Length);
                }
                try {
                    using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                        status = (int)resp.StatusCode;
                        return sr.ReadToEnd();
                    }
                } catch (System.Net.WebException we) {
                    System.Net.HttpWebResponse er = we.Response as System.Net.HttpWebResponse;
                    if (er == null) return "";
                    using (System.Net.HttpWebResponse resp = er)
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                        status = (int)resp.StatusCode;
                        return sr.ReadToEnd();
                    }
                }
            } catch (Exception ex) {
                status = 0;
                // Backslashes and quotes in the message are escaped so ParseObject can read it
                // back and JsonError can show it.
                return "{\"error\":\"" + ex.Message.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
            }
        }

        /// <summary>
        /// Gives null for text that is not a JSON object, including "" and the error-free empty
        /// body from a failed connection.
        /// </summary>
        private Dictionary<string, object> ParseObject(string raw) {
            try { return _json.Deserialize<Dictionary<string, object>>(raw); } catch { return null; }
        }

        /// <summary>
        /// Prefers a non-empty server "error" field; otherwise the caller's fallback text is used.
        /// </summary>
        private static string JsonError(Dictionary<string, object> obj, string fallback) {
            if (obj != null && obj.ContainsKey("error") && obj["error"] != null) {
                string s = Convert.ToString(obj["error"]);
                if (!String.IsNullOrEmpty(s)) return s;
            }
            return fallback;
        }

        /// <summary>
        /// Returns "" on success, otherwise a message for the UI. It needs HTTP 200, a "token" key
        /// and at least 8 characters after trimming; a missing "machineBound" counts as false.
        /// Token, server and deviceBound are saved together, so a failure leaves the old device
        /// token in config.
        /// </summary>
        private string FetchAndSaveDeviceToken(string accountToken) {
            int status;
            string raw = HttpJson("GET", "/api/cab/device/token", null, accountToken, out status);
            Dictionary<string, object> obj = ParseObject(raw);
            if (status != 200 || obj == null || !obj.ContainsKey("token")) return JsonError(obj, "获取设备令牌失败（HTTP " + status + "）");
            string dtoken = Convert.ToString(obj["token"]).Trim();
            if (dtoken.Length < 8) return "设备令牌格式不正确";
            _deviceBound = obj.ContainsKey("machineBound") && Convert.ToBoolean(obj["machineBound"]);
            Dictionary<string, object> save = new Dictionary<string, object>();
            save["token"] = dtoken; save["server"] = ServerUrl; save["deviceBound"] = _deviceBound;
            SaveConfigValues(save);
            return "";
        }

        /// <summary>
        /// Runs on the UI thread. With no saved account token it marks login needed and returns at
        /// once; otherwise it queues one server check. A 200 with a usable device token saves the
        /// account and starts the agent and key bindings; a 401 wipes the account token, device
        /// token and binding; any other failure only asks for login and keeps what is saved.
        /// </summary>
        private void BeginAccountCheck() {
            string accountToken = GetAccountToken();
            _accountName = GetConfigString("accountName");
            _accountEmail = GetConfigString("accountEmail");
            if (accountToken.Length == 0) { _needLogin = true; PushState(); return; }
            if (_accountChecking) return;
            _accountChecking = true;
            _needLogin = false;
            PushStateAsync();
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                int status = 0; string raw = "";
                try {
                    raw = HttpJson("GET", "/api/account/me", null, accountToken, out status);
                    Dictionary<string, object> obj = ParseObject(raw);
                    if (status == 200 && obj != null) {
                        // JavaScriptSerializer turns nested JSON objects into Dictionary<string,
                        // object>, so this type test is how a "user" object is recognised.
                        if (obj.ContainsKey("user") && obj["user"] is Dictionary<string, object>) {
                            Dictionary<string, object> user = (Dictionary<string, object>)obj["user"];
                            _accountName = user.ContainsKey("name") ? Convert.ToString(user["name"]) : "";
                            _accountEmail = user.ContainsKey("email") ? Convert.ToString(user["email"]) : "";
                        }
                        string err = FetchAndSaveDeviceToken(accountToken);
                        if (err.Length == 0) {
                            Dictionary<string, object> save = new Dictionary<string, object>();
                            save["accountToken"] = accountToken; save["accountName"] = _accountName; save["accountEmail"] = _accountEmail;
                            SaveConfigValues(save);
                            _needLogin = false;
                            _accountError = "";
                            AppendLog("[账号] 已确认登录：" + _accountName);
                            // StartAgentJson runs here on a pool thread; its own checks still
                            // apply, such as the agent hash and an already-running agent.
                            StartAgentJson();
                            TryBindWindowsQuiet();
                        } else {
                            _needLogin = true; _accountError = err; AppendLog("[账号] " + err);
                        }
                    } else {
                        _needLogin = true;
                        // With no connection the status is 0 and the body has no error field, so
                        // the fallback message shows "HTTP 0".
                        _accountError = status == 401 ? "登录已过期，请重新登录" : JsonError(obj, "无法连接网站（HTTP " + status + "）");
                        if (status == 401) {
                            Dictionary<string, object> clear = new Dictionary<string, object>();
                            clear["accountToken"] = ""; clear["token"] = ""; clear["deviceBound"] = false;
                            _deviceBound = false;
                            SaveConfigValues(clear);
                        }
                        AppendLog("[账号] " + _accountError);
                    }
                } catch (Exception ex) { _needLogin = true; _accountError = "检查登录状态失败：" + ex.Message; AppendLog("[账号] " + _accountError); }
                finally { _accountChecking = false; PushStateAsync(); }
            });
        }

        public string AccountLoginJson(string email, string password) {
            email = (email ?? "").Trim(); password = password ?? "";
            if (email.Length < 3 || email.IndexOf('@') < 1) return Err("请输入正确的邮箱");
            if (password.Length < 6) return Err("请输入密码");
            try {
                string req = _json.Serialize(new Dictionary<string, object>() { { "email", email }, { "password", password } });
                int status;
                string raw = HttpJson("POST", "/api/account/login", req, null, out status);
                Dictionary<string, object> obj = ParseObject(raw);
                if (status != 200 || obj == null || !obj.ContainsKey("token")) return Err(JsonError(obj, "登录失败（HTTP " + status + "）"));
                string accountToken = Convert.ToString(obj["token"]).Trim();
                if (obj.ContainsKey("user") && obj["user"] is Dictionary<string, object>) {
                    Dictionary<string, object> user = (Dictionary<string, object>)obj["user"];
                    _accountName = user.ContainsKey("name") ? Convert.ToString(user["name"]) : "";
                    _accountEmail = user.ContainsKey("email") ? Convert.ToString(user["email"]) : email;
                }
                string err = FetchAndSaveDeviceToken(accountToken);
                if (err.Length > 0) return Err(err);
                Dictionary<string, object> save = new Dictionary<string, object>();
                save["accountToken"] = accountToken; save["accountName"] = _accountName; save["accountEmail"] = _accountEmail; save["server"] = ServerUrl;
                SaveConfigValues(save);
                _needLogin = false; _accountError = "";
                AppendLog("[账号] 登录成功：" + _accountName);
                StartAgentJson();
                TryBindWindowsQuiet();
                PushStateAsync();
                return Ok("登录成功，电脑端已连接");
            } catch (Exception ex) { return Err("登录失败：" + ex.Message); }
        }

        /// <summary>
        /// The server logout result is ignored, so the local sign-out always goes ahead: the agent
        /// is asked to stop, then every account and device key in config is blanked.
        /// </summary>
        public string AccountLogoutJson() {
            try {
                string accountToken = GetAccountToken();
                if (accountToken.Length > 0) { int status; HttpJson("POST", "/api/account/logout", "{}", accountToken, out status); }
                StopAgentJson();
                Dictionary<string, object> save = new Dictionary<string, object>();
                save["accountToken"] = ""; save["accountName"] = ""; save["accountEmail"] = ""; save["token"] = ""; save["deviceBound"] = false;
                SaveConfigValues(save);
                _deviceBound = false;
                _accountName = ""; _accountEmail = ""; _needLogin = true; _accountError = "";
                AppendLog("[账号] 已退出登录");
                PushStateAsync();
                return Ok("已退出登录");
            } catch (Exception ex) { return Err("退出失败：" + ex.Message); }
        }

        /// <summary>
        /// Normalises to a leading slash ("" becomes "/", "dashboard" becomes "/dashboard") and
        /// opens the URL through the shell's default handler.
        /// </summary>
        public string OpenSiteJson(string path) {
            try {
                if (String.IsNullOrEmpty(path)) path = "/";
                if (!path.StartsWith("/")) path = "/" + path;
                Process.Start(ServerUrl + path);
                return Ok("");
            } catch (Exception ex) { return Err(ex.Message); }
        }

        /// <summary>
        /// Checks, in order: the agent hash, an already-running agent (reported as success), an
        /// account token and a device token. It then re-extracts files, kills leftover agents,
        /// removes stop.flag and status.json and clears _stopping before launch. The child's stdout
        /// and stderr go into the log, and the GUI's PID is passed in an environment variable.
        /// </summary>
        public string StartAgentJson() {
            try {
                if (!_shieldAgentOk) return Err("护盾校验失败：代理文件被修改或损坏，请重新安装电脑端");
                if (IsRunning()) return Ok("代理已经在运行");
                if (GetAccountToken().Length == 0) return Err("请先登录网站账号");
                if (!HasToken()) return Err("正在获取本机设备令牌，请稍后重试或重新登录");
                EnsureRuntime();
                KillStaleAgents();
                try { if (File.Exists(_stopFlag)) File.Delete(_stopFlag); } catch {}
                try { if (File.Exists(_statusPath)) File.Delete(_statusPath); } catch {}
                _stopping = false;
                string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
                if (!File.Exists(exe)) exe = "powershell.exe";
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exe;
                psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + _agentPath + "\"";
                psi.WorkingDirectory = _baseDir;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                psi.StandardErrorEncoding = Encoding.UTF8;
                try { psi.EnvironmentVariables["WELDEREX_GUI"] = "1"; } catch {}
                try { psi.EnvironmentVariables["WELDEREX_GUI_PID"] = Process.GetCurrentProcess().Id.ToString(); } catch {}
                Process p = new Process();
                p.StartInfo = psi;
                // Exited only fires when EnableRaisingEvents is set.
                p.EnableRaisingEvents = true;
                p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) AppendLog(e.Data); };
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) AppendLog("[错误] " + e.Data); };
                p.Exited += delegate(object s, EventArgs e) {
                    int code = -1;
                    try { code = ((Process)s).ExitCode; } catch {}
                    AppendLog("[桌面] 代理进程已退出（" + code + "）");
                    if (!_closing && !_stopping) AppendLog("[桌面] 可点击「启动代理」重新连接");
                };
                p.Start();
                // Asynchronous reads start only after Start; draining both pipes keeps a full
                // output buffer from stalling the child.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Published only after Start succeeds, so IsRunning never sees a Process that has
                // not started.
                lock (_agentLock) { _agent = p; }
                AppendLog("[桌面] 已启动代理 v" + AppVersion);
                return Ok("代理已启动");
            } catch (Exception ex) { AppendLog("[桌面] 启动失败：" + ex.Message); return Err("启动失败：" + ex.Message); }
        }

        /// <summary>
        /// Returns right away: it writes stop.flag, then a pool thread waits 4.5 s for a clean
        /// exit, kills the process if it is still alive and waits up to 2 s more. _agent is not
        /// cleared; IsRunning reports on it through HasExited.
        /// </summary>
        public string StopAgentJson() {
            Process p;
            lock (_agentLock) { p = _agent; }
            if (p == null || SafeHasExited(p)) return Ok("代理未在运行");
            try {
                _stopping = true;
                File.WriteAllText(_stopFlag, "stop", new UTF8Encoding(false));
                AppendLog("[桌面] 正在停止代理…");
                System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                    try { if (!p.WaitForExit(4500)) p.Kill(); p.WaitForExit(2000); } catch {}
                });
                return Ok("正在停止代理");
            } catch (Exception ex) { return Err("停止失败：" + ex.Message); }
        }

        /// <summary>
        /// Any exception counts as exited, so StopAgentJson does not try to stop a process it
        /// cannot query.
        /// </summary>
        private static bool SafeHasExited(Process p) {
            try { return p.HasExited; } catch { return true; }
        }

        /// <summary>
        /// Asks the server for a new device token, then stops the agent and saves the token with
        /// deviceBound false. The agent is not restarted; the user starts it again to bind.
        /// </summary>
        public string RotateDeviceJson() {
            try {
                string accountToken = GetAccountToken();
                if (accountToken.Length == 0) return Err("请先登录账号");
                int status;
                string raw = HttpJson("POST", "/api/cab/device/rotate", "{}", accountToken, out status);
                Dictionary<string, object> obj = ParseObject(raw);
                if (status != 200 || obj == null || !obj.ContainsKey("token")) return Err(JsonError(obj, "重新生成设备令牌失败（HTTP " + status + "）"));
                string dtoken = Convert.ToString(obj["token"]).Trim();
                if (dtoken.Length < 8) return Err("设备令牌格式不正确");
                StopAgentJson();
                _deviceBound = false;
                Dictionary<string, object> save = new Dictionary<string, object>();
                save["token"] = dtoken; save["server"] = ServerUrl; save["deviceBound"] = false;
                SaveConfigValues(save);
                AppendLog("[护盾] 已重新生成设备令牌，旧令牌已失效");
                return Ok("已重新生成设备令牌；请重新启动代理完成本机绑定");
            } catch (Exception ex) { return Err(ex.Message); }
        }

        /// <summary>
        /// Writes config directly instead of through SaveConfigValues, but still sets server and
        /// resets deviceBound. A running agent keeps its old token until it is restarted.
        /// </summary>
        public string SaveTokenJson(string token) {
            token = (token ?? "").Trim();
            if (token.Length < 8) return Err("令牌格式不正确，请从网站「驾驶舱 → 设置」重新复制");
            try {
                Dictionary<string, object> cfg = ReadConfig();
                cfg["server"] = ServerUrl;
                cfg["token"] = token;
                cfg["deviceBound"] = false;
                _deviceBound = false;
                File.WriteAllText(_configPath, _json.Serialize(cfg), new UTF8Encoding(false));
                AppendLog("[桌面] 设备令牌已保存");
                return Ok("令牌已保存" + (IsRunning() ? "，重启代理后生效" : "，现在可以启动代理"));
            } catch (Exception ex) { return Err("保存失败：" + ex.Message); }
        }

        /// <summary>
        /// Refuses while the game is running. A count of zero covers both profiles that already
        /// hold the F8 binding and profiles where none of the four patterns matched.
        /// </summary>
        public string BindWindowsJson() {
            if (GameRunning()) return Err("请先完全退出欧卡 2，再安装车窗快捷键");
            try {
                List<string> files = FindControlsFiles();
                if (files.Count == 0) return Err("没有找到欧卡 2 的 controls.sii，请先启动一次游戏并进入存档");
                int patched = 0;
                foreach (string f in files) patched += PatchControlsFile(f);
                if (patched == 0) return Ok("车窗快捷键已经安装过了，不需要重复写入");
                AppendLog("[车窗] 已为 " + patched + " 个存档写入 F8/Ctrl+F8/F10/Ctrl+F10");
                return Ok("车窗快捷键已安装（" + patched + " 个存档），重启游戏后生效");
            } catch (Exception ex) { AppendLog("[车窗] 安装失败：" + ex.Message); return Err("安装失败：" + ex.Message); }
        }

        /// <summary>
        /// Same patching as BindWindowsJson, but silent: it skips while the game runs, swallows
        /// every error and logs only when a file changed.
        /// </summary>
        private void TryBindWindowsQuiet() {
            try {
                if (GameRunning()) return;
                List<string> files = FindControlsFiles();
                int patched = 0;
                foreach (string f in files) patched += PatchControlsFile(f);
                if (patched > 0) AppendLog("[车窗] 已自动写入车窗快捷键，重启游戏后生效");
            } catch {}
        }

        /// <summary>
        /// Searches the game's Documents folder under three roots: the Documents known folder, a
        /// OneDrive Documents folder and a literal C:\Users path. Distinct and Contains compare
        /// paths exactly, so only identical strings are merged. Paths whose lowercase form holds
        /// ".bak", "profiles(1." or "backup" are skipped.
        /// </summary>
        private List<string> FindControlsFiles() {
            List<string> results = new List<string>();
            List<string> roots = new List<string>();
            try { roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)); } catch {}
            try { roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive", "Documents")); } catch {}
            roots.Add("C:\\Users\\" + Environment.UserName + "\\Documents");
            foreach (string r in System.Linq.Enumerable.Distinct(roots)) {
                if (String.IsNullOrEmpty(r) || !Directory.Exists(r)) continue;
                string ets2 = Path.Combine(r, "Euro Truck Simulator 2");
                if (!Directory.Exists(ets2)) continue;
                try {
                    foreach (string f in Directory.GetFiles(ets2, "controls.sii", SearchOption.AllDirectories)) {
                        string l = f.ToLowerInvariant();
                        if (l.Contains(".bak") || l.Contains("profiles(1.") || l.Contains("backup")) continue;
                        if (!results.Contains(f)) results.Add(f);
                    }
                } catch {}
            }
            return results;
        }

        /// <summary>
        /// Returns 1 if the file was rewritten, 0 if it already holds "keyboard.f8?0" or no pattern
        /// matched. The ".welderex-bak" copy is made only once, before the first patch, so it keeps
        /// the original. Each match gets a binding put first inside the backticks: mix lwinopen
        /// `keyboard.x?0` becomes mix lwinopen `keyboard.f8?0 | keyboard.x?0`. The BOM state is
        /// kept on write.
        /// </summary>
        private int PatchControlsFile(string file) {
            byte[] raw = File.ReadAllBytes(file);
            bool bom = raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF;
            string text = File.ReadAllText(file, Encoding.UTF8);
            if (text.IndexOf("keyboard.f8?0", StringComparison.OrdinalIgnoreCase) >= 0) return 0;
            string bak = file + ".welderex-bak";
            if (!File.Exists(bak)) File.Copy(file, bak, false);
            string patched = Regex.Replace(text, "(mix\\s+lwinopen\\s+`)([^`]*)`", m => m.Groups[1].Value + "keyboard.f8?0 | " + m.Groups[2].Value + "`");
            patched = Regex.Replace(patched, "(mix\\s+lwinclose\\s+`)([^`]*)`", m => m.Groups[1].Value + "modifier(ctrl_only, keyboard.f8?0) | " + m.Groups[2].Value + "`");
            patched = Regex.Replace(patched, "(mix\\s+rwinopen\\s+`)([^`]*)`", m => m.Groups[1].Value + "keyboard.f10?0 | " + m.Groups[2].Value + "`");
            patched = Regex.Replace(patched, "(mix\\s+rwinclose\\s+`)([^`]*)`", m => m.Groups[1].Value + "modifier(ctrl_only, keyboard.f10?0) | " + m.Groups[2].Value + "`");
            if (patched == text) return 0;
            File.WriteAllText(file, patched, new UTF8Encoding(bom));
            return 1;
        }

        /// <summary>
        /// Shows a modal file dialog owned by the form and needs a token of at least 8 characters.
        /// Unlike SaveConfigValues, a non-empty "server" from the file is kept, until the next
        /// SaveConfigValues call resets it; deviceBound is left untouched.
        /// </summary>
        public string ImportConfigJson() {
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Title = "选择旧版 config.json";
                dlg.Filter = "config.json|config.json|JSON 文件|*.json|所有文件|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return Err("已取消");
                try {
                    Dictionary<string, object> src = _json.Deserialize<Dictionary<string, object>>(File.ReadAllText(dlg.FileName, Encoding.UTF8));
                    string token = src != null && src.ContainsKey("token") ? Convert.ToString(src["token"]).Trim() : "";
                    if (token.Length < 8) return Err("这个文件里没有有效令牌");
                    Dictionary<string, object> cfg = ReadConfig();
                    cfg["server"] = src.ContainsKey("server") && !String.IsNullOrEmpty(Convert.ToString(src["server"])) ? Convert.ToString(src["server"]) : ServerUrl;
                    cfg["token"] = token;
                    File.WriteAllText(_configPath, _json.Serialize(cfg), new UTF8Encoding(false));
                    AppendLog("[桌面] 已从旧版导入 config.json");
                    return Ok("已导入旧版配置" + (IsRunning() ? "，重启代理后生效" : ""));
                } catch (Exception ex) { return Err("导入失败：" + ex.Message); }
            }
        }

        /// <summary>
        /// May show a folder prompt. Each plugin is written only into the bin\win_x64 or
        /// bin\win_x86 folder that exists, overwriting any copy there; any write error is reported
        /// with a hint to close the game first.
        /// </summary>
        public string InstallPluginJson() {
            string root = FindGameRoot(true);
            if (root == null) return Err("没有找到欧卡 2 目录");
            try {
                byte[] p64 = GetResourceBytes("WELDEREX.plugin64.dll");
                byte[] p32 = GetResourceBytes("WELDEREX.plugin32.dll");
                string dst64 = Path.Combine(root, "bin", "win_x64", "plugins");
                string dst86 = Path.Combine(root, "bin", "win_x86", "plugins");
                if (Directory.Exists(Path.Combine(root, "bin", "win_x64"))) { Directory.CreateDirectory(dst64); File.WriteAllBytes(Path.Combine(dst64, "ets2-telemetry-server.dll"), p64); }
                if (Directory.Exists(Path.Combine(root, "bin", "win_x86"))) { Directory.CreateDirectory(dst86); File.WriteAllBytes(Path.Combine(dst86, "ets2-telemetry-server.dll"), p32); }
                AppendLog("[桌面] 遥测插件已安装到 " + root);
                return Ok("遥测插件已安装，重启游戏后生效");
            } catch (Exception ex) { return Err("安装失败（请先退出游戏再试）：" + ex.Message); }
        }

        /// <summary>
        /// Loads the whole resource into memory; a missing resource throws, which InstallPluginJson
        /// turns into an error reply.
        /// </summary>
        private static byte[] GetResourceBytes(string name) {
            using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                if (src == null) throw new Exception("缺少内置资源：" + name);
                using (MemoryStream ms = new MemoryStream()) { src.CopyTo(ms); return ms.ToArray(); }
            }
        }

        public string OpenFolderJson() {
            try { Process.Start("explorer.exe", "\"" + _baseDir + "\""); return Ok(""); } catch (Exception ex) { return Err(ex.Message); }
        }

        public string OpenDownloadJson() {
            try { Process.Start("https://cockpit-server.example/download"); return Ok(""); } catch (Exception ex) { return Err(ex.Message); }
        }

        /// <summary>
        /// The "runas" verb starts an elevated copy; if the elevation prompt is refused
        /// Process.Start throws and this instance keeps running. On success _closing is set and
        /// Application.Exit raises FormClosing, so the agent is still stopped.
        /// </summary>
        public string RestartAdminJson() {
            try {
                ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath);
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                Process.Start(psi);
                _closing = true;
                Application.Exit();
                return Ok("正在以管理员身份重启");
            } catch (Exception ex) { return Err("未获得管理员权限：" + ex.Message); }
        }

        private static bool IsAdministrator() {
            try {
                System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(identity);
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            } catch { return false; }
        }

        /// <summary>
        /// Candidate sources in order: the three registry install paths, library folders read from
        /// each install's libraryfolders.vdf, then fixed folders on drives C to F. Only the
        /// interactive call shows a folder picker, and the picked folder is kept only if it passes
        /// IsGameRoot.
        /// </summary>
        private string FindGameRoot(bool allowPrompt) {
            if (!String.IsNullOrEmpty(_gameRoot) && IsGameRoot(_gameRoot)) return _gameRoot;
            List<string> candidates = new List<string>();
            AddRegistryPath(candidates, RegistryHive.CurrentUser, "Software\\Valve\\Steam", "SteamPath");
            AddRegistryPath(candidates, RegistryHive.LocalMachine, "SOFTWARE\\WOW6432Node\\Valve\\Steam", "InstallPath");
            AddRegistryPath(candidates, RegistryHive.LocalMachine, "SOFTWARE\\Valve\\Steam", "InstallPath");
            // Loops over a copy because the body appends library paths to candidates, and changing
            // a list while enumerating it throws.
            foreach (string steamPath in new List<string>(candidates)) {
                string vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
                try {
                    if (File.Exists(vdf)) {
                        string text = File.ReadAllText(vdf);
                        // Handles both "path" "X" entries and numeric-key "1" "X" entries; doubled
                        // backslashes are undone, so "D:\\Lib" becomes D:\Lib.
                        foreach (Match m in Regex.Matches(text, "\"path\"\\s+\"([^\"]+)\"")) candidates.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
                        foreach (Match m in Regex.Matches(text, "\"\\d+\"\\s+\"([^\"]+)\"")) candidates.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
                    }
                } catch {}
            }
            foreach (string drive in new string[] { "C", "D", "E", "F" }) {
                candidates.Add(drive + ":\\Steam\\steamapps\\common\\Euro Truck Simulator 2");
                candidates.Add(drive + ":\\SteamLibrary\\steamapps\\common\\Euro Truck Simulator 2");
                candidates.Add(drive + ":\\Program Files (x86)\\Steam\\steamapps\\common\\Euro Truck Simulator 2");
            }
            // The first candidate, or its steamapps\common\Euro Truck Simulator 2 folder, that has
            // bin\win_x64 wins and is cached in _gameRoot. Later
            // calls reuse it for as long as it still passes IsGameRoot.
            foreach (string c in System.Linq.Enumerable.Distinct(candidates)) {
                if (IsGameRoot(c)) { _gameRoot = c; return c; }
                string game = Path.Combine(c, "steamapps", "common", "Euro Truck Simulator 2");
                if (IsGameRoot(game)) { _gameRoot = game; return game; }
            }
            if (allowPrompt) {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog()) {
                    dlg.Description = "请选择 Euro Truck Simulator 2 游戏根目录（里面应有 bin 文件夹）";
                    if (dlg.ShowDialog(this) == DialogResult.OK && IsGameRoot(dlg.SelectedPath)) { _gameRoot = dlg.SelectedPath; return _gameRoot; }
                }
            }
            return null;
        }

        /// <summary>
        /// A game root is any folder holding bin\win_x64; this is also why only that folder is
        /// checked by PluginInstalled.
        /// </summary>
        private static bool IsGameRoot(string path) {
            try { return !String.IsNullOrEmpty(path) && Directory.Exists(Path.Combine(path, "bin", "win_x64")); } catch { return false; }
        }

        /// <summary>
        /// Reads one value in the default registry view; trailing backslashes are trimmed so the
        /// same path written two ways merges in Distinct. Missing keys or values add nothing.
        /// </summary>
        private static void AddRegistryPath(List<string> list, RegistryHive hive, string keyPath, string valueName) {
            try {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                using (RegistryKey key = baseKey.OpenSubKey(keyPath)) {
                    if (key != null) { string v = Convert.ToString(key.GetValue(valueName)); if (!String.IsNullOrEmpty(v)) list.Add(v.TrimEnd('\\')); }
                }
            } catch {}
        }

        /// <summary>
        /// Needs the UI thread. Does nothing before a document exists, and script errors, such as a
        /// page without updateState yet, are swallowed.
        /// </summary>
        private void PushState() {
            try { if (_browser == null || _browser.Document == null) return; _browser.Document.InvokeScript("updateState", new object[] { GetStateJson() }); } catch {}
        }

        /// <summary>
        /// Blocks closing up to 2.5 s for the agent to react to stop.flag, then kills it. The timer
        /// is stopped last so no snapshot is pushed during shutdown.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e) {
            _closing = true;
            try {
                if (IsRunning()) {
                    try { File.WriteAllText(_stopFlag, "stop", new UTF8Encoding(false)); } catch {}
                    Process p;
                    lock (_agentLock) { p = _agent; }
                    if (p != null) {
                        try { if (!p.WaitForExit(2500)) p.Kill(); } catch {}
                    }
                }
            } catch {}
            if (_timer != null) _timer.Stop();
        }

        /// <summary>
        /// Static, so it creates its own serializer; null becomes an empty message.
        /// </summary>
        private static string Ok(string message) {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["ok"] = true; d["message"] = message ?? "";
            return new JavaScriptSerializer().Serialize(d);
        }

        /// <summary>
        /// A null message becomes the default error text.
        /// </summary>
        private static string Err(string message) {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["ok"] = false; d["error"] = message ?? "操作失败";
            return new JavaScriptSerializer().Serialize(d);
        }
    }
}
