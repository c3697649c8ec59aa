// Stand-in for the web browser engine of ETS2-Box's window, which Mono does not have: it runs
// the app's own entry point, takes the Bridge that MainForm hands to its WebBrowser
// (ObjectForScripting) and, for each line "Method arg ..." on its input, calls that Bridge
// method on the window's thread, as the page would, and prints the reply and a blank line.
// The last argument takes the rest of the line. End of input closes the window.
//   mono PageHost.exe [path of ETS2-Box.exe]
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PageHost {
    static class Program {
        static readonly object _gate = new object();

        static int Main(string[] args) {
            Console.OutputEncoding = new UTF8Encoding(false);
            string exe = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ETS2-Box.exe");
            MethodInfo main = Assembly.LoadFrom(exe).EntryPoint;
            Thread ui = new Thread(delegate() { main.Invoke(null, null); });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Form form = null;
            object bridge = null;
            while (bridge == null) {
                if (!ui.IsAlive) return 1;
                Thread.Sleep(100);
                foreach (Form f in Application.OpenForms) {
                    if (f.IsHandleCreated) form = f;
                }
                if (form != null) bridge = form.Invoke(new Func<object>(delegate() { return FindBridge(form); }));
            }
            Thread input = new Thread(delegate() {
                TextReader stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
                string line;
                while ((line = stdin.ReadLine()) != null) {
                    if (line.Trim().Length == 0) continue;
                    string reply;
                    lock (_gate) {
                        try { reply = Convert.ToString(form.Invoke(new Func<object>(delegate() { return Call(bridge, line.Trim()); }))); }
                        catch (Exception ex) { reply = (ex.InnerException ?? ex).Message; }
                        Console.WriteLine(reply.TrimEnd());
                        Console.WriteLine();
                    }
                }
                try { form.Invoke(new Action(form.Close)); } catch {}
            });
            input.IsBackground = true;
            input.Start();
            ui.Join();
            // A reply still being printed when the window closes itself is let through.
            lock (_gate) return 0;
        }

        static object FindBridge(Control parent) {
            foreach (Control c in parent.Controls) {
                WebBrowser browser = c as WebBrowser;
                if (browser != null && browser.ObjectForScripting != null) return browser.ObjectForScripting;
                object found = FindBridge(c);
                if (found != null) return found;
            }
            return null;
        }

        static object Call(object bridge, string line) {
            string[] words = line.Split(new[] { ' ' }, 2);
            foreach (MethodInfo method in bridge.GetType().GetMethods()) {
                if (method.Name != words[0] || method.DeclaringType != bridge.GetType()) continue;
                int count = method.GetParameters().Length;
                string[] values = words.Length > 1 && count > 0 ? words[1].Trim().Split(new[] { ' ' }, count, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                object[] call = new object[count];
                for (int i = 0; i < count; i++) call[i] = i < values.Length ? values[i] : "";
                return method.Invoke(bridge, call);
            }
            return "没有这个方法：" + words[0];
        }
    }
}
