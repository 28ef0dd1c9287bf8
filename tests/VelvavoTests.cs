/*
 * Runs velvavo.exe and TelmeTro.exe as processes after registering files through setfileinfo, then
 * checks the results: files in the docs folder, copies in the downloads folder, lines in the
 * opened log and the statuscode or statusstring velvavo leaves on the listener's record. Every
 * test uses the shared Helper, so its clientids are kept apart from those of other tests.
 */
using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using TelmeTro;
using Xunit;

namespace Tests
{
    // velvavo.exe run as a process against the real Listener and the document server stand-in.
    [Collection("helper")]
    public class VelvavoTests
    {
        private readonly Helper h;
        private readonly string m_downloads;

        public VelvavoTests(Helper helper)
        {
            h = helper;
            // The folder under Work, the TMPDIR each run receives, where downloads are expected.
            m_downloads = Path.Combine(h.Work, "BriviRelDownloads");
        }

        private void Register(string clientid, string fileid, string name, string more)
        {
            // The url is escaped but name and more are appended as given, so callers pass extra
            // pairs already escaped.
            h.Get("setfileinfo?clientid=" + clientid + "&fileid=" + fileid + "&url=" + Uri.EscapeDataString(h.DocsUrl + name)
                + "&localname=" + name + "&islocal=false&" + more);
        }

        private static void Zip(string path, params string[] names)
        {
            // Each entry's content is its own name, so a test can tell which entry a written file
            // came from.
            using (var zip = new ZipOutputStream(File.Create(path)))
                foreach (var name in names)
                {
                    zip.PutNextEntry(new ZipEntry(name));
                    zip.Write(Encoding.UTF8.GetBytes(name), 0, name.Length);
                }
        }

