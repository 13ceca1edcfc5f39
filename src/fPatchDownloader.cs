/*
 * Drives a desktop tool that works on patch files: it downloads patch files listed in a remote
 * text index, unpacks the GDP archives it finds, collects one .bin file from each unpacked folder
 * and runs a checker on them. Every step works inside the directory in the download text box.
 * Downloading and extraction run on BackgroundWorker threads set up by RunWorker and report status
 * text and percent back to the label and progress bar. Copying bins and checking them run directly
 * on the UI thread. The intended order is download, extract, copy bins, then check.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;

namespace PatchDownloader
{
    public partial class fPatchDownloader : Form
    {
        /// <summary>
        /// Index URL read when a download starts; the locale handler replaces it, so the selected
        /// locale only matters if it was picked before Download is clicked.
        /// </summary>
        private string _patchListURL = "http://patch.cdn.gamigo.com/fous/gdp/PatchHive.txt";

        public fPatchDownloader()
        {
            InitializeComponent();
        }

        private void bDownload_Click(object sender, EventArgs e)
        {
            // Passes both text values as a string array; DownloadPatches reads index 0 as the
            // minimum version and index 1 as the target directory.
            RunWorker(DownloadPatches, new[] { tbMinVersion.Text, tbDownloadDirectory.Text });
        }

        private void tbDownloadDirectory_Click(object sender, EventArgs e)
        {
            ChooseDownloadDirectory();
        }

        private void bChooseDownloadDirectory_Click(object sender, EventArgs e)
        {
            ChooseDownloadDirectory();
        }

        private void bExtractAll_Click(object sender, EventArgs e)
        {
            RunWorker(ExtractAllPatches, tbDownloadDirectory.Text);
        }

        private void bCopyBins_Click(object sender, EventArgs e)
        {
            CopyBins();
        }

        private void bCheckPDB_Click(object sender, EventArgs e)
        {
            CheckPDB();
        }

        private void RunWorker(DoWorkEventHandler work, object argument)
        {
            // Creates a new worker on each click, so pressing a button again while work is running
            // starts a second worker at the same time.
            var bg = new BackgroundWorker();
            bg.WorkerReportsProgress = true;
            bg.DoWork += work;
            bg.ProgressChanged += (progressSender, progressEventArgs) =>
            {
                // Only reports that carry a UserState change the UI; the bar moves on such
                // reports, and only string states change the status text.
                if (progressEventArgs.UserState != null)
                {
                    if (progressEventArgs.UserState is string)
                    {
                        lStatus.Text = (string)progressEventArgs.UserState;
                    }
                    pbDownloading.Value = progressEventArgs.ProgressPercentage;
                }
            };
            bg.RunWorkerCompleted += (completedSender, completedEventArgs) =>
            {
                // Any exception thrown inside the work method ends up here, for example a failed
                // index download or version text that Version cannot parse.
                if (completedEventArgs.Error != null) lStatus.Text = completedEventArgs.Error.Message;
            };
            bg.RunWorkerAsync(argument);
        }

        private void DownloadPatches(object sender, DoWorkEventArgs args)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            string minVersionText = ((string[])args.Argument)[0], downloadDirectory = ((string[])args.Argument)[1];
            using (WebClient wc = new WebClient())
            {
                // With no text, the minimum is 0.0, so a patch is included when its version
                // compares above 0.0.
                Version minVersion = new Version();
                if (minVersionText.Length > 0)
                {
                    minVersion = new Version(minVersionText);
                }

                string downloadRoot = null;
                List<string> downloadList = new List<string>();

                string patchListData = wc.DownloadString(_patchListURL);
                // Splitting CRLF text on both characters leaves empty entries between lines; these
                // match neither prefix below and are skipped.
                var patchLines = patchListData.Split(new char[] { '\r', '\n' });

                foreach (string patch in patchLines)
                {
                    if (patch.StartsWith("#ROOT"))
                    {
                        // A root line is tab-separated with the base download location in field 1;
                        // a later root line overwrites an earlier one.
                        var parts = patch.Split(new char[] { '\t' });
                        if (parts.Length > 1)
                        {
                            downloadRoot = parts[1];
                        }
                    }
                    else if (patch.StartsWith("#PATCH"))
                    {
                        var parts = patch.Split(new char[] { '\t' });
                        if (parts.Length > 2)
                        {
                            // Fields are tab-separated as tag, version, file name; for example
                            // with minimum 1.2, patch 1.2.3 is listed because its build number 3
                            // beats the missing (-1) build of 1.2.
                            Version patchVersion = new Version(parts[1]);
                            if (patchVersion.CompareTo(minVersion) > 0)
                            {
                                downloadList.Add(parts[2]);
                            }
                        }
                    }
                }

                // Without a root line no download URL can be built, so the run stops before any
                // file is fetched.
                if (downloadRoot == null)
                {
                    worker.ReportProgress(0, "Failed to download patches");
                    return;
                }

                if (downloadList.Count == 0)
                {
                    worker.ReportProgress(100, "No patches to download");
                    return;
                }

                worker.ReportProgress(0, "Starting downloads...");
                int failed = 0;
                for (int i = 0; i < downloadList.Count; i++)
                {
                    try
                    {
                        var targetFile = $"{downloadDirectory}\\{downloadList[i]}";
                        // A file whose name would resolve outside the chosen directory is skipped
                        // without counting as failed.
                        if (IsInsideDirectory(downloadDirectory, targetFile))
                        {
                            wc.DownloadFile($"{downloadRoot}//{downloadList[i]}", targetFile);
                        }
                    }
                    catch { failed++; }
                    // Uses the zero-based index, so with 5 patches the third reports 2/5 * 100 =
                    // 40 percent and "Downloading Patch 2/5"; the final report sets 100.
                    worker.ReportProgress((int)((double)i / downloadList.Count * 100), $"Downloading Patch {i}/{downloadList.Count}");
                }
                worker.ReportProgress(100, failed == 0 ? "Finished" : $"Failed to download {failed}/{downloadList.Count} patches");
            }
        }

        /// <summary>
        /// Checks that path resolves under baseDir, with case ignored.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            // Adding a separator before resolving makes root end in one, so "C:\d" becomes "C:\d\"
            // and "C:\dx\f" does not match; "C:\d\..\x" resolves to "C:\x" and also fails.
            var root = Path.GetFullPath(baseDir + Path.DirectorySeparatorChar);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void ChooseDownloadDirectory()
        {
            var dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                tbDownloadDirectory.Text = dialog.SelectedPath;
                this.bDownload.Enabled = true;
            }
        }

        private void ExtractAllPatches(object sender, DoWorkEventArgs args)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            // Only .gdp files directly in the directory are processed; each is unpacked into a
            // folder named after the file without its extension, for example 001.gdp into 001.
            var gdpFiles = Directory.GetFiles((string)args.Argument, "*.gdp", SearchOption.TopDirectoryOnly);
            for (int i = 0; i < gdpFiles.Length; i++)
            {
                worker.ReportProgress((int)((double)i / gdpFiles.Length * 100), gdpFiles[i]);
                var outputDir = gdpFiles[i];
                if (outputDir.EndsWith(".gdp", StringComparison.Ordinal))
                {
                    outputDir = outputDir.Substring(0, outputDir.Length - ".gdp".Length);
                }
                using (FileStream fs = new FileStream(gdpFiles[i], FileMode.Open))
                {
                    using (BinaryReader reader = new BinaryReader(fs))
                    {
                        // The file starts with three ASCII bytes that must read "GDP"; any other
                        // file triggers a message box and is skipped.
                        var magic = reader.ReadBytes(3);
                        if (Encoding.ASCII.GetString(magic) == "GDP")
                        {
                            // The fixed header is 3+5+260+4+4+40 = 316 bytes; only the entry count
                            // is used afterwards.
                            var header = reader.ReadBytes(5);
                            var desc = reader.ReadBytes(260);
                            var unk1 = reader.ReadUInt32();
                            var headerCnt = reader.ReadUInt32();
                            var unk2 = reader.ReadBytes(40);

                            for (int header_idx = 0; header_idx < headerCnt; header_idx++)
                            {
                                // Each entry starts with an 8-byte type; only type 2 entries are
                                // extracted.
                                var type = reader.ReadInt64();
                                if (type != 2)
                                {
                                    // Skips the rest of the entry, 264 + 24 + 20 = 308 bytes, the
                                    // same size as the fields read for a type 2 entry, so the
                                    // reader stays aligned.
                                    reader.BaseStream.Position += 264 + 8 * 3 + 20;
                                    continue;
                                }
                                var headerStruct = new GDPFile();
                                headerStruct.Type = type;
                                // The 264-byte name has every zero byte removed before decoding,
                                // so padding after the name is dropped.
                                headerStruct.ApplyLocation = Encoding.ASCII.GetString(reader.ReadBytes(264).Where(x => x > 0).ToArray());
                                headerStruct.Position = reader.ReadInt64();
                                headerStruct.DataLengthA = reader.ReadInt64();
                                headerStruct.DataLengthB = reader.ReadInt64();
                                headerStruct.Unk1 = reader.ReadBytes(20);

                                // Saves the entry position before jumping to the data offset, and
                                // restores it afterwards so the next entry reads from the right
                                // place.
                                var readerPos = reader.BaseStream.Position;
                                reader.BaseStream.Position = headerStruct.Position;

                                var extension = Path.GetExtension(headerStruct.ApplyLocation);
                                // Entries without an extension and names that would resolve
                                // outside the output folder are not written, but the reader
                                // position is still restored.
                                if (extension != String.Empty && IsInsideDirectory(outputDir, outputDir + headerStruct.ApplyLocation))
                                {
                                    var directory = Path.GetDirectoryName(headerStruct.ApplyLocation);
                                    // The output path is plain string concatenation of the folder
                                    // and the entry name, with no separator added between them.
                                    if (!Directory.Exists(outputDir + directory)) Directory.CreateDirectory(outputDir + directory);
                                    using (BinaryWriter writer = new BinaryWriter(File.Create(outputDir + headerStruct.ApplyLocation)))
                                    {
                                        long length = headerStruct.DataLengthA;
                                        // ReadBytes takes an int count, so data longer than
                                        // Int32.MaxValue bytes is copied in chunks of at most that
                                        // size.
                                        while (length > 0)
                                        {
                                            if (length > Int32.MaxValue)
                                            {
                                                writer.Write(reader.ReadBytes(Int32.MaxValue));
                                                length -= Int32.MaxValue;
                                            }
                                            else
                                            {
                                                writer.Write(reader.ReadBytes((int)length));
                                                length = 0;
                                            }
                                        }
                                    }
                                }
                                reader.BaseStream.Position = readerPos;
                            }
                        }
                        else
                        {
                            MessageBox.Show($"The file {gdpFiles[i]} isn't a GDP file");
                        }
                    }
                }
            }
            MessageBox.Show("Done extracting all GDPs");
        }

        /// <summary>
        /// Copies the fixed-name .bin from each subdirectory into a Bins folder, inserting the
        /// subdirectory name before the extension, so folder 001 gives a file ending in .001.bin;
        /// existing copies are overwritten.
        /// </summary>
        private void CopyBins()
        {
            // The subdirectory list is taken before Bins is created, so a Bins folder made in the
            // same call is not scanned.
            var patchDirectories = Directory.GetDirectories(tbDownloadDirectory.Text, "*", SearchOption.TopDirectoryOnly);
            if (!Directory.Exists($"{tbDownloadDirectory.Text}\\Bins"))
            {
                Directory.CreateDirectory($"{tbDownloadDirectory.Text}\\Bins");
            }
            if (patchDirectories.Length > 0)
            {
                foreach (var dir in patchDirectories)
                {
                    var info = new DirectoryInfo(dir);
                    if (File.Exists($"{dir}\\Fiesta.bin"))
                    {
                        File.Copy($"{dir}\\Fiesta.bin", $"{tbDownloadDirectory.Text}\\Bins\\Fiesta.{info.Name}.bin", true);
                    }
                }
            }
        }

        private void CheckPDB()
        {
            var dir = $"{tbDownloadDirectory.Text}\\Bins";

            // Does nothing unless Bins exists and holds the checker executable.
            if (Directory.Exists(dir) &&
                File.Exists($"{dir}\\ChkMatch.exe"))
            {
                var bins = Directory.GetFiles(dir, "*.bin", SearchOption.TopDirectoryOnly);
                if (bins.Length > 0)
                {
                    using (StreamWriter fs = File.AppendText($"{dir}\\Log.txt"))
                    {
                        foreach (var bin in bins)
                        {
                            var binInfo = new FileInfo(bin);
                            var p = new Process();
                            p.StartInfo.WorkingDirectory = dir;
                            p.StartInfo.FileName = $"{dir}\\ChkMatch.exe";
                            // Each .bin is checked against the pdb file in Bins, with Bins as
                            // working directory so both names resolve there.
                            p.StartInfo.Arguments = $"-c \"{binInfo.Name}\" Fiesta.pdb";
                            p.StartInfo.UseShellExecute = false;
                            p.StartInfo.RedirectStandardOutput = true;
                            p.Start();
                            // Reads all output before waiting; waiting first could block once the
                            // redirected output pipe fills.
                            var data = p.StandardOutput.ReadToEnd();
                            p.WaitForExit();
                            p.Dispose();

                            // Results are appended to Log.txt, so output from earlier runs is
                            // kept.
                            fs.WriteLine($"Output for {binInfo.Name}");
                            fs.WriteLine(data);
                            fs.WriteLine();
                        }
                    }
                }
            }
        }

        private void cbLocale_SelectedValueChanged(object sender, EventArgs e)
        {
            // Text not in the cases below leaves the current URL unchanged.
            switch (cbLocale.Text)
            {
                case "US":
                    _patchListURL = "http://patch.cdn.gamigo.com/fous/gdp/PatchHive.txt";
                    break;
                case "DE":
                case "EN":
                case "FR":
                case "ES":
                    // Builds the index path from the lowercase code, for example DE gives the de
                    // path segment.
                    _patchListURL = $"http://patch.cdn.gamigo.com/fo/{cbLocale.Text.ToLower()}/PatchHive.txt?";
                    break;
            }
        }

        /// <summary>
        /// Holds one type 2 entry: Position is the absolute data offset in the archive and
        /// DataLengthA is the number of bytes copied out.
        /// </summary>
        private class GDPFile
        {
            public long Type;
            public string ApplyLocation;
            public long Position;
            public long DataLengthA;
            public long DataLengthB;
            public byte[] Unk1;
        }
    }
}
