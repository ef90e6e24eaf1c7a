/*
 * Starts the built program under mono as a child process, sends it page messages as lines on
 * standard input and checks its standard output replies and the files it writes. Launch is the
 * single path for every child process and records each one, so Dispose can kill those still
 * running before it deletes the per-test HOME folder. Serve sets up one loopback HTTPS server per
 * test on its first call and keeps its base address in _server for later calls. Message attaches
 * the SHA-256 of a chosen byte array, so a test can send a hash that matches the served file or
 * one that does not. The dialog tests use xdotool to wait for a window by title and type a path
 * into it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TelraLor.Tests
{
    // Each test starts the built program as a user does (the README runs the tests under Xvfb), with HOME in a
    // fresh temp folder and stubs/ first on PATH, writes page messages to its standard input and reads its replies.
    public sealed class ProgramTests : IDisposable
    {
        /// <summary>
        /// Paths are joined by plain string concatenation, so Bin is given a trailing slash.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory + "/";
        private static readonly string Exe = Bin + "TelraLor.exe";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own GUID-named HOME.
        /// </summary>
        private readonly string _home = Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName;
        private readonly List<Process> _processes = new List<Process>();
        private string Data => _home + "/.local/share/TelraLor/";
        /// <summary>
        /// Stays null until the first Serve call starts the server.
        /// </summary>
        private string _server;

        private Process Launch(string file, string args)
        {
            // Redirecting the standard streams requires UseShellExecute false, and the working
            // directory makes relative names such as out.txt, c.pem and www resolve inside HOME.
            var info = new ProcessStartInfo(file, args) { WorkingDirectory = _home, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            info.EnvironmentVariables["HOME"] = _home;
            // Counting five levels up from the test binaries reaches the folder that holds stubs,
            // and putting it first on PATH makes its commands win over installed ones.
            info.EnvironmentVariables["PATH"] = Path.GetFullPath(Bin + "../../../../../stubs") + ":" + info.EnvironmentVariables["PATH"];
            // xdg-open then gives web URLs to $BROWSER, not to a browser installed here
            info.EnvironmentVariables["XDG_DATA_DIRS"] = _home;
            // The value is run as a command with the URL as its argument, so a test can record
            // opened URLs by writing a script at HOME/browser.
            info.EnvironmentVariables["BROWSER"] = "sh " + _home + "/browser";
            Process process = Process.Start(info);
            // Without AutoFlush each WriteLine could sit in the buffer and the program would never
            // see the message.
            process.StandardInput.AutoFlush = true;
            _processes.Add(process);
            return process;
        }

        private Process Start(string exe = null, string args = "")
        {
            return Launch("mono", (exe ?? Exe) + " " + args);
        }

        private int Run(string file, string args)
        {
            // Blocks until the tool exits, so its exit code can be asserted.
            Process process = Launch(file, args);
            process.WaitForExit();
            return process.ExitCode;
        }

        // What the program posts, up to the first line that contains expected
        private static string Ask(Process program, string message, string expected)
        {
            // Each read waits at most 30 seconds, and the loop also stops on end of output, so a
            // missing reply returns the lines read so far and fails the assertion instead of
            // hanging.
            program.StandardInput.WriteLine(message);
            string lines = "";
            Task<string> line;
            while ((line = program.StandardOutput.ReadLineAsync()).Wait(30000) && line.Result != null)
            {
                lines += line.Result + "\n";
                if (line.Result.Contains(expected)) break;
            }
            return lines;
        }

        private static bool Within(Func<bool> condition)
        {
            // Polls up to 200 times at 100 ms, which is about 20 seconds, then checks once more so
            // the result reflects the final state.
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        private void TypeIntoDialog(string title, string path)
        {
            // search --sync waits until a window name matches, and timeout 20 turns a missing
            // window into a non-zero exit code.
            Assert.Equal(0, Run("timeout", "20 xdotool search --sync --name \"" + title + "\""));
            // ctrl+a selects any text already in the field, so the typed path replaces it.
            Run("xdotool", "key ctrl+a type --delay 20 " + path);
            Run("xdotool", "key Return");
        }

        // A loopback HTTPS server whose certificate is trusted only inside this HOME
        private string Serve(string name, byte[] content)
        {
            // The python server below serves directory www relative to its working directory,
            // which is HOME.
            File.WriteAllBytes(Directory.CreateDirectory(_home + "/www").FullName + "/" + name, content);
            if (_server == null)
            {
                Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -subj /CN=localhost -addext subjectAltName=DNS:localhost");
                // Adds the self-signed certificate to Mono's per-user store, which lives under
                // this HOME, so only processes given this HOME trust it.
                Run("cert-sync", "--user c.pem");
                // Port 0 lets the OS choose a free port, and the flushed print hands that port to
                // the ReadLine below.
                Process server = Launch("python3", "-c \"import functools, http.server as h, ssl; c = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER); c.load_cert_chain('c.pem', 'k.pem'); " +
                    "s = h.HTTPServer(('localhost', 0), functools.partial(h.SimpleHTTPRequestHandler, directory='www')); s.socket = c.wrap_socket(s.socket, server_side=True); print(s.server_port, flush=True); s.serve_forever()\"");
                _server = "https://localhost:" + server.StandardOutput.ReadLine() + "/";
            }
            return _server + name;
        }

        private static string Message(string type, string url, byte[] hashed)
        {
            // The hash is of hashed, not necessarily of the served bytes, so a test can send a
            // mismatching hash on purpose.
            string sha = string.Concat(SHA256.Create().ComputeHash(hashed).Select(b => b.ToString("x2")));
            // Values are inserted without JSON escaping, so type and url must not contain quotes
            // or backslashes.
            return "{\"type\":\"" + type + "\",\"url\":\"" + url + "\",\"sha256\":\"" + sha + "\",\"build\":\"b7\"}";
        }

        public void Dispose()
        {
            // This also stops the HTTPS server, which otherwise runs until it is killed.
            foreach (Process process in _processes.Where(p => !p.HasExited)) process.Kill();
            Directory.Delete(_home, true);
        }

        [Fact]
        public void SelfTestLoadsThePageAndASyncedPageOnlyForItsExeVersion()
        {
            Func<string> selfTest = () =>
            {
                // Each run waits up to 30 seconds, then reads the report the program wrote to
                // out.txt in HOME.
                Start(null, "--selftest out.txt").WaitForExit(30000);
                return File.ReadAllText(_home + "/out.txt");
            };
            Assert.StartsWith("NAV_SUCCESS=True", selfTest());
            Assert.Contains("envBadge", File.ReadAllText(Data + "ui/index.html"));

            Directory.CreateDirectory(Data + "ui_live");
            File.WriteAllText(Data + "ui_live/index.html", "synced");
            // The synced page is expected only when base_exe_ver.txt reads 1.1.0, the value the
            // sync test shows the program writing.
            File.WriteAllText(Data + "ui_live/base_exe_ver.txt", "1.0.0");
            selfTest();
            Assert.Contains("envBadge", File.ReadAllText(Data + "ui/index.html"));
            File.WriteAllText(Data + "ui_live/base_exe_ver.txt", "1.1.0");
            selfTest();
            Assert.Equal("synced", File.ReadAllText(Data + "ui/index.html"));
        }

        [Fact]
        public void OpenExternalHandsOnlyWebUrlsToTheBrowser()
        {
            File.WriteAllText(_home + "/browser", "#!/bin/sh\necho \"$1\" >> " + _home + "/opened\n");
            Process program = Start();
            // The file URL must never reach the browser script, but the https URL should.
            program.StandardInput.WriteLine("{\"type\":\"openExternal\",\"url\":\"file:///etc/hostname\"}");
            program.StandardInput.WriteLine("{\"type\":\"openExternal\",\"url\":\"https://example.org/a\"}");
            Assert.True(Within(() => File.Exists(_home + "/opened")));
            // Gives the program time to open anything else before checking that the log holds
            // exactly one line.
            Thread.Sleep(2000);
            Assert.Equal(new[] { "https://example.org/a" }, File.ReadAllLines(_home + "/opened"));
        }

        [Fact]
        public void CreateShortcutWritesADesktopShortcutToTheExe()
        {
            Assert.Contains("shortcutCreated", Ask(Start(), "{\"type\":\"createShortcut\"}", "shortcutCreated"));
            // The shortcut must use CRLF line endings and point at the exe the test started.
            Assert.Contains("URL=file://" + Exe + "\r\n", File.ReadAllText(_home + "/Desktop/TelraLor.url"));
        }

        [Fact]
        public void SyncLiveUiInstallsOnlyAVerifiedPageWithoutAds()
        {
            // Both bodies are padded with 3000 characters, and only the second carries the
            // adsbygoogle class.
            byte[] page = Encoding.UTF8.GetBytes("<p>" + new string('x', 3000));
            byte[] ads = Encoding.UTF8.GetBytes("<p class=adsbygoogle>" + new string('x', 3000));
            string url = Serve("page.html", page);
            Process program = Start();
            // Serves page but sends the hash of ads, so the hash cannot match.
            program.StandardInput.WriteLine(Message("syncLiveUi", url, ads));
            Thread.Sleep(3000);
            // This time the hash matches, but the body contains the ads marker.
            program.StandardInput.WriteLine(Message("syncLiveUi", Serve("ads.html", ads), ads));
            Thread.Sleep(3000);
            // createShortcut acts as a marker: every reply before shortcutCreated is read, and
            // none of them may be uiUpdateReady.
            Assert.DoesNotContain("uiUpdateReady", Ask(program, "{\"type\":\"createShortcut\"}", "shortcutCreated"));
            Assert.False(Directory.Exists(Data + "ui_live"));

            // With a matching hash and no ads, the reply echoes the build from the message, and
            // the page is written to both ui_live and ui.
            Assert.Contains("{\"type\":\"uiUpdateReady\",\"build\":\"b7\"}", Ask(program, Message("syncLiveUi", url, page), "uiUpdateReady"));
            Assert.Equal(page, File.ReadAllBytes(Data + "ui_live/index.html"));
            Assert.Equal("1.1.0", File.ReadAllText(Data + "ui_live/base_exe_ver.txt"));
            Assert.Equal(page, File.ReadAllBytes(Data + "ui/index.html"));
        }

        [Fact]
        public void ApplyExeUpdateRejectsAWrongHashAndReplacesTheExeWithAVerifiedOne()
        {
            // 100100 bytes that start with MZ and are zero everywhere else.
            byte[] update = new byte[100100];
            update[0] = (byte)'M';
            update[1] = (byte)'Z';
            string url = Serve("update.exe", update);
            string app = Directory.CreateDirectory(_home + "/app").FullName;
            // The exe and WebView2.dll are copied to their own folder so the update replaces the
            // copy and not the built exe.
            File.Copy(Exe, app + "/TelraLor.exe");
            File.Copy(Bin + "WebView2.dll", app + "/WebView2.dll");
            Process program = Start(app + "/TelraLor.exe");

            Assert.Contains("\"text\":\"Update verification failed. Please try again later.\",\"error\":true",
                Ask(program, Message("applyExeUpdate", url, new byte[1]), "failed"));
            program.StandardInput.WriteLine(Message("applyExeUpdate", url, update));
            Assert.True(program.WaitForExit(30000));
            // The program exits on a verified update, and Within allows the exe to be replaced
            // after that exit.
            Assert.True(Within(() => File.ReadAllBytes(app + "/TelraLor.exe").SequenceEqual(update)));
        }

        [Fact]
        public void OpenFileLoadsTheFileTypedIntoTheDialog()
        {
            // WriteAllText writes UTF-8 without a byte order mark, so the expected base64 is of
            // exactly those UTF-8 bytes.
            File.WriteAllText(_home + "/in.txt", "\u0633\u0644\u0627\u0645");
            Process program = Start();
            program.StandardInput.WriteLine("{\"type\":\"openFile\"}");
            TypeIntoDialog("Open Urdu", _home + "/in.txt");
            // An empty message is written as a blank line, which the WebView2 stub skips, so Ask
            // only collects replies.
            Assert.Contains("\"name\":\"in.txt\",\"base64\":\"2LPZhNin2YU=\"", Ask(program, "", "fileLoaded"));
        }

        [Fact]
        public void SaveFileWritesTheDecodedBytesAndIgnoresAnEmptyDocument()
        {
            Process program = Start();
            program.StandardInput.WriteLine("{\"type\":\"saveFile\",\"base64\":\"\"}");
            // Reading up to the shortcutCreated marker shows that no saveComplete came before it.
            Assert.DoesNotContain("saveComplete", Ask(program, "{\"type\":\"createShortcut\"}", "shortcutCreated"));
            // xdotool search exits with 1 when no window matches, which shows the empty document
            // opened no save dialog.
            Assert.Equal(1, Run("xdotool", "search --name \"Save Converted\""));

            program.StandardInput.WriteLine("{\"type\":\"saveFile\",\"base64\":\"aGVsbG8K\"}");
            TypeIntoDialog("Save Converted", _home + "/out.txt");
            // The reply must carry both the bare file name and the full path chosen in the dialog.
            Assert.Contains("\"name\":\"out.txt\",\"path\":\"" + _home + "/out.txt\"", Ask(program, "", "saveComplete"));
            Assert.Equal("hello\n", File.ReadAllText(_home + "/out.txt"));
        }
    }
}
