/*
 * Builds an OS image workspace under temp from the package directories in SYS and OEM, honouring
 * options the user ticks in a checked list. The constructor fills optionView and the options map
 * from OPTIONS.txt files. Pressing the button snapshots the ticks into @checked and starts the
 * background worker, or asks a running one to cancel. worker_DoWork loads variables from
 * SYS/OS.bat, clears temp, copies packages through CopyPackages, runs the Tools executables three
 * times through Execute, then moves their outputs into temp/dump. Status text reaches the UI
 * thread through SetStatus, and progress goes through ReportProgress, where -1 resets the bar.
 */
using PkgCommon;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO;
using System.Windows.Forms;

namespace BuildOS
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();

            // Keys are package GUIDs, and one option item can own several GUIDs, so several keys
            // may point to the same item.
            options = new Dictionary<Guid, ListViewItem>();

            // Groups.Add(key, header) names these groups "SYS" and "OEM", which the indexer
            // lookups below match; the designer's own groups are named SYSGroup and OEMGroup.
            optionView.Groups.Add("SYS", "SYS Options");
            optionView.Groups.Add("OEM", "OEM Options");

            LoadOptions(optionView.Groups["SYS"], @"SYS/OPTIONS.txt");
            // Each subdirectory of OEM may carry its own OPTIONS.txt, and all of them feed the
            // single OEM group.
            foreach (string imageDir in Directory.GetDirectories("OEM"))
                if (File.Exists(Path.Combine(imageDir, "OPTIONS.txt")))
                    LoadOptions(optionView.Groups["OEM"], Path.Combine(imageDir, "OPTIONS.txt"));
        }
        private void SetStatus(string status)
        {
            // DoWork and its helpers run on the worker thread; the label belongs to the UI thread.
            if (InvokeRequired)
            { Invoke(new Action<string>(SetStatus), status); return; }
            toolStripStatusLabel.Text = status;
        }
        /// <summary>
        /// Filled only by AddOpt; a GUID listed twice across the OPTIONS.txt files makes Add throw
        /// during construction.
        /// </summary>
        public Dictionary<Guid, ListViewItem> options;
        /// <summary>
        /// CopyPackage reads this on the worker thread.
        /// </summary>
        public Dictionary<Guid, bool> @checked;
        /// <summary>
        /// The trailing slash lets names be appended directly.
        /// </summary>
        private static string dump = @"temp/dump/";
        /// <summary>
        /// These paths are relative to the process's current directory, as are SYS, OEM, ROM and
        /// Tools.
        /// </summary>
        private static string temp = @"temp/";
        private static string pack = @"temp/packages/";

        /// <summary>
        /// While a build runs, the same button only requests cancellation; the worker stops at its
        /// next CancellationPending check, so it may keep going for a while.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            if (worker.IsBusy)
            {
                worker.CancelAsync();
                return;
            }
            // The worker thread must not read the ListView, so the check states are taken here.
            @checked = new Dictionary<Guid, bool>();
            foreach (KeyValuePair<Guid, ListViewItem> option in options)
                @checked.Add(option.Key, option.Value.Checked);

            // Disabled so the ticks can't change mid-build; worker_RunWorkerCompleted enables it
            // again.
            optionView.Enabled = false;
            button1.Text = "Cancel";
            worker.RunWorkerAsync();
        }
        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // DoWork uses -1 to reset the bar between phases; any other value is a percentage from
            // 0 to 100.
            if (e.ProgressPercentage == -1)
                toolStripProgressBar.Value = 0;
            else
                toolStripProgressBar.Value = e.ProgressPercentage;
        }
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            toolStripProgressBar.Value = 0;
            optionView.Enabled = true;
            // e.Error holds any exception thrown out of DoWork, such as a failed tool run or a
            // syntax error in OS.bat.
            if (e.Error != null)
            {
                toolStripStatusLabel.Text = "Error";
                MessageBox.Show(e.Error.Message);
                button1.Text = "Start";
            }
            else
            {
                // Cancelled is true when DoWork set e.Cancel before returning.
                if (e.Cancelled)
                    toolStripStatusLabel.Text = "Cancelled";
                else
                    toolStripStatusLabel.Text = "Done";

                button1.Text = "Start";
            }
        }
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            // Must come first: the variables it sets are passed on to every tool started through
            // Execute.
            LoadEnvironmentVariables(@"SYS/OS.bat");

            // If deletion is cancelled, DeleteDirectory only sets e.Cancel; the directories are
            // still recreated, and the check below then returns.
            DeleteDirectory(new DirectoryInfo("temp"), worker, e);
            Directory.CreateDirectory(@"temp/packages");
            Directory.CreateDirectory(@"temp/dump");

            if (worker.CancellationPending)
            { e.Cancel = true; return; }
            worker.ReportProgress(-1);

            CopyPackages(worker, e);

            if (worker.CancellationPending)
            { e.Cancel = true; return; }
            worker.ReportProgress(-1);
            SetStatus("Creating Registry...");
            worker.ReportProgress(0);

            // Execute runs tools in temp, so this and the later runs work on the files
            // CopyPackages put there.
            if (Execute(@"Tools/rgucomp.exe", "-b") != 0)
            {
                throw new Exception("'Error building boot.hv!");
            }

            if (worker.CancellationPending)
            { e.Cancel = true; return; }
            // 100 / 3 is integer 33, so the bar shows 33 and then 66 before reaching 100.
            worker.ReportProgress((100 / 3) * 1);

            // Resolved under temp, the pattern matches GUID-shaped names with a three-letter
            // extension in packages, which are the files CopyPackages copied there.
            if (Execute(@"Tools/cabarc.exe", @"n Packages/packages.cab.pkg packages/*-*-*-*-*.???") != 0)
            {
                throw new Exception("'Error building packages.cab.pkg file!");
            }

            if (worker.CancellationPending)
            { e.Cancel = true; return; }
            worker.ReportProgress((100 / 3) * 2);

            if (Execute(@"Tools/rgucomp.exe", null) != 0)
            {
                throw new Exception("'Error building default.hv and user.hv!");
            }

            if (worker.CancellationPending)
            { e.Cancel = true; return; }
            worker.ReportProgress(100);

            worker.ReportProgress(-1);
            SetStatus("Cleanup...");

            // These files come from the tool runs and from CopyPackages; File.Move throws if any
            // of them is missing.
            File.Move(@"temp/default.hv", @"temp/dump/default.hv");
            File.Move(@"temp/user.hv", @"temp/dump/user.hv");
            File.Move(@"temp/packages.sof", @"temp/dump/packages.sof");

            // Latin-1 reads each byte as one character, so PeekChar looks at one byte at a time.
            BinaryReader reader = new BinaryReader(File.OpenRead(@"temp/initflashfiles.dat"), Encoding.GetEncoding(28591));
            BinaryWriter writer = new BinaryWriter(File.OpenWrite(@"temp/dump/initflashfiles.dat"));

            // A leading 0xFF marks a two-byte UTF-16 little-endian byte order mark, which is
            // skipped; e.g. FF FE 41 00 copies only 41 00. Any other first byte means copying
            // starts at offset 0.
            if (0 <= reader.PeekChar())
            {
                reader.BaseStream.Seek(reader.BaseStream.ReadByte() == 0xFF ? 2 : 0, SeekOrigin.Begin);
            }
            // An empty file copies nothing, and the output file is still created.
            if (0 <= reader.PeekChar())
            {
                do { writer.BaseStream.WriteByte(reader.ReadByte()); }
                while (0 <= reader.PeekChar());
            }
            reader.Close();
            writer.Close();

            // The intermediate package files are no longer needed once the tools have run; dump
            // keeps the results.
            Directory.Delete(@"temp/packages", true);
            Directory.Delete(@"temp/registry", true);
        }
        /// <summary>
        /// A directory is copied one level deep into dump/&lt;name&gt;/, without its
        /// subdirectories; a file goes straight into dump. CopyTo does not overwrite, so two
        /// entries with the same name make the build fail.
        /// </summary>
        private void Copy(FileSystemInfo fileSystem)
        {
            if ((fileSystem.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                DirectoryInfo dir = (DirectoryInfo)fileSystem;
                string dirPath = dump + dir.Name + @"/";
                Directory.CreateDirectory(dirPath);

                foreach (FileInfo file in dir.GetFiles())
                    file.CopyTo(dirPath + file.Name);
            }
            else
            {
                FileInfo file = (FileInfo)fileSystem;
                file.CopyTo(dump + file.Name);
            }
        }
        /// <summary>
        /// Sorts a package's entries by destination: .dsm and .rgu files go to temp/packages,
        /// initflashfiles.txt is appended to temp, initflashfiles.dat and packages.sof are copied
        /// to temp, OPTIONS.txt is skipped, and anything else goes to dump through Copy.
        /// </summary>
        private void CopyPackage(DirectoryInfo pkgDir)
        {
            // A package whose GUID belongs to no option is always copied, because TryGetValue then
            // fails.
            bool check;
            // A package of an unchecked option is left out.
            if (@checked.TryGetValue(GetDeviceManifest(pkgDir).GuidPackage, out check) && !check)
                return;

            foreach (FileSystemInfo entry in pkgDir.GetFileSystemInfos())
            {
                // Setting Normal on the copy makes it writable even if the source was read-only.
                if (entry.Extension == ".dsm" || entry.Extension == ".rgu")
                    ((FileInfo)entry).CopyTo(pack + entry.Name).Attributes = FileAttributes.Normal;
                else if (entry.Name == "initflashfiles.txt")
                    // CopyPackages reads the collected text back as UTF-16.
                    File.AppendAllText(temp + entry.Name, File.ReadAllText(entry.FullName), Encoding.Unicode);
                else if (entry.Name == "initflashfiles.dat" || entry.Name == "packages.sof")
                    ((FileInfo)entry).CopyTo(temp + entry.Name).Attributes = FileAttributes.Normal;
                else if (entry.Name != "OPTIONS.txt")
                    Copy(entry);
            }
        }
        /// <summary>
        /// Needs exactly one GUID-named .dsm file. An empty one yields a manifest holding only the
        /// GUID taken from its file name; otherwise DeviceManifest.Read parses the file.
        /// </summary>
        private DeviceManifest GetDeviceManifest(DirectoryInfo pkgDir)
        {
            FileInfo[] dsmFiles = pkgDir.GetFiles("????????-????-????-????-????????????.dsm");
            if (dsmFiles.Length != 1)
                throw new Exception("DSM file error in package: '" + pkgDir.Name + "'");
            // Clears read-only and other attributes on the source before it is read or copied.
            dsmFiles[0].Attributes = FileAttributes.Normal;
            if (dsmFiles[0].Length == 0)
            {
                DeviceManifest dsmObj = new DeviceManifest(pkgDir.Name);
                dsmObj.GuidPackage = new Guid(Path.GetFileNameWithoutExtension(dsmFiles[0].Name));
                return dsmObj;
            }
            else
            {
                return DeviceManifest.Read(dsmFiles[0].FullName);
            }
        }
        /// <summary>
        /// Copies every package, then merges the collected initflashfiles text, stages boot.rgu and
        /// the ROM/XIP files, and rewrites packages.sof to match the .dsm files in temp/packages.
        /// </summary>
        private void CopyPackages(BackgroundWorker worker, DoWorkEventArgs e)
        {
            DirectoryInfo[] SYSpackages = new DirectoryInfo("SYS").GetDirectories();
            DirectoryInfo[] OEMpackages = new DirectoryInfo("OEM").GetDirectories();

            // Each package adds 100, and the sum is divided by the directory count; e.g. with 4
            // packages the bar shows 25, 50, 75 and 100.
            int displayProgressMaximum = SYSpackages.Length + OEMpackages.Length;
            int displayProgress = 0;

            for (int i = 0; i < SYSpackages.Length; i++)
            {
                DirectoryInfo pkgDir = SYSpackages[i];

                // .ROM and .VM are copied whole into dump instead of being treated as packages,
                // and they add no progress.
                if (pkgDir.Name != ".ROM" && pkgDir.Name != ".VM")
                {
                    SetStatus("Progressing SYS package: " + pkgDir.Name);
                    CopyPackage(pkgDir);
                    displayProgress+= 100;

                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    worker.ReportProgress(displayProgress / displayProgressMaximum);
                }
                else
                {
                    Copy(pkgDir);
                }
            }
            for (int i = 0; i < OEMpackages.Length; i++)
            {
                DirectoryInfo pkgDir = OEMpackages[i];

                SetStatus("Progressing OEM package: " + pkgDir.Name);
                CopyPackage(pkgDir);
                displayProgress += 100;

                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                worker.ReportProgress(displayProgress / displayProgressMaximum);
            }

            /* prepare files */
            SetStatus("Preparing files...");

            // The merged text is appended to initflashfiles.dat as UTF-16 after a line break; in
            // append mode the file is created if no package supplied one.
            if (File.Exists(@"temp/initflashfiles.txt"))
            {
                StreamReader txtReader = new StreamReader(@"temp/initflashfiles.txt", Encoding.Unicode);
                StreamWriter datWriter = new StreamWriter(@"temp/initflashfiles.dat", true, Encoding.Unicode);

                datWriter.WriteLine();
                datWriter.Write(txtReader.ReadToEnd());

                txtReader.Close();
                datWriter.Close();
            }


            // File.Copy throws if ROM/XIP/boot.rgu is missing or temp/boot.rgu already exists.
            File.Copy(@"ROM/XIP/boot.rgu", @"./temp/boot.rgu");

            // Same GUID-named shape that the cab step later packs from temp/packages.
            FileInfo[] files = new DirectoryInfo(@"ROM/XIP").GetFiles("????????-????-????-????-????????????.???");

            for (int i = 0; i < files.Length; i++)
            {
                files[i].CopyTo(Path.Combine(@"temp/packages", files[i].Name)).Attributes = FileAttributes.Normal;

                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                // (100 * i) / n with 4 files shows 0, 25, 50 and 75.
                worker.ReportProgress((100 * i) / files.Length);
            }

            FileInfo PackagesSofFile = new FileInfo(@"temp/packages.sof");
            // The file is read as consecutive 16-byte GUIDs; FileMode.Open throws if no package
            // supplied packages.sof.
            FileStream sofStream = new FileStream(@"temp/packages.sof", FileMode.Open);

            List<Guid> packages = new List<Guid>();

            byte[] b = new byte[16];
            while (sofStream.Length != sofStream.Position)
            {
                sofStream.Read(b, 0, 16);
                Guid id = new Guid(b);

                // Only GUIDs whose .dsm now sits in temp/packages keep their place and order from
                // the original list.
                if (File.Exists(pack + id.ToString() + ".dsm"))
                    packages.Add(id);
            }
            sofStream.Close();

            // Every remaining .dsm is then appended, so an original list A, B with .dsm files for
            // B and C becomes B, C.
            string[] dsmFiles = Directory.GetFiles(pack, "*.dsm");
            for (int i = 0; i < dsmFiles.Length; i++)
            {
                string dsmFile = dsmFiles[i];

                Guid id = new Guid(Path.GetFileNameWithoutExtension(dsmFile));
                if (!packages.Contains(id))
                    packages.Add(id);
            }

            // Create truncates the file, so it ends up holding only the merged list.
            BinaryWriter bw = new BinaryWriter(PackagesSofFile.Create());
            foreach (Guid guid in packages)
                bw.Write(guid.ToByteArray());
            bw.Close();
        }
        /// <summary>
        /// Returns the distinct values it set. Every non-blank line must contain "set name=value";
        /// e.g. "set A=B" sets A to B in this process's environment.
        /// </summary>
        private List<string> LoadEnvironmentVariables(string file)
        {
            if (!File.Exists(file))
                throw new FileNotFoundException("'" + file + "' missing!");

            string line;
            StreamReader reader = new StreamReader(file);
            // The variable ends at the first '=', as in cmd: "set A=B=C" sets A to B=C.
            Regex rx = new Regex(@"set (?<variable>.+?)=(?<value>.+)");
            Match m;
            List<string> list = new List<string>();

            try
            {
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line == "") continue;

                    // Match is not anchored, so text before "set " on a line is ignored.
                    if ((m = rx.Match(line)).Success)
                    {
                        string value = m.Groups["value"].Value;
                        if (!list.Contains(value))
                            list.Add(value);
                        Environment.SetEnvironmentVariable(m.Groups["variable"].Value, value);
                        continue;
                    }

                    // Any other non-blank line stops loading, with the file name as the message.
                    throw new SyntaxErrorException(file);
                }
            }
            finally
            {
                reader.Close();
            }

            return list;
        }
        /// <summary>
        /// Clears each file's attributes so read-only files can be deleted too. On cancel it
        /// returns with the tree partly emptied. With no files the loop is skipped, so no division
        /// by zero occurs.
        /// </summary>
        private void DeleteDirectory(DirectoryInfo directory, BackgroundWorker worker, DoWorkEventArgs e)
        {
            if (directory.Exists)
            {
                SetStatus("Deleting " + directory.Name + "...");

                FileInfo[] files = directory.GetFiles("*", SearchOption.AllDirectories);

                int fileMaximum = files.Length;
                for (int i = 0; i < files.Length; i++)
                {
                    FileInfo file = files[i];
                    file.Attributes = FileAttributes.Normal;
                    file.Delete();
                    // (i * 100) / n stays below 100, e.g. 0, 50 for two files.
                    worker.ReportProgress((i * 100) / fileMaximum);
                    if (worker.CancellationPending) { e.Cancel = true; return; }
                }
                directory.Delete(true);
            }
        }
        private void DisposeComponents()
        {
            // Disposes the form's component container when it is set.
            if (components != null)
            {
                components.Dispose();
            }
        }

        /// <summary>
        /// WorkerReportsProgress and WorkerSupportsCancellation must stay true, because DoWork
        /// calls ReportProgress and reads CancellationPending.
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.ListViewGroup listViewGroup1 = new System.Windows.Forms.ListViewGroup("SYS", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewGroup listViewGroup2 = new System.Windows.Forms.ListViewGroup("OEM", System.Windows.Forms.HorizontalAlignment.Left);
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripProgressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.button1 = new System.Windows.Forms.Button();
            this.optionView = new System.Windows.Forms.ListView();
            this.worker = new System.ComponentModel.BackgroundWorker();
            System.Windows.Forms.ColumnHeader columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // columnHeader1
            // 
            columnHeader1.Width = 254;
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel,
            this.toolStripProgressBar});
            this.statusStrip1.Location = new System.Drawing.Point(0, 237);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(380, 22);
            this.statusStrip1.TabIndex = 0;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel
            // 
            this.toolStripStatusLabel.Name = "toolStripStatusLabel";
            this.toolStripStatusLabel.Size = new System.Drawing.Size(263, 17);
            this.toolStripStatusLabel.Spring = true;
            this.toolStripStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // toolStripProgressBar
            // 
            this.toolStripProgressBar.Name = "toolStripProgressBar";
            this.toolStripProgressBar.Size = new System.Drawing.Size(100, 16);
            // 
            // button1
            // 
            this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button1.Location = new System.Drawing.Point(293, 203);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 1;
            this.button1.Text = "Start";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // optionView
            // 
            this.optionView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.optionView.CheckBoxes = true;
            this.optionView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            columnHeader1});
            this.optionView.FullRowSelect = true;
            listViewGroup1.Header = "SYS";
            listViewGroup1.Name = "SYSGroup";
            listViewGroup2.Header = "OEM";
            listViewGroup2.Name = "OEMGroup";
            this.optionView.Groups.AddRange(new System.Windows.Forms.ListViewGroup[] {
            listViewGroup1,
            listViewGroup2});
            this.optionView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.optionView.Location = new System.Drawing.Point(12, 12);
            this.optionView.MultiSelect = false;
            this.optionView.Name = "optionView";
            this.optionView.ShowItemToolTips = true;
            this.optionView.Size = new System.Drawing.Size(275, 214);
            this.optionView.TabIndex = 2;
            this.optionView.UseCompatibleStateImageBehavior = false;
            this.optionView.View = System.Windows.Forms.View.Details;
            // 
            // worker
            // 
            this.worker.WorkerReportsProgress = true;
            this.worker.WorkerSupportsCancellation = true;
            this.worker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.worker_DoWork);
            this.worker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.worker_ProgressChanged);
            this.worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.worker_RunWorkerCompleted);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(380, 259);
            this.Controls.Add(this.optionView);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.statusStrip1);
            this.Name = "Form1";
            this.Text = "BuildOS tool";
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        /// <summary>
        /// Runs a tool in temp, appends its standard output to temp/log.txt and returns its exit
        /// code; temp must already exist for the log to open.
        /// </summary>
        private int Execute(string fileName, string arguments)
        {
            StreamWriter log = new StreamWriter(@"temp/log.txt", true);

            Process exeProcess = new Process();
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.CreateNoWindow = true;
                // Adds to the copy of this process's environment that the start info holds, which
                // includes whatever LoadEnvironmentVariables set.
                startInfo.EnvironmentVariables.Add("_FLATRELEASEDIR", ".");
                startInfo.WorkingDirectory = "temp";
                startInfo.RedirectStandardOutput = true;
                startInfo.UseShellExecute = false;
                // Resolved against the current directory, because the working directory switches
                // to temp.
                startInfo.FileName = Path.GetFullPath(fileName);
                startInfo.Arguments = arguments;

                exeProcess.StartInfo = startInfo;
                exeProcess.Start();

                string line;
                // Reading the output to the end before WaitForExit keeps the tool from stalling on
                // a full output pipe.
                while ((line = exeProcess.StandardOutput.ReadLine()) != null)
                    log.WriteLine(line);

                exeProcess.WaitForExit();

                return exeProcess.ExitCode;
            }
            finally
            {
                log.Close();
                exeProcess.Close();
            }
        }

        private ToolStripStatusLabel toolStripStatusLabel;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripProgressBar toolStripProgressBar;
        private System.Windows.Forms.ListView optionView;
        private System.ComponentModel.Container components;
        private System.ComponentModel.BackgroundWorker worker;
        /// <summary>
        /// base.Dispose still runs even if disposing the components throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeComponents();
                }
                finally
                {
                    base.Dispose(true);
                }
                return;
            }
            base.Dispose(false);
        }

        /// <summary>
        /// A missing file is ignored, and blank and ';' lines are skipped. Each "OPT TRUE:name" or
        /// "OPT FALSE:name" header hands the reader to AddOpt, which consumes lines through END, so
        /// this loop resumes after that block.
        /// </summary>
        public void LoadOptions(ListViewGroup lvg, string file)
        {
            if (File.Exists(file))
            {
                string line;
                StreamReader reader = new StreamReader(file);
                Regex optRx = new Regex(@"OPT (?<check>TRUE|FALSE):(?<name>.+)");
                try
                {
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line == "") continue;
                        if (line.StartsWith(";")) continue; // comment
                        Match m = optRx.Match(line);
                        if (m.Success)
                        {
                            AddOpt(lvg, m.Groups["name"].Value, bool.Parse(m.Groups["check"].Value), reader);
                            continue;
                        }
                        throw new SyntaxErrorException(file);
                    }
                }
                finally
                {
                    reader.Close();
                }
            }
        }
        /// <summary>
        /// Every line up to END that is not blank, a ';' comment or TIP= text must parse as a GUID,
        /// or new Guid throws FormatException.
        /// </summary>
        public void AddOpt(ListViewGroup lvg, string name, bool check, StreamReader sr)
        {
            string line;
            ListViewItem lvi = optionView.Items.Add(new ListViewItem(name, lvg));
            lvi.Checked = check;

            while (true)
            {
                line = sr.ReadLine().Trim();
                if (line == "") continue;
                if (line.StartsWith(";")) continue; // comment
                if (line == "END") break; // all ids are loaded
                else if(line.StartsWith("TIP="))
                {
                    lvi.ToolTipText = line.Remove(0, 4);
                    continue;
                }

                Guid id = new Guid(line);
                options.Add(id, lvi);
            }
        }
    }
}
