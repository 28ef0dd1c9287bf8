/*
 * Tests the listener's protocol through the shared Helper: answer format and headers, the
 * per-client file records, OnSave, the browse and portfolio path exchange, and how a port conflict
 * is reported.
 */
using System;
using System.Net;
using System.Threading;
using TelmeTro;
using Xunit;

namespace Tests
{
    [Collection("helper")]
    public class ListenerTests
    {
        private readonly Helper h;

        public ListenerTests(Helper helper)
        {
            h = helper;
        }

        [Fact]
        public void GetStatusAnswersPlainTextLinesToAnyOriginAndIsLogged()
        {
            var wc = new WebClient();
            // Checks the exact body, status line first, and the Version the Helper set.
            Assert.Equal("status=OK\nversion=1.2.3.4\nservice=false\nwaiting=false\n", wc.DownloadString(Helper.Url + "getstatus?x=1"));
            Assert.Equal("*", wc.ResponseHeaders["Access-Control-Allow-Origin"]);
            Assert.Equal("text/plain; charset=utf-8", wc.ResponseHeaders["Content-Type"]);
            // The logged line is RawUrl, so it keeps the query string.
            lock (h.Log)
                Assert.Contains("/getstatus?x=1", h.Log);
        }

        [Fact]
        public void FilesAreKeptPerClientAndFileidUntilRemoved()
        {
            // done and id are dropped, and %0A in _folder comes back as a space.
            h.Get("setfileinfo?clientid=a&fileid=1&url=u1&localname=one.txt&_folder=x%0Ay&done=null&id=0");
            h.Get("setfileinfo?clientid=b&fileid=1&url=u2&localname=two.txt");
            // localdir is stored and answered as localdirectory.
            Assert.Equal("OK", h.Get("fireondownload?clientid=a&fileid=1&localfile=%2Ftmp%2Fone1.txt&localdir=%2Ftmp&statuscode=200")["status"]);

            var a = h.Get("getfileinfo?clientid=a&fileid=1");
            Assert.Equal("OK", a["status"]);
            Assert.Equal("u1", a["url"]);
            Assert.Equal("x y", a["_folder"]);
            Assert.Equal("/tmp/one1.txt", a["localfile"]);
            Assert.Equal("/tmp", a["localdirectory"]);
            Assert.Equal("200", a["statuscode"]);
            Assert.False(a.ContainsKey("editname") || a.ContainsKey("done") || a.ContainsKey("id"));
            // The same fileid under client b is a separate record: key "b/1" against "a/1".
            Assert.Equal("u2", h.Get("getfileinfo?clientid=b&fileid=1")["url"]);

            Assert.Equal("OK", h.Get("removefileinfo?clientid=a&fileid=1")["status"]);
            Assert.Equal("NOTFOUND", h.Get("getfileinfo?clientid=a&fileid=1")["status"]);
            // An update for a removed id does not bring the record back.
            Assert.Equal("NOTFOUND", h.Get("fireonuploadprogress?clientid=a&fileid=1&currentsize=1")["status"]);
            Assert.Equal("NOTFOUND", h.Get("removefileinfo?clientid=a&fileid=1")["status"]);
            Assert.Equal("NOTFOUND", h.Get("getfileinfo?clientid=b&fileid=2")["status"]);
            Assert.Equal("u2", h.Get("getfileinfo?clientid=b&fileid=1")["url"]);
        }

        [Fact]
        public void SaveHandsTheRegisteredFileToOnSave()
        {
            localeditfile saved = null;
            Action<Listener, localeditfile> onSave = (l, file) => saved = file;
            h.Listener.OnSave += onSave;
            try
            {
                h.Get("setfileinfo?clientid=s&fileid=1&localname=doc.txt&localfile=%2Ftmp%2Fdoc1.txt");
                // A save for an unregistered fileid answers NOTFOUND without calling the handler.
                Assert.Equal("NOTFOUND", h.Get("save?clientid=s&fileid=2")["status"]);
                Assert.Null(saved);
                Assert.Equal("OK", h.Get("save?clientid=s&fileid=1")["status"]);
                Assert.Equal("doc.txt", saved.localname);
                Assert.Equal("/tmp/doc1.txt", saved.localFile);
            }
            finally
            {
                // Removed again because the listener and its events outlive this test.
                h.Listener.OnSave -= onSave;
            }
        }

        [Fact]
        public void PortfolioPathIsAnsweredOnceTheBrowseIsDone()
        {
            string[] asked = null;
            Action<Listener, string, string, string> onBrowse = (l, clientid, oldpath, json) => asked = new[] { clientid, oldpath, json };
            h.Listener.OnBrowsePortfolioFolder += onBrowse;
            try
            {
                Assert.Equal("NOTFOUND", h.Get("getportfoliopath?clientid=p")["status"]);
                Assert.Equal("OK", h.Get("browseportfoliofolder?clientid=p&oldpath=%2Fdocs%2Fold.htm&json=%7B%7D")["status"]);
                Assert.Equal(new[] { "p", "/docs/old.htm", "{}" }, asked);

                // Stores what the browse produced, as the handler's owner would once the folder is
                // chosen.
                h.Listener.SetPortfolioPath("p", true, "/docs/new.htm", "{}");
                var path = h.Get("getportfoliopath?clientid=p");
                Assert.Equal("true", path["result"]);
                Assert.Equal("/docs/new.htm", path["path"]);
                Assert.Equal("{}", path["json"]);

                // A new browse clears the stored answer even with empty parameters.
                h.Get("browseportfoliofolder?clientid=p&oldpath=&json=");
                Assert.Equal("NOTFOUND", h.Get("getportfoliopath?clientid=p")["status"]);
            }
            finally
            {
                h.Listener.OnBrowsePortfolioFolder -= onBrowse;
            }
        }

        [Fact]
        public void ASecondListenerOnThePortReportsTheErrorAndTheFirstGoesOn()
        {
            // Stop on a listener that was never started returns without doing anything.
            new Listener().Stop();
            var second = new Listener();
            var failed = new ManualResetEvent(false);
            second.OnListenError += (l, ex) => failed.Set();
            // The second listener fails to take the same prefix on its listen thread, and since it
            // was not stopped the error reaches OnListenError.
            second.Start();
            Assert.True(failed.WaitOne(10000));
            second.Stop();
            // The first listener still answers after the second one failed.
            Assert.Equal("OK", h.Get("getstatus")["status"]);
        }
    }
}
