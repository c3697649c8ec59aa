/*
 * Check the app's desktop side through its bridge: the runtime folder and config it writes on
 * start, that the page calls nothing Bridge lacks, and how login, the startup account check and
 * logout change the saved config. Most tests start CockpitServer; the first points the app at port
 * 9 on loopback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests {
    public class DesktopTests {
        [Fact]
        public void StartWritesRuntimeFolderAndConfig() {
            using (Home home = new Home())
            using (Home old = new Home()) {
                // This config sits under data/ElleNia, not data/ETS2-Box, and its token must
                // reappear in the new config checked below.
                old.Write("data/ElleNia/config.json", "{\"server\":\"http://old\",\"token\":\"oldtoken1\"}");
                // Each app is closed after one state read, and the files are checked on disk
                // afterwards.
                using (App app = new App(home, "http://127.0.0.1:9"))
                    Assert.True((bool)App.Shield(app.State())["agent"]);
                using (App app = new App(old, "http://127.0.0.1:9"))
                    Assert.True((bool)App.Shield(app.State())["agent"]);
                foreach (string file in new[] { "agent.ps1", "plugin/win_x64/plugins/ets2-telemetry-server.dll", "plugin/win_x86/plugins/ets2-telemetry-server.dll", "README.txt" })
                    Assert.True(File.Exists(Path.Combine(home.Runtime, file)), file);
                // The server comes from WELDEREX_SERVER, which Home.Start sets; a fresh home gets
                // an empty token.
                Assert.Equal("http://127.0.0.1:9", home.Config()["server"]);
                Assert.Equal("", home.Config()["token"]);
                Assert.Equal("oldtoken1", old.Config()["token"]);
            }
        }

        [Fact]
        public void PageCallsOnlyWhatBridgeHas() {
            Assembly app = typeof(ElleNia.Bridge).Assembly;
            // The StreamReader constructor throws if this resource name is missing, as the stream
            // is then null.
            string html = new StreamReader(app.GetManifestResourceStream("WELDEREX.ui.html")).ReadToEnd();
            Assert.Contains("function updateState(json)", html);
            MatchCollection calls = Regex.Matches(html, @"window\.external\.(\w+)\(");
            Assert.NotEmpty(calls);
            // Every name called on window.external must be a public method of Bridge; GetMethod
            // also accepts public methods inherited from object, such as ToString.
            foreach (Match call in calls) Assert.NotNull(typeof(ElleNia.Bridge).GetMethod(call.Groups[1].Value));
        }

        [Fact]
        public void LoginChecksInputThenAsksTheSite() {
            using (Home home = new Home())
            using (Server server = new Server(home))
            using (App app = new App(home, server.Url)) {
                Assert.Equal("请输入正确的邮箱", app.Reply("AccountLoginJson nobody secret1")["error"]);
                // "nobody" is refused as an address before any request is sent, so the server's
                // request log stays empty.
                Assert.Empty(server.Requests);
                Assert.Equal("邮箱或密码错误", app.Reply("AccountLoginJson a@test.cn wrong12")["error"]);
                Assert.True((bool)app.Reply("AccountLoginJson a@test.cn secret1")["ok"]);
                Dictionary<string, object> config = home.Config();
                // Both tokens come from CockpitServer's NewToken: 16 random bytes written as hex
                // give 32 characters.
                Assert.Equal(32, ((string)config["accountToken"]).Length);
                Assert.Equal(32, ((string)config["token"]).Length);
                Assert.Equal("Tester", config["accountName"]);
                Assert.True((bool)app.State()["loggedIn"]);
            }
        }

        [Fact]
        public void AccountCheckAtStartKeepsOrDropsTheLogin() {
            using (Home home = new Home())
            using (Home expired = new Home())
            using (Server server = new Server(home)) {
                object token = server.Post("/api/account/login", "{\"email\":\"a@test.cn\",\"password\":\"secret1\"}", "")["token"];
                // A token the server really issued, saved before the app starts, so the startup
                // check finds the account and fills in its name.
                home.Write("data/ETS2-Box/config.json", App.Json.Serialize(new Dictionary<string, object> { { "accountToken", token } }));
                // A token the server never issued: the check is refused and both tokens are wiped
                // from the config.
                expired.Write("data/ETS2-Box/config.json", "{\"accountToken\":\"0123456789abcdef\",\"token\":\"device-token\"}");
                using (App app = new App(home, server.Url)) {
                    Dictionary<string, object> state = app.WaitState(s => !(bool)s["accountChecking"] && (string)s["accountName"] != "");
                    Assert.True((bool)state["loggedIn"]);
                    Assert.Equal("Tester", state["accountName"]);
                }
                using (App app = new App(expired, server.Url)) {
                    Dictionary<string, object> state = app.WaitState(s => (string)s["accountError"] != "");
                    Assert.True((bool)state["needLogin"]);
                    Assert.Equal("登录已过期，请重新登录", state["accountError"]);
                    Assert.Equal("", expired.Config()["accountToken"]);
                    Assert.Equal("", expired.Config()["token"]);
                }
            }
        }

        [Fact]
        public void LogoutClearsAccountAndShortTokenIsRefused() {
            using (Home home = new Home())
            using (Server server = new Server(home))
            using (App app = new App(home, server.Url)) {
                // A seven-character token is refused.
                Assert.False((bool)app.Reply("SaveTokenJson 1234567")["ok"]);
                Assert.True((bool)app.Reply("AccountLoginJson a@test.cn secret1")["ok"]);
                Assert.True((bool)app.Reply("AccountLogoutJson")["ok"]);
                Dictionary<string, object> config = home.Config();
                // Logout clears the account fields and the device token alike.
                foreach (string key in new[] { "accountToken", "accountName", "accountEmail", "token" }) Assert.Equal("", config[key]);
                Assert.True((bool)app.State()["needLogin"]);
            }
        }
    }
}
