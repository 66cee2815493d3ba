/*
 * Holds the fixed table of cloud speech services and looks entries up by Id. Each entry carries an
 * endpoint, a model, a key page and prefix, a request format in Kind and an upload limit in
 * MaxBytes. Entries that do not set Kind, KeyPrefix or MaxBytes keep the field initializer
 * defaults. The order of All is the order of the service chooser, whose picked index maps back
 * into All. The entry with Id "groq" is the fallback when a saved service is unknown.
 * UseServerFromEnvironment can point every entry at one other server.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace WriterApp
{
    /// <summary>Selectable transcription services. Each has its own terms of use, price, and
    /// speed/language profile; the user picks one in the Writepad menu. All of them send the
    /// recording over the internet and may charge per length of audio, after any free
    /// allowance.</summary>
    sealed class CloudService
    {
        /// <summary>
        /// Used as the key for stored consent and the saved service, and matched by Find. Only the
        /// first entry with a given Id can ever be found.
        /// </summary>
        public string Id;
        public string Name;
        public string Host;              // domain named in the confirmation
        public string Address;           // endpoint; {0} is replaced with the key's region
        public string Model;
        public string KeyPage;           // page where the key is created
        public bool Free;                // basic tier without a card, at least to try
        public string[] Notes;           // short description: speed, languages, limitations
        internal string KeyId { get { return Id; } }
        /// <summary>
        /// Notes, when set, must hold at least three entries, which are passed to L.T. A service
        /// without notes gives an empty string.
        /// </summary>
        internal string About { get { return Notes == null ? "" : L.T(Notes[0], Notes[1], Notes[2]); } }

        /// <summary>
        /// Returns null for an id that is not in All, including a null id.
        /// </summary>
        internal static CloudService Find(string id)
        {
            return All.FirstOrDefault(delegate(CloudService s) { return s.Id == id; });
        }

        /// <summary>
        /// When the WRITEPAD_SPEECH_SERVER environment variable holds a base address such as
        /// http://127.0.0.1:8080, every service is pointed at that server: the scheme and host of
        /// each Address give way to it and the path stays. Without the variable nothing changes.
        /// </summary>
        internal static void UseServerFromEnvironment()
        {
            string server = Environment.GetEnvironmentVariable("WRITEPAD_SPEECH_SERVER");
            if (!string.IsNullOrEmpty(server))
                foreach (CloudService service in All)
                    service.Address = Regex.Replace(service.Address, "^[a-z]+://[^/]+", server.TrimEnd('/'));
        }

        /// <summary>
        /// Adds the free-to-start text inside the parentheses only for entries with Free set.
        /// </summary>
        internal string DisplayName
        {
            get { return Name + " (" + Model + (Free ? L.T(", besplatno za početak", ", besplatno za početak", ", free to start") : "") + ")"; }
        }

        // Wire format of the service's requests and replies.
        public string Kind = "openai";
        public string KeyPrefix = "";
        /// <summary>
        /// The default upload limit is 24 MiB. Entries that do not set MaxBytes keep it, while
        /// others raise it to 200 or 500 MiB.
        /// </summary>
        public int MaxBytes = 24 * 1024 * 1024;

        /// <summary>
        /// Built once when the type is first used. This order is the order users see and the index
        /// space that ChoiceDialog returns.
        /// </summary>
        internal static readonly CloudService[] All = new CloudService[]
        {
            new CloudService
            {
                // Sets no Kind or MaxBytes, so the default format and the 24 MiB limit apply.
                Id = "groq", Name = "Groq", Host = "api.groq.com",
                Address = "https://api.groq.com/openai/v1/audio/transcriptions",
                Model = "whisper-large-v3-turbo", KeyPage = "https://console.groq.com/keys", KeyPrefix = "gsk_", Free = true,
                Notes = new[] { "Vrlo brz. Besplatan ključ bez kartice, uz ograničenje količine na sat i na dan.", "Veoma brz. Besplatan ključ bez kartice, uz ograničenje količine na sat i na dan.", "Very fast. A free key without a card, with a limit per hour and per day." }
            },
            new CloudService
            {
                Id = "azure", Name = "Microsoft Azure", Host = "api.cognitive.microsoft.com",
                Address = "https://{0}.api.cognitive.microsoft.com/speechtotext/transcriptions:transcribe?api-version=2024-11-15",
                Model = "Azure AI Speech", Kind = "azure", KeyPage = "https://portal.azure.com/#create/Microsoft.CognitiveServicesSpeechServices", Free = true, MaxBytes = 200 * 1024 * 1024,
                Notes = new[] { "Microsoftov servis, dobro prepoznaje hrvatski (hr-HR). Besplatna razina F0 ima 5 sati prijepisa mjesečno; trebaju ključ i regija.", "Microsoftov servis, dobro prepoznaje srpski (sr-RS). Besplatni nivo F0 ima 5 sati prepisa mesečno; trebaju ključ i region.", "Microsoft's service, good with Croatian (hr-HR). The free F0 tier has 5 hours of transcription a month; it needs a key and a region." }
            },
            new CloudService
            {
                Id = "openai", Name = "OpenAI", Host = "api.openai.com",
                Address = "https://api.openai.com/v1/audio/transcriptions",
                Model = "whisper-1", KeyPage = "https://platform.openai.com/api-keys", KeyPrefix = "sk-",
                Notes = new[] { "Plaća se oko 0,006 USD po minuti snimke.", "Plaća se oko 0,006 USD po minutu snimka.", "About USD 0.006 per minute of recording." }
            },
            new CloudService
            {
                Id = "deepgram", Name = "Deepgram", Host = "api.deepgram.com",
                Address = "https://api.deepgram.com/v1/listen",
                Model = "nova-3", Kind = "deepgram", KeyPage = "https://console.deepgram.com/", Free = true, MaxBytes = 500 * 1024 * 1024,
                Notes = new[] { "Vrlo brz, s interpunkcijom. Novi račun dobiva besplatni početni iznos, bez kartice.", "Veoma brz, sa interpunkcijom. Novi nalog dobija besplatni iznos od 200 USD, bez kartice.", "Very fast, with punctuation. A new account gets free starting credit, without a card." }
            },
            new CloudService
            {
                Id = "assemblyai", Name = "AssemblyAI", Host = "api.assemblyai.com",
                Address = "https://api.assemblyai.com/v2",
                Model = "universal", Kind = "assemblyai", KeyPage = "https://www.assemblyai.com/dashboard/api-keys", Free = true, MaxBytes = 500 * 1024 * 1024,
                Notes = new[] { "Točan, prepoznaje i hrvatski. Novi račun dobiva besplatni početni iznos.", "Tačan, prepoznaje i srpski. Novi nalog dobija besplatni početni iznos.", "Accurate, recognizes Croatian too. A new account gets free starting credit." }
            },
            new CloudService
            {
                Id = "elevenlabs", Name = "ElevenLabs", Host = "api.elevenlabs.io",
                Address = "https://api.elevenlabs.io/v1/speech-to-text",
                Model = "scribe_v1", Kind = "elevenlabs", KeyPage = "https://elevenlabs.io/app/settings/api-keys", Free = true, MaxBytes = 500 * 1024 * 1024,
                Notes = new[] { "Scribe, vrlo točan za hrvatski. Besplatni paket ima mjesečnu količinu prijepisa.", "Scribe, veoma tačan za srpski. Besplatni paket ima mesečnu količinu prepisa.", "Scribe, very accurate for Croatian. The free plan has a monthly amount of transcription." }
            },
            new CloudService
            {
                Id = "speechmatics", Name = "Speechmatics", Host = "asr.api.speechmatics.com",
                Address = "https://asr.api.speechmatics.com/v2",
                Model = "enhanced", Kind = "speechmatics", KeyPage = "https://portal.speechmatics.com/settings/api-keys", Free = true, MaxBytes = 500 * 1024 * 1024,
                Notes = new[] { "Točan, podržava hrvatski i srpski. Besplatni paket ima mjesečnu količinu prijepisa.", "Tačan, podržava srpski i hrvatski. Besplatni paket ima mesečnu količinu prepisa.", "Accurate, supports Croatian and Serbian. The free plan has a monthly amount of transcription." }
            },
            new CloudService
            {
                Id = "gladia", Name = "Gladia", Host = "api.gladia.io",
                Address = "https://api.gladia.io/v2",
                Model = "solaria-1", Kind = "gladia", KeyPage = "https://app.gladia.io/apikeys", Free = true, MaxBytes = 500 * 1024 * 1024,
                Notes = new[] { "Brz, podržava hrvatski. Besplatni paket ima nekoliko sati prijepisa mjesečno.", "Brz, podržava srpski. Besplatni paket ima nekoliko sati prepisa mesečno.", "Fast, supports Croatian. The free plan has a few hours of transcription a month." }
            },
            new CloudService
            {
                Id = "mistral", Name = "Mistral", Host = "api.mistral.ai",
                Address = "https://api.mistral.ai/v1/audio/transcriptions",
                Model = "voxtral-mini-latest", Kind = "mistral", KeyPage = "https://console.mistral.ai/api-keys", Free = true,
                Notes = new[] { "Voxtral, jeftin; najbolji za engleski i velike europske jezike. Besplatni paket Experiment uz potvrdu broja telefona.", "Voxtral, jeftin; najbolji za engleski i velike evropske jezike. Besplatni paket Experiment uz potvrdu broja telefona.", "Voxtral, low cost; best for English and the major European languages. Free Experiment plan after phone verification." }
            },
        };
    }
}
