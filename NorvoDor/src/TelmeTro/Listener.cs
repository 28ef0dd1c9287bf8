/*
 * Keeps an in-memory registry of files, keyed by client and file id, which web pages and velvavo
 * read and update through HTTPS GET calls, plus one portfolio path result per client. Start opens
 * the listener on a background thread, and each request goes to the thread pool to be answered by
 * Answer. Answer reads and writes both dictionaries under one lock on m_files, the same lock
 * SetPortfolioPath takes. Save and browse requests go to the OnSave and OnBrowsePortfolioFolder
 * handlers, and a browse's outcome is later stored by SetPortfolioPath and read back with
 * getportfoliopath.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace TelmeTro
{
    // A file that the web page registered, with every value the page and velvavo gave for it.
    public class localeditfile
    {
        /// <summary>
        /// Holds every query value copied in by setfileinfo and the update calls, under the query's
        /// own key except that localdir is stored as localdirectory.
        /// </summary>
        public Dictionary<string, string> values = new Dictionary<string, string>();

        public string localname
        {
            // Null until a call has supplied localname; localFile below works the same way for
            // localfile.
            get { return values.ContainsKey("localname") ? values["localname"] : null; }
        }

        public string localFile
        {
            get { return values.ContainsKey("localfile") ? values["localfile"] : null; }
        }
    }

    // The helper's HTTPS listener: the web page and velvavo call it with GET requests and read
    // the answer as key=value lines, status=OK or status=NOTFOUND first.
    public class Listener
    {
        /// <summary>
        /// The + host matches requests for any host name on port 54036.
        /// </summary>
        private const string Prefix = "https://+:54036/";

        /// <summary>
        /// getstatus sends these three values, with the two booleans written as true or false.
        /// </summary>
        public string Version;
        public bool RunningAsService;
        public bool WaitingForUserInput;

        public event Action<Listener, Exception> OnListenError;
        public event Action<Listener, string> OnLog;
        public event Action<Listener, localeditfile> OnSave;
        public event Action<Listener, string, string, string> OnBrowsePortfolioFolder;

        private HttpListener m_httpListener;
        private bool m_stopped;
        // by clientid + "/" + fileid
        private Dictionary<string, localeditfile> m_files = new Dictionary<string, localeditfile>();
        // by clientid
        private Dictionary<string, Dictionary<string, string>> m_portfolioPaths = new Dictionary<string, Dictionary<string, string>>();

        public void Start()
        {
            m_httpListener = new HttpListener();
            m_httpListener.Prefixes.Add(Prefix);
            // HttpListener.Start runs on the new thread, so a port that cannot be bound is
            // reported through OnListenError instead of thrown from here; the background flag
            // keeps this thread from holding the process open.
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            // Returns at once when Start was never called or Stop already ran, so a second call
            // does nothing.
            if (m_httpListener == null || m_stopped)
                return;
            // Set before Close so the exception that Close raises in the blocked GetContext is not
            // passed to OnListenError.
            m_stopped = true;
            m_httpListener.Close();
            Log("Stopped listening on " + Prefix);
        }

        public void SetPortfolioPath(string clientid, bool result, string filename, string json)
        {
            // Takes the m_files lock because Answer reads m_portfolioPaths under that same lock.
            lock (m_files)
            {
                // Replaces any earlier result for the client; getportfoliopath then answers
                // result, path and json.
                m_portfolioPaths[clientid] = new Dictionary<string, string> {
                    { "result", result ? "true" : "false" }, { "path", filename }, { "json", json } };
            }
        }

        private void Listen()
        {
            try
            {
                m_httpListener.Start();
                Log("Listening on " + Prefix);
                while (true)
                {
                    var context = m_httpListener.GetContext();
                    // Each request is answered on a pool thread so new connections keep being
                    // accepted, while the lock in Answer still lets only one request at a time
                    // touch the dictionaries.
                    ThreadPool.QueueUserWorkItem(o => Answer(context));
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the loop; it is reported only when it did not come from Stop.
                if (!m_stopped && OnListenError != null)
                    OnListenError(this, ex);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            string clientid = query["clientid"] ?? "";
            // clientid=a with fileid=1 gives "a/1"; with no clientid, fileid=1 alone gives "/1".
            string id = clientid + "/" + query["fileid"];
            var body = new StringBuilder();
            try
            {
                // Logged before the lock is taken, so an OnLog handler can itself call the
                // listener over HTTP without waiting on this request.
                Log(context.Request.RawUrl);
                lock (m_files)
                {
                    Dictionary<string, string> values = null;    // null answers NOTFOUND
                    localeditfile file;
                    // file stays null for an unknown id; every case below answers NOTFOUND for
                    // that except setfileinfo, which creates the record.
                    m_files.TryGetValue(id, out file);
                    switch (context.Request.Url.AbsolutePath)
                    {
                        case "/getstatus":
                            values = new Dictionary<string, string> {
                                { "version", Version }, { "service", RunningAsService ? "true" : "false" },
                                { "waiting", WaitingForUserInput ? "true" : "false" } };
                            break;
                        case "/setfileinfo":
                            // Any earlier record for this id is dropped, so values from a previous
                            // registration do not survive a new setfileinfo.
                            file = m_files[id] = new localeditfile();
                            goto case "/updatefileinfo";
                        case "/updatefileinfo":
                        case "/fireondownloadprogress":
                        case "/fireonuploadprogress":
                        case "/fireondownload":
                        case "/fireonupload":
                            // Updates never create a record, so calls for a removed id answer
                            // NOTFOUND.
                            if (file == null)
                                break;
                            // A query item without a name has a null key and is skipped; clientid
                            // and fileid are already part of the key.
                            foreach (string key in query.AllKeys)
                            {
                                // done and id belong to the call, not to the file
                                if (key != null && key != "clientid" && key != "fileid" && key != "done" && key != "id")
                                    file.values[key == "localdir" ? "localdirectory" : key] = query[key];
                            }
                            values = new Dictionary<string, string>();
                            break;
                        case "/getfileinfo":
                            if (file != null)
                                values = file.values;
                            break;
                        case "/removefileinfo":
                            // OK only when a record was actually removed, so a second remove
                            // answers NOTFOUND.
                            if (m_files.Remove(id))
                                values = new Dictionary<string, string>();
                            break;
                        case "/save":
                            if (file == null)
                                break;
                            // The handler runs on this request's thread with the lock held, so
                            // every other request waits until it returns.
                            if (OnSave != null)
                                OnSave(this, file);
                            values = new Dictionary<string, string>();
                            break;
                        case "/browseportfoliofolder":
                            // The previous answer is cleared first, so getportfoliopath answers
                            // NOTFOUND until SetPortfolioPath stores the outcome of this browse.
                            m_portfolioPaths.Remove(clientid);
                            if (OnBrowsePortfolioFolder != null)
                                OnBrowsePortfolioFolder(this, clientid, query["oldpath"], query["json"]);
                            values = new Dictionary<string, string>();
                            break;
                        case "/getportfoliopath":
                            // TryGetValue sets values to null for an unknown client; any path not
                            // matched above also leaves values null, answering NOTFOUND.
                            m_portfolioPaths.TryGetValue(clientid, out values);
                            break;
                    }
                    // A null value is sent empty and CR or LF become spaces so each pair stays on
                    // one line, e.g. x, LF, y is sent as x y.
                    body.Append(values == null ? "status=NOTFOUND\n" : "status=OK\n");
                    if (values != null)
                        foreach (var pair in values)
                            body.Append(pair.Key + "=" + (pair.Value ?? "").Replace("\r", " ").Replace("\n", " ") + "\n");
                }
                var bytes = Encoding.UTF8.GetBytes(body.ToString());
                context.Response.ContentType = "text/plain; charset=utf-8";
                // Lets a page from any origin read the answer.
                context.Response.AddHeader("Access-Control-Allow-Origin", "*");
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                // A failure is only logged; finally still closes the response so the caller is not
                // left waiting.
                Log("Request failed: " + ex.Message);
            }
            finally
            {
                context.Response.Close();
            }
        }

        private void Log(string line)
        {
            if (OnLog != null)
                OnLog(this, line);
        }
    }
}
