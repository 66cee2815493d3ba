/*
 * The start. A plain start opens one window, with the file named on the command line when there is
 * one, and runs until the last document window closes. Further windows (Add document, transcripts)
 * join the same DocumentApplicationContext through ShowDocument. "--test <suite> <folder>" runs one
 * of the built-in suites instead, with AutomatedRun set so that no prompt waits for a person; the
 * exit code is 0 when the suite passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace WriterApp
{
    internal static class Program
    {
        private static DocumentApplicationContext context;

        /// <summary>
        /// True during a built-in test run: recovery, update and what's-new prompts and the modal
        /// goal alert are skipped.
        /// </summary>
        internal static bool AutomatedRun { get; private set; }

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 3 && args[0] == "--test") return RunTest(args[1], Path.GetFullPath(args[2]));
            using (context = new DocumentApplicationContext())
            {
                ShowDocument(new WriterForm(args.Length > 0 ? args[0] : null, null));
                Application.Run(context);
            }
            return 0;
        }

        /// <summary>
        /// Registers a document window with the running context and shows it.
        /// </summary>
        internal static void ShowDocument(WriterForm form)
        {
            if (context == null) context = new DocumentApplicationContext();
            context.Register(form);
            form.Show();
        }

        private static int RunTest(string suite, string folder)
        {
            AutomatedRun = true;
            Directory.CreateDirectory(folder);
            try
            {
                switch (suite)
                {
                    case "self": SelfTests.Run(folder); break;
                    case "writing": WritingTests.Run(folder); break;
                    case "pandoc": PandocTests.Run(folder); break;
                    case "dictation": DictationTests.Run(folder); break;
                    case "v251": using (WriterForm form = new WriterForm(null, "hr")) form.Test251(folder); break;
                    case "v2": using (WriterForm form = new WriterForm(null, "hr")) form.TestV2(folder); break;
                    default: Console.Error.WriteLine("Unknown suite: " + suite); return 2;
                }
                Console.WriteLine("PASS " + suite);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("FAIL " + suite + ": " + ex);
                return 1;
            }
        }
    }

    /// <summary>
    /// Keeps the message loop running while any document window is open and ends it when the last
    /// one closes.
    /// </summary>
    internal sealed class DocumentApplicationContext : ApplicationContext
    {
        private readonly List<WriterForm> documents = new List<WriterForm>();

        internal int DocumentCount { get { return documents.Count; } }

        internal void Register(WriterForm form)
        {
            if (documents.Contains(form)) return;
            documents.Add(form);
            form.FormClosed += (s, e) =>
            {
                documents.Remove(form);
                if (documents.Count == 0) ExitThread();
            };
        }
    }
}
