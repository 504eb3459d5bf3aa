using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using VisTool;
using VisTool.UserConsole;
using Xunit;

namespace VisTool.Tests
{
    /// <summary>
    /// The console program (VisTool.exe): its start path, its debug window and its hot-key settings.
    /// </summary>
    [Collection("Engine")]
    public class ConsoleTests : IDisposable
    {
        static readonly string Output = Path.GetDirectoryName(typeof(ConsoleTests).Assembly.Location) + "/";
        readonly TextWriter consoleOut = Console.Out;
        ConsoleForm console;

        /// <summary>A console as Main makes it, after Main has written the arguments to the registry.</summary>
        ConsoleForm Start(string map)
        {
            if (ConsoleForm.ProgramStarted == null)
                ConsoleForm.ProgramStarted = new EventWaitHandle(false, EventResetMode.AutoReset);
            // As Main's WriteGlobalArg stores the arguments: each followed by '$'.
            Registry.SetValue(ConsoleForm.GlobalRegistry, ConsoleForm.RegistryGlobalArgs, map + "$");
            return console = new ConsoleForm();
        }

        public void Dispose()
        {
            if (console != null) { console.Close(); console.Dispose(); }
            VisEngine.CloseAllForms();
            Console.SetOut(consoleOut);
            Directory.SetCurrentDirectory(Output);
        }

        [Fact]
        public void StartOpensTheMapsStartUpForm()
        {
            Start(Path.GetFullPath(Output + "../../VisToolDemo/EHR_05/EHR.vism")).Show();
            // OnLoad ran the engine on the map: its StartUpForm is open and shown.
            Assert.Equal("Patient_List", VisEngine.startUpForm);
            FormTemplate form = VisEngine.Forms["Patient_List"].Single(f => f != null && f.open);
            Assert.True(((Form)form.RowBundle.Instances[0].cmp.GuiInstance).Visible);
            Assert.NotEmpty(form.Templates["txtPatient"].RowBundle.Instances);
        }

        [Fact]
        public void MapWithoutSeparatorLineEndsReading()
        {
            string map = Path.Combine(Path.GetTempPath(), "vistool-" + Guid.NewGuid().ToString("N") + ".vism");
            File.WriteAllText(map, "StartUpForm: Main\nTable: Patient\n");
            try
            {
                ErrorLog.Errors.Clear();
                Thread read = new Thread(() => Parser.OpenMapFile(map)) { IsBackground = true };
                read.Start();
                Assert.True(read.Join(20000), "reading a map with no \"--\" line does not end");
                Assert.NotEmpty(ErrorLog.Errors);
            }
            finally { File.Delete(map); }
        }

        [Fact]
        public void TextBoxWriterAppendsWhatIsWrittenFromAnyThread()
        {
            using (Form f = new Form())
            {
                TextBox box = new TextBox { Multiline = true };
                f.Controls.Add(box);
                f.Show();
                TextWriter w = new TextBoxWriter(box);
                w.Write("Map ");
                w.WriteLine('x');
                Thread other = new Thread(() => w.Write("from another thread"));
                other.Start();
                other.Join();
                // The other thread's text reaches the box through its message loop.
                for (int i = 0; i < 100 && !box.Text.EndsWith("thread"); i++) { Application.DoEvents(); Thread.Sleep(20); }
                Assert.Equal("Map x" + Environment.NewLine + "from another thread", box.Text);
            }
        }

        [Fact]
        public void RefreshHotKeyChosenInTheDialogIsStoredAndReadAtTheNextStart()
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey("VisTool");
            object saved = key.GetValue("RefreshKey");
            try
            {
                key.DeleteValue("RefreshKey", false);
                Start(Path.GetFullPath(Output + "../../VisToolDemo/EHR_05/EHR.vism"));
                Button refresh = console.Controls.OfType<Button>().Single();
                Assert.Equal("Refresh (F9)", refresh.Text);

                // Presses F7 in the hot-key dialog and OK, as a user would.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += delegate
                {
                    HotKeyMsg dlg = Application.OpenForms.OfType<HotKeyMsg>().FirstOrDefault();
                    if (dlg == null) return;
                    timer.Stop();
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(dlg, new object[] { new KeyEventArgs(Keys.F7) });
                    dlg.DialogResult = DialogResult.OK;
                };
                timer.Start();
                ToolStripMenuItem preference = (ToolStripMenuItem)console.MainMenuStrip.Items[0];
                preference.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Refresh Hotkey").PerformClick();
                timer.Dispose();

                Assert.Equal("F7", Registry.GetValue(ConsoleForm.GlobalRegistry, "RefreshKey", null));
                Assert.Equal("Refresh (F7)", refresh.Text);
                console.Close();
                console.Dispose();
                Start(Path.GetFullPath(Output + "../../VisToolDemo/EHR_05/EHR.vism"));
                Assert.Equal("Refresh (F7)", console.Controls.OfType<Button>().Single().Text);
            }
            finally
            {
                if (saved == null) key.DeleteValue("RefreshKey", false); else key.SetValue("RefreshKey", saved);
            }
        }
    }
}
