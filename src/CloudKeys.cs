/*
 * Keeps each cloud service's key in the settings' key table as Base64 text of a Windows data
 * protection blob bound to the current user. The Azure region is stored as one more entry under
 * its own id. Set protects and saves a key, and Get reverses that. Ready and ForRequest build on
 * Get to decide whether a service can be used and what credential string to send.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace WriterApp
{
    // Cloud transcription keys are optional. Azure Speech-to-text authenticates with its key and region; every other
    // service uses its own key. Keys are protected by Windows for the current user rather than stored as plain text.
    internal static class CloudKeys {
        /// <summary>
        /// The same extra bytes go to both Protect and Unprotect, so changing them makes every
        /// saved key unreadable and Get then returns null for all of them.
        /// </summary>
        private static readonly byte[] entropy = Encoding.UTF8.GetBytes("Writepad cloud transcription key");
        internal const string AzureRegionId = "azure-region";
        internal static string Get(AppSettings settings, string service) {
            string saved; if (settings.cloudKeys == null || !settings.cloudKeys.TryGetValue(service, out saved) || string.IsNullOrEmpty(saved)) return null;
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(saved), entropy, DataProtectionScope.CurrentUser)); }
            // An unreadable value (made by another account or for another machine, or simply damaged) is treated as
            // no key at all.
            catch (CryptographicException) { return null; }
            catch (FormatException) { return null; }
        }
        internal static void Set(AppSettings settings, string service, string key) {
            key=(key??"").Trim();
            // A null, empty or blank key deletes the entry rather than storing an empty blob, so
            // Get then returns null.
            if (key.Length==0) settings.cloudKeys.Remove(service);
            else settings.cloudKeys[service]=Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key),entropy,DataProtectionScope.CurrentUser));
            // A failing save is swallowed, and the change still holds in the settings object for
            // this session.
            try { settings.Save(); } catch {}
        }
        // Azure's region is kept in the same place as the keys, with the same protection.
        internal static string AzureRegion(AppSettings settings) { return Get(settings, AzureRegionId); }
        // Accepts either the bare region ("northeurope") or an Azure address that starts with it
        // ("northeurope.api.cognitive.microsoft.com"); anything that is not a short code of letters and digits gives null.
        internal static string NormalizeRegion(string text) {
            text=(text??"").Trim().ToLowerInvariant();
            var address=Regex.Match(text,@"^(?:https?://)?([a-z0-9]+)\.(?:api\.cognitive|stt\.speech|tts\.speech)");
            if (address.Success) text=address.Groups[1].Value;
            // Spaces, hyphens and underscores are dropped, so " West-Europe " becomes
            // "westeurope", while any leftover dots fail the check below.
            text=Regex.Replace(text,@"[\s\-_]","");
            return Regex.IsMatch(text,@"^[a-z0-9]{3,30}$")?text:null;
        }
        internal static bool Ready(AppSettings settings, CloudService service) {
            return Get(settings,service.KeyId)!=null && (service.Kind!="azure" || AzureRegion(settings)!=null);
        }
        // What the request is made with: the key, or for Azure "region|key".
        internal static string ForRequest(AppSettings settings, CloudService service) {
            string key=Get(settings,service.KeyId);
            // For example, region "westeurope" and key "abc" give "westeurope|abc".
            return key==null || service.Kind!="azure" ? key : AzureRegion(settings)+"|"+key;
        }
    }
}
