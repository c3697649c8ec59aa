// Stand-in for the cockpit site's API, which can't be reached here: it answers the calls that
// ETS2-Box and its agent make, with state in memory. Start it as
//   mono CockpitServer.exe --port N --account email:password:name [--account ...]
// and point the app at it with WELDEREX_SERVER=http://127.0.0.1:N.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CockpitServer {
    class Account {
        public string Email, Password, Name, DeviceToken, Machine;
        public object Telemetry;
        public string Foreground = "";
        public List<string> Commands = new List<string>();
    }

    static class Program {
        static readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        static readonly List<Account> _accounts = new List<Account>();
        static readonly Dictionary<string, Account> _sessions = new Dictionary<string, Account>();
        static readonly string[] _actions = { "lwinopen", "lwinclose", "rwinopen", "rwinclose" };

        static int Main(string[] args) {
            int port = 0;
            for (int i = 0; i + 1 < args.Length; i += 2) {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--account") {
                    string[] parts = args[i + 1].Split(new[] { ':' }, 3);
                    _accounts.Add(new Account { Email = parts[0], Password = parts[1], Name = parts.Length > 2 ? parts[2] : parts[0] });
                }
            }
            if (port <= 0) { Console.Error.WriteLine("usage: CockpitServer.exe --port N --account email:password:name ..."); return 2; }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + port);
            while (true) {
                HttpListenerContext ctx = listener.GetContext();
                int status = 200;
                object reply;
                try {
                    string body;
                    using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    Dictionary<string, object> data = body.Length > 0 ? _json.Deserialize<Dictionary<string, object>>(body) : new Dictionary<string, object>();
                    string auth = ctx.Request.Headers["Authorization"] ?? "";
                    string bearer = auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : "";
                    lock (_accounts) reply = Handle(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, data, bearer, ref status);
                } catch (Exception ex) {
                    status = 400;
                    reply = Error(ex.Message);
                }
                Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " " + status);
                byte[] bytes = Encoding.UTF8.GetBytes(_json.Serialize(reply));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        static object Handle(string method, string path, Dictionary<string, object> data, string bearer, ref int status) {
            string route = method + " " + path;
            if (route == "POST /api/account/login") {
                string email = Text(data, "email"), password = Text(data, "password");
                Account found = _accounts.Find(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase) && a.Password == password);
                if (found == null) { status = 401; return Error("邮箱或密码错误"); }
                string token = NewToken();
                _sessions[token] = found;
                return new Dictionary<string, object> { { "token", token }, { "user", User(found) } };
            }
            if (route == "POST /api/cab/agent/sync") {
                Account device = _accounts.Find(a => a.DeviceToken != null && a.DeviceToken == bearer);
                if (device == null) { status = 401; return Error("设备令牌无效"); }
                string machine = Text(data, "machine");
                if (device.Machine == null) device.Machine = machine;
                if (device.Machine != machine) { status = 403; return Error("设备令牌已绑定其他电脑"); }
                device.Telemetry = data.ContainsKey("telemetry") ? data["telemetry"] : null;
                device.Foreground = Text(data, "foreground");
                List<string> commands = new List<string>(device.Commands);
                device.Commands.Clear();
                return new Dictionary<string, object> { { "bound", true }, { "commands", commands } };
            }
            if (route != "GET /api/account/me" && route != "POST /api/account/logout" && route != "GET /api/cab/device/token"
                && route != "POST /api/cab/device/rotate" && route != "POST /api/cab/command") {
                status = 404;
                return Error("没有这个接口：" + route);
            }
            Account account;
            if (!_sessions.TryGetValue(bearer, out account)) { status = 401; return Error("请先登录"); }
            switch (route) {
                case "GET /api/account/me":
                    return new Dictionary<string, object> { { "user", User(account) } };
                case "POST /api/account/logout":
                    _sessions.Remove(bearer);
                    return new Dictionary<string, object> { { "ok", true } };
                case "GET /api/cab/device/token":
                    if (account.DeviceToken == null) account.DeviceToken = NewToken();
                    return new Dictionary<string, object> { { "token", account.DeviceToken }, { "machineBound", account.Machine != null } };
                case "POST /api/cab/device/rotate":
                    account.DeviceToken = NewToken();
                    account.Machine = null;
                    return new Dictionary<string, object> { { "token", account.DeviceToken } };
                default:
                    string action = Text(data, "action");
                    if (Array.IndexOf(_actions, action) < 0) { status = 400; return Error("未知指令：" + action); }
                    account.Commands.Add(action);
                    return new Dictionary<string, object> { { "ok", true } };
            }
        }

        static string Text(Dictionary<string, object> data, string key) {
            return data != null && data.ContainsKey(key) && data[key] != null ? Convert.ToString(data[key]) : "";
        }

        static Dictionary<string, object> User(Account account) {
            return new Dictionary<string, object> { { "name", account.Name }, { "email", account.Email } };
        }

        static Dictionary<string, object> Error(string message) {
            return new Dictionary<string, object> { { "error", message } };
        }

        static string NewToken() {
            byte[] bytes = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
    }
}
