/*
 * Offers Writepad among the editors of text files (.txt, .md) and Word documents (.docx) for the
 * current user: a ProgID under HKEY_CURRENT_USER\Software\Classes whose open command starts the
 * program with the file, named in each extension's OpenWithProgids list. The default app of an
 * extension is never changed here; Windows asks the user for that in its Default Apps settings,
 * which OpenDefaultApps opens.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace WriterApp
{
    internal static class TextFileAssociation
    {
        private const string TextProgId = "Writepad.TextFile";
        private const string DocxProgId = "Writepad.Document";

        /// <summary>
        /// Adds or removes both registrations to match the two choices. Registry errors pass on
        /// to the caller, which restores the previous choices.
        /// </summary>
        internal static void SetRegistered(bool textFiles, bool docxFiles, string executablePath)
        {
            using (RegistryKey classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes"))
            {
                Set(classes, TextProgId, L.T("Tekstualna datoteka", "Tekstualna datoteka", "Text file"), new[] { ".txt", ".md" }, textFiles, executablePath);
                Set(classes, DocxProgId, L.T("Dokument Word", "Dokument Word", "Word document"), new[] { ".docx" }, docxFiles, executablePath);
            }
        }

        private static void Set(RegistryKey classes, string progId, string description, string[] extensions, bool registered, string executablePath)
        {
            if (registered)
            {
                using (RegistryKey type = classes.CreateSubKey(progId)) type.SetValue("", description);
                using (RegistryKey command = classes.CreateSubKey(progId + @"\shell\open\command")) command.SetValue("", "\"" + executablePath + "\" \"%1\"");
            }
            foreach (string extension in extensions)
            {
                // Removal opens the list only where it exists, so no empty keys are left behind.
                using (RegistryKey list = registered ? classes.CreateSubKey(extension + @"\OpenWithProgids") : classes.OpenSubKey(extension + @"\OpenWithProgids", true))
                {
                    if (list == null) continue;
                    if (registered) list.SetValue(progId, "");
                    else list.DeleteValue(progId, false);
                }
            }
            if (!registered) classes.DeleteSubKeyTree(progId, false);
        }

        /// <summary>
        /// Opens Windows Settings at Default Apps; throws where there is no such page.
        /// </summary>
        internal static void OpenDefaultApps()
        {
            Process.Start("ms-settings:defaultapps");
        }
    }
}
