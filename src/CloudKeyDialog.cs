/*
 * Builds and runs a modal window for entering a speech service key. Guide assembles the read-only
 * instructions for a CloudService, OpenKeyPage launches its KeyPage address, and Show lays out the
 * controls. Show prefills the boxes from the stored key and, for the "azure" kind, the stored
 * region. It then loops on ShowDialog until the input passes the region check or the user cancels,
 * and writes the result through CloudKeys. Its return value comes from CloudKeys.Ready on the
 * settings after saving, and every visible text is passed to L.T as three variants.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace WriterApp
{
    // Dijalog za unos ključa servisa za prepoznavanje govora. Otvara
    // stranicu na kojoj se ključ stvara, piše kako, i spremi uneseni ključ.
    internal static class CloudKeyDialog
    {
        /// <summary>
        /// Picks the text by service.Id in a fixed order. "groq" and "azure" get their own text,
        /// every other id except "openai" gets a generic text built from the service's own fields,
        /// and "openai" falls through to the last return. Each branch appends the same closing note
        /// held in safe, so the rule about saving and clearing the key is stated for every service.
        /// </summary>
        internal static string Guide(CloudService service)
        {
            // Starts with two line breaks so the note sits as its own paragraph after the last
            // instruction step.
            string safe = L.T("\r\n\r\nWritepad sprema ključ šifriran, samo za vaš korisnički račun u sustavu Windows. Prazno polje briše spremljeni ključ.",
                "\r\n\r\nWritepad čuva ključ šifrovan, samo za vaš korisnički nalog u Windowsu. Prazno polje briše sačuvani ključ.",
                "\r\n\r\nWritepad keeps the key encrypted, only for your Windows user account. An empty box removes the saved key.");
            if (service.Id == "groq")
            {
                return L.T("Groq daje besplatan ključ, bez kartice, uz ograničenje koliko se snimki može prepisati na sat i na dan; za povremene prijepise to je obično dovoljno.\r\n" +
                    "1. Pritisnite gumb Otvori stranicu za ključ. U pregledniku se otvara console.groq.com/keys.\r\n" +
                    "2. Prijavite se ili napravite račun (e-poštom ili računom Google ili GitHub).\r\n" +
                    "3. Odaberite Create API Key, upišite naziv, na primjer Writepad, i potvrdite.\r\n" +
                    "4. Kopirajte ključ. Počinje s gsk_ i prikazuje se samo jednom, pa ga kopirajte odmah.\r\n" +
                    "5. Vratite se u Writepad, zalijepite ključ u polje Ključ API-ja (Ctrl+V) i pritisnite Enter.",
                    "Groq daje besplatan ključ, bez kartice, uz ograničenje koliko snimaka može da se prepiše na sat i na dan; za povremene prepise to je obično dovoljno.\r\n" +
                    "1. Pritisnite dugme Otvori stranicu za ključ. U pregledaču se otvara console.groq.com/keys.\r\n" +
                    "2. Prijavite se ili napravite nalog (e-poštom ili nalogom Google ili GitHub).\r\n" +
                    "3. Izaberite Create API Key, upišite naziv, na primer Writepad, i potvrdite.\r\n" +
                    "4. Kopirajte ključ. Počinje sa gsk_ i prikazuje se samo jednom, pa ga kopirajte odmah.\r\n" +
                    "5. Vratite se u Writepad, nalepite ključ u polje Ključ API-ja (Ctrl+V) i pritisnite Enter.",
                    "Groq gives a free key, without a card, with a limit on how much recording can be transcribed per hour and per day; for occasional transcripts that is usually enough.\r\n" +
                    "1. Press Open the key page. console.groq.com/keys opens in the browser.\r\n" +
                    "2. Sign in or create an account (with e-mail or a Google or GitHub account).\r\n" +
                    "3. Choose Create API Key, type a name such as Writepad, and confirm.\r\n" +
                    "4. Copy the key. It starts with gsk_ and is shown only once, so copy it right away.\r\n" +
                    "5. Return to Writepad, paste the key into the API key box (Ctrl+V) and press Enter.") + safe;
            }
            if (service.Id == "azure")
            {
                return L.T("Azure AI Speech dobro prepoznaje hrvatski. Besplatna razina F0 daje 5 sati prijepisa mjesečno. Za otvaranje računa Azure Microsoft obično traži potvrdu bankovnom karticom (besplatna razina se ne naplaćuje); s računom Azure for Students kartica nije potrebna.\r\n" +
                    "1. Pritisnite gumb Otvori stranicu za ključ. U pregledniku se otvara obrazac za izradu servisa Speech na portal.azure.com.\r\n" +
                    "2. Prijavite se Microsoftovim računom (ako ga nemate, napravite besplatni račun Azure).\r\n" +
                    "3. U obrascu odaberite pretplatu, za Resource group odaberite Create new i upišite npr. writepad, za Region odaberite West Europe, upišite naziv (npr. writepad-govor), za Pricing tier odaberite Free F0. Pritisnite Review + create, a zatim Create.\r\n" +
                    "4. Kad je izrada gotova, odaberite Go to resource, a zatim u izborniku Keys and Endpoint (Ključevi i krajnja točka).\r\n" +
                    "5. Kopirajte KEY 1 i zalijepite ga u polje Ključ API-ja. U polje Regija upišite vrijednost Location/Region s iste stranice, npr. westeurope (može se zalijepiti i adresa Endpoint). Pritisnite Enter.",
                    "Azure AI Speech dobro prepoznaje srpski. Besplatni nivo F0 daje 5 sati prepisa mesečno. Za otvaranje naloga Azure Microsoft obično traži potvrdu bankovnom karticom (besplatni nivo se ne naplaćuje); sa nalogom Azure for Students kartica nije potrebna.\r\n" +
                    "1. Pritisnite dugme Otvori stranicu za ključ. U pregledaču se otvara obrazac za izradu servisa Speech na portal.azure.com.\r\n" +
                    "2. Prijavite se Microsoftovim nalogom (ako ga nemate, napravite besplatni nalog Azure).\r\n" +
                    "3. U obrascu izaberite pretplatu, za Resource group izaberite Create new i upišite npr. writepad, za Region izaberite West Europe, upišite naziv (npr. writepad-govor), za Pricing tier izaberite Free F0. Pritisnite Review + create, a zatim Create.\r\n" +
                    "4. Kad je izrada gotova, izaberite Go to resource, a zatim u meniju Keys and Endpoint.\r\n" +
                    "5. Kopirajte KEY 1 i nalepite ga u polje Ključ API-ja. U polje Region upišite vrednost Location/Region sa iste stranice, npr. westeurope (može se nalepiti i adresa Endpoint). Pritisnite Enter.",
                    "Azure AI Speech is good with Croatian. The free F0 tier gives 5 hours of transcription a month. To open an Azure account Microsoft usually asks for a card to verify you (the free tier is not charged); an Azure for Students account needs no card.\r\n" +
                    "1. Press Open the key page. The form for creating a Speech service on portal.azure.com opens in the browser.\r\n" +
                    "2. Sign in with a Microsoft account (or create a free Azure account).\r\n" +
                    "3. In the form choose a subscription, for Resource group choose Create new and type e.g. writepad, for Region choose West Europe, type a name (e.g. writepad-speech), and for Pricing tier choose Free F0. Press Review + create, then Create.\r\n" +
                    "4. When it is done, choose Go to resource, then Keys and Endpoint in the menu.\r\n" +
                    "5. Copy KEY 1 into the API key box. In the Region box type the Location/Region shown on the same page, e.g. westeurope (the Endpoint address can be pasted too). Press Enter.") + safe;
            }
            // Any id not matched above, including unknown ones, takes this branch, so here the
            // text depends only on KeyPage, Name and About. KeyPage must not be null here, since
            // Replace is called on it.
            if (service.Id != "openai")
            {
                string siteName = service.KeyPage.Replace("https://", "").TrimEnd('/');
                // service.About is placed before the L.T result and is not passed through it, so
                // it appears the same in all three variants.
                string other = service.About + "\r\n" + L.T("1. Pritisnite gumb Otvori stranicu za ključ. U pregledniku se otvara " + siteName + ".\r\n" +
                    "2. Prijavite se ili napravite račun kod servisa " + service.Name + ".\r\n" +
                    "3. Napravite novi ključ API-ja (API key) i dajte mu naziv, na primjer Writepad.\r\n" +
                    "4. Kopirajte ključ; neki servisi prikazuju ga samo jednom.\r\n" +
                    "5. Vratite se u Writepad, zalijepite ključ u polje Ključ API-ja (Ctrl+V) i pritisnite Enter.",
                    "1. Pritisnite dugme Otvori stranicu za ključ. U pregledaču se otvara " + siteName + ".\r\n" +
                    "2. Prijavite se ili napravite nalog kod servisa " + service.Name + ".\r\n" +
                    "3. Napravite novi ključ API-ja (API key) i dajte mu naziv, na primer Writepad.\r\n" +
                    "4. Kopirajte ključ; neki servisi ga prikazuju samo jednom.\r\n" +
                    "5. Vratite se u Writepad, nalepite ključ u polje Ključ API-ja (Ctrl+V) i pritisnite Enter.",
                    "1. Press Open the key page. " + siteName + " opens in the browser.\r\n" +
                    "2. Sign in or create an account with " + service.Name + ".\r\n" +
                    "3. Create a new API key and give it a name such as Writepad.\r\n" +
                    "4. Copy the key; some services show it only once.\r\n" +
                    "5. Return to Writepad, paste the key into the API key box (Ctrl+V) and press Enter.");
                return other + safe;
            }
            // Reached only when service.Id is exactly "openai". The comparisons above are ordinal
            // and case-sensitive, so an id spelled with other casing would get the generic text
            // instead.
            return L.T("OpenAI se plaća prema trajanju snimke (oko 0,006 USD po minuti, otprilike 0,36 USD za sat snimke).\r\n" +
                "1. Pritisnite gumb Otvori stranicu za ključ. U pregledniku se otvara platform.openai.com/api-keys.\r\n" +
                "2. Prijavite se ili napravite račun, a u odjeljku Billing dodajte način plaćanja i uplatite iznos.\r\n" +
                "3. Odaberite Create new secret key, upišite naziv, na primjer Writepad, i potvrdite.\r\n" +
                "4. Kopirajte ključ (počinje s sk-); prikazuje se samo jednom.\r\n" +
                "5. Zalijepite ga u polje Ključ API-ja (Ctrl+V) i pritisnite Enter.",
                "OpenAI se plaća prema trajanju snimka (oko 0,006 USD po minutu, otprilike 0,36 USD za sat snimka).\r\n" +
                "1. Pritisnite dugme Otvori stranicu za ključ. U pregledaču se otvara platform.openai.com/api-keys.\r\n" +
                "2. Prijavite se ili napravite nalog, a u odeljku Billing dodajte način plaćanja i uplatite iznos.\r\n" +
                "3. Izaberite Create new secret key, upišite naziv, na primer Writepad, i potvrdite.\r\n" +
                "4. Kopirajte ključ (počinje sa sk-); prikazuje se samo jednom.\r\n" +
                "5. Nalepite ga u polje Ključ API-ja (Ctrl+V) i pritisnite Enter.",
                "OpenAI charges by the length of the recording (about USD 0.006 a minute, roughly USD 0.36 for an hour of recording).\r\n" +
                "1. Press Open the key page. platform.openai.com/api-keys opens in the browser.\r\n" +
                "2. Sign in or create an account, and under Billing add a payment method and some credit.\r\n" +
                "3. Choose Create new secret key, type a name such as Writepad, and confirm.\r\n" +
                "4. Copy the key (it starts with sk-); it is shown only once.\r\n" +
                "5. Paste it into the API key box (Ctrl+V) and press Enter.") + safe;
        }

        /// <summary>
        /// Hands the KeyPage address to the shell rather than starting an executable. Any exception
        /// is caught and shown in an alert owned by owner, so callers such as the button handler in
        /// Show never see it.
        /// </summary>
        internal static void OpenKeyPage(IWin32Window owner, CloudService service)
        {
            try
            {
                // UseShellExecute set to true is what lets a URL be opened by its associated
                // program instead of being treated as a file to run.
                Process.Start(new ProcessStartInfo(service.KeyPage) { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                // The message repeats the address so the user can open it by hand, followed by the
                // exception's message.
                AccessibleDialog.Alert(owner, service.Name, L.T("Stranicu nije moguće otvoriti: ", "Stranicu nije moguće otvoriti: ", "The page could not be opened: ") + service.KeyPage + ". " + exc.Message);
            }
        }

        // Vraća true ako ključ servisa postoji nakon dijaloga.
        internal static bool Show(IWin32Window owner, AppSettings settings, CloudService service)
        {
            string title = L.T("Ključ API-ja za ", "Ključ API-ja za ", "API key for ") + service.Name;
            // The region box, the taller window and the lower buttons all depend on service.Kind,
            // while Guide chooses its Azure text by service.Id.
            bool isAzure = service.Kind == "azure";
            // Height grows by 60 for the region row, 500 instead of 440, matching the buttons
            // moving from 390 to 450.
            using (Form dialog = DialogLayout.Form(title, 640, isAzure ? 500 : 440))
            {
                string guideTitle = L.T("Kako dobiti ključ", "Kako dobiti ključ", "How to get a key");
                // The heading and the guide box share guideTitle, so the name a screen reader
                // gives the box matches the visible heading.
                Label welcome = DialogLayout.Label(guideTitle + ":", 15, 12, 600);
                TextBox guide = new TextBox();
                guide.Left = 15; guide.Top = 36; guide.Width = 605; guide.Height = 220;
                // ReadOnly prevents edits while the text stays selectable and scrollable by
                // keyboard. Being a TextBox with TabIndex 0, it can take focus, which a Label
                // cannot.
                guide.Multiline = true; guide.ReadOnly = true; guide.ScrollBars = ScrollBars.Vertical;
                guide.Text = Guide(service);
                guide.AccessibleName = guideTitle;
                guide.TabIndex = 0;

                string open = L.T("Otvori stranicu za ključ", "Otvori stranicu za ključ", "Open the key page");
                Button openPage = new Button();
                openPage.Left = 15; openPage.Top = 266; openPage.Width = 260; openPage.Height = 32;
                openPage.Text = open;
                // The accessible name adds the address, which the visible caption does not show.
                openPage.AccessibleName = open + " (" + service.KeyPage + ")";
                openPage.TabIndex = 1;
                // The dialog is passed as owner, so an error alert from OpenKeyPage appears over
                // this dialog and not over the caller's window.
                openPage.Click += delegate { OpenKeyPage(dialog, service); };

                string keyLabel = L.T("Ključ API-ja za servis ", "Ključ API-ja za servis ", "API key for the service ") + service.Name + ":";
                Label lbl = DialogLayout.Label(keyLabel, 15, 312, 600);
                TextBox key = new TextBox();
                key.Left = 15; key.Top = 336; key.Width = 605; key.UseSystemPasswordChar = true;
                key.AccessibleName = keyLabel;
                // The stored key is prefilled, so pressing OK without edits saves it back as it
                // was; a missing key yields an empty box.
                key.Text = CloudKeys.Get(settings, service.Id) ?? "";
                // TabIndex 3 is left free for the region box, which exists only for the azure
                // kind, so the tab order runs key, region, OK, Cancel either way.
                key.TabIndex = 2;

                int buttonsTop = isAzure ? 450 : 390;
                Button ok = DialogLayout.Button(L.T("U redu", "U redu", "OK"), 390, buttonsTop, DialogResult.OK);
                Button cancel = DialogLayout.Button(L.T("Odustani", "Otkaži", "Cancel"), 510, buttonsTop, DialogResult.Cancel);
                ok.TabIndex = 4;
                cancel.TabIndex = 5;
                dialog.Controls.AddRange(new Control[] { welcome, guide, openPage, lbl, key, ok, cancel });
                // AcceptButton makes Enter in the single-line key or region box press OK, which is
                // what the guide text tells the user to do.
                dialog.AcceptButton = ok;
                // CancelButton makes Escape close the dialog with DialogResult.Cancel, which the
                // loop below treats like any non-OK result.
                dialog.CancelButton = cancel;

                // Azure zahtijeva regiju servisa Speech.
                TextBox region = null;
                if (isAzure)
                {
                    string regionLabel = L.T("Regija servisa Speech (npr. westeurope):", "Region servisa Speech (npr. westeurope):", "Region of the Speech service (e.g. westeurope):");
                    region = new TextBox();
                    region.Left = 15; region.Top = 396; region.Width = 605;
                    region.AccessibleName = regionLabel;
                    // Prefilled with the stored region, or left empty when none is stored.
                    region.Text = CloudKeys.AzureRegion(settings) ?? "";
                    region.TabIndex = 3;
                    // The label sits at 372, between the key box at 336 and the region box at 396.
                    dialog.Controls.Add(DialogLayout.Label(regionLabel, 15, 372, 600));
                    dialog.Controls.Add(region);
                }

                // With no key yet, focus goes to the instructions with the caret at their start.
                // With a key, the whole key is selected so typing or pasting replaces it.
                dialog.Shown += delegate
                {
                    // Nemamo ključ: fokus na upute kako ga dobiti. Postojeći ključ: na polje ključa.
                    if (key.TextLength == 0)
                    {
                        guide.Focus();
                        guide.Select(0, 0);
                    }
                    else
                    {
                        key.Focus();
                        key.SelectAll();
                    }
                };
                // Reuses the same form on each pass, so the typed key and region are kept after a
                // failed check; only an accepted OK leaves the loop.
                while (true)
                {
                    // Cancel, Escape or closing the window returns false at once and saves
                    // nothing, even when a key is already stored.
                    if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
                    // The region is checked only when the region box exists and the trimmed key is
                    // not empty. A blank key means removal, so no region is needed then, and
                    // NormalizeRegion returning null marks the typed region as unusable.
                    if (region != null && key.Text.Trim().Length > 0 && CloudKeys.NormalizeRegion(region.Text) == null)
                    {
                        // The text points to where the value is found, the same place named in
                        // step 5 of the Azure guide.
                        AccessibleDialog.Alert(dialog, title, L.T("Upišite regiju servisa Speech, npr. westeurope. Nalazi se na stranici Keys and Endpoint, pod Location/Region.", "Upišite region servisa Speech, npr. westeurope. Nalazi se na stranici Keys and Endpoint, pod Location/Region.", "Type the region of the Speech service, e.g. westeurope. It is on the Keys and Endpoint page, under Location/Region."));
                        // Added after the first Shown handler, so when Shown is raised this one
                        // runs later and leaves focus on the region box with its text selected.
                        // Each failed pass adds one more such handler.
                        dialog.Shown += delegate
                        {
                            region.Focus();
                            region.SelectAll();
                        };
                        continue;
                    }
                    break;
                }
                // The key is stored as typed, without trimming; by the guide's closing note, an
                // empty box removes the saved key.
                CloudKeys.Set(settings, service.Id, key.Text);
                // Clearing the key also clears the stored region by writing an empty string.
                // Otherwise the normalized region is saved, which the loop has already shown to be
                // non-null.
                if (region != null) CloudKeys.Set(settings, "azure-region", key.Text.Trim().Length == 0 ? "" : CloudKeys.NormalizeRegion(region.Text));
                // The result is read back from settings after saving, so it reflects what
                // CloudKeys.Ready decides about the stored values rather than the dialog outcome.
                return CloudKeys.Ready(settings, service);
            }
        }
    }
}
