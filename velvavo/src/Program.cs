/*
 * Handles one file transfer between a server and the local disk, started by a "telmetro:" URI, an
 * xml file, or download/upload arguments, and reports each step to a helper service over HTTP GET.
 * Downloader and Uploader do all their work in their constructors. GetParams first reads
 * newline-separated key=value settings from the helper. The transfer then runs with progress
 * reports throttled to one per second, and ends with a completion report carrying a status code.
 * Package downloads are zip files that are checked entry by entry and extracted into a folder.
 * Package uploads zip a local folder first, and a downloaded file may afterwards be opened with
 * the shell "edit" verb.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace velvavo
{
    /// <summary>
    /// Static helpers shared by Uploader, Downloader and Program for folder and file naming, pair
    /// parsing, tree copying and the user report.
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// Tries the temp path, then Personal, then UserProfile, and returns a BriviRelDownloads
        /// subfolder of the first one that exists. If that subfolder still cannot be found after
        /// CreateDirectory, the base folder itself is returned.
        /// </summary>
        public static string GetBriviRelDownloadsDir()
        {
            var downloadsdir = System.IO.Path.GetTempPath();
            if (!System.IO.Directory.Exists(downloadsdir))
                // My Documents
                downloadsdir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (!System.IO.Directory.Exists(downloadsdir))
                // UserProfile
                downloadsdir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // As a last resort the temp path is used again, whether or not it was found.
            if (!System.IO.Directory.Exists(downloadsdir))
                downloadsdir = System.IO.Path.GetTempPath();
            var tsdownloadsdir = System.IO.Path.Combine(downloadsdir, "BriviRelDownloads");
            if (!System.IO.Directory.Exists(tsdownloadsdir))
            {
                System.IO.Directory.CreateDirectory(tsdownloadsdir);
                if (!System.IO.Directory.Exists(tsdownloadsdir))
                    return downloadsdir;
            }
            return tsdownloadsdir;
        }
        /// <summary>
        /// Returns the first name "&lt;basename&gt;&lt;n&gt;&lt;ext&gt;" in tempDir that no file
        /// uses, for n from 1 to 99. For example, "report.docx" gives report1.docx, or report2.docx
        /// if report1.docx exists. After 99 taken names a GUID replaces the number. The file is
        /// only checked, not created, so the name is known to be free only at the moment of the
        /// check.
        /// </summary>
        public static string GetTempFile(string tempDir, string basename)
        {
            // <tempDir>\<basename>1.ext
            // <tempDir>\<basename>2.ext
            // etc...
            // kies een ander nummer als het bestand al bestaat.
            string resname = System.IO.Path.Combine(tempDir, basename);
            // FileInfo is used only to split off the last extension: for "a.tar.gz" ext is ".gz"
            // and basename becomes "a.tar".
            var fi = new System.IO.FileInfo(resname);
            string ext = fi.Extension;
            if (ext.Length > 0)
                basename = basename.Substring(0, basename.Length - ext.Length);
            for (int i = 1; i < 100; i++)
            {
                resname = System.IO.Path.Combine(tempDir, basename + i.ToString() + ext);
                if (!System.IO.File.Exists(resname))
                    return resname;
            }
            return System.IO.Path.Combine(tempDir, basename + Guid.NewGuid().ToString() + ext);
        }
        /// <summary>
        /// Works like GetTempFile but for folders, and the unnumbered name is tried first. For
        /// "pkg.zip" it tries tempDir\pkg, then pkg1 to pkg99, then pkg plus a GUID. The extension
        /// is dropped and never added back.
        /// </summary>
        public static string GetSubDir(string tempDir, string basename)
        {
            // the last 'extension' might be part of the name
            string resname = System.IO.Path.Combine(tempDir, basename);
            var fi = new System.IO.FileInfo(resname);
            string ext = fi.Extension;
            if (ext.Length > 0)
                basename = basename.Substring(0, basename.Length - ext.Length);
            resname = System.IO.Path.Combine(tempDir, basename);
            if (!System.IO.Directory.Exists(resname))
                return resname;
            for (int i = 1; i < 100; i++)
            {
                resname = System.IO.Path.Combine(tempDir, basename + i.ToString());
                if (!System.IO.Directory.Exists(resname))
                    return resname;
            }
            return System.IO.Path.Combine(tempDir, basename + Guid.NewGuid().ToString());
        }
        /// <summary>
        /// Splits each item at its first '=': "a=b=c" gives key "a" and value "b=c", while "flag"
        /// and "flag=" both give an empty value. Dictionary.Add throws ArgumentException on a
        /// repeated key, so one duplicate makes the whole call throw. Keys are compared
        /// case-sensitively.
        /// </summary>
        public static Dictionary<string, string> getParamsFromPairs(string[] pairs)
        {
            var resdict = new Dictionary<string, string>();
            foreach (string item in pairs)
            {
                int j = item.IndexOf("=");
                if (j >= 0)
                    resdict.Add(item.Substring(0, j), (j + 1 < item.Length ? item.Substring(j + 1) : ""));
                else
                    resdict.Add(item, "");
            }
            return resdict;
        }
        /// <summary>
        /// Immutable pair of a source folder and its matching target folder, used as the stack
        /// entries of CopyDirectory.
        /// </summary>
        public class Folders
        {
            public string Source { get; private set; }
            public string Target { get; private set; }

            public Folders(string source, string target)
            {
                Source = source;
                Target = target;
            }
        }
        /// <summary>
        /// Copies a tree depth-first with an explicit stack instead of recursion. Each popped pair
        /// creates its target, copies the files directly inside it, then pushes its subfolders with
        /// matching target paths. File.Copy without overwrite throws if a target file already
        /// exists, which stops the copy partway. A source that does not exist is skipped without
        /// error.
        /// </summary>
        public static void CopyDirectory(string source, string target)
        {
            var stack = new Stack<Folders>();
            stack.Push(new Folders(source, target));

            while (stack.Count > 0)
            {
                var folders = stack.Pop();
                if (System.IO.Directory.Exists(folders.Source))
                {
                    System.IO.Directory.CreateDirectory(folders.Target);
                    foreach (var file in System.IO.Directory.GetFiles(folders.Source, "*"))
                        System.IO.File.Copy(file, System.IO.Path.Combine(folders.Target, System.IO.Path.GetFileName(file)));

                    foreach (var folder in System.IO.Directory.GetDirectories(folders.Source))
                        stack.Push(new Folders(folder, System.IO.Path.Combine(folders.Target, System.IO.Path.GetFileName(folder))));
                }
            }
        }
        /// <summary>
        /// Sends the logged-on Windows user name and domain to the helper's updatefileinfo endpoint
        /// for this file and client. The response and any error are ignored. Both transfer classes
        /// call this after GetParams succeeds and before the transfer starts.
        /// </summary>
        public static void UpdateFileInfo(string fileid, string clientid)
        {
            string domain = System.Environment.UserDomainName ?? "";
            string username = System.Environment.UserName;

            var requestUri = "https://helper.example:54036/updatefileinfo?fileid=" + fileid + "&done=null&id=0&clientid=" + clientid;
            requestUri += "&username=" + System.Net.WebUtility.HtmlEncode(username);
            requestUri += "&domain=" + System.Net.WebUtility.HtmlEncode(domain);

            var wc = new System.Net.WebClient();
            try {
                wc.DownloadString(requestUri);
            }
            catch { }
        }
    }

    /// <summary>
    /// Constructing an Uploader runs the whole upload synchronously: read parameters, report the
    /// user, then send the file. The fields carry the values from GetParams to StartUpload.
    /// </summary>
    class Uploader
    {
        private string m_localFile;
        private string m_localDirectory;
        private string m_clientid;
        private string m_fileid;
        private string m_url;
        private string m_sessionid;
        private string m_bearertoken;
        private string m_localname;
        private string m_editname;
        private bool m_isPackage;
        private bool m_isLocal;
        /// <summary>
        /// Holds the info keys that start with "_", stored without that character and sent as plain
        /// form fields before the file part.
        /// </summary>
        private Dictionary<string, string> UploadParameters;
        /// <summary>
        /// Starts at MinValue so the first progress call always reaches the helper.
        /// </summary>
        DateTime m_lastProgressUpdate = DateTime.MinValue;
        private bool m_startEditor = true;

        public Uploader(string clientid, string fileid)
        {
            m_clientid = clientid;
            m_fileid = fileid;
            // If the info cannot be read or its status is not OK, nothing is uploaded and no
            // completion report is sent.
            if (!GetParams())
                return;
            Helpers.UpdateFileInfo(m_fileid, m_clientid);
            StartUpload();
        }

        /// <summary>
        /// GETs getfileinfo and parses the body into pairs. A status of NOTFOUND returns false
        /// without a message. Any other status except OK, or a missing url, localname, editname,
        /// ispackage, islocal, localfile or localdirectory key, raises an exception that the catch
        /// shows as "missing params". Only sessionid and bearertoken are optional.
        /// </summary>
        private bool GetParams()
        {
            string requestUri = "https://helper.example:54036/getfileinfo?fileid=" + m_fileid + "&done=null&id=0&clientid=" + m_clientid;
            string response = null;
            var wc = new System.Net.WebClient();
            wc.Encoding = Encoding.UTF8;
            try
            {
                response = wc.DownloadString(requestUri);
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show("VelvaVo: failed to get file info: " + e.Message);
                return false;
            }
            if (string.IsNullOrEmpty(response))
            {
                System.Windows.Forms.MessageBox.Show("VelvaVo: failed to get file info: empty body");
                return false;
            }
            // The body is split on line feeds only, and empty lines are dropped.
            var dict = Helpers.getParamsFromPairs(response.Split(new String[] { "\n" }, StringSplitOptions.RemoveEmptyEntries));
            try
            {
                string status = dict["status"];
                if (status == "NOTFOUND")
                    return false;
                if (status != "OK")
                    throw new Exception();
                m_url = dict["url"];
                m_sessionid = (dict.ContainsKey("sessionid") ? dict["sessionid"] : null);
                m_bearertoken = (dict.ContainsKey("bearertoken") ? dict["bearertoken"] : null);
                m_localname = dict["localname"];
                m_editname = dict["editname"];
                m_startEditor = false;
                // The comparison ignores case, so "TRUE" and "True" count as true and any other
                // value counts as false.
                m_isPackage = String.Compare(dict["ispackage"], "true", true) == 0;
                m_isLocal = String.Compare(dict["islocal"], "true", true) == 0;
                m_localFile = dict["localfile"];
                m_localDirectory = dict["localdirectory"];
                UploadParameters = new Dictionary<string, string>();
                // For example, "_folder=7" becomes a form field named folder with value 7.
                foreach (var key in dict.Keys.Where(key => key.StartsWith("_")))
                {
                    UploadParameters.Add(key.Substring(1), dict[key]);
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("VelvaVo: failed to get file info: missing params");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a multipart/form-data POST by hand. It writes the optional form fields, then one
        /// file part named "_file_&lt;fileid&gt;" with filename m_localname, then the closing
        /// delimiter. Every path ends in FireOnUpload: a cancel reports 1001, and any exception
        /// reports 412 with the exception message.
        /// </summary>
        private void StartUpload()
        {
            string responseBody = "";
            int statuscode = 0;
            string statusstring = "";

            System.Net.HttpWebResponse resp = null;

            try
            {
                // Appending a GUID gives each request its own boundary string.
                string boundary = "--------------------------------" + Guid.NewGuid().ToString("N");
                // The leading CRLF also ends the part before it. Before the first part it only
                // adds an empty line, which multipart treats as preamble.
                byte[] boundarybytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");

                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(m_url);
                if (!string.IsNullOrEmpty(m_bearertoken))
                    request.Headers.Add("Authorization", "Bearer " + m_bearertoken);
                if (!string.IsNullOrEmpty(m_sessionid))
                    request.Headers.Add("IRRBSESSIONID", m_sessionid);
                request.UserAgent = "TorraRa";
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                request.Method = "POST";
                request.KeepAlive = true;
                // Lets the request answer an integrated-authentication challenge as the logged-on
                // user.
                request.Credentials = System.Net.CredentialCache.DefaultCredentials;

                System.IO.Stream rs = request.GetRequestStream();

                if (UploadParameters != null && UploadParameters.Count > 0)
                {
                    // The template has no trailing CRLF because the next boundarybytes or the
                    // trailer supplies it.
                    string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                    foreach (var pkey in UploadParameters.Keys)
                    {
                        rs.Write(boundarybytes, 0, boundarybytes.Length);
                        string formitem = string.Format(formdataTemplate, pkey, UploadParameters[pkey]);
                        byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                        rs.Write(formitembytes, 0, formitembytes.Length);
                    }
                }
                // The blank line that ends this header means the raw file bytes follow directly.
                string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n" +
                                        "Content-Type: {2}\r\n\r\n";
                rs.Write(boundarybytes, 0, boundarybytes.Length);
                string contentType = "application/octet-stream";
                string header = string.Format(headerTemplate, "_file_" + m_fileid, m_localname, contentType);
                byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
                rs.Write(headerbytes, 0, headerbytes.Length);

                string fileToUpload = m_localFile;
                if (m_isPackage)
                {
                    fileToUpload = System.IO.Path.GetTempPath() + System.IO.Path.GetFileName(m_localname) + ".zip";
                    var fs = new System.IO.FileStream(fileToUpload, System.IO.FileMode.Create,
                        System.IO.FileAccess.Write, System.IO.FileShare.None);

                    var ziphelper = new ICSharpCode.SharpZipLib.Zip.FastZip();
                    ziphelper.CreateEmptyDirectories = true;
                    // Recursive zip of the folder, with empty file and folder filters.
                    ziphelper.CreateZip(fs, m_localDirectory, true, "", "");

                    fs.Close();
                }
                // FileShare.ReadWrite lets the file be read while another program still has it
                // open for writing.
                var fileStream = new System.IO.FileStream(fileToUpload,
                                                            System.IO.FileMode.Open,
                                                            System.IO.FileAccess.Read,
                                                            System.IO.FileShare.ReadWrite);
                try
                {
                    long currentsize = 0;
                    long contentlength = fileStream.Length;
                    var buffer = new byte[8092];
                    int read = 0;
                    while ((read = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        rs.Write(buffer, 0, read);
                        currentsize += read;
                        // False means the helper answered NOTFOUND or the progress call failed.
                        // The method then reports code 1001 and returns before the trailer is
                        // written or any response is read.
                        if (!FireOnUploadProgress(currentsize, contentlength))
                        {
                            responseBody = "Upload canceled.";
                            statuscode = 1001;
                            statusstring = responseBody;
                            FireOnUpload(statuscode, statusstring, responseBody);
                            return;
                        }
                    }
                }
                finally
                {
                    fileStream.Close();
                }
                // The temporary zip is deleted once it has been fully read, and a failed delete is
                // ignored.
                if (m_isPackage)
                {
                    try
                    {
                        System.IO.File.Delete(fileToUpload);
                    }
                    catch { }
                }
                byte[] boundarytrailer = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                rs.Write(boundarytrailer, 0, boundarytrailer.Length);
                rs.Close();

                // HttpWebRequest.GetResponse throws WebException for error status codes. Those
                // cases therefore land in the catch as 412 with the exception message, not with
                // the server's own code.
                resp = (System.Net.HttpWebResponse)request.GetResponse();

                var sr = new System.IO.StreamReader(resp.GetResponseStream());
                responseBody = sr.ReadToEnd();

                statuscode = (int)resp.StatusCode;
                statusstring = resp.StatusDescription;
                resp.Close();
            }
            catch (Exception e)
            {
                if (resp != null)
                {
                    resp.Close();
                    resp = null;
                }
                // 412 stands for any failure. responseBody keeps the server body if it was read
                // before the exception.
                statuscode = 412;
                statusstring = e.Message;
                if (String.IsNullOrEmpty(responseBody))
                    responseBody = e.Message;
            }

            FireOnUpload(statuscode, statusstring, responseBody);

        }

        /// <summary>
        /// Contacts the helper at most once per second, and calls in between return true without a
        /// request. If chunks arrive every 0.3 s, only about every fourth call is sent. A NOTFOUND
        /// status, or any error such as a failed request or a missing status key, returns false,
        /// which cancels the transfer. The timestamp is updated on failure too.
        /// </summary>
        private bool FireOnUploadProgress(long currentsize, long contentlength)
        {
            if (m_lastProgressUpdate.Add(new System.TimeSpan(0, 0, 1)) < DateTime.Now)
            {
                string requestUri = "https://helper.example:54036/fireonuploadprogress?fileid=" + m_fileid + "&done=null&id=0&clientid=" + m_clientid;
                requestUri += "&currentsize=" + currentsize.ToString() + "&contentlength=" + contentlength.ToString();
                var wc = new System.Net.WebClient();
                try
                {
                    var response = wc.DownloadString(requestUri);
                    m_lastProgressUpdate = DateTime.Now;
                    var dict = Helpers.getParamsFromPairs(response.Split(new String[] { "\n" }, StringSplitOptions.RemoveEmptyEntries));
                    if (dict["status"] == "NOTFOUND")
                        return false;
                    return true;
                }
                catch
                {
                    m_lastProgressUpdate = DateTime.Now;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Final report with the code, status text and server body URI-escaped into the query.
        /// Errors are ignored.
        /// </summary>
        private void FireOnUpload(int statuscode, string statusstring, string serverresponse)
        {
            string requestUri = "https://helper.example:54036/fireonupload?fileid=" + m_fileid + "&done=null&id=0&clientid=" + m_clientid;
            requestUri += "&response=" + Uri.EscapeDataString(serverresponse ?? "");
            requestUri += "&statuscode=" + statuscode.ToString();
            requestUri += "&statusstring=" + Uri.EscapeDataString(statusstring ?? "");
            var wc = new System.Net.WebClient();
            try
            {
                wc.DownloadString(requestUri);
            }
            catch { }
        }
    }

    /// <summary>
    /// Constructing a Downloader runs the whole download: GetParams, PrepareLocalFile to choose the
    /// local path, UpdateFileInfo, then StartDownload, which may open the result.
    /// </summary>
    class Downloader
    {
        private string m_localFile;
        private string m_localDirectory;
        private string m_clientid;
        private string m_fileid;
        private string m_url;
        private string m_sessionid;
        private string m_bearertoken;
        private string m_localname;
        private string m_editname;
        private bool m_isPackage;
        private bool m_isLocal;
        /// <summary>
        /// Holds the HTTP status after a response, or 412 after any exception. StatusString is set
        /// only on failure.
        /// </summary>
        private int StatusCode;
        private string StatusString;
        DateTime m_lastProgressUpdate = DateTime.MinValue;
        private bool m_startEditor = true;

        /// <summary>
        /// Lowercase extensions. A downloaded file whose extension matches one of these is still
        /// saved and reported, but StartDownload does not start an editor for it.
        /// </summary>
        private string[] unsafeext = new string[]{
            ".ad",
            ".ade",
            ".adp",
            ".asp",
            ".asx",
            ".bas",
            ".bat",
            ".chm",
            ".cmd",
            ".com",
            ".cpl",
            ".crt",
            ".exe",
            ".hlp",
            ".hta",
            ".inf",
            ".ins",
            ".isp",
            ".js",
            ".jse",
            ".lnk",
            ".mda",
            ".mdb",
            ".mde",
            ".mdt",
            ".mdw",
            ".mdz",
            ".msc",
            ".msi",
            ".msp",
            ".mst",
            ".ops",
            ".pcd",
            ".pif",
            ".prf",
            ".reg",
            ".scr",
            ".sct",
            ".scf",
            ".shb",
            ".shs",
            ".url",
            ".vb",
            ".vbe",
            ".vbs",
            ".vsd",
            ".vss",
            ".vst",
            ".vsw",
            ".ws",
            ".wsc",
            ".wsf",
            ".wsh"
        };

        /// <summary>
        /// A failed GetParams or a declined PrepareLocalFile, such as a cancelled save dialog, ends
        /// the flow with no helper report.
        /// </summary>
        public Downloader(string clientid, string fileid)
        {
            m_clientid = clientid;
            m_fileid = fileid;
            if (!GetParams())
                return;
            if (!PrepareLocalFile())
                return;
            Helpers.UpdateFileInfo(m_fileid, m_clientid);
            StartDownload();
        }

        /// <summary>
        /// Same protocol as Uploader.GetParams. Here starteditor is required and decides whether
        /// the file is opened afterwards. localfile and localdirectory are optional and stay null
        /// for PrepareLocalFile to fill in.
        /// </summary>
        private bool GetParams()
        {
            string requestUri = "https://helper.example:54036/getfileinfo?fileid=" + m_fileid + "&done=null&id=0&clientid=" + m_clientid;
            string response = null;
            var wc = new System.Net.WebClient();
            wc.Encoding = Encoding.UTF8;
            try
            {
                response = wc.DownloadString(requestUri);
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show("VelvaVo: failed to get file info: " + e.Message);
                return false;
            }
            if (string.IsNullOrEmpty(response))
            {
                System.Windows.Forms.MessageBox.Show("VelvaVo: failed to get file info: empty body");
                return false;
            }
            var dict = Helpers.getParamsFromPairs(response.Split(new String[] { "\n" }, StringSplitOptions.RemoveEmptyEntries));
            try
            {
                string status = dict["status"];
                if (status == "NOTFOUND")
                    return false;
                if (status != "OK")
                    throw new Exception();
                m_url = dict["url"];
                m_sessionid = (dict.ContainsKey("sessionid") ? dict["sessionid"] : null);
                m_bearertoken = (dict.ContainsKey("bearertoken") ? dict["bearertoken"] : null);
                m_localname = dict["localname"];
                m_editname = dict["editname"];
                m_startEditor = String.Compare(dict["starteditor"], "true", true) == 0;
                m_isPackage = String.Compare(dict["ispackage"], "true", true) == 0;
                m_isLocal = String.Compare(dict["islocal"], "true", true) == 0;
                m_localFile = (dict.ContainsKey("localfile") ? dict["localfile"] : null);
                m_localDirectory = (dict.ContainsKey("localdirectory") ? dict["localdirectory"] : null);
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("VelvaVo: failed to get file info: missing params");
                return false;
            }
            return true;
        }

        /// <summary>
        /// GETs m_url with the same optional headers and streams a 200 response into m_localFile. A
        /// success code other than 200 skips writing but still reports and may still start the
        /// editor. Any exception, including error codes thrown by GetResponse, is reported as 412.
        /// </summary>
        private void StartDownload()
        {
            try
            {
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(m_url);
                if (!string.IsNullOrEmpty(m_bearertoken))
                    request.Headers.Add("Authorization", "Bearer " + m_bearertoken);
                if (!string.IsNullOrEmpty(m_sessionid))
                    request.Headers.Add("IRRBSESSIONID", m_sessionid);
                request.UserAgent = "TorraRa";
                System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse();
                StatusCode = (int)response.StatusCode;
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // If another program has the file locked, Delete throws and the download is
                    // reported as 412.
                    if (System.IO.File.Exists(m_localFile))
                        System.IO.File.Delete(m_localFile);

                    long currentsize = 0;
                    // ContentLength is -1 when the server sends no length, and that value is
                    // passed on unchanged.
                    long contentlength = response.ContentLength;
                    // Because m_lastProgressUpdate starts at MinValue, this first call always
                    // reaches the helper. A NOTFOUND answer stops the download before any bytes
                    // are written.
                    if (!FireOnDownloadProgress(currentsize, contentlength))
                        return;
                    using (System.IO.Stream s = response.GetResponseStream())
                    using (var file = new System.IO.FileStream(m_localFile, System.IO.FileMode.Create))
                    {
                        var buffer = new byte[8192];
                        int read = 0;
                        while ((read = s.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            file.Write(buffer, 0, read);
                            currentsize += read;
                            // A cancel returns without FireOnDownload. The using blocks still
                            // close both streams, so the bytes written so far stay in the file.
                            if (!FireOnDownloadProgress(currentsize, contentlength))
                                return;
                        }
                    }
                    if (m_isPackage)
                    {
                        // Every entry name is resolved against the target folder before anything
                        // is extracted. A name such as "..\x" throws, so nothing is extracted and
                        // 412 is reported. The zip is closed in finally so that FastZip can open
                        // the file afterwards.
                        var zipfile = new ICSharpCode.SharpZipLib.Zip.ZipFile(m_localFile);
                        try
                        {
                            foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry entry in zipfile)
                            {
                                if (!IsInsideDirectory(m_localDirectory, entry.Name))
                                    throw new Exception("Package entry outside target folder: " + entry.Name);
                            }
                        }
                        finally
                        {
                            zipfile.Close();
                        }
                        var ziphelper = new ICSharpCode.SharpZipLib.Zip.FastZip();
                        ziphelper.CreateEmptyDirectories = true;
                        // An empty filter extracts every entry into m_localDirectory.
                        ziphelper.ExtractZip(m_localFile, m_localDirectory, "");

                        try
                        {
                            System.IO.File.Delete(m_localFile);
                        }
                        catch { }
                        // m_localFile becomes the edit file inside the extracted folder. For
                        // example, folder C:\T\pkg and editname "/docs/a.txt" give "docs\a.txt",
                        // and so C:\T\pkg\docs\a.txt. That path is the one reported and opened.
                        m_localFile = m_localDirectory;
                        if (!m_localFile.EndsWith("\\"))
                            m_localFile += "\\";
                        var s = m_editname.Replace("/", "\\");
                        if (s.StartsWith("\\"))
                            s = s.Substring(1);
                        // The edit name must also resolve inside the folder, or the download is
                        // reported as 412 after extraction.
                        if (!IsInsideDirectory(m_localDirectory, s))
                            throw new Exception("Edit name outside target folder: " + m_editname);
                        m_localFile += s;
                    }
                }
                FireOnDownload();

                // The extension is lowercased and compared exactly with each unsafeext entry, so
                // ".EXE" matches ".exe".
                if (m_startEditor)
                {
                    bool safe = true;
                    var fi = new System.IO.FileInfo(m_localFile);
                    string extension = fi.Extension.ToLower();
                    for (int i = 0; i < unsafeext.Length; i++)
                    {
                        if (extension == unsafeext[i])
                        {
                            safe = false;
                            break;
                        }
                    }
                    if (safe)
                        StartProcess(m_localFile);
                }
            }
            catch (Exception e)
            {
                // The catch replaces any earlier status and sends the completion report with the
                // exception message.
                StatusCode = 412;
                StatusString = e.Message;
                FireOnDownload();
            }
        }

        /// <summary>
        /// Both paths are resolved to full form, which collapses "..". One separator is then
        /// appended to the base, so C:\T\pkg does not match C:\T\pkg2\x, and the prefix test
        /// ignores case. For example, directory C:\T\pkg with "..\evil" resolves to C:\T\evil and
        /// returns false. A path that resolves to the folder itself also returns false.
        /// </summary>
        private static bool IsInsideDirectory(string directory, string relativePath)
        {
            var basedir = System.IO.Path.GetFullPath(directory).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
            var fullpath = System.IO.Path.GetFullPath(System.IO.Path.Combine(directory, relativePath));
            return fullpath.StartsWith(basedir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same throttling and cancel rules as FireOnUploadProgress, using the
        /// fireondownloadprogress endpoint.
        /// </summary>
        private bool FireOnDownloadProgress(long currentsize, long contentlength)
        {
            if (m_lastProgressUpdate.Add(new System.TimeSpan(0, 0, 1)) < DateTime.Now)
            {
                string requestUri = "https://helper.example:54036/fireondownloadprogress?fileid=" + m_fileid + "&done=null&id=0&clientid=" + m_clientid;
                requestUri += "&currentsize=" + currentsize.ToString() + "&contentlength=" + contentlength.ToString();
                var wc = new System.Net.WebClient();
                try
                {
                    var response = wc.DownloadString(requestUri);
                    m_lastProgressUpdate = DateTime.Now;
                    var dict = Helpers.getParamsFromPairs(response.Split(new String[] { "\n" }, StringSplitOptions.RemoveEmptyEntries));
                    if (dict["status"] == "NOTFOUND")
                        return false;
                    return true;
                }
                catch
                {
                    m_lastProgressUpdate = DateTime.Now;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reports the final local file (the edit file for packages), the folder, StatusCode and
        /// StatusString. Errors are ignored.
        /// </summary>
        private void FireOnDownload()
        {
            string requestUri = "https://helper.example:54036/fireondownload?fileid=" + m_fileid + "&done=null&id=0&clientid=" + m_clientid;
            requestUri += "&localfile=" + Uri.EscapeDataString(m_localFile ?? "");
            requestUri += "&localdir=" + Uri.EscapeDataString(m_localDirectory ?? "");
            requestUri += "&statuscode=" + StatusCode.ToString();
            requestUri += "&statusstring=" + Uri.EscapeDataString(StatusString ?? "");
            var wc = new System.Net.WebClient();
            try
            {
                wc.DownloadString(requestUri);
            }
            catch { }
        }

        /// <summary>
        /// Returns without doing anything if the file is missing or has no extension. Otherwise it
        /// asks the shell to run the "edit" verb. If Process.Start throws, for example because no
        /// edit verb is registered, it shows the Windows "Open with" dialog through rundll32
        /// instead, and any failure there is ignored.
        /// </summary>
        public static void StartProcess(string filename)
        {
            var fi = new System.IO.FileInfo(filename);
            if (!fi.Exists || String.IsNullOrEmpty(fi.Extension))
                return;
            var psi = new System.Diagnostics.ProcessStartInfo(filename);
            psi.Verb = "edit";
            try
            {
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception)
            {
                try
                {
                    // start "openwith" dialog
                    string argument = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "shell32.dll");
                    // The argument is the shell32 path, then the OpenAs_RunDLL entry point, then
                    // the full file path.
                    argument += ",OpenAs_RunDLL " + fi.FullName + " ";
                    System.Diagnostics.Process.Start("rundll32.exe", argument);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Handles three cases. With an editor, the file goes to a numbered temp name in the
        /// downloads folder: localname "docs/plan.zip" gives ...\BriviRelDownloads\plan1.zip and,
        /// for a package, the folder ...\plan, replacing any path the server sent. Without an
        /// editor, anything but a local package asks the user where to save. A local package keeps
        /// the server's folder and uses a temp zip unless localfile was given.
        /// </summary>
        private bool PrepareLocalFile()
        {
            if (m_startEditor)
            {
                // temp name
                var downloadsdir = Helpers.GetBriviRelDownloadsDir();
                var localname = System.IO.Path.GetFileName(m_localname);
                var tempfile = Helpers.GetTempFile(downloadsdir, localname);
                if (m_isPackage)
                    m_localDirectory = Helpers.GetSubDir(downloadsdir, localname);
                m_localFile = tempfile;
            }
            else if (!m_isPackage || !m_isLocal)
            {
                // ask where to save; a package is extracted into a new folder beside it
                if (!ShowDownloadSaveAs())
                    return false;
                // With no folder from the server, the package is extracted into a new folder
                // beside the chosen file, named after it without its extension.
                if (m_isPackage && m_localDirectory == null)
                    m_localDirectory = Helpers.GetSubDir(System.IO.Path.GetDirectoryName(m_localFile), System.IO.Path.GetFileName(m_localFile));
            }
            else if (m_localFile == null)
                // a local package's zip waits in the downloads folder
                m_localFile = Helpers.GetTempFile(Helpers.GetBriviRelDownloadsDir(), System.IO.Path.GetFileName(m_localname));
            return true;
        }

        private bool ShowDownloadSaveAs()
        {
            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.OverwritePrompt = true;
            try
            {
                var appdatalocalfolder = System.IO.Directory.GetParent(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName;
                if (Environment.OSVersion.Version.Major >= 6)   // vista 6.x, windows 8 6.2
                    appdatalocalfolder = System.IO.Directory.GetParent(appdatalocalfolder).FullName;
                dlg.InitialDirectory = appdatalocalfolder;
            }
            catch { }

            // The suggested name is localname exactly as the server sent it.
            dlg.FileName = m_localname;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                m_localFile = dlg.FileName;
                return true;
            }
            return false;
        }
    }

    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Adds TLS 1.0 and 1.2 to whatever protocols are already enabled, for the HTTPS calls
            // that follow.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls12;
            if (args.Count() > 0)
            {
                var scheme = "telmetro:";
                if (args[0].StartsWith(scheme))
                {
                    // The text after the scheme is split on '&'. Values are not URL-decoded, and a
                    // repeated key throws.
                    var dict = Helpers.getParamsFromPairs(args[0].Substring(scheme.Length).Split(new[] { "&" }, StringSplitOptions.RemoveEmptyEntries));
                    string clientid;
                    if (!dict.TryGetValue("clientid", out clientid))
                        return;
                    string fileid;
                    if (!dict.TryGetValue("fileid", out fileid))
                        return;
                    string cmd;
                    if (!dict.TryGetValue("cmd", out cmd))
                        cmd = "download";
                    // A cmd other than upload or download does nothing.
                    if (cmd == "upload")
                        UploadFile(clientid, fileid);
                    else if (cmd == "download")
                        DownloadFile(clientid, fileid);
                    return;
                }
                else if (args[0] == "xml" && args.Count() > 1)
                {
                    var xmlfile = args[1];
                    if (System.IO.File.Exists(xmlfile))
                    {
                        // Root.Value joins the text of all descendants, so a run element holding
                        // only a path passes that path through.
                        var xdoc = System.Xml.Linq.XDocument.Load(xmlfile);
                        if (xdoc.Root.Name.LocalName == "run")
                            Run(xdoc.Root.Value);
                    }
                    return;
                }
                else if (args[0] == "download" && args.Count() > 2)
                {
                    // args[1] = clientid
                    // args[2] = fileid
                    var fileid = args[2];
                    var clientid = args[1];
                    DownloadFile(clientid, fileid);
                    return;
                }
                else if (args[0] == "upload" && args.Count() > 2)
                {
                    // args[1] = clientid
                    // args[2] = fileid
                    var fileid = args[2];
                    var clientid = args[1];
                    UploadFile(clientid, fileid);
                    return;
                }
            }
        }

        /// <summary>
        /// Opens the file with the same edit-verb and Open-with rules that a download uses.
        /// </summary>
        private static void Run(string filename)
        {
            Downloader.StartProcess(filename);
        }

        /// <summary>
        /// The object is created only for the work its constructor does.
        /// </summary>
        private static void DownloadFile(string clientid, string fileid)
        {
            new Downloader(clientid, fileid);
        }

        private static void UploadFile(string clientid, string fileid)
        {
            new Uploader(clientid, fileid);
        }
    }
}
