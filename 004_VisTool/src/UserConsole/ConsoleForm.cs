/*
 * Runs a single-instance console for VisTool. It loads a .vism datamap, opens its start-up form
 * through VisEngine, and sits in the notification area when not in use. Main saves the launch
 * arguments under HKCU\VisTool and then checks a named event. A later launch only signals that
 * event and brings existing windows forward. The running copy's wait callback then calls
 * RunVisEngine, which reads the arguments back from the registry, so the registry value is how a
 * new map reaches the running copy. Window size, the debug-window choice and both global hotkeys
 * are also kept in the registry, and Console output is sent to the debug text box.
 */
using System;
using System.IO;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Diagnostics;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using Microsoft.Win32;

using VisTool;

using System.Threading;

namespace VisTool.UserConsole
{
    public class ConsoleForm : System.Windows.Forms.Form
    {
        NotifyIcon nIcon = null;
        ContextMenu cm = null;
        /// <summary>
        /// Arguments last read back from the registry by RunVisEngine; only the first entry is
        /// used, and only when it names a .vism file.
        /// </summary>
        public string[] args;

        #region Registry Key Name
        /// <summary>
        /// Full key path including the hive name, the form that Registry.GetValue and SetValue
        /// take; every setting below is a value name under this key.
        /// </summary>
        public const string GlobalRegistry = @"HKEY_CURRENT_USER\VisTool\";
        public const string RegistryGlobalArgs = "GlobalARGs";
        const string RegistrySize = "ConsoleSize";
        /// <summary>
        /// Joined to a menu item's Name to form its value name, e.g.
        /// "menu_showDebugWindowToolStripMenuItem".
        /// </summary>
        const string prefixRegistryMenu = "menu_";

        #region Global Hot Key
        const string RegistryRefreshKey = "RefreshKey";
        const string RegistryCloseKey = "CloseKey";
        #endregion

        #endregion

        /// <summary>
        /// Named event created in Main before the form; the constructor waits on it so each later
        /// launch can trigger a reload.
        /// </summary>
        public static EventWaitHandle ProgramStarted;
        private MenuItem itemRefresh;
        private MenuItem itemClose;

        public SystemHotKey hotKeyRefresh, hotKeyClose;
        private Button btnRefresh;
        private MenuStrip menu;
        private ToolStripMenuItem preferenceToolStripMenuItem;
        private ToolStripMenuItem showDebugWindowToolStripMenuItem;
        TextBox txtDebug;
        private ToolStripMenuItem hotkeyToolStripMenuItem;
        private ToolStripMenuItem closeHotkeyToolStripMenuItem;

        #region Class Fork (Another Way)

        #region Class Process

