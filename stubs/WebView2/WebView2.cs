// Stand-in for the WebView2 control, whose Edge engine does not run under Mono: no engine, no script; the console
// is the page. Each non-empty line of standard input is a message it posts; each message to it is a line on standard output.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind
    {
        Allow
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        {
            // Any URL reports IsSuccess false unless it names an existing file under a mapped
            // folder, including web URLs that WebView2 itself would load.
            if (!string.IsNullOrEmpty(userDataFolder))
            {
                Directory.CreateDirectory(userDataFolder);
            }
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// All four flags start false and change nothing here; in WebView2 each one defaults to
        /// true.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Message { get; set; }

        /// <summary>
        /// Returns the input line whatever it holds, whereas WebView2 throws ArgumentException when
        /// the page posted a non-string message.
        /// </summary>
        public string TryGetWebMessageAsString()
        {
            return Message;
        }
    }

    public class CoreWebView2
    {
        private readonly Control _host;
        private readonly Dictionary<string, string> _folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private bool _readingInput;

        public CoreWebView2(Control host)
        {
            _host = host;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            _folders[hostName] = folderPath;
        }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;

            Uri target = new Uri(uri);
            string folder;
            bool found = _folders.TryGetValue(target.Host, out folder)
                && File.Exists(Path.Combine(folder, Uri.UnescapeDataString(target.AbsolutePath).TrimStart('/')));
            _host.BeginInvoke(new Action(() =>
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = found });
                if (_readingInput) return;
                _readingInput = true;
                new Thread(ReadInput) { IsBackground = true }.Start();
            }));
        }

        private void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                string message = line;
                _host.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Message = message })));
            }
        }

        /// <summary>
        /// Runs nothing and completes with the JSON text null for every script; WebView2 runs the
        /// script and returns its result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.FromResult("null");
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }

        private CoreWebView2 _core;

        // As in the real control, only the UI thread may reach the core
        public CoreWebView2 CoreWebView2
        {
            get
            {
                if (InvokeRequired) throw new InvalidOperationException();
                return _core;
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            _core = _core ?? new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}
