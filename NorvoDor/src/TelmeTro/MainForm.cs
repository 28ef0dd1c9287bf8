/*
 * Hosts the Listener in a desktop window that shows its log lines in a text box and answers its
 * requests for save dialogs. The constructor wires four Listener events and starts the listener.
 * Each handler may be raised off the UI thread, so it posts its work through BeginInvoke and
 * checks IsDisposed both before posting and inside the posted delegate. The dialog helpers raise
 * WaitingForUserInput around the modal dialog. RegisterScheme separately writes registry keys that
 * map the telmetro URL scheme to this executable. Closing the form stops the listener, and a
 * listen error stops it and exits the application.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Reflection;
using System.IO;

namespace TelmeTro
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Used as the key name both under HKEY_CLASSES_ROOT and under
        /// Software\Microsoft\Shell\URLProtocols.
        /// </summary>
        private const string Scheme = "telmetro";

        private Listener m_listener;

        public MainForm()
        {
            InitializeComponent();
            m_listener = new Listener();            
            m_listener.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();            
            this.Text = this.Text + " v" + m_listener.Version;
            m_listener.OnListenError += new Action<Listener, Exception>(m_listener_OnListenError);
            m_listener.OnLog += new Action<Listener, string>(m_listener_OnLog);
            m_listener.OnSave += new Action<Listener, localeditfile>(m_listener_OnSave);
            m_listener.OnBrowsePortfolioFolder += new Action<Listener, string, string, string>(m_listener_OnBrowsePortfolioFolder);
            // All handlers are attached before Start, so events raised while the listener starts
            // still reach the form.
            m_listener.Start();
        }

        /// <summary>
        /// Does nothing if the scheme key already exists, so an existing registration is never
        /// overwritten. Any exception, such as one from lacking rights to write these registry
        /// hives, is swallowed, and the user sees no message.
        /// </summary>
        public static void RegisterScheme()
        {
            try
            {
                if (Registry.ClassesRoot.OpenSubKey(Scheme, false) == null)
                {
                    // Add new key and data to the registry:
                    RegistryKey Key = Registry.ClassesRoot.CreateSubKey(Scheme);
                    // An empty value name sets the key's default value, and the "URL Protocol"
                    // value marks the key as a URL protocol handler.
                    Key.SetValue(string.Empty, "URL:TelmeTro Protocol");
                    Key.SetValue("URL Protocol", string.Empty);
                    RegistryKey commandKey = Key.CreateSubKey("shell").CreateSubKey("open").CreateSubKey("command");
                    string pathToExe = Assembly.GetExecutingAssembly().Location;
                    // This produces a command of the form "path-to-exe" "%1". Windows replaces %1
                    // with the whole URL, and the quotes keep paths that contain spaces intact.
                    commandKey.SetValue(string.Empty, string.Format("\"{0}\" \"%1\"", pathToExe));
                    
                    // Microsoft is opened writable because Shell may have to be created under it.
                    RegistryKey software = Registry.LocalMachine.OpenSubKey("Software", false).OpenSubKey("Microsoft", true);
                    RegistryKey shell = software.OpenSubKey("Shell", true);

                    if (shell == null)
                    {
                        shell = software.CreateSubKey("Shell");
                    }
                    RegistryKey urlProtocols = shell.OpenSubKey("URLProtocols", true);
                    if (urlProtocols == null)
                    {
                        urlProtocols = shell.CreateSubKey("URLProtocols");
                    }
                    urlProtocols.CreateSubKey(Scheme);
                    MessageBox.Show("Registered Lighthouse Helper. Please restart your browser(s) to take effect.");
                }
            }
            catch
            {
            }
        }
       
        /// <summary>
        /// Log lines are dropped when the form is disposed or Settings.LogEnabled is false.
        /// </summary>
        private void m_listener_OnLog(Listener sender, string line)
        {
            if (IsDisposed || !Settings.LogEnabled)
            {
                return;
            }
            if (InvokeRequired)
            {
                try
                {
                    // BeginInvoke posts the work without waiting, so the listener's thread is not
                    // blocked. The catch swallows the failure when the window handle has gone
                    // between the check and the call.
                    BeginInvoke(new MethodInvoker(
                        delegate()
                        {
                            if (IsDisposed)
                            {
                                return;
                            }
                            richTextBox1.Text += line + "\n";
                        }));
                }
                catch { }
            }
            else
            {
                richTextBox1.Text += line + "\n";
            }
        }

        void m_listener_OnSave(Listener sender, localeditfile file)
        {
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new MethodInvoker(
                        delegate()
                        {
                            if (IsDisposed)
                            {
                                return;
                            }
                            ShowSave(file);
                        }));
                }
                catch { }
            }
            else
            {
                ShowSave(file);
            }
        }

        private void ShowSave(localeditfile file)
        {
            // The flag stays set for the whole dialog and copy, and it is cleared again on both OK
            // and cancel.
            m_listener.WaitingForUserInput = true;
            SaveFileDialog saveFile = new SaveFileDialog();
            saveFile.OverwritePrompt = true;
            try
            {
                // If the Documents folder can't be resolved, the dialog keeps its default starting
                // folder.
                string docFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                saveFile.InitialDirectory = docFolder;
            }
            catch
            {
            }
            // The suggested name comes from file.localname, while the bytes are copied from
            // file.localFile.
            saveFile.FileName = file.localname;
            if (saveFile.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // OverwritePrompt has already asked the user, so overwrite is true.
                    System.IO.File.Copy(file.localFile, saveFile.FileName, true);
                }
                catch (Exception ex)
                {
                    // A failed copy is only reported, and the flag below is still cleared.
                    MessageBox.Show("Failed to save the file: " + ex.Message);
                }
            }
            m_listener.WaitingForUserInput = false;
        }

        void m_listener_OnListenError(Listener sender, Exception ex)
        {
            // This runs on whichever thread raised the error, without marshalling to the UI
            // thread.
            m_listener.Stop();
            Application.Exit();
        }

        void m_listener_OnBrowsePortfolioFolder(Listener sender, string clientid, string oldpath, string json)
        {
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new MethodInvoker(
                        delegate()
                        {
                            if (IsDisposed)
                            {
                                return;
                            }
                            ShowBrowsePortfolioFolder(clientid, oldpath, json);
                        }));
                }
                catch { }
            }
            else
            {
                ShowBrowsePortfolioFolder(clientid, oldpath, json);
            }
        }

        /// <summary>
        /// For example, an oldpath of C:\Docs\a.htm opens the dialog in C:\Docs with a.htm filled
        /// in, and an empty oldpath gives Documents with myportfolio.htm. If FileInfo throws on a
        /// malformed path, the dialog keeps its defaults.
        /// </summary>
        private void ShowBrowsePortfolioFolder(string clientid, string oldpath, string json)
        {
            m_listener.WaitingForUserInput = true;
            SaveFileDialog saveFile = new SaveFileDialog();
            saveFile.OverwritePrompt = true;
            try
            {
                if (!string.IsNullOrEmpty(oldpath))
                {
                    FileInfo fileInfo = new FileInfo(oldpath);
                    saveFile.InitialDirectory = fileInfo.DirectoryName;
                    saveFile.FileName = fileInfo.Name;
                }
                else
                {
                    saveFile.InitialDirectory = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                    saveFile.FileName = "myportfolio.htm";
                }
            }
            catch
            {
            }
            var result = saveFile.ShowDialog() == System.Windows.Forms.DialogResult.OK;
            // The listener is told the outcome even on cancel. It then receives result false along
            // with the preset file name, while clientid and json pass through unchanged.
            m_listener.SetPortfolioPath(clientid, result, saveFile.FileName, json);
            m_listener.WaitingForUserInput = false;
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closing the window stops the listener.
            m_listener.Stop();
        }
    }
}
