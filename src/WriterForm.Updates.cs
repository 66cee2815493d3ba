/*
 * Holds the part of the main writer window that checks for, downloads, verifies and installs
 * updates, switches the interface language, builds the audio pane and the editor's context menu,
 * and finds sentences. An update moves through these steps: CheckForUpdates runs
 * UpdateChecker.Check on a BackgroundWorker and keeps the result in availableUpdate. OfferUpdate
 * then asks whether to install or only save. Both choices end in DownloadUpdate(destination,
 * install), which fetches the file with WebClient, checks it with UpdatePackage.VerifyInstaller,
 * and then either runs InstallDownloadedUpdate or reports where the file was saved. The fields
 * updateWorker, updateDownloader, updateDownloading and updateInstallerStarted are shared between
 * these steps, so that checks and downloads never overlap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using WeCantSpell.Hunspell;

namespace WriterApp {
    internal sealed partial class WriterForm : AccessibleForm {
        /// <summary>
        /// The address is opened through the shell so the default handler takes it. Any exception
        /// from Process.Start is shown to the user with its message instead of being thrown.
        /// </summary>
        private void OpenOfficialWebsite() {
            try {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://talmeno.example") { UseShellExecute = true });
            } catch (Exception ex) {
                AccessibleDialog.Alert(this, L.T("Službena stranica", "Zvanična stranica", "Official website"), L.T("Nije moguće otvoriti službenu stranicu.", "Nije moguće otvoriti zvaničnu stranicu.", "Unable to open the official website.") + Environment.NewLine + ex.Message);
            }
        }
        /// <summary>
        /// brailleChanged tells which of the two menu items the user toggled, and only that item's
        /// state is written to settings. Both check marks are then read back from settings, so they
        /// show whatever pair the setting methods stored, which may differ from what was clicked.
        /// </summary>
        private void TypingSoundSettingChanged(bool brailleChanged) {
            // changingTypingSoundSetting stops reentry. Setting Checked below raises this handler
            // again, and without the flag that nested call would write the settings a second time.
            if (changingTypingSoundSetting || typewriterSoundItem == null || brailleSoundItem == null) {
                return;
            }
            changingTypingSoundSetting = true;
            try {
                if (brailleChanged) {
                    settings.SetBrailleSound(brailleSoundItem.Checked);
                } else {
                    settings.SetTypewriterSound(typewriterSoundItem.Checked);
                }
                typewriterSoundItem.Checked = settings.typewriterSoundEnabled;
                brailleSoundItem.Checked = settings.brailleSoundEnabled;
            } finally {
                changingTypingSoundSetting = false;
            }

            settings.useBrailleSound = false;
            // A failed save is ignored, and the change stays in memory for this session only.
            try { settings.Save(); } catch { }
            // Focus is moved through BeginInvoke so it happens after the menu has closed. The
            // IsDisposed test covers the window closing in the meantime.
            BeginInvoke((MethodInvoker)delegate {
                if (!IsDisposed) {
                    FocusWritingArea();
                }
            });
        }
        /// <summary>
        /// Builds the caption of the update menu item. For example, version "2.1" gives "Download
        /// and install update 2.1..." in English. The Croatian and Serbian texts are the same.
        /// </summary>
        private string UpdateDownloadText(string version) {
            return L.T("Preuzmi i instaliraj ažuriranje ", "Preuzmi i instaliraj ažuriranje ", "Download and install update ") + version + "...";
        }

        /// <summary>
        /// Starts at most one automatic check per form and none once an installer has been
        /// launched. The named mutex lives in the Local namespace, so it is shared by every process
        /// in the user's session. Only the process that creates and owns it runs the check. Because
        /// the mutex is kept in the field, later calls on this form stop at the first test, even
        /// when the gate belongs to another process.
        /// </summary>
        private void BeginAutomaticUpdateCheck() {
            if (automaticUpdateCheckGate != null || updateInstallerStarted) {
                return;
            }
            bool ownsGate;
            automaticUpdateCheckGate = new System.Threading.Mutex(true, @"Local\WritepadAutomaticUpdateCheck", out ownsGate);
            if (ownsGate) {
                CheckForUpdates(true);
            }
        }

        /// <summary>
        /// The menu's manual check. Unlike the automatic one, it speaks a progress message and
        /// reports every outcome in a dialog.
        /// </summary>
        private void CheckForUpdates() {
            CheckForUpdates(false);
        }

        /// <summary>
        /// When automatic is true, errors, an unavailable source and "no update" all end silently;
        /// only a found update is shown. The earlier result is cleared and the download item hidden
        /// before the worker starts, so a stale version cannot be downloaded while the new check
        /// runs.
        /// </summary>
        private void CheckForUpdates(bool automatic) {
            // A second request while the worker is busy is refused with a spoken message, and the
            // running worker is left alone.
            if (updateWorker != null && updateWorker.IsBusy) {
                Announce(L.T("Provjera ažuriranja već je u tijeku.", "Provera ažuriranja je već u toku.", "An update check is already in progress."));
                return;
            }
            availableUpdate = null;
            if (downloadUpdateItem != null) {
                downloadUpdateItem.Visible = false;
            }
            if (!automatic) {
                Announce(L.T("Provjeravam ima li ažuriranja...", "Proveravam da li postoje ažuriranja...", "Checking for updates..."));
            }
            updateWorker = new System.ComponentModel.BackgroundWorker();
            // The check runs off the UI thread. The worker is created on the UI thread, so
            // RunWorkerCompleted comes back there and can touch controls.
            updateWorker.DoWork += delegate(object sender, System.ComponentModel.DoWorkEventArgs e) {
                e.Result = UpdateChecker.Check();
            };
            updateWorker.RunWorkerCompleted += delegate(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
                // The window may have been closed while the check was running.
                if (IsDisposed) {
                    return;
                }
                // An exception thrown inside UpdateChecker.Check arrives here as e.Error.
                // GetBaseException reduces it to the innermost message.
                if (e.Error != null) {
                    if (!automatic) {
                        AccessibleDialog.Alert(this, L.T("Provjera ažuriranja", "Provera ažuriranja", "Check for updates"), L.T("Nije moguće provjeriti ažuriranja. Provjerite internetsku vezu i pokušajte ponovno.", "Nije moguće proveriti ažuriranja. Proverite internet vezu i pokušajte ponovo.", "Updates could not be checked. Check your internet connection and try again.") + Environment.NewLine + e.Error.GetBaseException().Message);
                        FocusWritingArea();
                    }
                    return;
                }
                UpdateCheckResult result = e.Result as UpdateCheckResult;
                // A result that is null, or not an UpdateCheckResult, is handled exactly like an
                // unreachable update source.
                if (result == null || result.SourceUnavailable) {
                    availableUpdate = null;
                    if (downloadUpdateItem != null) {
                        downloadUpdateItem.Visible = false;
                    }
                    if (!automatic) {
                        AccessibleDialog.Alert(
                            this,
                            L.T("Provjera ažuriranja", "Provera ažuriranja", "Check for updates"),
                            L.T("Mapa ažuriranja nije dostupna ili ne sadrži instalacijsku datoteku writepad_setup s brojem verzije.",
                                "Fascikla ažuriranja nije dostupna ili ne sadrži instalacionu datoteku writepad_setup sa brojem verzije.",
                                "The update folder is unavailable or does not contain a versioned writepad_setup installer."));
                        FocusWritingArea();
                    }
                    return;
                }
                if (!result.HasUpdate) {
                    availableUpdate = null;
                    if (downloadUpdateItem != null) {
                        downloadUpdateItem.Visible = false;
                    }
                    if (!automatic) {
                        AccessibleDialog.Alert(this, L.T("Provjera ažuriranja", "Provera ažuriranja", "Check for updates"), L.T("Nema ažuriranja. Koristite najnoviju verziju Writepada.", "Nema ažuriranja. Koristite najnoviju verziju Writepada.", "No updates are available. You are using the latest version of Writepad."));
                        FocusWritingArea();
                    }
                    return;
                }
                // From here on a newer version exists. It is stored and the menu item shows its
                // version, even during an automatic check.
                availableUpdate = result;
                if (downloadUpdateItem != null) {
                    downloadUpdateItem.Text = UpdateDownloadText(result.Version);
                    // Ampersands mark mnemonics in menu text, so they are removed from the
                    // accessible name to keep them from being read aloud.
                    downloadUpdateItem.AccessibleName = downloadUpdateItem.Text.Replace("&", "");
                    downloadUpdateItem.Visible = true;
                }
                // An update without an installer asset is announced even in automatic mode, and
                // the menu item stays visible. DownloadUpdate will still refuse it, because it
                // tests HasInstallerAsset.
                if (!result.HasInstallerAsset) {
                    AccessibleDialog.Alert(this, L.T("Dostupno ažuriranje", "Dostupno ažuriranje", "Update available"), L.T("Dostupna je nova verzija Writepada, ali izdanje nema instalacijsku datoteku čiji naziv završava s Setup.exe.", "Dostupna je nova verzija Writepada, ali izdanje nema instalacionu datoteku čiji se naziv završava sa Setup.exe.", "A new Writepad version is available, but the release has no installer file whose name ends with Setup.exe."));
                    FocusWritingArea();
                    return;
                }
                OfferUpdate();
            };
            updateWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Asks how to use the stored update. Yes leads to DownloadUpdate, which downloads and
        /// installs. No leads to SaveUpdate, which downloads only. Any other answer, such as
        /// closing the dialog, just returns focus to the writing area.
        /// </summary>
        private void OfferUpdate() {
            if (availableUpdate == null) {
                FocusWritingArea();
                return;
            }
            DialogResult result = AccessibleDialog.Choose(
                this,
                L.T("Dostupno ažuriranje", "Dostupno ažuriranje", "Update available"),
                L.T("Dostupan je Writepad ", "Dostupan je Writepad ", "Writepad ") + availableUpdate.Version + L.T(". Ažuriraj preuzima i instalira novu verziju, a zatim ponovno pokreće Writepad. Preuzmi samo sprema instalacijsku datoteku na računalo.", ". Ažuriraj preuzima i instalira novu verziju, a zatim ponovo pokreće Writepad. Preuzmi samo čuva instalacionu datoteku na računaru.", " is available. Update downloads and installs the new version, then restarts Writepad. Download only saves the installer file on your computer."),
                L.T("&Ažuriraj", "&Ažuriraj", "&Update"), L.T("&Preuzmi", "&Preuzmi", "&Download"));
            if (result == DialogResult.Yes) {
                DownloadUpdate();
            } else if (result == DialogResult.No) {
                SaveUpdate();
            } else {
                FocusWritingArea();
            }
        }

        /// <summary>
        /// The install route. The file location comes from UpdatePackage.DownloadPath for the
        /// stored version, or for null when none is stored. If building that path throws, the
        /// message is shown and no download starts.
        /// </summary>
        private void DownloadUpdate() {
            string destination;
            try {
                destination = UpdatePackage.DownloadPath(availableUpdate == null ? null : availableUpdate.Version);
            } catch (Exception ex) {
                AccessibleDialog.Alert(this, L.T("Preuzimanje ažuriranja", "Preuzimanje ažuriranja", "Download update"), ex.Message);
                FocusWritingArea();
                return;
            }
            DownloadUpdate(destination, true);
        }

        /// <summary>
        /// The save-only route. It proposes a name built from the version, so version 2.1 gives
        /// writepad_setup_2.1.exe. The dialog starts in the user's Downloads folder when that
        /// exists, and otherwise in the profile folder.
        /// </summary>
        private void SaveUpdate() {
            if (availableUpdate == null) {
                FocusWritingArea();
                return;
            }
            string location = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string downloads = Path.Combine(location, "Downloads");
            if (Directory.Exists(downloads)) {
                location = downloads;
            }
            // OverwritePrompt makes the user confirm replacing an existing file. DownloadUpdate
            // then deletes that file before it downloads.
            using (SaveFileDialog dialog = new SaveFileDialog {
                Title = L.T("Spremi instalaciju Writepada", "Sačuvaj instalaciju Writepada", "Save the Writepad installer"),
                FileName = "writepad_setup_" + availableUpdate.Version + ".exe",
                InitialDirectory = location,
                Filter = L.T("Instalacija (*.exe)|*.exe", "Instalacija (*.exe)|*.exe", "Installer (*.exe)|*.exe"),
                OverwritePrompt = true
            }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) {
                    FocusWritingArea();
                    return;
                }
                // install is false, so the file is verified and its location reported, but it is
                // never run.
                DownloadUpdate(dialog.FileName, false);
            }
        }
        /// <summary>
        /// Does nothing without a selection. The plain text and the RTF of the selection both go to
        /// ClipboardTools.SetPersistentData. A failure is shown in a dialog, and in every case
        /// focus returns to the editor.
        /// </summary>
        private void CopySelectionToClipboard() {
            if (editor.SelectionLength <= 0) {
                return;
            }
            try {
                ClipboardTools.SetPersistentData(editor.SelectedText, editor.SelectedRtf);
            } catch (Exception ex) {
                AccessibleDialog.Alert(this, L.T("Kopiranje", "Kopiranje", "Copy"), L.T("Tekst nije moguće kopirati u međuspremnik.", "Tekst nije moguće kopirati u privremenu memoriju.", "The text could not be copied to the clipboard.") + Environment.NewLine + ex.Message);
            }
            FocusWritingArea();
        }

        /// <summary>
        /// The download step shared by both routes. It refuses to start while a download is running
        /// or once the installer has been launched. It also needs a stored update that has an
        /// installer asset and whose URL passes UpdatePackage.TryGetTrustedUri; otherwise the user
        /// is told and nothing is fetched.
        /// </summary>
        private void DownloadUpdate(string destination, bool install) {
            if (updateDownloader != null || updateDownloading || updateInstallerStarted) {
                Announce(L.T("Preuzimanje ažuriranja već je u tijeku.", "Preuzimanje ažuriranja je već u toku.", "The update is already being downloaded."));
                return;
            }
            Uri downloadUri;
            if (availableUpdate == null || !availableUpdate.HasInstallerAsset || !UpdatePackage.TryGetTrustedUri(availableUpdate.DownloadUrl, out downloadUri)) {
                AccessibleDialog.Alert(this, L.T("Preuzimanje ažuriranja", "Preuzimanje ažuriranja", "Download update"), L.T("Sigurna poveznica na instalacijsku datoteku nije dostupna.", "Sigurna veza ka instalacionoj datoteci nije dostupna.", "A trusted installer download link is unavailable."));
                FocusWritingArea();
                return;
            }
            // Any file already at the destination is removed first. If it cannot be deleted, for
            // example because it is locked or access is denied, the download is abandoned instead
            // of writing over it.
            try {
                if (File.Exists(destination)) {
                    File.Delete(destination);
                }
            } catch (Exception ex) {
                AccessibleDialog.Alert(this, L.T("Preuzimanje ažuriranja", "Preuzimanje ažuriranja", "Download update"), ex.Message);
                FocusWritingArea();
                return;
            }
            // downloadingUpdate fixes which update is being fetched. Verification and messages
            // therefore use this version even if a new check clears availableUpdate during the
            // download.
            downloadingUpdate = availableUpdate;
            updateDownloading = true;
            updateDownloader = new System.Net.WebClient();
            // The User-Agent carries the running version, and Accept asks for raw binary content.
            updateDownloader.Headers[System.Net.HttpRequestHeader.UserAgent] = "Writepad/" + UpdateChecker.CurrentVersion;
            updateDownloader.Headers[System.Net.HttpRequestHeader.Accept] = "application/octet-stream";
            // The menu item is disabled while downloading so it cannot start another download.
            // Every exit path below enables it again.
            if (downloadUpdateItem != null) {
                downloadUpdateItem.Enabled = false;
            }
            Announce(L.T("Preuzimam ažuriranje ", "Preuzimam ažuriranje ", "Downloading update ") + downloadingUpdate.Version + "...");
            // Resets the shared download state and disposes the client before the IsDisposed test.
            // This way the flags are cleared even when the window has already closed.
            updateDownloader.DownloadFileCompleted += delegate(object sender, System.ComponentModel.AsyncCompletedEventArgs e) {
                System.Net.WebClient finishedDownloader = updateDownloader;
                updateDownloader = null;
                updateDownloading = false;
                if (finishedDownloader != null) {
                    finishedDownloader.Dispose();
                }
                if (downloadUpdateItem != null) {
                    downloadUpdateItem.Enabled = true;
                }
                if (IsDisposed) {
                    return;
                }
                // After a cancelled or failed download, any partial file is deleted, ignoring
                // errors from the delete. The user sees either the error's innermost message or
                // the cancellation text.
                if (e.Cancelled || e.Error != null) {
                    if (File.Exists(destination)) {
                        try { File.Delete(destination); } catch { }
                    }
                    AccessibleDialog.Alert(this, L.T("Preuzimanje ažuriranja", "Preuzimanje ažuriranja", "Download update"), e.Error == null ? L.T("Preuzimanje je otkazano.", "Preuzimanje je otkazano.", "The download was cancelled.") : e.Error.GetBaseException().Message);
                    FocusWritingArea();
                    return;
                }
                // The finished file must pass UpdatePackage.VerifyInstaller for the expected
                // version. A file that fails is deleted, and is never run or reported as saved.
                if (!UpdatePackage.VerifyInstaller(destination, downloadingUpdate.Version)) {
                    try { File.Delete(destination); } catch { }
                    AccessibleDialog.Alert(this, L.T("Preuzimanje ažuriranja", "Preuzimanje ažuriranja", "Download update"), L.T("Sigurnosna provjera preuzete instalacije nije uspjela.", "Bezbednosna provera preuzete instalacije nije uspela.", "The downloaded installer failed its security verification."));
                    FocusWritingArea();
                    return;
                }
                if (install) {
                    InstallDownloadedUpdate(destination);
                } else {
                    AccessibleDialog.Alert(this, L.T("Preuzimanje ažuriranja", "Preuzimanje ažuriranja", "Download update"), L.T("Instalacija Writepada ", "Instalacija Writepada ", "The Writepad ") + downloadingUpdate.Version + L.T(" spremljena je u: ", " sačuvana je u: ", " installer was saved to: ") + destination);
                    FocusWritingArea();
                }
            };
            // DownloadFileAsync can throw before the download starts, and then the completion
            // handler never runs. This catch therefore undoes the same state that the handler
            // would otherwise reset.
            try {
                updateDownloader.DownloadFileAsync(downloadUri, destination);
            } catch (Exception ex) {
                updateDownloader.Dispose();
                updateDownloader = null;
                updateDownloading = false;
                if (downloadUpdateItem != null) {
                    downloadUpdateItem.Enabled = true;
                }
                AccessibleDialog.Alert(this, L.T("Preuzimanje ažuriranja", "Preuzimanje ažuriranja", "Download update"), ex.Message);
                FocusWritingArea();
            }
        }

        /// <summary>
        /// Forms are ordered with this window first and the other writer windows after it. Each
        /// other window is restored and brought forward, and every window is asked ConfirmDiscard.
        /// The first refusal cancels the whole update before anything is launched.
        /// </summary>
        private void InstallDownloadedUpdate(string installerPath) {
            WriterForm[] forms = Application.OpenForms.OfType<WriterForm>().Where(f => !f.IsDisposed).OrderBy(f => object.ReferenceEquals(f, this) ? 0 : 1).ToArray();
            foreach (WriterForm form in forms) {
                if (!object.ReferenceEquals(form, this)) {
                    form.WindowState = FormWindowState.Normal;
                    form.Activate();
                }
                if (!form.ConfirmDiscard()) {
                    form.FocusWritingArea();
                    return;
                }
            }
            try {
                string applicationFolder = Path.GetDirectoryName(Application.ExecutablePath);
                // The folder is wrapped in double quotes in the argument string, so an empty path,
                // or one that contains a quote, is rejected before anything is started.
                if (string.IsNullOrEmpty(applicationFolder) || applicationFolder.Contains("\"")) {
                    throw new InvalidOperationException(L.T("Instalacijska mapa nije valjana.", "Instalaciona fascikla nije ispravna.", "The installation folder is invalid."));
                }
                // The argument string is --auto-update, this process's id, the quoted program
                // folder and the current language code. For example, process 4812 in
                // C:\Apps\Writepad with hr gives: --auto-update 4812 "C:\Apps\Writepad" hr.
                string arguments = "--auto-update " + System.Diagnostics.Process.GetCurrentProcess().Id + " \"" + applicationFolder + "\" " + settings.language;
                try {
                    // Records the incoming version in UpdatePackage.WhatsNewMarker inside the
                    // settings folder. I/O and permission errors are ignored here so they cannot
                    // block the install.
                    Directory.CreateDirectory(AppSettings.Folder);
                    File.WriteAllText(UpdatePackage.WhatsNewMarker, downloadingUpdate == null ? "" : downloadingUpdate.Version);
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                }
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installerPath, arguments) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(installerPath) });
                // This flag is set only once Process.Start has returned without throwing. From
                // then on it blocks further automatic checks and downloads.
                updateInstallerStarted = true;
            } catch (Exception ex) {
                AccessibleDialog.Alert(this, L.T("Instalacija ažuriranja", "Instalacija ažuriranja", "Install update"), ex.Message);
                FocusWritingArea();
                return;
            }
            // Windows are closed only after the installer has started. They were all confirmed
            // above, and each one gets closingForUpdate set before its Close call.
            foreach (WriterForm form in forms) {
                if (!form.IsDisposed) {
                    form.closingForUpdate = true;
                    form.Close();
                }
            }
        }
        private void ChangeLanguage(string code) {
            // Defer the visible change until after the menu item has completed
            // its own accessibility notification and selection cleanup.
            BeginInvoke((MethodInvoker)delegate {
                ApplyLanguage(code);
            });
        }

        /// <summary>
        /// Accepts only hr, sr and en and ignores any other code. The code is saved before anything
        /// changes. If saving throws, the previous language is put back and nothing is rebuilt, so
        /// the interface and the stored setting stay in agreement.
        /// </summary>
        private void ApplyLanguage(string code) {
            if (code != "hr" && code != "sr" && code != "en") {
                return;
            }
            string previous = settings.language;
            settings.language = code;
            try {
                settings.Save();
            } catch (Exception ex) {
                settings.language = previous;
                AccessibleDialog.Alert(this, L.T("Jezik", "Jezik", "Language"), ex.Message);
                return;
            }

            // Rebuild the menus after the setting is saved.
            L.Set(settings.Language);
            // The menu items are cleared so BuildMenus does not add a second set. The context menu
            // and toolbar are rebuilt in the new language. MainMenuStrip is assigned again, and
            // the theme is reapplied to the newly created items.
            menu.Items.Clear();
            BuildMenus();
            BuildEditorContextMenu();
            BuildWritingToolbar();
            MainMenuStrip = menu;
            ApplyWritepadTheme();
            // The editor's accessible name is reset to the new-document text in the new language,
            // and its description is cleared before the writing area is refreshed.
            editor.DocumentAccessibleName = L.T("Novi dokument, područje za pisanje", "Novi dokument, oblast za pisanje", "New document, writing area");
            editor.AccessibleName = editor.DocumentAccessibleName;
            editor.AccessibleDescription = "";
            RefreshWritingArea();
            canvas.AccessibleName = L.T("Papir za pisanje", "Papir za pisanje", "Writing paper");
            status.AccessibleName = L.T("Informacije o dokumentu", "Informacije o dokumentu", "Document information");
            progress.AccessibleName = L.T("Napredak prema cilju pisanja", "Napredak prema cilju pisanja", "Writing goal progress");
            UpdateTitle();
            UpdateStatus();
            // The confirmation is picked directly from the code, so it is always spoken in the
            // newly chosen language.
            Announce(code == "hr" ? "Jezik aplikacije promijenjen je na hrvatski." : code == "sr" ? "Jezik aplikacije promenjen je na srpski." : "The application language was changed to English.");
            FocusWritingArea();
        }

        /// <summary>
        /// Lays out the audio pane, which starts hidden and docked at the bottom. It has a label
        /// strip on top and a row of five buttons that fills the rest. The pane is not itself a tab
        /// stop.
        /// </summary>
        private void BuildAudioPanel() {
            audioPanel.Dock = DockStyle.Bottom;
            audioPanel.Height = 86;
            audioPanel.Padding = new Padding(10, 7, 10, 7);
            audioPanel.BorderStyle = BorderStyle.FixedSingle;
            audioPanel.Visible = false;
            audioPanel.TabStop = false;
            audioPanel.AccessibleName = L.T("Okno za preslušavanje zvuka", "Okno za preslušavanje zvuka", "Audio playback pane");

            audioLabel.AutoSize = false;
            audioLabel.Dock = DockStyle.Top;
            audioLabel.Height = 24;
            audioLabel.TextAlign = ContentAlignment.MiddleLeft;
            audioLabel.AccessibleName = L.T("Uvezena zvučna datoteka", "Uvezena zvučna datoteka", "Imported audio file");

            FlowLayoutPanel buttons = new FlowLayoutPanel {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(0, 3, 0, 0)
            };
            ConfigureAudioButton(audioPlayButton, L.T("Reproduciraj", "Reprodukuj", "Play"), L.T("Reproduciraj, razmaknica", "Reprodukuj, razmaknica", "Play, Space"), delegate { PlayAudio(); });
            ConfigureAudioButton(audioPauseButton, L.T("Pauziraj", "Pauziraj", "Pause"), L.T("Pauziraj, razmaknica", "Pauziraj, razmaknica", "Pause, Space"), delegate { PauseAudio(); });
            // The volume buttons change the volume by 5 up or down through ChangeAudioVolume.
            ConfigureAudioButton(audioVolumeUpButton, L.T("Pojačaj", "Pojačaj", "Volume up"), L.T("Pojačaj, strelica gore", "Pojačaj, strelica gore", "Volume up, Up arrow"), delegate { ChangeAudioVolume(5); });
            ConfigureAudioButton(audioVolumeDownButton, L.T("Smanji", "Smanji", "Volume down"), L.T("Smanji, strelica dolje", "Smanji, strelica dole", "Volume down, Down arrow"), delegate { ChangeAudioVolume(-5); });
            ConfigureAudioButton(audioEjectButton, L.T("Izbaci zvučnu datoteku", "Izbaci zvučnu datoteku", "Eject audio file"), L.T("Izbaci zvučnu datoteku, razmaknica", "Izbaci zvučnu datoteku, razmaknica", "Eject audio file, Space"), delegate { EjectAudio(); });
            audioEjectButton.Width = 190;
            // The order in this array is the left-to-right order, and so the tab order, of the
            // buttons.
            buttons.Controls.AddRange(new Control[] { audioPlayButton, audioPauseButton, audioVolumeUpButton, audioVolumeDownButton, audioEjectButton });
            audioPanel.Controls.Add(buttons);
            // The buttons are added before the label. WinForms docks the later-added control
            // first, so the label takes the top strip and the fill panel gets the space that
            // remains.
            audioPanel.Controls.Add(audioLabel);
        }

        /// <summary>
        /// Gives every audio button the same 120 by 32 size and right margin. The accessible name
        /// adds the key hint, for example "Play, Space". The eject button is widened to 190 after
        /// this call.
        /// </summary>
        private static void ConfigureAudioButton(Button button, string text, string accessibleName, EventHandler click) {
            button.Text = text;
            button.AccessibleName = accessibleName;
            button.AutoSize = false;
            button.Width = 120;
            button.Height = 32;
            button.Margin = new Padding(0, 0, 8, 0);
            button.UseVisualStyleBackColor = true;
            button.Click += click;
        }
        /// <summary>
        /// Rebuilds the editor's context menu from scratch and disposes the previous one, so the
        /// menu can be rebuilt when the language changes. Two Opening handlers recompute the
        /// enabled states each time the menu opens.
        /// </summary>
        private void BuildEditorContextMenu() {
            editorContext.Dispose();
            editorContext = new ContextMenuStrip();
            ToolStripMenuItem undo = Item(L.T("Poništi", "Poništi", "Undo"), delegate { UndoDocument(); }, Keys.None);
            ToolStripMenuItem cut = Item(L.T("Izreži", "Iseci", "Cut"), delegate { editor.Cut(); }, Keys.None);
            ToolStripMenuItem copy = Item(L.T("Kopiraj", "Kopiraj", "Copy"), delegate { CopySelectionToClipboard(); }, Keys.None);
            ToolStripMenuItem paste = Item(L.T("Zalijepi", "Nalepi", "Paste"), delegate { PastePlainText(); }, Keys.None);
            ToolStripMenuItem delete = Item(L.T("Izbriši označeni tekst", "Izbriši označeni tekst", "Delete selected text"), delegate { editor.SelectedText = ""; }, Keys.None);
            editorContext.Items.AddRange(new ToolStripItem[] {
                undo,
                new ToolStripSeparator(), cut, copy, paste, delete,
                Item(L.T("Označi sve", "Označi sve", "Select all"), delegate { editor.SelectAll(); }, Keys.None),
                Item(L.T("Početak / kraj označavanja", "Početak / kraj označavanja", "Start / end selection"), delegate { ToggleSelectionMode(); }, Keys.None),
                new ToolStripSeparator()
            });
            editorContext.Opening += delegate {
                undo.Enabled = editor.CanUndo && !editor.ReadOnly;
                copy.Enabled = editor.SelectionLength > 0;
                // Cut and Delete need a selection and a writable editor. Paste needs a writable
                // editor and text on the clipboard.
                cut.Enabled = delete.Enabled = copy.Enabled && !editor.ReadOnly;
                paste.Enabled = !editor.ReadOnly && Clipboard.ContainsText();
            };
            showCommentContext = Item(L.T("Prikaži &komentar", "Prikaži &komentar", "Show &comment"), delegate { ShowAnnotationAtCaret(true); }, Keys.None);
            showFootnoteContext = Item(L.T("Prikaži &fusnotu", "Prikaži &fusnotu", "Show &footnote"), delegate { ShowAnnotationAtCaret(false); }, Keys.None);
            deleteCommentContext = Item(L.T("Izbriši k&omentar", "Izbriši k&omentar", "&Delete comment"), delegate { DeleteAnnotationAtCaret(true); }, Keys.None);
            deleteFootnoteContext = Item(L.T("Izbriši f&usnotu", "Izbriši f&usnotu", "D&elete footnote"), delegate { DeleteAnnotationAtCaret(false); }, Keys.None);
            editorContext.Items.AddRange(new ToolStripItem[] {
                showFootnoteContext, deleteFootnoteContext
            });
            editorContext.AccessibleName = L.T("Uređivanje teksta", "Uređivanje teksta", "Edit text");
            editorContext.Opening += delegate {
                // SelectionStart is used as the caret when looking for a comment or footnote with
                // FindNoteAt. Show needs a note there; Delete also needs a writable editor.
                bool hasComment = FindNoteAt(editor.SelectionStart, true) != null;
                bool hasFootnote = FindNoteAt(editor.SelectionStart, false) != null;
                showCommentContext.Enabled = hasComment;
                deleteCommentContext.Enabled = hasComment && !editor.ReadOnly;
                showFootnoteContext.Enabled = hasFootnote;
                deleteFootnoteContext.Enabled = hasFootnote && !editor.ReadOnly;
            };
            // These helpers append further commands after the built-in ones. The strip is assigned
            // to the editor last, once it is complete.
            AddExtendedContextCommands();
            AddMainMenuContextCommands();
            AddAnnotationContextCommands();
            editor.ContextMenuStrip = editorContext;
        }

        /// <summary>
        /// Any mouse press clears the line-selection tracking. A right-click with no selection
        /// moves the caret to the clicked character, so context commands act there. With a
        /// selection, the selection is kept so Cut and Copy still apply to it.
        /// </summary>
        private void EditorMouseDown(object sender, MouseEventArgs e) {
            ResetLineSelectionTracking();
            if (e.Button == MouseButtons.Right && editor.SelectionLength == 0) {
                // Right-click is the Windows convention for choosing the
                // writing position.
                int position = editor.GetCharIndexFromPosition(e.Location);
                editor.Select(position, 0);
            }
        }

        /// <summary>
        /// Returns the trimmed sentence around position, or "" when there is no text or no sentence
        /// there.
        /// </summary>
        private string SentenceAt(int position) {
            int start, end;
            if (!SentenceBounds(position, out start, out end)) {
                return "";
            }
            string text = editor.Text;
            return end <= start ? "" : text.Substring(start, end - start).Trim();
        }

        /// <summary>
        /// Clamps position into the text, so 100 on a 40-character text becomes 39. start walks
        /// back until the previous character is . ! ? CR or LF, then skips whitespace. end walks
        /// forward to the next such character and includes it only if it is punctuation, not a line
        /// break. For "Hi. Yes!" at position 5, start stops at 3, skips the space to 4, and end
        /// stops at 7, then becomes 8, which gives "Yes!". It returns false on empty text, or when
        /// nothing but whitespace lies between the bounds.
        /// </summary>
        private bool SentenceBounds(int position, out int start, out int end) {
            string text = editor.Text;
            start = end = 0;
            if (string.IsNullOrEmpty(text)) {
                return false;
            }
            position = Math.Max(0, Math.Min(position, text.Length - 1));
            start = position;
            end = position;
            while (start > 0 && ".!?\r\n".IndexOf(text[start - 1]) < 0) {
                start--;
            }
            while (start < text.Length && char.IsWhiteSpace(text[start])) {
                start++;
            }
            while (end < text.Length && ".!?\r\n".IndexOf(text[end]) < 0) {
                end++;
            }
            if (end < text.Length && ".!?".IndexOf(text[end]) >= 0) {
                end++;
            }
            return end > start;
        }
    }
}
