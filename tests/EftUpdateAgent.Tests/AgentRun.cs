/*
 * Drives one end-to-end run of the agent in a throwaway temp folder. The constructor copies
 * Update.exe into soft/ with a config pointing both server keys at a free loopback port. Serve and
 * StartServer publish root/ through a Python HTTP server script on that port. Run starts the agent
 * under Mono and presses Return on known message boxes until it exits. Dispose kills the server
 * and deletes the folder.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

namespace EftUpdateAgent.Tests
{
    /// <summary>
    /// One software folder (soft/ with Update.exe), a HOME (home/) and a folder served by the stand-in
    /// update server (root/), all in a temp folder; runs Update.exe under Mono on the current DISPLAY
    /// and closes the message boxes it shows.
    /// </summary>
    sealed class AgentRun : IDisposable
    {
        /// <summary>
        /// A window is closed and recorded only when its title equals one of these exactly.
        /// </summary>
        static readonly string[] BoxTitles = { "更新失败", "安装失败", "安装成功", "软件更名告知", "开启软件" };
        /// <summary>
        /// Compiled at most once per test process and shared by every instance.
        /// </summary>
        static readonly Lazy<byte[]> SoftwareExe = new Lazy<byte[]>(CompileSoftware);

        public readonly string Work = Path.Combine(Path.GetTempPath(), "agent-" + Path.GetRandomFileName());
        /// <summary>
        /// Appended on the server's output thread under a lock.
        /// </summary>
        public readonly List<string> ServerLog = new List<string>();
        public readonly List<string> ClosedBoxes = new List<string>();
        public string Output = string.Empty;
        readonly int _port;
        Process _server;

        public AgentRun()
        {
            Directory.CreateDirectory(Soft);
            Directory.CreateDirectory(Path.Combine(Work, "home"));
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(bin, "Update.exe"), Path.Combine(Soft, "Update.exe"));
            // Binding to port 0 makes the OS pick a free port; the listener stops right away so
            // the server can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string server = "http://127.0.0.1:" + _port;
            File.WriteAllText(Path.Combine(Soft, "Update.exe.config"), "<configuration><appSettings>"
                + "<add key=\"UpdateServer\" value=\"" + server + "\" /><add key=\"FileServer\" value=\"" + server + "\" />"
                + "</appSettings></configuration>");
        }

        public string Soft { get { return Path.Combine(Work, "soft"); } }
        public string Desktop { get { return Path.Combine(Work, "home", "Desktop"); } }

        /// <summary>Writes a served file under root/platform, and the software exe beside it.</summary>
        public void Serve(string platform, string name, string text)
        {
            string file = Path.Combine(Work, "root", platform, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            // The compiled program is rewritten beside every served file, so each platform folder
            // used gets one.
            File.WriteAllBytes(Path.Combine(Work, "root", platform, "norriria.exe"), SoftwareExe.Value);
        }

        public void StartServer()
        {
            // The script sits five folders above the test output folder, under stubs/, and takes
            // the root folder and port as arguments.
            string stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "update_server.py"));
            Directory.CreateDirectory(Path.Combine(Work, "root"));
            _server = Start("python3", "\"" + stub + "\" \"" + Path.Combine(Work, "root") + "\" " + _port);
            _server.OutputDataReceived += (s, e) => { lock (ServerLog) if (e.Data != null) ServerLog.Add(e.Data); };
            _server.BeginOutputReadLine();
            // Up to 100 waits of 100 ms, about 10 s, for the first output line, which serves as
            // the sign that the server is ready.
            for (int i = 0; i < 100 && !ServerLog.Any(); i++) Thread.Sleep(100);
            Assert.True(ServerLog.Any(), "the stand-in update server did not start");
        }

        /// <summary>Runs Update.exe with the arguments; the boxes it shows are closed and recorded.</summary>
        public void Run(string arguments)
        {
            ClosedBoxes.Clear();
            using (Process agent = Start("mono", "\"" + Path.Combine(Soft, "Update.exe") + "\" " + arguments))
            {
                string output = string.Empty;
                agent.OutputDataReceived += (s, e) => output += e.Data + "\n";
                agent.BeginOutputReadLine();
                Stopwatch watch = Stopwatch.StartNew();
                // Polls every 500 ms and closes boxes between polls; after 2 minutes the agent is
                // killed and the test fails, listing the titles closed so far.
                while (!agent.WaitForExit(500))
                {
                    if (watch.Elapsed > TimeSpan.FromMinutes(2))
                    {
                        agent.Kill();
                        Assert.True(false, "Update.exe did not end; boxes closed: " + string.Join(",", ClosedBoxes));
                    }
                    CloseBoxes();
                }
                // The parameterless WaitForExit also waits until redirected output has been
                // delivered, so output is complete before it is stored.
                agent.WaitForExit();
                Output = output;
            }
        }

        public string[] GetRequests()
        {
            lock (ServerLog) return ServerLog.Where(l => l.StartsWith("GET ")).ToArray();
        }

        public string[] ConfiguredValues(string table, string column)
        {
            DataSet dataSet = new DataSet();
            // The file is read through VersionConfigHelper.GetContentsAES before DataSet parses
            // it; the values come back sorted, so tests compare them regardless of order.
            using (Stream stream = VersionConfigHelper.GetContentsAES(Path.Combine(Soft, "config", "VersionConfig.xml")))
            {
                dataSet.ReadXml(stream);
            }
            return dataSet.Tables[table].Rows.Cast<DataRow>().Select(r => (string)r[column]).OrderBy(n => n).ToArray();
        }

        public string StartedWith()
        {
            string file = Path.Combine(Soft, "started.txt");
            // Waits about 10 s; null means the program never started.
            for (int i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(100);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        void CloseBoxes()
        {
            Process list = Start("bash", "-c \"for w in $(xdotool search --name .); do echo $w $(xdotool getwindowname $w); done\"");
            string[] windows = list.StandardOutput.ReadToEnd().Split('\n');
            list.WaitForExit();
            // Each line is a window id, a space, then the title; a blank line has no space, so
            // IndexOf gives -1, the whole empty line is compared, and it matches no title.
            foreach (string window in windows.Where(w => BoxTitles.Contains(w.Substring(w.IndexOf(' ') + 1))))
            {
                Start("xdotool", "windowfocus " + window.Split(' ')[0] + " key Return").WaitForExit();
                ClosedBoxes.Add(window.Substring(window.IndexOf(' ') + 1));
            }
        }

        Process Start(string file, string arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, arguments);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.WorkingDirectory = Work;
            // HOME is redirected so desktop and menu folders land under home/, and MONO_IOMAP=all
            // lets Mono resolve Windows-style paths case-insensitively.
            psi.EnvironmentVariables["HOME"] = Path.Combine(Work, "home");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(psi);
        }

        static byte[] CompileSoftware()
        {
            CompilerParameters options = new CompilerParameters();
            options.GenerateExecutable = true;
            options.OutputAssembly = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".exe");
            // The program writes its arguments, joined by spaces, to started.txt beside itself,
            // which is what StartedWith reads.
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(options,
                "class P { static void Main(string[] a) { System.IO.File.WriteAllText("
                + "System.AppDomain.CurrentDomain.BaseDirectory + \"started.txt\", string.Join(\" \", a)); } }");
            Assert.Empty(results.Errors);
            byte[] exe = File.ReadAllBytes(options.OutputAssembly);
            File.Delete(options.OutputAssembly);
            return exe;
        }

        public void Dispose()
        {
            if (_server != null && !_server.HasExited) _server.Kill();
            // A busy or locked leftover file only leaves the folder behind and does not fail the
            // test.
            try { Directory.Delete(Work, true); } catch (IOException) { }
        }
    }
}