        [DllImport("User32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Puts a "$" after each argument, e.g. {"a.vism", "-x"} gives "a.vism$-x$"; null gives "",
        /// which ReadGlobalArg turns back into an empty array.
        /// </summary>
        private static string WriteGlobalArg(string[] args)
        {
            string value = "";
            if (args != null)
            {
                foreach (string item in args)
                {
                    value += item + "$";
                }
            }
            return value;
        }

        /// <summary>
        /// Reverses WriteGlobalArg: "a.vism$-x$" splits into {"a.vism", "-x"}, and the trailing
        /// separator adds no entry because empty entries are dropped.
        /// </summary>
        string[] ReadGlobalArg(string arg)
        {
            if (String.IsNullOrEmpty(arg)) return new string[] { };
            return arg.Split(new char[] { '$' }, StringSplitOptions.RemoveEmptyEntries);
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Create VisTool Registry Key in Current User
            if (Registry.CurrentUser.OpenSubKey("VisTool") == null)
                Registry.CurrentUser.CreateSubKey("VisTool", RegistryKeyPermissionCheck.ReadWriteSubTree);
            // Written before the single-instance check so that, when a copy is already running,
            // these are the arguments it reads once signalled.
            Registry.SetValue(GlobalRegistry, RegistryGlobalArgs, WriteGlobalArg(args));


            bool createdNew;
            // The named event is shared by every launch in the user session; createdNew is false when
            // it already exists, meaning another copy is running. AutoReset lets each Set wake
            // exactly one wait in the running copy.
            ProgramStarted = new EventWaitHandle(false, EventResetMode.AutoReset, "VisToolStartEvent", out createdNew);
            if (!createdNew)
            {
                // Wakes the running copy, whose callback calls RunVisEngine with the arguments
                // just written; this copy then ends without a form.
                ProgramStarted.Set();

                // Waits 200 ms, then brings forward each same-named process that has a main
                // window; this copy has none yet, so only running copies match.
                Thread.Sleep(200);
                Process[] process = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);

                foreach (Process p in process)
                {
                    if (p.MainWindowHandle != System.IntPtr.Zero)
                    {
                        SetForegroundWindow(p.MainWindowHandle);
                    }
                }
            }
            else
            {
                Application.SetCompatibleTextRenderingDefault(true);
                Application.EnableVisualStyles();

                Application.Run(new ConsoleForm());
            }
        }

        #endregion

        #endregion

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// InitializeComponent must create txtDebug and the menu items before they are used below.
        /// The hotkey objects must exist before RegisterRefreshKey and RegisterCloseKey, whose use
        /// of this.Handle creates the window handle.
        /// </summary>
        public ConsoleForm()
        {
            InitializeComponent();



            // Timeout -1 waits forever, and executeOnlyOnce false keeps the wait armed, so
            // OnProgramStarted runs on a pool thread after every Set.
            ThreadPool.RegisterWaitForSingleObject(ProgramStarted, OnProgramStarted, null, -1, false);
            Console.SetOut(new TextBoxWriter(txtDebug));

            #region Previous Checked
            try
            {
                // OnClosed saves the check as "True" or "False" text, which bool.Parse reads back.
                // When the value is absent, the default false applies, and the form starts
                // minimized and off the taskbar.
                var result = bool.Parse(Registry.GetValue(GlobalRegistry, prefixRegistryMenu + showDebugWindowToolStripMenuItem.Name, false).ToString());
                txtDebug.Visible = showDebugWindowToolStripMenuItem.Checked = result;
                if (!showDebugWindowToolStripMenuItem.Checked)
                {
                    WindowState = FormWindowState.Minimized;
                    ShowInTaskbar = false;
                }
            }
            catch
            { }

            try
            {
                string size = "";
                size = Registry.GetValue(GlobalRegistry, RegistrySize, "").ToString();
                // Reads text written by ConsoleForm_ResizeEnd, e.g. "640,480" gives width 640 and
                // height 480; a parse failure is swallowed, and the designer size stays.
                if (!String.IsNullOrEmpty(size) && Regex.IsMatch(size, @"\d+,\d+"))
                {
                    int width = int.Parse(size.Split(',')[0]);
                    int height = int.Parse(size.Split(',')[1]);
                    Size = new System.Drawing.Size(width, height);
                }
            }
            catch
            { }
            #endregion


            nIcon = new NotifyIcon();
            nIcon.Visible = true;

            // Load VisIcon
            try
            {
                // A failure to load the embedded icon is only reported in a message box, and
                // startup goes on.
                Stream iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("VisTool.VisIcon.ico");
                nIcon.Icon = new System.Drawing.Icon(iconStream);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
            // Restores the form from the tray; OnDeactivate hides it again on losing focus unless
            // the debug window is on.
            nIcon.DoubleClick += delegate(object c, EventArgs e)
            {
                ShowInTaskbar = true;
                this.Show();
            };

            // Create Context Menu
            cm = new ContextMenu();

            // Menu For Close
            itemClose = new MenuItem();
            itemClose.Click += delegate(object c, EventArgs e)
            {
                Close();
            };
            cm.MenuItems.Add(itemClose);

            // Menu For Refresh
            itemRefresh = new MenuItem();
            // Both hotkeys are released and registered again from the stored values, which also
            // refreshes their captions, before the map reloads.
            itemRefresh.Click += delegate(object c, EventArgs e)
            {
                hotKeyRefresh.UnregisterHotkey();
                hotKeyClose.UnregisterHotkey();

                RegisterCloseKey(Registry.GetValue(GlobalRegistry, RegistryCloseKey, Keys.F4).ToString());
                RegisterRefreshKey(Registry.GetValue(GlobalRegistry, RegistryRefreshKey, Keys.F9).ToString());

                RunVisEngine();
            };
            cm.MenuItems.Add(itemRefresh);

            nIcon.ContextMenu = cm;



            // Create hotkey
            hotKeyRefresh = new SystemHotKey();
            hotKeyClose = new SystemHotKey();

            // A refresh hotkey press acts like the Refresh button; the close hotkey closes the
            // main form and so the application.
            hotKeyRefresh.OnHotkey += delegate(int hotKeyID)
                {
                    btnRefresh_Click(null, null);
                };
            hotKeyClose.OnHotkey += delegate(int hotKeyID)
                {
                    Close();
                };

            RegisterRefreshKey(Registry.GetValue(GlobalRegistry, RegistryRefreshKey, Keys.F9).ToString());
            RegisterCloseKey(Registry.GetValue(GlobalRegistry, RegistryCloseKey, Keys.F4).ToString());
        }

        /// <summary>
        /// Runs the first map once the form is loaded; a cancelled dialog here closes the form
        /// through RunVisEngine's deferred BeginInvoke.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            RunVisEngine();
        }



        #region Register For Hotkey
        private void hotKey_OnHotkey(int HotKeyID)
        {
            btnRefresh_Click(null, null);
        }
        #endregion




        private void btnRefresh_Click(object sender, EventArgs e)
        {
            RunVisEngine();
        }



        #region VisEngine Core
        /// <summary>
        /// Run VisEngine.
        /// </summary>
        public void RunVisEngine()
        {
            // Reads the arguments from the registry rather than Main's copy, so a map passed to a
            // later launch, or chosen in an earlier dialog, is what runs now.
            args = ReadGlobalArg(Registry.GetValue(GlobalRegistry, RegistryGlobalArgs, "").ToString());
            string map = null;
            if (args != null && args.Length > 0)
            {
                // The path is made absolute against the current folder, e.g. "maps\a.vism" from
                // C:\work becomes C:\work\maps\a.vism.
                if (args[0].Trim().EndsWith(".vism")) // only a datamap file is accepted
                {
                    map = Path.GetFullPath(args[0].Trim());
                }
            }

            // Both a missing argument and a named file that does not exist lead to the dialog;
            // only the second also shows a not-found message.
            if (map == null || !File.Exists(map))
            {
                //Popup open file dialog if datamap file is not exists
                if (map != null)
                {
                    MessageBox.Show(map + " not found", "Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Filter = "VisTool DataMap File|*.vism";
                dlg.Title = "Please select a datamap";
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    map = dlg.FileName;

                }
                else
                {
                    //if user click cancel, close application (once OnLoad has shown the form)
                    BeginInvoke(new MethodInvoker(Close));
                    return;
                }
            }

            // Kept as a launch stores its arguments, with the full path: the next Refresh runs
            // this map again, also after opening it has changed the working folder.
            Registry.SetValue(GlobalRegistry, RegistryGlobalArgs, WriteGlobalArg(new string[] { map }));
            // The application runs afresh: the forms it opened before are closed first.
            VisEngine.CloseAllForms();

            try
            {
                Parser.OpenMapFile(map);
                // An empty ApplicationDirectory counts as a failed parse. As with an exception,
                // the form is shown with the debug window on, so the Console output can be read,
                // and no start-up form opens.
                if (VisEngine.ApplicationDirectory == "")
                {
                    MessageBox.Show("Datamap file is not correctly parsed", "VisTool.exe", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    showDebugWindowToolStripMenuItem.Checked = true;
                    txtDebug.Visible = true;

                    Show();
                    return;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString(), "VisTool.exe", MessageBoxButtons.OK, MessageBoxIcon.Error);
                showDebugWindowToolStripMenuItem.Checked = true;
                txtDebug.Visible = true;

                Show();
                return;
            }

            int status;
            VisEngine.OpenForm(VisEngine.startUpForm, null, out status);
        }
        #endregion

        #region Event
        /// <summary>
        /// Runs on a pool thread; Invoke re-enters on the UI thread and blocks until RunVisEngine
        /// finishes there. The timeout flag stays false because the wait has no limit.
        /// </summary>
        private void OnProgramStarted(object state, bool timeout)
        {
            if (this.InvokeRequired)
                this.Invoke(new WaitOrTimerCallback(OnProgramStarted), state, timeout);
            else
            {
                RunVisEngine();
            }
        }

        /// <summary>
        /// With the debug window off, the form acts as a tray popup: losing focus hides it and
        /// removes it from the taskbar.
        /// </summary>
        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            if (!showDebugWindowToolStripMenuItem.Checked)
            {
                this.Hide();
                ShowInTaskbar = false;
            }
        }

        /// <summary>
        /// Saves the debug-window check under the menu_ prefix so the constructor can restore it,
        /// and disposes the tray icon.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            hotKeyClose.UnregisterHotkey();
            nIcon.Dispose();
            nIcon = null;
            Registry.SetValue(GlobalRegistry, prefixRegistryMenu + showDebugWindowToolStripMenuItem.Name, showDebugWindowToolStripMenuItem.Checked);
        }

        /// <summary>
        /// The item has no CheckOnClick, so the check is flipped here; the state is saved only when
        /// the form closes.
        /// </summary>
        private void showDebugWindowToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem selected = (sender as ToolStripMenuItem);
            selected.Checked = !selected.Checked;
            txtDebug.Visible = selected.Checked;
        }
        #endregion

