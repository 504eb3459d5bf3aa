/*
 * Registers system-wide hot keys through user32 and turns their WM_HOTKEY messages into the
 * OnHotkey event. The constructor installs the instance as an application message filter, so
 * PreFilterMessage sees the thread's messages before they are dispatched. Registrations from every
 * instance are recorded in one static table of atom id to window handle. Each instance remembers
 * only its latest id, which is what UnregisterHotkey releases and what PreFilterMessage answers
 * to.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace VisTool
{
    public delegate void HotkeyEventHandler(int HotKeyID);
    public class SystemHotKey : IMessageFilter
    {
        public event HotkeyEventHandler OnHotkey;
        /// <summary>
        /// Shared by all instances, this maps each registered atom id to the window handle that
        /// Win32 needs again to unregister it.
        /// </summary>
        private static Dictionary<uint, IntPtr> keyIDs = new Dictionary<uint, IntPtr>();
        /// <summary>
        /// Each RegisterHotkey call overwrites this, so an instance that registers twice loses
        /// track of its first id here.
        /// </summary>
        private uint hotkeyid = 0;
        [DllImport("user32.dll")]
        public static extern uint RegisterHotKey(IntPtr hWnd, uint id, uint fsModifiers, uint vk);
        [DllImport("user32.dll")]
        public static extern uint UnregisterHotKey(IntPtr hWnd, uint id);
        [DllImport("kernel32.dll")]
        public static extern uint GlobalAddAtom(string lpString);
        [DllImport("kernel32.dll")]
        public static extern uint GlobalDeleteAtom(uint nAtom);
        public SystemHotKey()
        {
            Application.AddMessageFilter(this);
        }
        /// <summary>
        /// keyflags is passed as the modifier mask and Key as the virtual-key code; a nonzero
        /// RegisterHotKey result means success.
        /// </summary>
        public Int32 RegisterHotkey(Keys Key, IntPtr hWnd, Int32 keyflags)
        {
            // A fresh global atom gives each registration a unique id; the id is returned even
            // when registration fails, and its atom then stays allocated.
            //register global hot key
            try
            {
                hotkeyid = GlobalAddAtom(Guid.NewGuid().ToString());
                if (RegisterHotKey(hWnd,
                                   hotkeyid,
                                    (uint)keyflags,
                                    (uint)Key) != 0)
                {
                    
                    keyIDs.Add(hotkeyid,hWnd);
                }
                else
                {
                    MessageBox.Show(Key+" is registed by another application", "Registering "+Key+" failed", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            catch (Exception e)
            {
                // Without kernel32/user32 (Mono on Linux) the OS has no hot keys: the program
                // runs without them and says so on the console.
                if (e is EntryPointNotFoundException || e is DllNotFoundException)
                    Console.WriteLine("Hot key " + Key + " not registered: " + e.Message);
                else
                    MessageBox.Show("Registering "+Key+" as the Refresh key failed. It is being used by another application");
            }
            return (Int32)hotkeyid;
        }
        /// <summary>
        /// Releases every recorded registration, including those of other instances, and clears the
        /// table after the loop because removing entries inside foreach would invalidate the
        /// enumerator.
        /// </summary>
        protected bool UnregisterHotkeys()
        {
            try
            {
                foreach (KeyValuePair<uint, IntPtr> entry in keyIDs)
                {
                    UnregisterHotKey(entry.Value, entry.Key);
                    GlobalDeleteAtom(entry.Key);
                }
                keyIDs.Clear();
                return true;
            }
            catch
            {
                return false;
            }
        }
        public bool UnregisterHotkey()
        {
            try
            {
                // When this instance's id was never registered or was already released, nothing is
                // done and true is still returned.
                if (keyIDs.ContainsKey(hotkeyid))
                {
                    UnregisterHotKey(keyIDs[hotkeyid], hotkeyid);
                    GlobalDeleteAtom(hotkeyid);
                    keyIDs.Remove(hotkeyid);
                    // With hotkeyid zeroed, PreFilterMessage stops raising the event for this
                    // instance.
                    hotkeyid = 0;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        public bool PreFilterMessage(ref Message m)
        {
            // 0x0312 is WM_HOTKEY.
            if (m.Msg == 0x0312)
            {
                if (OnHotkey != null)
                {
                    // WParam carries the id passed to RegisterHotKey; only this instance's own
                    // registered id is handled, so the hotkeys of other instances pass through.
                    if ((uint)m.WParam.ToInt32() == hotkeyid && keyIDs.ContainsKey(hotkeyid))
                    {
                        OnHotkey(m.WParam.ToInt32());
                        // Returning true marks the message as handled so it is not dispatched
                        // further; all other messages pass through.
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
