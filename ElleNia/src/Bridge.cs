/*
 * Gives the hosted page's script a fixed set of the form's operations. An instance is what the
 * page reaches, and each call returns the string that the MainForm method of the same name
 * returns, so every result is built by the form and nothing is added here.
 */
using System.Runtime.InteropServices;

namespace ElleNia {
    /// <summary>
    /// What the page reaches as window.external: each method hands its call on to the form.
    /// </summary>
    [ComVisible(true)]
    public class Bridge {
        /// <summary>
        /// ComVisible(true) on the class lets the browser's COM scripting see these public methods.
        /// This form is the only state, and every call goes to it.
        /// </summary>
        private readonly MainForm _form;

        public Bridge(MainForm form) {
            _form = form;
        }

        public string GetStateJson() { return _form.GetStateJson(); }
        public string GetLogText() { return _form.GetLogText(); }
        public string AccountLoginJson(string email, string password) { return _form.AccountLoginJson(email, password); }
        public string AccountLogoutJson() { return _form.AccountLogoutJson(); }
        public string OpenSiteJson(string path) { return _form.OpenSiteJson(path); }
        public string StartAgentJson() { return _form.StartAgentJson(); }
        public string StopAgentJson() { return _form.StopAgentJson(); }
        public string RotateDeviceJson() { return _form.RotateDeviceJson(); }
        public string SaveTokenJson(string token) { return _form.SaveTokenJson(token); }
        public string BindWindowsJson() { return _form.BindWindowsJson(); }
        public string ImportConfigJson() { return _form.ImportConfigJson(); }
        public string InstallPluginJson() { return _form.InstallPluginJson(); }
        public string OpenFolderJson() { return _form.OpenFolderJson(); }
        public string OpenDownloadJson() { return _form.OpenDownloadJson(); }
        public string RestartAdminJson() { return _form.RestartAdminJson(); }
    }
}