        /// <summary>
        /// Saved as "width,height", the format the constructor's pattern expects.
        /// </summary>
        private void ConsoleForm_ResizeEnd(object sender, EventArgs e)
        {
            Registry.SetValue(GlobalRegistry, RegistrySize, Size.Width.ToString() + "," + Size.Height.ToString());
        }

        /// <summary>
        /// An empty code falls back to "F9"; otherwise it must be a Keys member name, or Enum.Parse
        /// throws. The caption follows, e.g. "F9" gives "Refresh (F9)" on the button and tray item.
        /// </summary>
        private void RegisterRefreshKey(string keyCode)
        {
            string code = keyCode;
            if (string.IsNullOrEmpty(code))
            {
                code = Keys.F9.ToString();
            }
            hotKeyRefresh.RegisterHotkey((Keys)Enum.Parse(typeof(Keys), code), this.Handle, 0);
            this.btnRefresh.Text = this.itemRefresh.Text = "Refresh (" + code + ")";
        }

        /// <summary>
        /// Works like RegisterRefreshKey, with "F4" as fallback; only the tray Close item shows the
        /// key.
        /// </summary>
        private void RegisterCloseKey(string keyCode)
        {
            string code = keyCode;
            if (string.IsNullOrEmpty(code))
            {
                code = Keys.F4.ToString();
            }
            hotKeyClose.RegisterHotkey((Keys)Enum.Parse(typeof(Keys), code), this.Handle, 0);
            this.itemClose.Text = "Close" + " (" + code + ")";
        }


