/*
 * Drives Form1 as a user would, by finding its single button, list view and status strip, and
 * reaches its private methods by reflection. The constructor copies the kitchen tree into a fresh
 * temporary folder, makes it current and shows the form. Dispose then disposes the form, restores
 * the old folder and deletes the copy. Click pumps the message loop until the button reads "Start"
 * again, closing any other open form and failing if one appeared, so build results are checked
 * only after the run has finished.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Form1 works in the current folder, which the tests change.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BuildOS.Tests
{
    // Each test shows Form1 in its own copy of stubs/kitchen, as the program is started there.
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// These GUIDs are compared as Guid.ToString() text, which is lowercase with hyphens.
        /// </summary>
        const string Base = "0b1f5a3e-0001-4c2a-9d1e-000000000001";
        const string Oem = "0b1f5a3e-0003-4c2a-9d1e-000000000003";
        const string Xip = "0b1f5a3e-0004-4c2a-9d1e-000000000004";

        /// <summary>
        /// Kept so Dispose can leave the kitchen copy before deleting it.
        /// </summary>
        readonly string start = Directory.GetCurrentDirectory();
        /// <summary>
        /// A new GUID per test instance keeps each copy apart from the others.
        /// </summary>
        readonly string kitchen = Path.Combine(Path.GetTempPath(), "kitchen-" + Guid.NewGuid());
        readonly Form1 form;

        public Form1Tests()
        {
            // Four levels up from the test binaries' folder is expected to be the folder that
            // holds stubs.
            CopyTree(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/kitchen"), kitchen);
            Directory.SetCurrentDirectory(kitchen);
            // Callbacks that Form1 posts to the current SynchronizationContext then run on this
            // thread whenever Click pumps messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // As under a debugger: the worker thread must not touch the form's controls.
            Control.CheckForIllegalCrossThreadCalls = true;
            form = new Form1();
            // Button.PerformClick raises Click only when the button can be selected, which needs a
            // visible form.
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
            Directory.SetCurrentDirectory(start);
            Directory.Delete(kitchen, true);
        }

        static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        /// <summary>
        /// Single throws unless exactly one control of type T sits directly on the form; nested
        /// controls are not searched.
        /// </summary>
        T Find<T>() => form.Controls.OfType<T>().Single();

        string Status => Find<StatusStrip>().Items[0].Text;

        // Clicks the form's own button, then pumps messages until it reads "Start" again.
        void Click(int times)
        {
            Button button = Find<Button>();
            // An error's message box would block the pump for good: close it and fail.
            bool box = false;
            // This Windows Forms timer ticks on this thread, and only while messages are being
            // pumped.
            var closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += (sender, e) =>
            {
                // ToList takes a snapshot, so closing forms does not change the collection while
                // it is being enumerated.
                foreach (Form other in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                {
                    box = true;
                    other.Close();
                }
            };
            closer.Start();
            // With times 2, the second click comes before any message is pumped, while the first
            // build is still running.
            for (int i = 0; i < times; i++)
                button.PerformClick();
            // The two-minute limit ends the loop, so a build that never finishes fails at the
            // final assert instead of hanging.
            DateTime end = DateTime.Now.AddMinutes(2);
            while (button.Text != "Start" && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // The timer is stopped before the asserts, so it cannot close forms once this method
            // has returned or thrown.
            closer.Dispose();
            Assert.False(box, "The build showed a message box; status: " + Status);
            Assert.Equal("Start", button.Text);
        }

        object CallPrivate(string method, params object[] args)
        {
            try
            {
                return typeof(Form1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
            }
            catch (TargetInvocationException e)
            {
                // Invoke wraps the method's exception, so the inner one is rethrown and
                // Assert.Throws sees its real type.
                throw e.InnerException;
            }
        }

        [Fact]
        public void ListsTheOptionsOfSysAndOem()
        {
            // A missing tooltip shows up as an empty last field.
            var items = Find<ListView>().Items.Cast<ListViewItem>()
                .Select(i => i.Group.Header + "|" + i.Text + "|" + i.Checked + "|" + i.ToolTipText);
            Assert.Equal(new[] {
                "SYS Options|Base system|True|The core of the image",
                "SYS Options|Extra tools|False|",
                "OEM Options|Device drivers|True|The device's own drivers" }, items);
        }

        [Fact]
        public void OptionFilesRejectMalformedLinesAndSharedIds()
        {
            // The group is looked up by its Name key, "SYS".
            ListViewGroup group = Find<ListView>().Groups["SYS"];
            File.WriteAllText("bad.txt", "OPT MAYBE:Broken\r\nEND\r\n");
            Assert.Throws<SyntaxErrorException>(() => form.LoadOptions(group, "bad.txt"));
            // Every id of the SYS file is listed already.
            Assert.Throws<ArgumentException>(() => form.LoadOptions(group, "SYS/OPTIONS.txt"));
        }

        [Fact]
        public void StartBuildsTheImageWithoutUncheckedPackages()
        {
            Click(1);

            Assert.Equal("Done", Status);
            // OS.bat's "set KITCHEN_FLAGS=LANG=0409" splits at the first '=', as cmd does.
            Assert.Equal("LANG=0409", Environment.GetEnvironmentVariable("KITCHEN_FLAGS"));
            // Ordinal order puts the dot-prefixed folders first, because '.' comes before every
            // letter.
            Assert.Equal(new[] { ".ROM", ".VM", "base.txt", "clock.dll", "default.hv", "device.txt", "initflashfiles.dat", "packages.sof", "user.hv" },
                Directory.GetFileSystemEntries("temp/dump").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.True(File.Exists("temp/dump/clock.dll/S000") && File.Exists("temp/dump/.ROM/nk.txt") && File.Exists("temp/dump/.VM/vm.txt"));
            // The kitchen's order (the unchecked package dropped), then the OEM package's .dsm.
            byte[] sof = File.ReadAllBytes("temp/dump/packages.sof");
            // packages.sof holds 16-byte GUID records, so the count is length / 16; any partial
            // tail would be ignored.
            Assert.Equal(new[] { Xip, Base, Oem },
                Enumerable.Range(0, sof.Length / 16).Select(i => new Guid(sof.Skip(16 * i).Take(16).ToArray()).ToString()));
            byte[] dat = File.ReadAllBytes("temp/dump/initflashfiles.dat");
            Assert.Equal((byte)'D', dat[0]);
            // The file is decoded as UTF-16 little-endian, and the device text must match its end.
            Assert.EndsWith(File.ReadAllText("OEM/Device/initflashfiles.txt"), Encoding.Unicode.GetString(dat));
            string user = File.ReadAllText("temp/dump/user.hv"), other = File.ReadAllText("temp/dump/default.hv");
            // Dropping "\r" makes the check independent of the line ending that WriteAllLines
            // uses.
            Assert.Equal("[HKEY_CURRENT_USER\\ControlPanel\\Kitchen]\n\"Theme\"=\"Default\"\n", user.Replace("\r", ""));
            Assert.Contains("[HKEY_LOCAL_MACHINE\\XIP]", other);
            Assert.Contains("[HKEY_LOCAL_MACHINE\\Drivers\\Device]", other);
            Assert.Contains("\"Camera\"=dword:1", other);
            // rgucomp keeps IF blocks only when their variable is set.
            Assert.DoesNotContain("Unset", other);
            Assert.DoesNotContain("HKEY_CURRENT_USER", other);
            Assert.True(File.Exists("temp/boot.hv"));
            Assert.False(Directory.Exists("temp/packages") || Directory.Exists("temp/registry"));
        }

        [Fact]
        public void SecondClickCancelsTheBuild()
        {
            Click(2);

            Assert.Equal("Cancelled", Status);
            // After a cancel, the list must accept edits again.
            Assert.True(Find<ListView>().Enabled);
        }

        [Fact]
        public void BuildStopsOnBadOsBatOrPackage()
        {
            File.WriteAllText("SYS/OS.bat", "echo off\r\n");
            // An OS.bat with no set line is refused, while a missing one gives
            // FileNotFoundException.
            Assert.Throws<SyntaxErrorException>(() => CallPrivate("LoadEnvironmentVariables", "SYS/OS.bat"));
            File.Delete("SYS/OS.bat");
            Assert.Throws<FileNotFoundException>(() => CallPrivate("LoadEnvironmentVariables", "SYS/OS.bat"));

            // Assert.Throws<Exception> matches the exact type, so a subclass of Exception would
            // fail this test.
            Exception e = Assert.Throws<Exception>(() => CallPrivate("GetDeviceManifest", new DirectoryInfo("SYS/.ROM")));
            Assert.StartsWith("DSM file error in package", e.Message);
        }
    }
}
