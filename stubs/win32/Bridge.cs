/*
 * Stand-in for the Windows system libraries (user32, kernel32, gdi32, winmm) under Mono: the
 * managed side. libwin32standin.so loads this assembly and calls Bridge.Start once; every entry
 * point of the native library then lands in Dispatch with its id and raw arguments. This file
 * answers the window, keyboard and module calls; RichEdit.cs, Layout.cs and Sound.cs the rest.
 * Start also patches Mono's RichTextBox where it behaves otherwise than the rich-edit control,
 * and its menus where they behave otherwise than on Windows (MonoFixes.cs); the program's first
 * rich-edit window loads the bridge (LoadLibrary of msftedit.dll), so that happens before any RTF
 * passes through a box.
 * The low-level keyboard hook is fed from a message filter that sees this process's key messages;
 * the same filter turns the Menu key (on release) and Shift+F10 into WM_CONTEXTMENU for the focused
 * control, and Alt pressed and released alone and F10 into the system-menu request for its
 * window, as Windows does; Mono's keyboard map gets VK_APPS for the Menu key, which it lacks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace StandIn
{
    public static partial class Bridge
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr Handler(int fn, IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e, IntPtr f);
        delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
        static readonly Handler handler = Dispatch;
        static readonly List<KeyValuePair<IntPtr, HookProc>> hooks = new List<KeyValuePair<IntPtr, HookProc>>();
        static readonly bool[] down = new bool[256];
        static int lastHook;
        static bool altAlone;
        static readonly Type xplat = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI");

        /// <summary>Called once by the native library; returns the dispatcher's function pointer.</summary>
        public static IntPtr Start()
        {
            Application.AddMessageFilter(new KeyFilter());
            MenuKey();
            try { MonoFixes.Apply(); }
            catch (Exception ex) { Console.Error.WriteLine("win32 stand-in: rich-edit fixes not applied: " + ex); }
            return Marshal.GetFunctionPointerForDelegate(handler);
        }

        static IntPtr Dispatch(int fn, IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e, IntPtr f)
        {
            try
            {
                switch (fn)
                {
                    case 1: case 2: return RichEditMessage(a, I(b), c, d, fn == 1);
                    case 3: return Bool(Post(a, I(b), c, d));
                    case 4: // SetWindowsHookEx: only WH_KEYBOARD_LL (13) has events to deliver
                    {
                        // Mono hands back the caller's own delegate for a pointer made from one.
                        Delegate proc = I(a) == 13 ? Marshal.GetDelegateForFunctionPointer(b, typeof(HookProc)) : null;
                        lock (hooks) hooks.Insert(0, new KeyValuePair<IntPtr, HookProc>(new IntPtr(++lastHook), proc as HookProc
                            ?? (proc == null ? null : (HookProc)((code, w, l) => (IntPtr)proc.DynamicInvoke(code, w, l)))));
                        return new IntPtr(lastHook);
                    }
                    case 5: lock (hooks) return Bool(hooks.RemoveAll(h => h.Key == a) > 0);
                    case 6: return CallHook(a, I(b), c, d);
                    case 7: return Foreground();
                    case 8:
                        for (Control child = Control.FromHandle(b); child != null; child = child.Parent)
                            if (child.Parent != null && child.Parent.Handle == a) return Bool(true);
                        return IntPtr.Zero;
                    case 9: return new IntPtr(KeyDown(I(a)) ? unchecked((short)0x8000) : 0);
                    case 10: case 11: return IntPtr.Zero; // LoadLibrary, GetProcAddress: no Windows modules here
                    case 12: return new IntPtr(0x400000); // GetModuleHandle
                    case 13: return new IntPtr(Layout.DeviceCaps(a, I(b)));
                    case 14: return new IntPtr(1); // SetGraphicsMode: the previous mode was GM_COMPATIBLE
                    case 15: Layout.Transform(a, b); return new IntPtr(1);
                    case 16: return new IntPtr(Sound.Mci(a == IntPtr.Zero ? "" : Utf8(a), b, I(c)));
                    case 17: return new IntPtr(Sound.GetVolume(b));
                    case 18: return new IntPtr(Sound.SetVolume((uint)(long)b));
                    case 19: return new IntPtr(Sound.Open(a, c, d, I(f)));
                    case 20: case 21: case 22: return new IntPtr(Sound.Header(a, b, fn));
                    case 23: case 24: case 25: return new IntPtr(Sound.Control(a, fn));
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("win32 stand-in: " + ex);
            }
            return IntPtr.Zero;
        }

        /// <summary>Mono reads the Menu key (keysym XK_Menu) as no key at all; Windows gives it VK_APPS.</summary>
        static void MenuKey()
        {
            const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic;
            Type x11 = xplat.Assembly.GetType("System.Windows.Forms.XplatUIX11"), keyboard = xplat.Assembly.GetType("System.Windows.Forms.X11Keyboard");
            object instance = x11.GetField("Keyboard", Static).GetValue(null);
            var code = (int)keyboard.GetMethod("XKeysymToKeycode", Static, null, new[] { typeof(IntPtr), typeof(int) }, null)
                .Invoke(null, new[] { x11.GetField("DisplayHandle", Static).GetValue(null), 0xFF67 });
            if (instance != null && code > 0) ((int[])keyboard.GetField("keyc2vkey", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(instance))[code] = 0x5D;
        }

        static bool Post(IntPtr hwnd, int msg, IntPtr w, IntPtr l)
        {
            Type kind = xplat.Assembly.GetType("System.Windows.Forms.Msg");
            return (bool)xplat.GetMethod("PostMessage", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null,
                new[] { typeof(IntPtr), kind, typeof(IntPtr), typeof(IntPtr) }, null).Invoke(null, new object[] { hwnd, Enum.ToObject(kind, msg), w, l });
        }

        static IntPtr Bool(bool value) { return new IntPtr(value ? 1 : 0); }

        /// <summary>An int argument: only the low 32 bits of its register are defined.</summary>
        internal static int I(IntPtr value) { return unchecked((int)(long)value); }

        /// <summary>
        /// The active top-level window, or without a window manager the one holding the focus; a
        /// menu drop-down counts as the window whose menu it belongs to, as on Windows.
        /// </summary>
        static IntPtr Foreground()
        {
            const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
            var active = (IntPtr)xplat.GetMethod("GetActive", Static).Invoke(null, null);
            Control focused = Control.FromHandle((IntPtr)xplat.GetMethod("GetFocus", Static).Invoke(null, null));
            Control top = focused == null ? null : focused.TopLevelControl ?? focused;
            for (var dropDown = top as ToolStripDropDown; dropDown != null && dropDown.OwnerItem != null; dropDown = top as ToolStripDropDown)
                top = dropDown.OwnerItem.Owner;
            Form form = Form.ActiveForm ?? (top == null ? null : top.FindForm());
            return active != IntPtr.Zero ? active : form != null ? form.Handle : IntPtr.Zero;
        }

        /// <summary>GetAsyncKeyState: keys seen going down and not yet up, and the modifiers Mono reports.</summary>
        static bool KeyDown(int key)
        {
            Keys modifiers = Control.ModifierKeys;
            return (key & 255) == key && down[key] || (key == 16 && (modifiers & Keys.Shift) != 0)
                || (key == 17 && (modifiers & Keys.Control) != 0) || (key == 18 && (modifiers & Keys.Alt) != 0);
        }

        /// <summary>Calls the hook after the given one (or the first one for zero); 0 when the chain ends.</summary>
        static IntPtr CallHook(IntPtr after, int code, IntPtr w, IntPtr l)
        {
            HookProc next = null;
            lock (hooks)
            {
                int index = after == IntPtr.Zero ? 0 : hooks.FindIndex(h => h.Key == after) + 1;
                if (index > 0 || after == IntPtr.Zero)
                    for (; index < hooks.Count && next == null; index++) next = hooks[index].Value;
            }
            return next == null ? IntPtr.Zero : next(code, w, l);
        }

        /// <summary>
        /// Hands each key message to the low-level keyboard hooks as a KBDLLHOOKSTRUCT (a non-zero
        /// answer swallows the key), then posts WM_CONTEXTMENU for the Menu key and Shift+F10; Alt
        /// alone (on release) and F10 post WM_SYSCOMMAND SC_KEYMENU to the top-level window first.
        /// </summary>
        sealed class KeyFilter : IMessageFilter
        {
            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg != 0x100 && m.Msg != 0x101 && m.Msg != 0x104 && m.Msg != 0x105) return false;
                int key = (int)(long)m.WParam & 255;
                bool up = m.Msg == 0x101 || m.Msg == 0x105;
                down[key] = !up;
                bool keyMenu = up && key == 18 && altAlone || !up && key == 0x79 && !KeyDown(16) && !KeyDown(17) && !KeyDown(18);
                if (!up) altAlone = key == 18;
                Control target = Control.FromHandle(m.HWnd);
                if (keyMenu && target != null) Post((target.TopLevelControl ?? target).Handle, 0x112, new IntPtr(0xF100), IntPtr.Zero);
                if (hooks.Count > 0 && Hook(m, key, up)) return true;
                if (up && key == 0x5D || !up && key == 0x79 && KeyDown(16))
                {
                    const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
                    var focus = (IntPtr)xplat.GetMethod("GetFocus", Static).Invoke(null, null);
                    if (focus != IntPtr.Zero) Post(focus, 0x7B, focus, new IntPtr(-1));
                }
                return false;
            }

            static bool Hook(Message m, int key, bool up)
            {
                IntPtr data = Marshal.AllocHGlobal(24);
                try
                {
                    Marshal.WriteInt32(data, key);
                    Marshal.WriteInt32(data, 4, (int)((long)m.LParam >> 16) & 255);
                    Marshal.WriteInt32(data, 8, (up ? 0x80 : 0) | ((Control.ModifierKeys & Keys.Alt) != 0 ? 0x20 : 0));
                    Marshal.WriteInt32(data, 12, Environment.TickCount);
                    Marshal.WriteInt64(data, 16, 0);
                    return CallHook(IntPtr.Zero, 0, new IntPtr(m.Msg), data) != IntPtr.Zero;
                }
                finally { Marshal.FreeHGlobal(data); }
            }
        }
    }
}