        /// <summary>
        /// ResetGlobalKeys released both hotkeys, so both are registered again: refresh with the
        /// new key, close with its stored one.
        /// </summary>
        private void hotkeyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string result = ResetGlobalKeys(RegistryRefreshKey, Keys.F9.ToString());
            RegisterRefreshKey(result);
            RegisterCloseKey(Registry.GetValue(GlobalRegistry, RegistryCloseKey, Keys.F4).ToString());
        }

        private void closeHotkeyToolStripMenuItem_Click(object sender, EventArgs e)
        {

            string result = ResetGlobalKeys(RegistryCloseKey, Keys.F4.ToString());
            RegisterRefreshKey(Registry.GetValue(GlobalRegistry, RegistryRefreshKey, Keys.F9).ToString());
            RegisterCloseKey(result);
        }

        /// <summary>
        /// Releases both hotkeys, shows HotKeyMsg modally and stores KeyInput. If KeyInput is null,
        /// SetValue throws, the error is dropped, and the caller falls back to the default key.
        /// </summary>
        private string ResetGlobalKeys(string subRegistry, string defaultKeyCode)
        {
            hotKeyClose.UnregisterHotkey();
            hotKeyRefresh.UnregisterHotkey();

            HotKeyMsg msg = new HotKeyMsg(this, subRegistry, defaultKeyCode);
            msg.ShowDialog();

            try
            {
                Registry.SetValue(GlobalRegistry, subRegistry, msg.KeyInput);
            }
            catch
            { }
            return msg.KeyInput;
        }

