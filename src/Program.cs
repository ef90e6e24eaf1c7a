/*
 * Hosts a local HTML interface in a WebView2 control inside a WinForms window and bridges it to
 * desktop features through JSON web messages. At startup, Main extracts every embedded resource
 * into a per-user ui folder, may overlay a previously synced page, and then runs the form. On
 * first show, the form creates the WebView2 environment, maps a virtual host name to that folder
 * and navigates to it. Messages from the page are dispatched by their "type" field to theme
 * changes, external links, shortcut creation, file open and save dialogs, and two background
 * downloads that replace the page or the executable after a SHA-256 check. Replies go back through
 * SendJsonToWeb, and a --selftest argument makes the form write a probe result to a file and close
 * after the first navigation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TelraLor
{
    /// <summary>
    /// Window holding one docked WebView2; all traffic from the page to the host arrives in
    /// OnWebMessageReceived, and all traffic back leaves through SendJsonToWeb.
    /// </summary>
    internal sealed class StudioForm : Form
    {
        private readonly WebView2 _webView;
        private readonly string _baseAppDir;
        private readonly string _uiDir;
        private readonly string _userDataDir;
        /// <summary>
        /// File contents travel as base64 strings in both directions, and base64 turns every 3
        /// bytes into 4 characters, so a 24 MiB file becomes about 32 Mi characters; the raised
        /// limit lets payloads of roughly that size pass the serializer.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        /// <summary>
        /// Each flag stops a second download of the same kind from starting while one runs; it is
        /// set on the UI thread and cleared from the background task, without a lock.
        /// </summary>
        private bool _uiSyncInProgress;
        private bool _exeUpdateInProgress;

        public StudioForm(string baseAppDir, string uiDir, string userDataDir, Icon appIcon)
        {
            _baseAppDir = baseAppDir;
            _uiDir = uiDir;
            _userDataDir = userDataDir;

            Text = "TelmeVio Urdu Studio v1.1.0 — Offline Unicode ⇄ InPage Converter";
            Width = 1280;
            Height = 820;
            MinimumSize = new Size(880, 580);
            StartPosition = FormStartPosition.CenterScreen;
            // Matches the WebView's default background and the dark colour used by the theme
            // message, so the window shows one colour before the page paints.
            BackColor = Color.FromArgb(5, 9, 19);
            if (appIcon != null)
            {
                Icon = appIcon;
            }

            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.FromArgb(5, 9, 19)
            };
            Controls.Add(_webView);

            // WebView2 setup is asynchronous, so it is started once the form is shown rather than
            // in the constructor.
            Shown += OnFormShown;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The title bar starts dark to match the dark default background; a "theme" message
            // from the page can switch it later.
            NativeMethods.ApplyWindowTheme(Handle, true);
        }

        /// <summary>
        /// Callable from any thread: off the UI thread it re-queues itself with BeginInvoke,
        /// because CoreWebView2 must be used on the UI thread. Messages sent before initialization
        /// finishes, when CoreWebView2 is still null, are dropped, and serialization or posting
        /// errors are swallowed.
        /// </summary>
        private void SendJsonToWeb(Dictionary<string, object> payload)
        {
            if (IsDisposed || _webView == null) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SendJsonToWeb(payload)));
                return;
            }
            if (_webView.CoreWebView2 == null) return;
            try
            {
                _webView.CoreWebView2.PostWebMessageAsJson(_json.Serialize(payload));
            }
            catch { }
        }

        /// <summary>
        /// Being async void, this handler catches its own exceptions. In self-test mode a failure
        /// is written to the output file and the form closes; otherwise a message box is shown and
        /// the window stays open with an empty view.
        /// </summary>
        private async void OnFormShown(object sender, EventArgs e)
        {
            try
            {
                // Initialize Edge WebView2 with background data path
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, _userDataDir, null);
                // The environment's user data folder sits under the app folder, so the browser
                // profile is kept beside the extracted UI files.
                await _webView.EnsureCoreWebView2Async(env);

                CoreWebView2 core = _webView.CoreWebView2;
                // Developer tools are turned off, while context menus and zoom stay available to
                // the user.
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = true;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = true;

                // Host bundled web files under a local, secure, pseudo HTTPS domain
                core.SetVirtualHostNameToFolderMapping("studio.telmevio.local", _uiDir, CoreWebView2HostResourceAccessKind.Allow);

                // Intercept all new window / flyout requests to route them to the default external web browser
                core.NewWindowRequested += (s, args) =>
                {
                    // Marking the request handled stops WebView2 from opening its own popup;
                    // SafeOpenUrl then opens only http, https or mailto targets.
                    args.Handled = true;
                    Program.SafeOpenUrl(args.Uri);
                };

                // Cancel any web navigation inside the app frame window to preserve desktop app isolation
                core.NavigationStarting += (s, args) =>
                {
                    Uri uri;
                    if (Uri.TryCreate(args.Uri, UriKind.Absolute, out uri) && !string.Equals(uri.Host, "studio.telmevio.local", StringComparison.OrdinalIgnoreCase))
                    {
                        args.Cancel = true;
                        Program.SafeOpenUrl(args.Uri);
                    }
                };

                // Bridge receiver: bidirectional communication with desktop utility tools Open/Save
                core.WebMessageReceived += OnWebMessageReceived;

                // The handler is attached before Navigate so it sees the first completion. The
                // script reads the envBadge text, checks that feedbackBtn and shortcutBtn exist,
                // and checks the markup for a marker string. ExecuteScriptAsync returns its result
                // JSON-encoded, so CHECK holds the stringified object wrapped again as a JSON
                // string literal.
                if (!string.IsNullOrEmpty(Program.SelfTestOutPath))
                {
                    core.NavigationCompleted += async (s, navArgs) =>
                    {
                        try
                        {
                            string check = await core.ExecuteScriptAsync(
                                "JSON.stringify({ " +
                                "badge: document.getElementById('envBadge').textContent, " +
                                "hasFeedback: !!document.getElementById('feedbackBtn'), " +
                                "hasShortcut: !!document.getElementById('shortcutBtn'), " +
                                "adFree: !document.documentElement.innerHTML.includes('adsbygoogle') " +
                                "})");
                            File.WriteAllText(Program.SelfTestOutPath,
                                "NAV_SUCCESS=" + navArgs.IsSuccess + "\nCHECK=" + check);
                        }
                        catch (Exception ex)
                        {
                            File.WriteAllText(Program.SelfTestOutPath, "ERR=" + ex.ToString());
                        }
                        // The form closes after the first completed navigation whether or not it
                        // succeeded, which ends Application.Run and the process.
                        this.Close();
                    };
                }

                // Load target URL, appending .exe localized parameters
                core.Navigate("https://studio.telmevio.local/index.html?exeVer=1.1.0");
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(Program.SelfTestOutPath))
                {
                    File.WriteAllText(Program.SelfTestOutPath, "INIT_ERR=" + ex.ToString());
                    Close();
                    return;
                }
                MessageBox.Show(
                    "TelmeVio Urdu Studio could not initialize the display engine:\n" + ex.Message,
                    "TelmeVio Urdu Studio",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        /// <summary>
        /// Runs on the UI thread. The page must post a JSON text string; a message that does not
        /// parse, lacks "type" or has an unknown type is ignored, and the outer catch swallows
        /// every exception, so the page gets no error reply from this level.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string payload = e.TryGetWebMessageAsString();
                if (string.IsNullOrEmpty(payload)) return;
                var dict = _json.Deserialize<Dictionary<string, object>>(payload);
                if (dict == null || !dict.ContainsKey("type")) return;

                string type = Convert.ToString(dict["type"]);
                if (type == "theme")
                {
                    // A missing "dark" key means light theme; Convert.ToBoolean also accepts the
                    // strings "true" and "false".
                    bool dark = dict.ContainsKey("dark") && Convert.ToBoolean(dict["dark"]);
                    NativeMethods.ApplyWindowTheme(Handle, dark);
                    BackColor = dark ? Color.FromArgb(5, 9, 19) : Color.FromArgb(238, 243, 249);
                }
                else if (type == "openExternal")
                {
                    if (dict.ContainsKey("url"))
                    {
                        Program.SafeOpenUrl(Convert.ToString(dict["url"]));
                    }
                }
                else if (type == "createShortcut")
                {
                    // Only success is reported back to the page; a failed shortcut produces no
                    // reply.
                    if (Program.CreateDesktopShortcut())
                    {
                        SendJsonToWeb(new Dictionary<string, object> { { "type", "shortcutCreated" } });
                    }
                }
                else if (type == "syncLiveUi")
                {
                    // A second sync request while one is running is dropped, not queued.
                    if (_uiSyncInProgress) return;
                    string url = dict.ContainsKey("url") ? Convert.ToString(dict["url"]) : "";
                    string sha = dict.ContainsKey("sha256") ? Convert.ToString(dict["sha256"]).ToLowerInvariant() : "";
                    string build = dict.ContainsKey("build") ? Convert.ToString(dict["build"]) : "";
                    // A SHA-256 digest in hex is 32 bytes × 2 = 64 characters; the value was
                    // lowercased above to match ComputeSha256Hex's lowercase output.
                    if (string.IsNullOrEmpty(url) || sha.Length != 64) return;

                    _uiSyncInProgress = true;
                    Task.Run(() =>
                    {
                        try
                        {
                            byte[] bytes = Program.DownloadHttpsBytes(url);
                            // The download is accepted only when it is over 2048 bytes and its
                            // hash equals the requested one; a page containing the marker string
                            // is then rejected as well.
                            if (bytes != null && bytes.Length > 2048 && Program.ComputeSha256Hex(bytes) == sha)
                            {
                                string text = Encoding.UTF8.GetString(bytes);
                                if (text.IndexOf("adsbygoogle", StringComparison.OrdinalIgnoreCase) >= 0) return;

                                // The ui_live copy carries a version stamp so Main can reapply it
                                // on the next start of the same version, while the overwrite of
                                // ui/index.html affects the current session; the page is then told
                                // the new file is in place.
                                string liveDir = Path.Combine(_baseAppDir, "ui_live");
                                Directory.CreateDirectory(liveDir);
                                File.WriteAllBytes(Path.Combine(liveDir, "index.html"), bytes);
                                File.WriteAllText(Path.Combine(liveDir, "base_exe_ver.txt"), "1.1.0");

                                // Override embedded resource for active display
                                File.WriteAllBytes(Path.Combine(_uiDir, "index.html"), bytes);

                                SendJsonToWeb(new Dictionary<string, object> { { "type", "uiUpdateReady" }, { "build", build } });
                            }
                        }
                        catch { }
                        finally { _uiSyncInProgress = false; }
                    });
                }
                else if (type == "applyExeUpdate")
                {
                    // The flag stays set after a successful hand-off, so no second update can
                    // begin before the form closes.
                    if (_exeUpdateInProgress) return;
                    string url = dict.ContainsKey("url") ? Convert.ToString(dict["url"]) : "";
                    string sha = dict.ContainsKey("sha256") ? Convert.ToString(dict["sha256"]).ToLowerInvariant() : "";
                    if (string.IsNullOrEmpty(url) || sha.Length != 64) return;

                    _exeUpdateInProgress = true;
                    SendJsonToWeb(new Dictionary<string, object>
                    {
                        { "type", "exeUpdateStatus" },
                        { "text", "Downloading latest TelmeVio Urdu Studio update..." },
                        { "toast", "Downloading update..." }
                    });

                    Task.Run(() =>
                    {
                        try
                        {
                            byte[] bytes = Program.DownloadHttpsBytes(url);
                            // A size over 100000 bytes and a leading "MZ" (the DOS header
                            // signature of Windows executables) are checked separately from the
                            // hash, and both must pass; the length check also makes reading
                            // bytes[1] valid.
                            bool okExe = bytes != null && bytes.Length > 100000 && bytes[0] == 'M' && bytes[1] == 'Z';
                            bool okHash = bytes != null && Program.ComputeSha256Hex(bytes) == sha;

                            if (!okExe || !okHash)
                            {
                                _exeUpdateInProgress = false;
                                SendJsonToWeb(new Dictionary<string, object>
                                {
                                    { "type", "exeUpdateStatus" },
                                    { "text", "Update verification failed. Please try again later." },
                                    { "error", true }
                                });
                                return;
                            }

                            string currentExe = Application.ExecutablePath;
                            // A running executable cannot be overwritten, so the new file is
                            // staged in the temp folder under a name carrying the process id,
                            // which keeps concurrent instances apart.
                            string tempExe = Path.Combine(Path.GetTempPath(), "TelmeVio-Urdu-Studio-Update-" + Process.GetCurrentProcess().Id + ".exe");
                            string tempCmd = Path.Combine(Path.GetTempPath(), "telmevio_urdu_updater_" + Process.GetCurrentProcess().Id + ".cmd");

                            File.WriteAllBytes(tempExe, bytes);
                            // The script waits while ping sends 3 echo requests (about two
                            // seconds), moves the staged file over the current executable, starts
                            // it again and deletes itself through %~f0.
                            string script = "@echo off\r\nping 127.0.0.1 -n 3 > nul\r\nmove /Y \"" + tempExe + "\" \"" + currentExe + "\" > nul 2>&1\r\nstart \"\" \"" + currentExe + "\"\r\ndel \"%~f0\" > nul 2>&1\r\n";
                            // Written in the system's default ANSI encoding, so the file starts
                            // without a UTF-8 byte-order mark that cmd.exe would read as part of
                            // the first command.
                            File.WriteAllText(tempCmd, script, Encoding.Default);

                            // UseShellExecute must be false for CreateNoWindow to take effect, so
                            // the script runs without a console window.
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = "cmd.exe",
                                Arguments = "/C \"" + tempCmd + "\"",
                                CreateNoWindow = true,
                                WindowStyle = ProcessWindowStyle.Hidden,
                                UseShellExecute = false
                            });

                            // Closing goes through BeginInvoke because this runs on a pool thread;
                            // closing releases the executable before the script's delay ends and
                            // the move runs.
                            this.BeginInvoke(new Action(() => this.Close()));
                        }
                        catch
                        {
                            // Clearing the flag on failure lets the page request the update again.
                            _exeUpdateInProgress = false;
                            SendJsonToWeb(new Dictionary<string, object>
                            {
                                { "type", "exeUpdateStatus" },
                                { "text", "Could not complete automatic update." },
                                { "error", true }
                            });
                        }
                    });
                }
                else if (type == "openFile")
                {
                    // The dialog runs modally inside the message handler. The whole file is read
                    // into memory and sent as base64 with its name only; cancelling sends nothing.
                    using (OpenFileDialog dlg = new OpenFileDialog())
                    {
                        dlg.Title = "Open Urdu TXT or InPage (.INP) File";
                        dlg.Filter = "Urdu & InPage Files (*.txt;*.inp)|*.txt;*.inp|All Files (*.*)|*.*";
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            SendJsonToWeb(new Dictionary<string, object>
                            {
                                { "type", "fileLoaded" },
                                { "name", Path.GetFileName(dlg.FileName) },
                                { "base64", Convert.ToBase64String(File.ReadAllBytes(dlg.FileName)) }
                            });
                        }
                    }
                }
                else if (type == "saveFile")
                {
                    // Each field falls back to a default when the page omits it; a filter string
                    // the dialog rejects throws, the exception is swallowed, and no dialog
                    // appears.
                    string defaultName = dict.ContainsKey("defaultName") ? Convert.ToString(dict["defaultName"]) : "urdu-output.txt";
                    string filter = dict.ContainsKey("filter") ? Convert.ToString(dict["filter"]) : "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                    string base64 = dict.ContainsKey("base64") ? Convert.ToString(dict["base64"]) : "";
                    if (string.IsNullOrEmpty(base64)) return;

                    using (SaveFileDialog dlg = new SaveFileDialog())
                    {
                        dlg.Title = "Save Converted Urdu Document";
                        dlg.FileName = defaultName;
                        dlg.Filter = filter;
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            // Base64 that fails to decode throws after the user has chosen a path,
                            // so no file is written and no saveComplete is sent.
                            File.WriteAllBytes(dlg.FileName, Convert.FromBase64String(base64));
                            SendJsonToWeb(new Dictionary<string, object>
                            {
                                { "type", "saveComplete" },
                                { "name", Path.GetFileName(dlg.FileName) },
                                { "path", dlg.FileName }
                            });
                        }
                    }
                }
            }
            catch { }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Set from the argument that follows --selftest; it stays null otherwise, which disables
        /// the probe and its error files.
        /// </summary>
        public static string SelfTestOutPath;

        [STAThread]
        private static void Main(string[] args)
        {
            // A trailing --selftest with no path after it is ignored.
            int selfTest = Array.IndexOf(args, "--selftest");
            if (selfTest >= 0 && selfTest + 1 < args.Length)
            {
                SelfTestOutPath = args[selfTest + 1];
            }

            string baseAppDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelraLor");
            string uiDir = Path.Combine(baseAppDir, "ui");
            Directory.CreateDirectory(uiDir);
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Each start recreates every resource file, since File.Create truncates, so changes
            // inside ui are replaced. Resource names are used directly as file names, so every
            // resource lands flat in ui.
            foreach (string name in assembly.GetManifestResourceNames())
            {
                using (Stream resource = assembly.GetManifestResourceStream(name))
                using (FileStream file = File.Create(Path.Combine(uiDir, name)))
                {
                    resource.CopyTo(file);
                }
            }

            // A page synced by syncLiveUi survives a restart of the same exe version
            string liveDir = Path.Combine(baseAppDir, "ui_live");
            string liveVer = Path.Combine(liveDir, "base_exe_ver.txt");
            // The overlay applies only when both files exist and the stamp reads exactly 1.1.0, so
            // after an executable update to another version the freshly extracted page is kept.
            if (File.Exists(Path.Combine(liveDir, "index.html")) && File.Exists(liveVer) && File.ReadAllText(liveVer).Trim() == "1.1.0")
            {
                File.Copy(Path.Combine(liveDir, "index.html"), Path.Combine(uiDir, "index.html"), true);
            }

            Icon appIcon = null;
            try
            {
                // On failure the icon stays null and the form keeps its default icon.
                appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new StudioForm(baseAppDir, uiDir, Path.Combine(baseAppDir, "WebView2"), appIcon));
        }

        /// <summary>
        /// Only absolute http, https and mailto URIs are opened. On Unix-family platforms xdg-open
        /// is started directly; elsewhere the shell opens the URI. Every failure is swallowed.
        /// </summary>
        public static void SafeOpenUrl(string url)
        {
            try
            {
                Uri uri;
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return;
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto) return;
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    // Mono's shell execute cannot open URLs
                    Process.Start(new ProcessStartInfo("xdg-open", "\"" + uri.AbsoluteUri + "\"") { UseShellExecute = false });
                }
                else
                {
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                }
            }
            catch { }
        }

        public static bool CreateDesktopShortcut()
        {
            try
            {
                string exe = Application.ExecutablePath;
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                Directory.CreateDirectory(desktop);
                File.WriteAllText(Path.Combine(desktop, "TelraLor.url"),
                    "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\nIconFile=" + exe + "\r\n");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null for an unparseable or non-https URL. Network errors propagate to the
        /// caller, and the whole response is held in memory.
        /// </summary>
        public static byte[] DownloadHttpsBytes(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps) return null;
            // TLS 1.2 is added to the process-wide protocol set without removing the protocols
            // already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (WebClient client = new WebClient())
            {
                return client.DownloadData(uri);
            }
        }

        /// <summary>
        /// Appends two lowercase hex digits per byte, so the 32-byte digest becomes 64 characters,
        /// the form the callers compare against.
        /// </summary>
        public static string ComputeSha256Hex(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in sha.ComputeHash(bytes))
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }
    }

    internal static class NativeMethods
    {
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Ignores every failure, so on systems without dark title bar support the window simply
        /// keeps its normal frame.
        /// </summary>
        public static void ApplyWindowTheme(IntPtr hwnd, bool dark)
        {
            try
            {
                // DWMWA_USE_IMMERSIVE_DARK_MODE is 20, and 19 on early Windows 10 builds
                int value = dark ? 1 : 0;
                // A nonzero return is a failed HRESULT, which triggers the retry with the older
                // attribute number.
                if (DwmSetWindowAttribute(hwnd, 20, ref value, sizeof(int)) != 0)
                {
                    DwmSetWindowAttribute(hwnd, 19, ref value, sizeof(int));
                }
            }
            catch { }
        }
    }
}
