/*
 * Builds the fixture shared by all tests: one Listener on its fixed port, a Python document server
 * on a free loopback port serving a temp docs folder, and methods that call the listener, run the
 * program exes with a prepared environment and read which files were opened. xUnit creates one
 * Helper for the "helper" collection and disposes it after the last test there. Parallel runs are
 * off because every test shares the same listener, port and logs. The constructor returns only
 * once both servers answer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TelmeTro;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The real Listener on port 54036 and the document server stand-in, shared by all tests.
    public class Helper : IDisposable
    {
        /// <summary>
        /// The listener's + prefix accepts any host name, so requests to this host reach it.
        /// </summary>
        public const string Url = "https://helper.example:54036/";
        public readonly Listener Listener = new Listener();
        public readonly List<string> Log = new List<string>();
        public readonly List<string> DocServerLog = new List<string>();
        /// <summary>
        /// A unique folder per run, deleted with everything in it by Dispose.
        /// </summary>
        public readonly string Work = Path.Combine(Path.GetTempPath(), "helpertests-" + Guid.NewGuid().ToString("N"));
        public readonly string Docs, DocsUrl, OpenedLog;
        private readonly string m_stubs;
        private readonly Process m_docServer;

        public Helper()
        {
            m_stubs = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until one holds stubs; TrimEnd makes
            // GetDirectoryName go up a level instead of only dropping a trailing slash.
            while (!Directory.Exists(Path.Combine(m_stubs, "stubs")))
                m_stubs = Path.GetDirectoryName(m_stubs.TrimEnd('/'));
            m_stubs = Path.Combine(m_stubs, "stubs");
            Docs = Path.Combine(Work, "docs");
            OpenedLog = Path.Combine(Work, "opened.log");
            Directory.CreateDirectory(Docs);

            // Binding port 0 lets the OS pick a free port, which is released at once for
            // docserver.py to take.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            DocsUrl = "http://127.0.0.1:" + port + "/";
            // -u keeps Python from buffering output, so each log line reaches DocServerLog as it
            // is printed.
            m_docServer = Process.Start(new ProcessStartInfo("python3", "-u " + Path.Combine(m_stubs, "docserver.py") + " " + port + " " + Docs)
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Output arrives on another thread, so writers and the tests that read the list both
            // lock it.
            m_docServer.OutputDataReceived += (s, e) => { lock (DocServerLog) DocServerLog.Add(e.Data); };
            m_docServer.BeginOutputReadLine();

            Listener.Version = "1.2.3.4";
            Listener.OnLog += (l, line) => { lock (Log) Log.Add(line); };
            Listener.Start();
            // Waits until the listener answers getstatus and the document server accepts a
            // connection.
            WaitFor(() => { try { Get("getstatus"); new TcpClient("127.0.0.1", port).Close(); return true; } catch { return false; } });
        }

        public static bool WaitFor(Func<bool> done)
        {
            // Up to 200 checks 100 ms apart, about 20 seconds, then one last check decides the
            // result.
            for (int i = 0; i < 200 && !done(); i++)
                Thread.Sleep(100);
            return done();
        }

        // One call to the listener, read the way velvavo reads it.
        public Dictionary<string, string> Get(string call)
        {
            var response = new WebClient { Encoding = Encoding.UTF8 }.DownloadString(Url + call);
            // Parsed with velvavo's own helper so tests see the key=value lines as velvavo does.
            return velvavo.Helpers.getParamsFromPairs(response.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries));
        }

        // Runs velvavo.exe or TelmeTro.exe as the README's start does; returns its exit code.
        public int Run(string exe, string arguments)
        {
            var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), arguments) { UseShellExecute = false };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // stubs/bin comes first in PATH so its programs are found before any real ones.
            start.EnvironmentVariables["PATH"] = Path.Combine(m_stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            start.EnvironmentVariables["TMPDIR"] = Work;
            // Names the file that Opened reads.
            start.EnvironmentVariables["RUNDLL32_LOG"] = OpenedLog;
            using (var process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(60000), exe + " " + arguments + " did not end");
                return process.ExitCode;
            }
        }

        // The files that the Open-with stand-in was asked to open, once there are count of them.
        public string[] Opened(int count)
        {
            WaitFor(() => File.Exists(OpenedLog) && File.ReadAllLines(OpenedLog).Length >= count);
            var opened = File.Exists(OpenedLog) ? File.ReadAllLines(OpenedLog) : new string[0];
            // Deleted so the next call counts opened files from zero.
            File.Delete(OpenedLog);
            return opened;
        }

        public void Dispose()
        {
            // The listener is stopped before the document server is killed and Work is deleted.
            Listener.Stop();
            m_docServer.Kill();
            Directory.Delete(Work, true);
        }
    }

    [CollectionDefinition("helper")]
    public class HelperCollection : ICollectionFixture<Helper> { }
}
