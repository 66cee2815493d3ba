/*
 * File > Preferences from the main window: offering Writepad among the editors of .txt and .md
 * files writes the per-user ProgID and OpenWithProgids entries and turning it off removes them;
 * the default font and size reach a new document and a window opened later; and where the
 * system's Default Apps page cannot be opened, the registration is rolled back.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using WriterApp;
using Xunit;

namespace Writer.Tests
{
    public class PreferencesTests
    {
        private const string TextProgId = "Writepad.TextFile";

        [Fact]
        public void PreferencesRegisterTextFilesAndKeepTheDefaultFont()
        {
            Ui.Run(folder =>
            {
                WriterForm window = Ui.Window();
                string font = null;
                Ui.Click(window, dialog =>
                {
                    Check(dialog, "Show Writepad among editors for text files", true);
                    ComboBox fonts = dialog.Controls.OfType<ComboBox>().Single();
                    font = fonts.Items.Cast<string>().First(name => name.Contains("Serif"));
                    fonts.SelectedItem = font;
                    dialog.Controls.OfType<NumericUpDown>().Single().Value = 17;
                    ((Button)dialog.AcceptButton).PerformClick();
                }, "File", "Preferences");
                Assert.Equal("\"" + Application.ExecutablePath + "\" \"%1\"", Classes(TextProgId + @"\shell\open\command").GetValue(""));
                Assert.Contains(TextProgId, Classes(@".txt\OpenWithProgids").GetValueNames());
                Assert.Contains(TextProgId, Classes(@".md\OpenWithProgids").GetValueNames());
                Assert.Null(Classes("Writepad.Document"));

                Ui.Click(window, null, "File", "New document");
                Assert.Equal(font + " 17", EditorFont(window));
                Assert.Equal(font + " 17", EditorFont(Ui.Window()));

                Ui.Click(window, dialog =>
                {
                    Check(dialog, "Show Writepad among editors for text files", false);
                    ((Button)dialog.AcceptButton).PerformClick();
                }, "File", "Preferences");
                Assert.Null(Classes(TextProgId));
                Assert.DoesNotContain(TextProgId, Classes(@".txt\OpenWithProgids").GetValueNames());
                Assert.DoesNotContain(TextProgId, Classes(@".md\OpenWithProgids").GetValueNames());
            });
        }

        [Fact]
        public void WithoutADefaultAppsPageTheRegistrationIsRolledBack()
        {
            // This machine has no Default Apps page to open, so the request fails after the
            // registration was written, and the caller must undo it.
            Ui.Run(folder =>
            {
                WriterForm window = Ui.Window();
                string message = null;
                Ui.Click(window, dialog =>
                {
                    Ui.OnDialog(alert => { message = alert.AccessibleDescription; alert.Close(); });
                    dialog.Controls.OfType<Button>().First(b => b.Text.StartsWith("Set Writepad as the default app for .txt")).PerformClick();
                }, "File", "Preferences");
                Assert.True(Ui.Until(() => message != null));
                Assert.StartsWith("The file-editor preferences could not be applied.", message);
                Assert.False(Ui.Field<AppSettings>(window, "settings").useForTextFiles);
                Assert.False(AppSettings.Load().useForTextFiles);
                Assert.Null(Classes(TextProgId));
                Assert.DoesNotContain(TextProgId, Classes(@".txt\OpenWithProgids").GetValueNames());
            });
        }

        private static void Check(Form dialog, string caption, bool value)
        {
            dialog.Controls.OfType<CheckBox>().First(box => box.Text.StartsWith(caption)).Checked = value;
        }

        private static RegistryKey Classes(string name)
        {
            return Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + name);
        }

        private static string EditorFont(WriterForm window)
        {
            Font font = Ui.Field<RichTextBox>(window, "editor").Font;
            return font.Name + " " + font.Size;
        }
    }
}
