using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using SecondaryRestoreServer.Properties;
using System.Text;

namespace SecondaryRestoreServer
{
    /// <summary>
    /// Runs each install step on a worker thread and updates the log, label and progress bar as it
    /// goes.
    /// </summary>
    public class ProgressWindow : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ProgressBar progressBar1;

        /// <summary>
        /// The registry flags are combined before use. For example, KEY_READ | KEY_WOW64_32KEY =
        /// 0x20019 | 0x200 = 0x20219.
        /// </summary>
        public static UIntPtr HKEY_LOCAL_MACHINE = (UIntPtr)0x80000002;
        public static int KEY_QUERY_VALUE = 0x1;
        public static int KEY_READ = 0x20019;
        public static int KEY_SET_VALUE = 0x2;
        public static int KEY_CREATE_SUB_KEY = 0x4;
        public static int KEY_ENUMERATE_SUB_KEYS = 0x8;
        public static int KEY_WOW64_64KEY = 0x100;
        public static int KEY_WOW64_32KEY = 0x200;

        private Thread thread_;
        private StreamWriter log_;
        public const int Success = 0;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int RegOpenKeyExW(UIntPtr hKey, String subKey, UInt32 options, int sam, out UIntPtr phkResult);

        [DllImport("advapi32.dll")]
        private static extern int RegCloseKey(UIntPtr hKey);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegEnumKeyW(
          UIntPtr keyBase,
          int index,
          StringBuilder nameBuffer,
          int bufferLength
        );

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgressWindow));
            this.label1 = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(48, 44);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(191, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Extracting Secondary Restore Server...";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(51, 73);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(261, 23);
            this.progressBar1.TabIndex = 1;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(353, 130);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.Text = "Secondary Restore Server Installer";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public ProgressWindow()
        {
            InitializeComponent();
            progressBar1.Value = 0;
            progressBar1.Minimum = 0;
            // 13 extraction steps, whether or not VaultDB.cfg is written, and the runtime install.
            progressBar1.Maximum = 14;
            // Every step blocks on child processes, so it runs off the UI thread. All control
            // access from there goes through Invoke.
            // Invoke needs the window handle, so it is made before the thread starts.
            CreateHandle();
            thread_ = new Thread(new ThreadStart(DoInstall));
            thread_.Start();
        }

        private void DoInstall()
        {
            string tempPath;
            try
            {
                tempPath = CreateTempPath();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to create temporary folder.  " + ex.Message +
                  " Setup will now exit.", "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                // Close has to run on the UI thread, so it is marshalled there instead of being
                // called from the worker thread.
                Invoke(new MethodInvoker(Close));
                return;
            }

            // Setup a log file
            using (log_ = System.IO.File.AppendText(tempPath + "RestoreServerInstall.log"))
            {
                AddToLog("-------------------------------------------");

                // Any exception stops the remaining steps, so cleanup is skipped and the extracted
                // files stay in the temp folder.
                try
                {
                    // Extract the payload files to a temp location
                    ExtractFiles(ref progressBar1, tempPath);

                    // Install the VC redistributable
                    InstallVCRedist(tempPath);

                    // Hide this win
                    Invoke(new MethodInvoker(Hide));

                    // Launch the secondary restore server
                    LaunchSecondaryRestoreServer(tempPath);

                    // Re-show it
                    Invoke(new MethodInvoker(Show));

                    // Block here, waiting for all VVServers to close.
                    WaitForVVServer(tempPath);

                    // Cleanup temporary files (presumably we won't need them again until the
                    // server is upgraded)
                    CleanupTempFiles(tempPath);
                }
                catch (Exception ex)
                {
                    AddToLog(ex.Message);
                    MessageBox.Show(ex.Message, "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }

            // Setup is done.  Close this window.
            Invoke(new MethodInvoker(Close));
        }

        private string CreateTempPath()
        {
            // Get the temp file path for the user and append our app name.
            // I.e. it will be something like "C:\Documents and Settings\user\Local
            // Settings\Temp\SecondaryRestoreServer".  Create the directory if it doesn't
            // already exist.
            string tempPath = Path.GetTempPath();
            // GetTempPath already ends in a directory separator. The returned path keeps a trailing
            // one, so callers just append file names.
            tempPath += "SecondaryRestoreServer" + Path.DirectorySeparatorChar;
            // This does nothing if the folder already exists, so reruns reuse the same folder and
            // log file.
            Directory.CreateDirectory(tempPath);
            return tempPath;
        }

        private void ExtractFiles(ref System.Windows.Forms.ProgressBar progressBar, string path)
        {
            AddToLog("Extracting files");
            // File.Create truncates existing files. If a VVServer.exe from an earlier run is still
            // running, this throws.
            WriteBytesToFile(path + "VVServer.exe", Resources.VVServer);
            WriteBytesToFile(path + "SecondaryRestoreSrv.chm", Resources.SecondaryRestoreSrvHelp);
            WriteBytesToFile(path + "SecondaryRestoreSrv.exe", Resources.SecondaryRestoreSrv);
            WriteBytesToFile(path + "Shared.dll", Resources.Shared);
            WriteBytesToFile(path + "SharedMemDBLib.dll", Resources.SharedMemDBLib);
            WriteBytesToFile(path + "UNCStorage.dll", Resources.UNCStorage);
            WriteBytesToFile(path + "Pool.dll", Resources.Pool);
            WriteBytesToFile(path + "PoolV5.dll", Resources.PoolV5);
	        WriteBytesToFile(path + "PoolManagement.dll", Resources.PoolManagement);
	    WriteBytesToFile(path + "boost_thread-vc100-mt-1_48.dll", Resources.boost_thread_vc100_mt_1_48);
            WriteBytesToFile(path + "vcredist_x86.exe", Resources.vcredist_x86);
            WriteBytesToFile(path + "Activation.dll", Resources.Activation);

            // Do not overwrite an existing VaultDB.cfg file
            if (!(File.Exists(path + "VaultDB.cfg")))
            {
                // VaultDB.cfg is left out of cleanup too, so any edits to it persist across runs.
                WriteBytesToFile(path + "VaultDB.cfg", Resources.VaultDB);
            }
            else
            {
                // Keeps the number of progress steps the same whether or not the config file is
                // written.
                IncrementProgress();
            }
        }

        private void WriteBytesToFile(string filename, byte[] bytes)
        {

            AddToLog("Extracting " + filename);

            // Create a binary writer to write the payload
            using (BinaryWriter bw = new BinaryWriter(File.Create(filename)))
            {
                bw.Write(bytes);
            }

            // Increment the progress bar
            IncrementProgress();
        }

        private Boolean Registry32bitKeyExist(string regKeyPath)
        {
            UIntPtr keyHandle;
            UInt32 options = 0;
            if (string.IsNullOrEmpty(regKeyPath))
            {
                throw new ArgumentNullException("regKeyPath", "GetRegistryKeyHandle: regKeyPath is null or empty.");
            }

            // A nonzero result of any kind, including access denied, is treated as a missing key.
            // KEY_WOW64_32KEY reads the 32-bit registry view on 64-bit Windows.
            int result = RegOpenKeyExW(
                HKEY_LOCAL_MACHINE,
                regKeyPath,
                options,
                KEY_READ | KEY_WOW64_32KEY,
                out keyHandle);
            if (result != ProgressWindow.Success)
            {
                return false;
            }
            RegCloseKey(keyHandle);
            return true;
        }

        private Boolean VCRuntimeExist()
        {
            string vcruntime_regKeyPath = @"SOFTWARE\Microsoft\VisualStudio\10.0\VC\Runtimes\x86";
            string vcredist_regKeyPath = @"SOFTWARE\Microsoft\VisualStudio\10.0\VC\VCRedist\x86";

            // Both keys must exist, or the redistributable is run again.
            if (Registry32bitKeyExist(vcruntime_regKeyPath) && Registry32bitKeyExist(vcredist_regKeyPath))
            {
                return true;
            }
            return false;
        }

        private void InstallVCRedist(string path)
        {
            if (VCRuntimeExist())
            {
                return;
            }

            // Show the user that we're installing the vc redist
            SetTextCallback d = new SetTextCallback(SetLabelText);
            Invoke(d, new object[] { "Installing Visual C++ Redistributable..." });
            AddToLog("Installing Visual C++ Redistributable");

            // Set up the process to run
            string executable = "vcredist_x86.exe";
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.CreateNoWindow = true;
            startInfo.FileName = path + executable;
            // Passive mode shows progress without asking for input. A needed restart is prompted
            // for rather than done automatically.
            startInfo.Arguments = "/passive /promptrestart";

            // Invoke the installer and wait for it to complete
            Process p = Process.Start(startInfo);
            // Waits for the runtime to finish installing before the server is launched.
            p.WaitForExit();
            p.Dispose();

            IncrementProgress();
        }

        private void LaunchSecondaryRestoreServer(string path)
        {
            SetTextCallback d = new SetTextCallback(SetLabelText);
            Invoke(d, new object[] { "Launching Secondary Restore Server..." });
            AddToLog("Launching SecondaryRestoreSrv.exe");
            Process p = new Process();
            p.StartInfo.FileName = path + "SecondaryRestoreSrv.exe";
            p.StartInfo.WorkingDirectory = path;
            p.Start();
            // Blocks until the server exits. This is why the window stays hidden during this call.
            p.WaitForExit();
            p.Dispose();
            AddToLog("SecondaryRestoreSrv.exe has closed");
        }

        private void WaitForVVServer(string path)
        {
            // Check if there are instances of VVServer.exe
            Process[] pnames = Process.GetProcessesByName("VVServer");
            if (pnames.Length > 0)
            {
                // Block until the user closes any open instances of the VVServer
                // (that is, VaultVoyager server).  This is important so that we don't
                // try to delete the VVServer.exe file before all instances of the process
                // are closed
                SetTextCallback d = new SetTextCallback(SetLabelText);
                Invoke(d, new object[] { "Waiting for all instances of VVServer.exe to exit..." });
                AddToLog("Waiting for all instances of VVServer.exe to exit");
                foreach (Process p in pnames)
                {
                    // WaitForExit returns at once under Mono for a process that this one did not
                    // start, so HasExited is polled instead.
                    while (!p.HasExited)
                    {
                        Thread.Sleep(500);
                    }
                    p.Dispose();
                }
            }
        }

        private void CleanupTempFiles(string path)
        {
            SetTextCallback d = new SetTextCallback(SetLabelText);
            Invoke(d, new object[] { "Cleaning up temporary files..." });
            AddToLog("Cleaning up temporary files");
            // Deleting a file that does not exist does not throw. A file still in use makes this
            // throw, so remaining files are left in place.
            File.Delete(path + "VVServer.exe");
            File.Delete(path + "SecondaryRestoreSrv.chm");
            File.Delete(path + "SecondaryRestoreSrv.exe");
            File.Delete(path + "Shared.dll");
            File.Delete(path + "boost_thread-vc100-mt-1_48.dll");
            File.Delete(path + "SharedMemDBLib.dll");
            File.Delete(path + "UNCStorage.dll");
            File.Delete(path + "Pool.dll");
            File.Delete(path + "PoolV5.dll");
            File.Delete(path + "PoolManagement.dll");
            File.Delete(path + "vcredist_x86.exe");
            File.Delete(path + "Activation.dll");
        }

        private delegate void SetTextCallback(string text);
        private void SetLabelText(string text)
        {
            // Thread-safe modification of label1.Text
            if (label1.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetLabelText);
                Invoke(d, new object[] { text });
            }
            else
            {
                label1.Text = text;
            }
        }

        private void IncrementProgress()
        {
            // The form's handle is made before the worker starts, but the bar's only once the form
            // is shown, so the form tells whether this runs off the UI thread.
            if (InvokeRequired)
            {
                MethodInvoker m = new MethodInvoker(IncrementProgress);
                Invoke(m);
            }
            else
            {
                progressBar1.Increment(1);
            }
        }

        private void AddToLog(string line)
        {
            // Logging is skipped while no log file is open.
            if (log_ == null)
                return;

            DateTime time = DateTime.Now;
            // Date and time use the current culture's short formats and local time.
            log_.Write(time.ToShortDateString() + " " + time.ToShortTimeString() + "  ");
            log_.WriteLine(line);
        }
    }
}
