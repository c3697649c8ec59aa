/*
 * Drive the agent through the app's bridge against a running CockpitServer: log in, wait for a
 * connected, bound device, then stop, restart, queue a command or rotate the token. Each test owns
 * its Home, Server and App. Disposing them in reverse order closes the app before the server is
 * killed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests {
    public class AgentTests {
        /// <summary>
        /// Finds this home's agent by scanning /proc for a command line that names its agent.ps1.
        /// The GUID in the home folder keeps agents of other homes out, and entries that can't be
        /// read, such as processes that just ended, are skipped.
        /// </summary>
        static bool AgentAlive(Home home) {
            string script = Path.Combine(home.Runtime, "agent.ps1");
            foreach (string process in Directory.GetDirectories("/proc")) {
                try { if (File.ReadAllText(Path.Combine(process, "cmdline")).Contains(script)) return true; } catch { }
            }
            return false;
        }

        static bool Connected(Dictionary<string, object> state) {
            return (bool)state["connected"] && (bool)App.Shield(state)["deviceBound"];
        }

        /// <summary>
        /// Returns only once the agent is connected and bound, and the caller owns and disposes the
        /// returned App.
        /// </summary>
        static App LoggedIn(Home home, Server server) {
            App app = new App(home, server.Url);
            app.Reply("AccountLoginJson a@test.cn secret1");
            Assert.True(Connected(app.WaitState(Connected)));
            return app;
        }

        [Fact]
        public void LoginStartsAgentThatConnectsAndStops() {
            using (Home home = new Home())
            using (Server server = new Server(home)) {
                using (App app = new App(home, server.Url)) {
                    Assert.True((bool)app.Reply("AccountLoginJson a@test.cn secret1")["ok"]);
                    Dictionary<string, object> state = app.WaitState(Connected);
                    Assert.True(Connected(state));
                    Assert.True((bool)state["running"]);
                    Assert.Equal("1.2.1", state["agentVersion"]);
                    // The test home runs no game, so a telemetry error is expected.
                    Assert.NotEqual("", state["telemetryError"]);
                    Assert.True((bool)app.Reply("StopAgentJson")["ok"]);
                    Assert.False((bool)app.WaitState(s => !(bool)s["running"])["running"]);
                    Assert.Contains("[代理] 已退出", app.Call("GetLogText"));
                    Assert.True((bool)app.Reply("StartAgentJson")["ok"]);
                    Assert.True(AgentAlive(home));
                }
                // Once App.Dispose has closed the window, the agent must be gone as well.
                Assert.False(AgentAlive(home));
            }
        }

        [Fact]
        public void QueuedCommandReachesAgent() {
            using (Home home = new Home())
            using (Server server = new Server(home))
            using (App app = LoggedIn(home, server)) {
                Assert.Equal(true, server.Post("/api/cab/command", "{\"action\":\"lwinopen\"}", (string)home.Config()["accountToken"])["ok"]);
                string log = "";
                // Polls the log up to 30 times, 500 ms apart, so for about 15 s.
                for (int i = 0; i < 30 && !log.Contains("已跳过指令：lwinopen"); i++) { Thread.Sleep(500); log = app.Call("GetLogText"); }
                Assert.Contains("已跳过指令：lwinopen", log);
            }
        }

        [Fact]
        public void RotatedTokenIsRefusedAndRestartedAgentBindsTheNewOne() {
            using (Home home = new Home())
            using (Server server = new Server(home))
            using (App app = LoggedIn(home, server)) {
                string old = (string)home.Config()["token"];
                Assert.True((bool)app.Reply("RotateDeviceJson")["ok"]);
                Assert.NotEqual(old, home.Config()["token"]);
                // Rotation must make the running agent quit; this waits up to 20 × 500 ms = 10 s.
                for (int i = 0; i < 20 && AgentAlive(home); i++) Thread.Sleep(500);
                Assert.False((bool)App.Shield(app.State())["deviceBound"]);
                Assert.Equal(401, server.Post("/api/cab/agent/sync", "{\"machine\":\"m\"}", old)["status"]);
                Assert.True((bool)app.Reply("StartAgentJson")["ok"]);
                Assert.True(Connected(app.WaitState(Connected)));
            }
        }
    }
}