        private void txtDebug_DoubleClick(object sender, EventArgs e)
        {
            txtDebug.Text = "";
        }

        #region Component Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// txtDebug is anchored on all sides, so it grows with the form whose size ResizeEnd saves;
        /// RegisterRefreshKey replaces the button's "Refresh (F9)" text.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnRefresh = new System.Windows.Forms.Button();
            this.menu = new System.Windows.Forms.MenuStrip();
            this.preferenceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showDebugWindowToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.hotkeyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.closeHotkeyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.txtDebug = new System.Windows.Forms.TextBox();
            this.menu.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnRefresh
            // 
            this.btnRefresh.Location = new System.Drawing.Point(12, 38);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(106, 23);
            this.btnRefresh.TabIndex = 0;
            this.btnRefresh.Text = "Refresh (F9)";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // menu
            // 
            this.menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.preferenceToolStripMenuItem});
            this.menu.Location = new System.Drawing.Point(0, 0);
            this.menu.Name = "menu";
            this.menu.Size = new System.Drawing.Size(415, 24);
            this.menu.TabIndex = 1;
            this.menu.Text = "menuStrip1";
            // 
            // preferenceToolStripMenuItem
            // 
            this.preferenceToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showDebugWindowToolStripMenuItem,
            this.hotkeyToolStripMenuItem,
            this.closeHotkeyToolStripMenuItem});
            this.preferenceToolStripMenuItem.Name = "preferenceToolStripMenuItem";
            this.preferenceToolStripMenuItem.Size = new System.Drawing.Size(72, 20);
            this.preferenceToolStripMenuItem.Text = "Preference";
            // 
            // showDebugWindowToolStripMenuItem
            // 
            this.showDebugWindowToolStripMenuItem.Name = "showDebugWindowToolStripMenuItem";
            this.showDebugWindowToolStripMenuItem.Size = new System.Drawing.Size(186, 22);
            this.showDebugWindowToolStripMenuItem.Text = "Show Debug Window";
            this.showDebugWindowToolStripMenuItem.Click += new System.EventHandler(this.showDebugWindowToolStripMenuItem_Click);
            // 
            // hotkeyToolStripMenuItem
            // 
            this.hotkeyToolStripMenuItem.Name = "hotkeyToolStripMenuItem";
            this.hotkeyToolStripMenuItem.Size = new System.Drawing.Size(186, 22);
            this.hotkeyToolStripMenuItem.Text = "Refresh Hotkey";
            this.hotkeyToolStripMenuItem.Click += new System.EventHandler(this.hotkeyToolStripMenuItem_Click);
            // 
            // closeHotkeyToolStripMenuItem
            // 
            this.closeHotkeyToolStripMenuItem.Name = "closeHotkeyToolStripMenuItem";
            this.closeHotkeyToolStripMenuItem.Size = new System.Drawing.Size(186, 22);
            this.closeHotkeyToolStripMenuItem.Text = "Close Hotkey";
            this.closeHotkeyToolStripMenuItem.Click += new System.EventHandler(this.closeHotkeyToolStripMenuItem_Click);
            // 
            // txtDebug
            // 
            this.txtDebug.AcceptsReturn = true;
            this.txtDebug.AcceptsTab = true;
            this.txtDebug.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtDebug.Font = new System.Drawing.Font("Tahoma", 10F);
            this.txtDebug.Location = new System.Drawing.Point(13, 68);
            this.txtDebug.Multiline = true;
            this.txtDebug.Name = "txtDebug";
            this.txtDebug.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtDebug.Size = new System.Drawing.Size(390, 127);
            this.txtDebug.TabIndex = 2;
            this.txtDebug.DoubleClick += new System.EventHandler(this.txtDebug_DoubleClick);
            // 
            // ConsoleForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(415, 207);
            this.Controls.Add(this.txtDebug);
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.menu);
            this.MainMenuStrip = this.menu;
            this.Name = "ConsoleForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "VisTool Engine";
            this.ResizeEnd += new System.EventHandler(this.ConsoleForm_ResizeEnd);
            this.menu.ResumeLayout(false);
            this.menu.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