        [Fact]
        public void DownloadForEditingNumbersTheCopiesAndOpensOnlySafeFiles()
        {
            File.WriteAllText(Path.Combine(h.Docs, "note.txt"), "hello");
            File.WriteAllText(Path.Combine(h.Docs, "tool.exe"), "MZ");
            Register("d", "exe", "tool.exe", "editname=tool.exe&starteditor=true&ispackage=false");
            Register("d", "txt", "note.txt", "editname=note.txt&starteditor=true&ispackage=false");
            // One download of the exe and two of the text file: each copy takes the next number,
            // giving tool1.exe, note1.txt and note2.txt.
            h.Run("velvavo.exe", "download d exe");
            h.Run("velvavo.exe", "download d txt");
            h.Run("velvavo.exe", "download d txt");

            Assert.Equal("MZ", File.ReadAllText(Path.Combine(m_downloads, "tool1.exe")));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(m_downloads, "note2.txt")));
            // Only the two text copies are expected to be opened, not tool1.exe.
            Assert.Equal(new[] { Path.Combine(m_downloads, "note1.txt"), Path.Combine(m_downloads, "note2.txt") }, h.Opened(2));
            var info = h.Get("getfileinfo?clientid=d&fileid=txt");
            Assert.Equal("200", info["statuscode"]);
            // The record keeps the localfile of the latest download.
            Assert.Equal(Path.Combine(m_downloads, "note2.txt"), info["localfile"]);
        }

        [Fact]
        public void PackageDownloadExtractsIntoANewFolderAndRefusesEntriesOutsideIt()
        {
            Zip(Path.Combine(h.Docs, "pkg.zip"), "sub/index.htm", "a.txt");
            // ../evil.txt points above the folder the package would be extracted into.
            Zip(Path.Combine(h.Docs, "evil.zip"), "../evil.txt", "ok.txt");
            Register("p", "good", "pkg.zip", "editname=sub/index.htm&starteditor=true&ispackage=true");
            Register("p", "evil", "evil.zip", "editname=ok.txt&starteditor=true&ispackage=true");
            h.Run("velvavo.exe", "download p good");
            h.Run("velvavo.exe", "download p evil");

            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(m_downloads, "pkg", "a.txt")));
            // The zip is extracted into a folder named after it without its extension, and the
            // downloaded zip is not left behind.
            Assert.False(File.Exists(Path.Combine(m_downloads, "pkg1.zip")));
            Assert.Equal(new[] { Path.Combine(m_downloads, "pkg", "sub", "index.htm") }, h.Opened(1));
            var evil = h.Get("getfileinfo?clientid=p&fileid=evil");
            // 412 with the offending entry named, and nothing from evil.zip written: neither
            // evil.txt nor a folder for ok.txt.
            Assert.Equal("412", evil["statuscode"]);
            Assert.Equal("Package entry outside target folder: ../evil.txt", evil["statusstring"]);
            Assert.False(File.Exists(Path.Combine(m_downloads, "evil.txt")));
            Assert.False(Directory.Exists(Path.Combine(m_downloads, "evil")));
        }

        [Fact]
        public void LocalPackageDownloadLandsInThePagesFolder()
        {
            var folder = Directory.CreateDirectory(Path.Combine(h.Work, "page")).FullName;
            Zip(Path.Combine(h.Docs, "local.zip"), "sub/index.htm");
            // islocal=true with localfile and localdirectory: the package is extracted into the
            // page's folder and the zip there removed.
            h.Get("setfileinfo?clientid=p&fileid=local&url=" + Uri.EscapeDataString(h.DocsUrl + "local.zip") + "&localname=local.zip&editname=sub/index.htm"
                + "&starteditor=false&ispackage=true&islocal=true&localfile=" + Uri.EscapeDataString(Path.Combine(folder, "local.zip"))
                + "&localdirectory=" + Uri.EscapeDataString(folder));
            h.Run("velvavo.exe", "download p local");

            Assert.Equal("sub/index.htm", File.ReadAllText(Path.Combine(folder, "sub", "index.htm")));
            Assert.False(File.Exists(Path.Combine(folder, "local.zip")));
            Assert.Equal("200", h.Get("getfileinfo?clientid=p&fileid=local")["statuscode"]);

            // Without a localfile from the page the zip waits in the downloads folder.
            var folder2 = Directory.CreateDirectory(Path.Combine(h.Work, "page2")).FullName;
            h.Get("setfileinfo?clientid=p&fileid=local2&url=" + Uri.EscapeDataString(h.DocsUrl + "local.zip") + "&localname=local.zip&editname=sub/index.htm"
                + "&starteditor=false&ispackage=true&islocal=true&localdirectory=" + Uri.EscapeDataString(folder2));
            h.Run("velvavo.exe", "download p local2");
            Assert.Equal("sub/index.htm", File.ReadAllText(Path.Combine(folder2, "sub", "index.htm")));
            Assert.Equal("200", h.Get("getfileinfo?clientid=p&fileid=local2")["statuscode"]);
        }

        [Fact]
        public void UploadPostsTheFileWithTheFormFieldsAndTokens()
        {
            var edited = Path.Combine(h.Work, "edited.txt");
            File.WriteAllText(edited, "edited");
            // sessionid and bearertoken are expected as request headers, and _folder as the form
            // field folder.
            Register("u", "file", "report.txt", "editname=report.txt&starteditor=false&ispackage=false&localfile=" + Uri.EscapeDataString(edited)
                + "&localdirectory=" + Uri.EscapeDataString(h.Work) + "&sessionid=S1&bearertoken=T1&_folder=inbox");
            h.Run("velvavo.exe", "upload u file");

            Assert.Equal("edited", File.ReadAllText(Path.Combine(h.Docs, "report.txt")));
            Assert.Equal("folder=inbox\n", File.ReadAllText(Path.Combine(h.Docs, "report.txt.fields")));
            var info = h.Get("getfileinfo?clientid=u&fileid=file");
            Assert.Equal("200", info["statuscode"]);
            // response holds the server's reply; 6 bytes is the length of "edited".
            Assert.Equal("stored _file_file as report.txt (6 bytes); fields folder=inbox", info["response"]);
            lock (h.DocServerLog)
                Assert.Contains("POST /report.txt 200 Authorization: Bearer T1 IRRBSESSIONID: S1", h.DocServerLog);
        }

        [Fact]
        public void PackageUploadSendsTheFolderZipped()
        {
            var folder = Path.Combine(h.Work, "portfolio");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "page.htm"), "page");
            // The registered name portfolio.htm is where the zipped folder is expected to land on
            // the server.
            Register("u", "pkg", "portfolio.htm", "editname=page.htm&starteditor=false&ispackage=true&localfile=x&localdirectory=" + Uri.EscapeDataString(folder));
            h.Run("velvavo.exe", "upload u pkg");

            using (var zip = new ZipFile(Path.Combine(h.Docs, "portfolio.htm")))
                Assert.NotNull(zip.GetEntry("sub/page.htm"));
            Assert.Equal("200", h.Get("getfileinfo?clientid=u&fileid=pkg")["statuscode"]);
        }

        [Fact]
        public void RemovingTheFileCancelsTheUploadAtTheNextProgressCall()
        {
            var edited = Path.Combine(h.Work, "cancel.txt");
            File.WriteAllText(edited, "never sent");
            Register("c", "1", "cancel.txt", "editname=cancel.txt&starteditor=false&ispackage=false&localfile=" + Uri.EscapeDataString(edited) + "&localdirectory=x");
            // The page forgets the file while velvavo reports that the transfer starts.
            Action<Listener, string> onLog = (l, line) =>
            {
                // OnLog runs before the listener takes its lock, so this nested remove is
                // answered, and the updatefileinfo then finds no record.
                if (line.StartsWith("/updatefileinfo?fileid=1&"))
                    h.Get("removefileinfo?clientid=c&fileid=1");
            };
            h.Listener.OnLog += onLog;
            try
            {
                h.Run("velvavo.exe", "upload c 1");
            }
            finally
            {
                h.Listener.OnLog -= onLog;
            }

            lock (h.Log)
                Assert.Contains(h.Log, line => line.StartsWith("/fireonupload?fileid=1&") && line.Contains("&statuscode=1001&statusstring=Upload%20canceled."));
            Assert.False(File.Exists(Path.Combine(h.Docs, "cancel.txt")));
        }

        [Fact]
        public void XmlRunOpensTheNamedFile()
        {
            var xml = Path.Combine(h.Work, "run.xml");
            // The file names itself as the one to open.
            File.WriteAllText(xml, "<run>" + xml + "</run>");
            h.Run("velvavo.exe", "xml " + xml);

            Assert.Equal(new[] { xml }, h.Opened(1));
        }

        [Fact]
        public void TelmetroLinksUploadThroughTelmeTroAndDownloadWithoutCmd()
        {
            var edited = Path.Combine(h.Work, "linked.txt");
            File.WriteAllText(edited, "linked");
            Register("l", "up", "linked.txt", "editname=linked.txt&starteditor=false&ispackage=false&localfile=" + Uri.EscapeDataString(edited) + "&localdirectory=x");
            Register("l", "down", "linked.txt", "editname=linked.txt&starteditor=true&ispackage=false");
            // With an argument TelmeTro.exe only starts velvavo.exe with the link and returns, so
            // the test polls until the upload has set a statuscode.
            h.Run("TelmeTro.exe", "\"telmetro:clientid=l&fileid=up&cmd=upload\"");
            Assert.True(Helper.WaitFor(() => h.Get("getfileinfo?clientid=l&fileid=up").ContainsKey("statuscode")));
            Assert.Equal("linked", File.ReadAllText(Path.Combine(h.Docs, "linked.txt")));

            // A link without cmd is handled as a download, and the copy is opened.
            h.Run("velvavo.exe", "\"telmetro:clientid=l&fileid=down\"");
            Assert.Equal(new[] { Path.Combine(m_downloads, "linked1.txt") }, h.Opened(1));
        }

        [Fact]
        public void AnUnknownFileEndsQuietly()
        {
            // An unknown file ends with exit code 0 and no listener call for it other than
            // getfileinfo.
            Assert.Equal(0, h.Run("velvavo.exe", "download nobody nothing"));
            lock (h.Log)
                Assert.DoesNotContain(h.Log, line => line.Contains("fileid=nothing&") && !line.StartsWith("/getfileinfo?"));
        }
    }
}
