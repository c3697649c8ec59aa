/*
 * Home gives each test a private temporary HOME and starts Mono programs inside it. App drives the
 * app through PageHost's stdin and stdout, one call at a time, and Server runs CockpitServer on a
 * free loopback port. A call is one line written to PageHost, and its reply is read up to the
 * blank line PageHost prints after each reply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Tests {
    /// <summary>A folder of the test's own, used as HOME of the programs it starts.</summary>
    public sealed class Home : IDisposable {
        /// <summary>
        /// The tests' output folder, where PageHost.exe, CockpitServer.exe and ETS2-Box.exe are
        /// expected side by side.
        /// </summary>
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ets2box-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Matches the XDG_DATA_HOME set in Start plus the app's folder name, so Config reads what
        /// the app wrote.
        /// </summary>
        public string Runtime { get { return Path.Combine(Dir, "data", "ETS2-Box"); } }

        public Home() { Directory.CreateDirectory(Dir); }

        public Dictionary<string, object> Config() {
            // Throws if the app has not written config.json yet.
            return App.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Runtime, "config.json")));
        }

        public string Write(string relative, string text) {
            string path = Path.Combine(Dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writes UTF-8 without a byte order mark and returns the full path.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        public Process Start(string exe, string args, string server = null) {
            // Climbs from Bin to the first ancestor that has a stubs folder. TrimEnd matters:
            // GetDirectoryName of "/a/b/" gives "/a/b", so without it the loop would never climb.
            string stubs = Bin;
            while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = psi.StandardErrorEncoding = Encoding.UTF8;
            psi.EnvironmentVariables["HOME"] = Dir;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Dir, "data");
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Dir, "config");
            // The stubs folder goes first on PATH so its tools are found before the system's.
            psi.EnvironmentVariables["PATH"] = Path.Combine(stubs, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            // MONO_IOMAP=all has Mono match paths without regard to case or backslashes.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The runner's own WELDEREX_SERVER is dropped, so a call without a server leaves the
            // variable unset.
            psi.EnvironmentVariables.Remove("WELDEREX_SERVER");
            if (server != null) psi.EnvironmentVariables["WELDEREX_SERVER"] = server;
            return Process.Start(psi);
        }

        public void Dispose() {
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    /// <summary>ETS2-Box run by the engine's stand-in, PageHost: each call goes through the form's Bridge.</summary>
    public sealed class App : IDisposable {
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        public readonly Process Process;
        public readonly StringBuilder Errors = new StringBuilder();

        public App(Home home, string server = null) {
            // PageHost gets no arguments, so it loads ETS2-Box.exe from its own folder, which is
            // Bin.
            Process = home.Start(Path.Combine(Home.Bin, "PageHost.exe"), "", server);
            // Stderr lines arrive on another thread, hence the lock around Errors.
            Process.ErrorDataReceived += (s, e) => { lock (Errors) Errors.AppendLine(e.Data); };
            Process.BeginErrorReadLine();
        }

        /// <summary>One call, answered within a minute: a job that hangs fails its test.</summary>
        public string Call(string line) {
            Process.StandardInput.WriteLine(line);
            StringBuilder reply = new StringBuilder();
            // Reads until the blank line PageHost prints after each reply, or until its output
            // ends.
            Thread reader = new Thread(delegate() {
                string read;
                while ((read = Process.StandardOutput.ReadLine()) != null && read.Length > 0) reply.AppendLine(read);
            });
            reader.Start();
            // A reply not finished within 60 s throws TimeoutException naming the line.
            if (!reader.Join(60000)) throw new TimeoutException(line + " was not answered");
            return reply.ToString().TrimEnd();
        }

        public Dictionary<string, object> Reply(string line) {
            // Throws when the reply is not a JSON object, such as PageHost's unknown-method
            // message.
            return Json.Deserialize<Dictionary<string, object>>(Call(line));
        }

        public Dictionary<string, object> State() {
            return Reply("GetStateJson");
        }

        /// <summary>Asks for the state until it holds, for at most 30 seconds, and returns the last one.</summary>
        public Dictionary<string, object> WaitState(Func<Dictionary<string, object>, bool> holds) {
            Dictionary<string, object> state = State();
            // One read plus up to 60 more at 500 ms gives the 30 s; callers assert on the result,
            // since it may not hold.
            for (int i = 0; i < 60 && !holds(state); i++) { Thread.Sleep(500); state = State(); }
            return state;
        }

        public static Dictionary<string, object> Shield(Dictionary<string, object> state) {
            return (Dictionary<string, object>)state["shield"];
        }

        public void Dispose() {
            // Closing stdin ends PageHost's input loop, which closes the window; a process still
            // running after 15 s is killed.
            try { Process.StandardInput.Close(); if (!Process.WaitForExit(15000)) Process.Kill(); } catch { }
        }
    }

    /// <summary>The cockpit site's stand-in, with the account a@test.cn / secret1 / Tester.</summary>
    public sealed class Server : IDisposable {
        public readonly string Url;
        /// <summary>What the stand-in printed of each request: method, path, status.</summary>
        public readonly List<string> Requests = new List<string>();
        readonly Process _process;

        public Server(Home home) {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            // Port 0 lets the system pick a free port, which is released at once so that
            // CockpitServer can bind it.
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = "http://127.0.0.1:" + port;
            _process = home.Start(Path.Combine(Home.Bin, "CockpitServer.exe"), "--port " + port + " --account a@test.cn:secret1:Tester");
            ManualResetEvent listening = new ManualResetEvent(false);
            _process.OutputDataReceived += (s, e) => {
                // The "listening" line releases the constructor; every later line is a request
                // record.
                if (e.Data != null && e.Data.StartsWith("listening")) listening.Set();
                else if (e.Data != null) lock (Requests) Requests.Add(e.Data);
            };
            _process.BeginOutputReadLine();
            // Waits at most 20 s, and returns then whether or not the server is ready.
            listening.WaitOne(20000);
        }

        public Dictionary<string, object> Post(string path, string body, string bearer) {
            using (WebClient client = new WebClient()) {
                client.Encoding = Encoding.UTF8;
                // With an empty bearer the server sees no token, and its login route needs none.
                client.Headers["Authorization"] = "Bearer " + bearer;
                try { return App.Json.Deserialize<Dictionary<string, object>>(client.UploadString(Url + path, body)); }
                catch (WebException ex) { return new Dictionary<string, object> { { "status", (int)((HttpWebResponse)ex.Response).StatusCode } }; }
            }
        }

        public void Dispose() {
            // The server is killed rather than asked to stop, since it serves until its process
            // ends.
            try { _process.Kill(); } catch { }
        }
    }
}
