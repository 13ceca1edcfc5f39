/*
 * Drives the patch downloader's window through its named controls, one test at a time, on the test
 * thread. Each test gets a fresh window whose download directory is a new temporary folder, and
 * Dispose closes the window and deletes that folder. Click posts the workers' reports to a Windows
 * Forms context, and Pump runs DoEvents until the status label shows the expected text, with Wait
 * giving up after 30 seconds. The download tests start PatchServer, a Python process set as the
 * default web proxy, so the window's web requests are answered from a folder the test writes.
 * Other helpers answer the modal folder dialog, read and close message boxes, and write GDP
 * archives in the layout the reader expects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PatchDownloader.Tests
{
    // Each test drives the real window: controls by name, buttons by PerformClick, the UI pumped with DoEvents.
    public class PatchDownloaderTests : IDisposable
    {
        private readonly fPatchDownloader _form;
        /// <summary>
        /// xunit builds a new instance for each test, so every test starts with its own empty
        /// folder.
        /// </summary>
        private readonly string _folder = NewFolder();

        public PatchDownloaderTests()
        {
            _form = new fPatchDownloader();
            _form.Show();
            // Points every button at the temporary folder, so nothing outside it is touched.
            _form.Controls["tbDownloadDirectory"].Text = _folder;
        }

        public void Dispose()
        {
            _form.Close();
            // The delete is recursive, so extracted folders, Bins and downloaded patches all go
            // with it.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void ChooseFolder_OkFillsTheTextBoxAndEnablesDownload_CancelKeepsIt()
        {
            // The text is emptied and Download is disabled first, so the checks after the click
            // show that OK fills the text and re-enables the button.
            _form.Controls["tbDownloadDirectory"].Text = "";
            _form.Controls["bDownload"].Enabled = false;

            // The timer has to be running before the click, because the dialog blocks inside the
            // click until a button is pressed.
            var answer = AnswerFolderDialog(_folder, "OK");
            Click("bChooseDownloadDirectory");
            // A stopped timer means the dialog was found and answered.
            Assert.False(answer.Enabled);
            Assert.Equal(_folder, _form.Controls["tbDownloadDirectory"].Text);
            Assert.True(_form.Controls["bDownload"].Enabled);

            answer = AnswerFolderDialog(Path.GetTempPath(), "Cancel");
            var textBox = _form.Controls["tbDownloadDirectory"];
            // This time the dialog is opened by clicking the text box itself; Control.OnClick is
            // protected, so it is invoked through reflection.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(textBox, new object[] { EventArgs.Empty });
            Assert.False(answer.Enabled);
            // Cancel keeps the old text, even though the temp path was selected in the tree.
            Assert.Equal(_folder, textBox.Text);
        }

        [Fact]
        public void ExtractAll_UnpacksEachGdpIntoItsFolder_AndNamesAFileThatIsNotOne()
        {
            // A data-less folder entry, two files (one nested), and a file with no extension,
            // which is not written out.
            WriteGdp(Path.Combine(_folder, "1.0.1.gdp"),
                ("\\ressystem", null), ("\\Fiesta.bin", "client"), ("\\ressystem\\ItemInfo.shn", "items"), ("\\readme", "no extension"));
            // Plain text with a .gdp name, so the run has to report it and go on.
            File.WriteAllText(Path.Combine(_folder, "bad.gdp"), "not an archive");

            Click("bExtractAll");
            var messages = CloseMessageBoxesUntil("Done extracting all GDPs");

            Assert.Equal(new[] { $"The file {Path.Combine(_folder, "bad.gdp")} isn't a GDP file", "Done extracting all GDPs" }, messages);
            Assert.Equal("client", File.ReadAllText(Path.Combine(_folder, "1.0.1", "Fiesta.bin")));
            Assert.Equal("items", File.ReadAllText(Path.Combine(_folder, "1.0.1", "ressystem", "ItemInfo.shn")));
            Assert.False(File.Exists(Path.Combine(_folder, "1.0.1", "readme")));

            // A folder that doesn't exist: the status label must show the same message that
            // Directory.GetFiles gives for it, so the test takes that message from the platform
            // rather than spelling it out.
            var missing = Path.Combine(_folder, "missing");
            _form.Controls["tbDownloadDirectory"].Text = missing;
            Click("bExtractAll");
            var expected = Record.Exception(() => Directory.GetFiles(missing)).Message;
            Pump(() => _form.Controls["lStatus"].Text == expected);
        }

        [Fact]
        public void CopyBins_CopiesEachPatchFoldersBinary_AndPassesOverFoldersWithout()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "1.0.1"));
            File.WriteAllText(Path.Combine(_folder, "1.0.1", "Fiesta.bin"), "older");
            // 1.0.2 has no Fiesta.bin, so it must add nothing to Bins.
            Directory.CreateDirectory(Path.Combine(_folder, "1.0.2"));

            Click("bCopyBins");
            // The first click copied "older". Rewriting the file and clicking again shows that an
            // existing copy is overwritten.
            File.WriteAllText(Path.Combine(_folder, "1.0.1", "Fiesta.bin"), "client 1.0.1");
            Click("bCopyBins");

            var bins = Path.Combine(_folder, "Bins");
            // Copies are named Fiesta.<folder name>.bin.
            Assert.Equal(new[] { Path.Combine(bins, "Fiesta.1.0.1.bin") }, Directory.GetFiles(bins));
            Assert.Equal("client 1.0.1", File.ReadAllText(Path.Combine(bins, "Fiesta.1.0.1.bin")));
        }

        [Fact]
        public void CheckPDB_AppendsChkMatchOutputForEachBin_AndNothingWithoutChkMatch()
        {
            var bins = Directory.CreateDirectory(Path.Combine(_folder, "Bins")).FullName;
            File.WriteAllText(Path.Combine(bins, "Fiesta.1.0.1.bin"), "a");
            File.WriteAllText(Path.Combine(bins, "Fiesta.1.0.2.bin"), "bb");
            // The stub ChkMatch prints each argument with its size, so every bin's output also
            // lists this pdb.
            File.WriteAllText(Path.Combine(bins, "Fiesta.pdb"), "pdb");
            var log = Path.Combine(bins, "Log.txt");

            // With no ChkMatch.exe in Bins, no log is written at all.
            Click("bCheckPDB");
            Assert.False(File.Exists(log));

            File.Copy(Path.Combine(Stubs, "ChkMatch.exe"), Path.Combine(bins, "ChkMatch.exe"));
            Click("bCheckPDB");
            // A second click shows that Log.txt is appended to, so each block appears twice.
            Click("bCheckPDB");

            var text = File.ReadAllText(log);
            // The sizes follow from the contents written above: "a" is 1 byte, "bb" is 2 and "pdb"
            // is 3.
            Assert.Equal(2, Regex.Matches(text, "Output for Fiesta.1.0.1.bin\nFiesta.1.0.1.bin: 1 bytes\nFiesta.pdb: 3 bytes\n").Count);
            Assert.Equal(2, Regex.Matches(text, "Output for Fiesta.1.0.2.bin\nFiesta.1.0.2.bin: 2 bytes\nFiesta.pdb: 3 bytes\n").Count);
        }

        [Fact]
        public void Download_FetchesThePatchesNewerThanMinVersion_FromTheLocalesList()
        {
            using (var server = new PatchServer())
            {
                // Tab-separated lines. The #ROOT line names the host, and each patch file is
                // written under the same path as the list.
                server.Write("fo/de/PatchHive.txt", "#ROOT\thttp://patch.example/fo/de\r\n#PATCH\t1.0.1\t1.0.1.gdp\r\n#PATCH\t1.0.2\t1.0.2.gdp\r\n#PATCH\t1.0.3\t1.0.3.gdp\r\n");
                foreach (var version in new[] { "1.0.1", "1.0.2", "1.0.3" })
                {
                    server.Write($"fo/de/{version}.gdp", $"patch {version}");
                }
                ((ComboBox)_form.Controls["cbLocale"]).SelectedItem = "DE";
                // A min version of 1.0.1 leaves out 1.0.1 itself, so only 1.0.2 and 1.0.3 are
                // fetched.
                _form.Controls["tbMinVersion"].Text = "1.0.1";

                Click("bDownload");
                Pump(() => _form.Controls["lStatus"].Text == "Finished");

                Assert.Equal(new[] { "1.0.2.gdp", "1.0.3.gdp" }, Directory.GetFiles(_folder).Select(Path.GetFileName).OrderBy(name => name));
                Assert.Equal("patch 1.0.2", File.ReadAllText(Path.Combine(_folder, "1.0.2.gdp")));
                Assert.Equal("patch 1.0.3", File.ReadAllText(Path.Combine(_folder, "1.0.3.gdp")));
            }
        }

        [Fact]
        public void Download_StopsWhenTheListHasNoRoot_OrNoPatchNewerThanMinVersion_AndTellsOfFailures()
        {
            using (var server = new PatchServer())
            {
                // With no locale chosen, the list is read from fous/gdp. This one has no #ROOT
                // line, so the run fails.
                server.Write("fous/gdp/PatchHive.txt", "#PATCH\t1.0.1\t1.0.1.gdp\r\n");
                Click("bDownload");
                Pump(() => _form.Controls["lStatus"].Text == "Failed to download patches");

                // The only patch equals the min version, so there is nothing newer to fetch.
                server.Write("fous/gdp/PatchHive.txt", "#ROOT\thttp://patch.example/fous/gdp\r\n#PATCH\t1.0.1\t1.0.1.gdp\r\n");
                _form.Controls["tbMinVersion"].Text = "1.0.1";
                Click("bDownload");
                Pump(() => _form.Controls["lStatus"].Text == "No patches to download");

                // An empty min version lets every listed patch through. 1.0.1.gdp was never
                // written to the server, so its one download fails.
                _form.Controls["tbMinVersion"].Text = "";
                Click("bDownload");
                Pump(() => _form.Controls["lStatus"].Text == "Failed to download 1/1 patches");

                // "one" can't be parsed as a Version, and the status shows that parse exception's
                // own message.
                _form.Controls["tbMinVersion"].Text = "one";
                Click("bDownload");
                var expected = Record.Exception(() => new Version("one")).Message;
                Pump(() => _form.Controls["lStatus"].Text == expected);

                // None of the four runs above leaves a file behind.
                Assert.Empty(Directory.GetFiles(_folder));
            }
        }

        // The workers report to the window's own context, which Pump runs, not to xunit's, which would wait for them.
        private void Click(string button)
        {
            // The test's own context is put back afterwards, so only the click's workers capture
            // the window context.
            var testContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ((Button)_form.Controls[button]).PerformClick();
            SynchronizationContext.SetSynchronizationContext(testContext);
        }

        private static void Pump(Func<bool> done)
        {
            Wait(() =>
            {
                // DoEvents runs the callbacks the workers posted before the condition is checked
                // again.
                Application.DoEvents();
                return done();
            });
        }

        private static void Wait(Func<bool> done)
        {
            // Checks every 20 ms; after 30 seconds a failed assertion ends the test.
            var end = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(20);
            }
        }

        // The folder dialog is modal: a timer started before the click selects the folder in its tree and presses
        // the button, and stops once it has.
        private static System.Windows.Forms.Timer AnswerFolderDialog(string path, string button)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // The dialog is recognised as the open form that holds a TreeView.
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Controls.OfType<TreeView>().Any());
                // Not open yet, so the next tick looks again.
                if (dialog == null) return;
                // Stopped first, so a later tick can't answer the same dialog twice.
                timer.Stop();
                var tree = dialog.Controls.OfType<TreeView>().Single();
                var computer = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(node => node.Text == "My Computer");
                computer.Expand();
                // The filesystem root is the child of My Computer tagged "/".
                var folder = computer.Nodes.Cast<TreeNode>().Single(node => (string)node.Tag == "/");
                // Walks a Unix-style absolute path one name at a time; for example "/tmp/x"
                // selects tmp, then x. Each node is expanded so its children exist before the
                // lookup.
                foreach (var part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    folder.Expand();
                    folder = folder.Nodes.Cast<TreeNode>().Single(node => node.Text == part);
                }
                tree.SelectedNode = folder;
                dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
            };
            timer.Start();
            return timer;
        }

        // The worker thread opens the message boxes: each is read and closed on its own thread. This thread
        // pumps nothing meanwhile, since Mono's drawing crashes at times when two threads paint at once.
        private static string[] CloseMessageBoxesUntil(string last)
        {
            var messages = new System.Collections.Generic.List<string>();
            Wait(() =>
            {
                // ToList takes a copy first, because closing a box changes OpenForms while the
                // loop runs.
                foreach (var box in Application.OpenForms.Cast<Form>().Where(form => form.GetType().Name == "MessageBoxForm").ToList())
                {
                    // The text comes from the message box form's private msgbox_text field.
                    messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    // Invoke runs Close on the thread that owns the box.
                    box.Invoke((Action)box.Close);
                }
                return messages.Contains(last);
            });
            return messages.ToArray();
        }

        // Writes an archive in the layout that the reader reads: header, a table of entries (type 2 a file, type 1
        // for no data), then the files' data.
        private static void WriteGdp(string path, params (string Name, string Data)[] entries)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // The header takes 3 + 5 + 260 + 4 + 4 + 40 = 316 bytes, with the entry count at
                // offset 272.
                writer.Write(Encoding.ASCII.GetBytes("GDP"));
                writer.Write(new byte[5 + 260]);
                writer.Write(0u);
                writer.Write((uint)entries.Length);
                writer.Write(new byte[40]);
                // Each table entry is 8 + 264 + 8 + 8 + 8 + 20 = 316 bytes, so the data starts
                // right after the table. With four entries it starts at 316 × 5 = 1580.
                long position = 316 + 316 * entries.Length;
                foreach (var entry in entries)
                {
                    // The name is zero-padded to a fixed 264 bytes.
                    var name = new byte[264];
                    Encoding.ASCII.GetBytes(entry.Name, 0, entry.Name.Length, name, 0);
                    long length = entry.Data?.Length ?? 0;
                    writer.Write(entry.Data == null ? 1L : 2L);
                    writer.Write(name);
                    writer.Write(position);
                    // The length is written twice, in the two fields that follow the offset.
                    writer.Write(length);
                    writer.Write(length);
                    writer.Write(new byte[20]);
                    // The offsets add up in table order. In the extract test, the folder entry
                    // sits at 1580 with length 0, Fiesta.bin at 1580, ItemInfo.shn at 1586 and
                    // readme at 1591.
                    position += length;
                }
                foreach (var entry in entries)
                {
                    // Written in table order. A null entry writes nothing, matching its zero
                    // length.
                    writer.Write(Encoding.ASCII.GetBytes(entry.Data ?? ""));
                }
            }
        }

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        private static string Stubs
        {
            get
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return Path.Combine(dir, "stubs");
            }
        }

        // stubs/patchserver.py on a free loopback port, serving a folder of its own, set as the web proxy.
        private sealed class PatchServer : IDisposable
        {
            private readonly string _root = NewFolder();
            private readonly Process _process;

            public PatchServer()
            {
                // Binding to port 0 lets the system pick a free port. The listener is then stopped
                // so the script can take that port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                _process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Stubs, "patchserver.py")}\" \"{_root}\" {port}") { UseShellExecute = false });
                // Waits until the script accepts connections before any request goes out.
                Wait(() =>
                {
                    try { new TcpClient("127.0.0.1", port).Close(); return true; }
                    catch (SocketException) { return false; }
                });
                WebRequest.DefaultWebProxy = new WebProxy($"http://127.0.0.1:{port}");
            }

            public void Write(string path, string text)
            {
                // Creates the parent folders for nested paths such as fo/de.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, path)));
                File.WriteAllText(Path.Combine(_root, path), text);
            }

            public void Dispose()
            {
                // The proxy is cleared so later tests don't send their requests to a server that
                // is gone.
                WebRequest.DefaultWebProxy = null;
                _process.Kill();
                _process.WaitForExit();
                Directory.Delete(_root, true);
            }
        }
    }
}
