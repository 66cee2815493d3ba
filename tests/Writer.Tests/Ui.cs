/*
 * Test helpers: runs a test body on its own STA thread with the settings folder in a fresh
 * temporary folder, opens a main window the way Program does, finds menu items by their English
 * captions and answers the modal dialogs a command opens.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using WriterApp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Writer.Tests
{
    internal static class Ui
    {
        /// <summary>
        /// Every test body runs on this one STA thread: under Mono, WindowsFormsSynchronizationContext
        /// posts (BackgroundWorker and WebClient completions) to the first thread that made a control.
        /// </summary>
        private static BlockingCollection<Action> bodies = StartUiThread();

        /// <summary>Dialog answers still waiting; a test's leftovers are dropped when it ends.</summary>
        private static readonly System.Collections.Generic.List<System.Windows.Forms.Timer> pending = new System.Collections.Generic.List<System.Windows.Forms.Timer>();

        private static BlockingCollection<Action> StartUiThread()
        {
            var queue = new BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (Action next in queue.GetConsumingEnumerable()) next(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return queue;
        }

        /// <summary>Runs body on the STA test thread with a fresh settings folder; rethrows its failure.</summary>
        internal static void Run(Action<string> body)
        {
            string folder = Path.Combine(Path.GetTempPath(), "writepad-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Exception failure = null;
            var done = new ManualResetEventSlim();
            bodies.Add(() =>
            {
                AppSettings.TestFolder = Path.Combine(folder, "settings");
                // The automatic update check at a window's start must never leave this machine.
                AppSettings settings = AppSettings.Load();
                settings.updateDirectory = "http://127.0.0.1:9/writepad/";
                settings.Save();
                try { body(folder); }
                catch (Exception ex) { failure = ex; }
                finally { foreach (var timer in pending.ToArray()) timer.Dispose(); pending.Clear(); foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) { if (form.MainMenuStrip != null) CloseMenus(form.MainMenuStrip.Items); Close(form); } Application.DoEvents(); done.Set(); }
            });
            if (!done.Wait(TimeSpan.FromMinutes(4)))
            {
                // The stuck thread is left behind; the tests after this one get a thread of their own.
                bodies = StartUiThread();
                string open = string.Join("; ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + " \"" + f.Text + "\" " + f.AccessibleDescription));
                throw new TimeoutException("The test body did not finish. Open: " + open);
            }
            if (failure != null) throw new Exception("Test body failed: " + failure.Message, failure);
        }

        /// <summary>
        /// Closes a window the test left open without the unsaved-changes prompt, the way an update
        /// closes it, so that its timers, keyboard hook and players stop, then disposes it.
        /// </summary>
        private static void Close(Form form)
        {
            try
            {
                if (form is WriterForm && !form.IsDisposed)
                {
                    form.GetType().GetField("closingForUpdate", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, true);
                    form.Close();
                }
            }
            catch (Exception) { }
            form.Dispose();
        }

        /// <summary>Closes the drop-downs a test left open, so that none paints into the next test.</summary>
        private static void CloseMenus(ToolStripItemCollection items)
        {
            foreach (ToolStripMenuItem item in items.OfType<ToolStripMenuItem>().Where(i => i.HasDropDownItems))
            {
                CloseMenus(item.DropDownItems);
                item.HideDropDown();
            }
        }

        /// <summary>A main window in English, shown and laid out, registered as Program does it.</summary>
        internal static WriterForm Window(string path = null, string language = "en")
        {
            var form = new WriterForm(path, language);
            Program.ShowDocument(form);
            Application.DoEvents();
            return form;
        }

        internal static AccessibleRichTextBox Editor(WriterForm form) { return Field<AccessibleRichTextBox>(form, "editor"); }

        internal static DocumentMeta Meta(WriterForm form) { return Field<DocumentMeta>(form, "meta"); }

        /// <summary>The window's last spoken announcement, as its status strip holds it.</summary>
        internal static string Spoken(WriterForm form) { return Field<Control>(form, "status").AccessibleName; }

        internal static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        internal static object Call(object target, string name, params object[] args)
        {
            var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .First(m => m.Name == name && m.GetParameters().Length == args.Length);
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>Finds a menu item by the start of its English caption on each level ("&amp;" and the shortcut suffix ignored).</summary>
        internal static ToolStripMenuItem Menu(WriterForm form, params string[] path)
        {
            ToolStripItemCollection items = Field<MenuStrip>(form, "menu").Items;
            ToolStripMenuItem found = null;
            foreach (string caption in path)
            {
                found = items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Text.Replace("&", "").StartsWith(caption, StringComparison.OrdinalIgnoreCase));
                Assert.True(found != null, "No menu item " + caption);
                found.ShowDropDown();
                items = found.DropDownItems;
            }
            return found;
        }

        /// <summary>Clicks a menu item; answer runs on the first modal dialog that opens meanwhile.</summary>
        internal static void Click(WriterForm form, Action<Form> answer, params string[] path)
        {
            ToolStripMenuItem item = Menu(form, path);
            if (answer != null) OnDialog(answer);
            item.PerformClick();
            Application.DoEvents();
        }

        /// <summary>Runs answer on the next form that opens on this thread within a minute (a modal dialog or a window).</summary>
        internal static void OnDialog(Action<Form> answer)
        {
            var before = Application.OpenForms.Cast<Form>().ToArray();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            pending.Add(timer);
            int ticks = 0;
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !before.Contains(f) && f.Visible);
                if (dialog == null && ++ticks < 600) return;
                timer.Stop();
                timer.Dispose();
                pending.Remove(timer);
                if (dialog != null) answer(dialog);
            };
            timer.Start();
        }

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
        [DllImport("libX11.so.6")] private static extern int XFlush(IntPtr display);
        [DllImport("libXtst.so.6")] private static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, IntPtr delay);
        [DllImport("libXtst.so.6")] private static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, int press, IntPtr delay);
        [DllImport("libXtst.so.6")] private static extern int XTestFakeButtonEvent(IntPtr display, uint button, int press, IntPtr delay);
        private static readonly IntPtr display = XOpenDisplay(IntPtr.Zero);

        /// <summary>
        /// Keys pressed as a user presses them, each held while the next goes down: X key events
        /// from the X server (the window under the pointer takes them, as no window manager gives
        /// the focus), each handed on by the message loop the program runs: Mono's keyboard driver,
        /// the stand-in's key filter, then Mono's key preprocessing, which DoEvents leaves out.
        /// </summary>
        internal static void PressKeys(Form form, params Keys[] keys)
        {
            Point middle = form.PointToScreen(new Point(form.ClientSize.Width / 2, form.ClientSize.Height / 2));
            XTestFakeMotionEvent(display, -1, middle.X, middle.Y, IntPtr.Zero);
            foreach (int press in new[] { 1, 0 })
                foreach (Keys key in press == 1 ? keys : Enumerable.Reverse(keys))
                {
                    int keysym = key >= Keys.A && key <= Keys.Z ? (int)key + 32 : key == Keys.Menu ? 0xFFE9 : key == Keys.Escape ? 0xFF1B
                        : key == Keys.Return ? 0xFF0D : key == Keys.Apps ? 0xFF67 : key == Keys.ShiftKey ? 0xFFE1 : key == Keys.F10 ? 0xFFC7
                        : 0xFF51 + key - Keys.Left;
                    XTestFakeKeyEvent(display, XKeysymToKeycode(display, (IntPtr)keysym), press, IntPtr.Zero);
                    RunLoop();
                }
        }

        /// <summary>
        /// Clicks an item with the left mouse button as a user does: the pointer moves onto it, then
        /// the button goes down and up, each X event handed on by the message loop the program runs.
        /// </summary>
        internal static void ClickItem(ToolStripItem item)
        {
            Point middle = item.Owner.PointToScreen(new Point(item.Bounds.X + item.Bounds.Width / 2, item.Bounds.Y + item.Bounds.Height / 2));
            XTestFakeMotionEvent(display, -1, middle.X, middle.Y, IntPtr.Zero);
            RunLoop();
            foreach (int press in new[] { 1, 0 })
            {
                XTestFakeButtonEvent(display, 1, press, IntPtr.Zero);
                RunLoop();
            }
        }

        /// <summary>Sends the X events made so far and runs the program's message loop for a tenth of a second.</summary>
        private static void RunLoop()
        {
            XFlush(display);
            var loop = new ApplicationContext();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate { timer.Dispose(); loop.ExitThread(); };
            var context = SynchronizationContext.Current;
            timer.Start();
            Application.Run(loop);
            SynchronizationContext.SetSynchronizationContext(context);
        }

        /// <summary>Waits, pumping messages, until done returns true or the time runs out.</summary>
        internal static bool Until(Func<bool> done, int milliseconds = 10000)
        {
            var start = DateTime.UtcNow;
            while (!done())
            {
                if ((DateTime.UtcNow - start).TotalMilliseconds > milliseconds) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
