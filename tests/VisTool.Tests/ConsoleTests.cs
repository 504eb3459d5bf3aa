/*
 * Drives the console program's ConsoleForm the way Main and a user would. The launch argument is
 * written to the registry before the form is built. Modal dialogs are answered by WinForms timers
 * that tick while the dialog's message loop runs, and protected or private members are reached
 * through reflection. Because tests share the engine's static state and the registry, Dispose
 * closes the console and every engine form, restores Console.Out, and moves the working folder
 * back to the test output folder. Other tests cover a map that never ends its header, the text box
 * writer across threads, and hot-key dispatch.
 */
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
        /// <summary>
        /// Ends with a slash so that relative demo paths such as ../../VisToolDemo can be appended
        /// by plain concatenation; Dispose also makes it the working folder again.
        /// </summary>
        static readonly string Output = Path.GetDirectoryName(typeof(ConsoleTests).Assembly.Location) + "/";
        /// <summary>
        /// Captured when the test object is built, so that any redirection made during a test is
        /// undone in Dispose.
        /// </summary>
        readonly TextWriter consoleOut = Console.Out;
        ConsoleForm console;
        /// <summary>
        /// Counts how many ticks found the map dialog shown, so tests can assert that it was asked
        /// exactly once.
        /// </summary>
        int dialogs;

        /// <summary>A console as Main makes it, after Main has written the arguments to the registry.</summary>
        ConsoleForm Start(string map)
        {
            // Created only if an earlier test has not already set it, so every console in the run
            // shares the same auto-reset handle.
            if (ConsoleForm.ProgramStarted == null)
                ConsoleForm.ProgramStarted = new EventWaitHandle(false, EventResetMode.AutoReset);
            // As Main's WriteGlobalArg stores the arguments: each followed by '$'.
            Registry.SetValue(ConsoleForm.GlobalRegistry, ConsoleForm.RegistryGlobalArgs, map + "$");
            // Kept in the field so Dispose can close it; the form is not shown here, and callers
            // call Show when they need OnLoad to run.
            return console = new ConsoleForm();
        }

        /// <summary>Answers the map dialog each time it shows: opens the map, or cancels when it is null.</summary>
        System.Windows.Forms.Timer AnswerMapDialog(string map)
        {
            // A WinForms timer ticks on the UI thread, so it keeps firing inside the modal
            // dialog's message loop and can find and click the dialog while the test is blocked on
            // it.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                // The dialog is matched by its title and visibility, so ticks before it appears or
                // after it closes do nothing.
                Form dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Please select a datamap" && f.Visible);
                if (dlg == null) return;
                dialogs++;
                // Fills the first combo box whose text is still empty with the map path.
                if (map != null) All(dlg).OfType<ComboBox>().First(c => c.Text == "").Text = map;
                // Single throws unless the dialog has exactly one button with that caption.
                All(dlg).OfType<Button>().Single(b => b.Text == (map == null ? "Cancel" : "Open")).PerformClick();
            };
            timer.Start();
            return timer;
        }

        static Control[] All(Control c)
        {
            // Recursive walk that returns every descendant depth first, each control before its
            // own children, so controls inside nested containers are found too.
            return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k))).ToArray();
        }

        public void Dispose()
        {
            // Closes and disposes the console only when the test left it alive; the cancel test
            // expects it to be disposed already.
            if (console != null && !console.IsDisposed) { console.Close(); console.Dispose(); }
            VisEngine.CloseAllForms();
            Console.SetOut(consoleOut);
            Directory.SetCurrentDirectory(Output);
        }

        [Fact]
        public void StartOpensTheMapsStartUpForm()
        {
            // Show triggers OnLoad, which runs the engine on the map passed as the launch
            // argument.
            Start(Path.GetFullPath(Output + "../../VisToolDemo/EHR_05/EHR.vism")).Show();
            // OnLoad ran the engine on the map: its StartUpForm is open and shown.
            Assert.Equal("Patient_List", VisEngine.startUpForm);
            // Single fails if the form list holds no open instance or more than one; null entries
            // are skipped.
            FormTemplate form = VisEngine.Forms["Patient_List"].Single(f => f != null && f.open);
            Assert.True(((Form)form.RowBundle.Instances[0].cmp.GuiInstance).Visible);
            Assert.NotEmpty(form.Templates["txtPatient"].RowBundle.Instances);
        }

        [Fact]
        public void MapChosenInTheDialogIsRefreshedWithoutAskingAndOneWindowStays()
        {
            string map = Path.GetFullPath(Output + "../../VisToolDemo/EHR_05/EHR.vism");
            // The using block stops and disposes the timer once both clicks have returned, so it
            // cannot answer dialogs in later tests.
            using (AnswerMapDialog(map))
            {
                Start("").Show();
                // The Refresh button's Click, which the hot key raises too.
                Button refresh = console.Controls.OfType<Button>().Single();
                MethodInfo click = typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
                click.Invoke(refresh, new object[] { EventArgs.Empty });
                // A second Refresh checks that the map chosen the first time is reused without
                // asking again.
                click.Invoke(refresh, new object[] { EventArgs.Empty });
            }
            // Asked once: the chosen map is kept as the launch's argument. Each Refresh closes the
            // forms it opened before.
            Assert.Equal(1, dialogs);
            // The stored argument has the same map-then-'$' form that Start writes.
            Assert.Equal(map + "$", Registry.GetValue(ConsoleForm.GlobalRegistry, ConsoleForm.RegistryGlobalArgs, null));
            Assert.Single(Application.OpenForms.OfType<VisForm.VisWinForm>(), f => f.Visible);
            // The note written at the start, before the first run, stays in the debug window.
            Assert.Contains("Hot key F9 not registered", console.Controls.OfType<TextBox>().Single().Text);
        }

        [Fact]
        public void CancelInTheMapDialogClosesTheConsole()
        {
            using (AnswerMapDialog(null))
                Start("").Show();
            // Processes pending window messages so the console's closing has taken effect before
            // IsDisposed is read.
            Application.DoEvents();
            Assert.Equal(1, dialogs);
            Assert.True(console.IsDisposed);
        }

        [Fact]
        public void MapWithoutSeparatorLineEndsReading()
        {
            // A unique temp name keeps runs from colliding; the map has a StartUpForm and a Table
            // line but no "--" separator line.
            string map = Path.Combine(Path.GetTempPath(), "vistool-" + Guid.NewGuid().ToString("N") + ".vism");
            File.WriteAllText(map, "StartUpForm: Main\nTable: Patient\n");
            try
            {
                ErrorLog.Errors.Clear();
                // Reading runs on a background thread so that a reader which never ends cannot
                // hang the test run; Join with a 20-second limit turns that into a failure.
                Thread read = new Thread(() => Parser.OpenMapFile(map)) { IsBackground = true };
                read.Start();
                Assert.True(read.Join(20000), "reading a map with no \"--\" line does not end");
                // Besides ending, the reader must log at least one error for the incomplete map.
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
                // Used only through TextWriter: a string Write, a char WriteLine and a write from
                // another thread.
                TextWriter w = new TextBoxWriter(box);
                w.Write("Map ");
                w.WriteLine('x');
                Thread other = new Thread(() => w.Write("from another thread"));
                other.Start();
                // Join only waits for the write call to return, not for the text to appear in the
                // box.
                other.Join();
                // The other thread's text reaches the box through its message loop.
                for (int i = 0; i < 100 && !box.Text.EndsWith("thread"); i++) { Application.DoEvents(); Thread.Sleep(20); }
                // WriteLine ends with Environment.NewLine, so the box holds the three writes
                // joined in order.
                Assert.Equal("Map x" + Environment.NewLine + "from another thread", box.Text);
            }
        }

        [Fact]
        public void RefreshHotKeyChosenInTheDialogIsStoredAndReadAtTheNextStart()
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey("VisTool");
            // The current value, or null if there is none, is restored in finally so the user's
            // own setting survives the test.
            object saved = key.GetValue("RefreshKey");
            try
            {
                // With no stored value the console falls back to F9, as the next assertion shows.
                key.DeleteValue("RefreshKey", false);
                Start(Path.GetFullPath(Output + "../../VisToolDemo/EHR_05/EHR.vism"));
                Button refresh = console.Controls.OfType<Button>().Single();
                Assert.Equal("Refresh (F9)", refresh.Text);

                // Presses F7 in the hot-key dialog and OK, as a user would.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
                // Stops itself at the first tick that finds the dialog, so the key press is sent
                // only once.
                timer.Tick += delegate
                {
                    HotKeyMsg dlg = Application.OpenForms.OfType<HotKeyMsg>().FirstOrDefault();
                    if (dlg == null) return;
                    timer.Stop();
                    // Calls the protected OnKeyDown as the F7 press; setting DialogResult then
                    // closes the modal dialog as OK.
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(dlg, new object[] { new KeyEventArgs(Keys.F7) });
                    dlg.DialogResult = DialogResult.OK;
                };
                timer.Start();
                ToolStripMenuItem preference = (ToolStripMenuItem)console.MainMenuStrip.Items[0];
                // The assertions below rely on this click returning only after the timer has
                // answered the hot-key dialog.
                preference.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Refresh Hotkey").PerformClick();
                timer.Dispose();

                // The key is stored under its Keys name, and the button caption changes at once.
                Assert.Equal("F7", Registry.GetValue(ConsoleForm.GlobalRegistry, "RefreshKey", null));
                Assert.Equal("Refresh (F7)", refresh.Text);
                console.Close();
                console.Dispose();
                // A new console that is never shown reads the stored key when it is constructed.
                Start(Path.GetFullPath(Output + "../../VisToolDemo/EHR_05/EHR.vism"));
                Assert.Equal("Refresh (F7)", console.Controls.OfType<Button>().Single().Text);
            }
            finally
            {
                // Deletes the value if there was none before; otherwise writes the saved value
                // back.
                if (saved == null) key.DeleteValue("RefreshKey", false); else key.SetValue("RefreshKey", saved);
            }
        }

        [Fact]
        public void HotKeyGoesOnlyToTheObjectThatRegisteredIt()
        {
            // What RegisterHotkey keeps where Windows registers the key: the id of each object's
            // key, in the table all objects share (Linux has no hot keys to register).
            FieldInfo id = typeof(SystemHotKey).GetField("hotkeyid", BindingFlags.NonPublic | BindingFlags.Instance);
            // A static dictionary shared by all SystemHotKey objects; the test adds its own ids
            // and removes them in finally so the shared table is left as found.
            var keyIDs = (System.Collections.Generic.Dictionary<uint, IntPtr>)typeof(SystemHotKey)
                .GetField("keyIDs", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            SystemHotKey refresh = new SystemHotKey(), close = new SystemHotKey();
            int refreshed = 0, closed = 0;
            refresh.OnHotkey += delegate { refreshed++; };
            close.OnHotkey += delegate { closed++; };
            try
            {
                // Ids are set by reflection instead of registering real keys, so the test also
                // runs where no hot key can be registered.
                id.SetValue(refresh, 0xC001u);
                id.SetValue(close, 0xC002u);
                keyIDs.Add(0xC001u, IntPtr.Zero);
                keyIDs.Add(0xC002u, IntPtr.Zero);
                // WM_HOTKEY of the close key: each message filter sees it, in the order they were added.
                Message m = Message.Create(IntPtr.Zero, 0x0312, (IntPtr)0xC002, IntPtr.Zero);
                // PreFilterMessage returns false for an id that is not its own, leaving the
                // message to the next filter, and true when it handles the message and raises
                // OnHotkey.
                Assert.False(refresh.PreFilterMessage(ref m));
                Assert.True(close.PreFilterMessage(ref m));
                Assert.Equal(0, refreshed);
                Assert.Equal(1, closed);
            }
            finally
            {
                keyIDs.Remove(0xC001u);
                keyIDs.Remove(0xC002u);
                // Both objects are removed as application message filters so they see no messages
                // after this test.
                Application.RemoveMessageFilter(refresh);
                Application.RemoveMessageFilter(close);
            }
        }
    }
}
