/*
 * Sends a recording to one of several speech-to-text web services and returns timed transcript
 * segments. Transcribe splits the audio into parts that fit the size limit and sends each part
 * through Recognize. Recognize builds the request for the chosen service kind and sends it through
 * Send; for job-based services it also polls until the job ends. The matching Parse method then
 * turns the service's JSON into segments. All progress is scaled to a fraction of the current
 * part, and cancellation is checked between uploads, during uploads and while waiting. Any network
 * or protocol failure becomes an InvalidDataException, and a cancelled run ends in an
 * OperationCanceledException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace WriterApp
{
    // Prijepis govornog signala u oblaku, servisima za glas u tekst
    // (OpenAI Whisper, Azure, Deepgram, Mistral, ElevenLabs Scribe, AssemblyAI,
    // Gladia i Speechmatics).
    internal static class CloudTranscription
    {
        /// <summary>
        /// Returns the segments of every part in order, with times measured from the start of the
        /// whole recording. Each segment is also handed to segmentDone as soon as its part is
        /// parsed. The progress arguments are part number (from 1), part count, overall fraction
        /// between 0 and 1, and whether the service is being waited on rather than uploaded to.
        /// Throws OperationCanceledException before a part if cancelled returns true.
        /// </summary>
        internal static List<TranscriptSegment> Transcribe(
            CloudService service, string key, string audioPath, string language,
            Action<int, int, double, bool> progress,
            Action<TranscriptSegment> segmentDone,
            Func<bool> cancelled, int maxBytes = 0)
        {
            // A positive maxBytes replaces the service's own size limit for each part; zero or a
            // negative value keeps the service limit.
            List<AudioChunk> chunks = AudioSplitter.Split(
                audioPath, maxBytes > 0 ? maxBytes : service.MaxBytes).ToList();
            // Napredak se raspodjeljuje srazmjerno trajanju odsjeka.
            double total = Math.Max(1, chunks.Sum(c => Math.Max(1, c.DurationMilliseconds)));
            double done = 0;
            List<TranscriptSegment> all = new List<TranscriptSegment>();
            for (int n = 0; n < chunks.Count; n++)
            {
                if (cancelled())
                    throw new OperationCanceledException();
                int part = n + 1;
                // Parts of zero length still count as 1 ms, so every part moves progress forward
                // and total is never zero. Example: parts of 30000 and 10000 ms give shares 0.75
                // and 0.25, so halfway through the second part progress reports 0.75 + 0.25 × 0.5
                // = 0.875.
                double share = Math.Max(1, chunks[n].DurationMilliseconds) / total;
                double start = done;
                progress(part, chunks.Count, start, false);
                // Recognize reports a fraction of this part only, and the lambda maps it into the
                // overall range [start, start + share].
                List<TranscriptSegment> segments = Recognize(service, key, chunks[n], language,
                    cancelled, (fraction, waiting) =>
                        progress(part, chunks.Count, start + share * fraction, waiting));
                foreach (TranscriptSegment segment in segments)
                {
                    // The parsers return times relative to the part, so the part's offset is added
                    // here and only here (ParseResponse is called with offset 0).
                    segment.Start += chunks[n].StartMilliseconds;
                    segment.End += chunks[n].StartMilliseconds;
                    all.Add(segment);
                    segmentDone(segment);
                }
                done += share;
                // Math.Min guards against floating-point sums that end just above 1.0.
                progress(part, chunks.Count, Math.Min(1.0, done), false);
                // Drops this part's audio bytes once its segments are in, so only one part's data
                // stays referenced.
                chunks[n].Data = null;
            }
            return all;
        }

        /// <summary>
        /// Each case sends the part and parses the answer. The progress ranges passed to Send and
        /// Poll split the part this way: single-request services use 0 to 1. Two-step services use
        /// 0 to 0.4 for the upload and 0.4 to 0.5 for creating the job, then Poll reports waiting
        /// fractions from 0.5 upward. The final GET of the result passes no progress callback.
        /// </summary>
        static List<TranscriptSegment> Recognize(CloudService service, string key,
            AudioChunk chunk, string language, Func<bool> cancelled, Action<double, bool> progress)
        {
            // A null, empty or "auto" language means the service is asked to detect the language
            // itself.
            bool automatic = string.IsNullOrEmpty(language) || language == "auto";
            string boundary = null;
            List<KeyValuePair<string, string>> fields = null;
            switch (service.Kind)
            {
                case "azure":
                    // The key is kept as "region|key". Splitting into at most two pieces keeps any
                    // later '|' inside the key. The region fills the {0} placeholder of the
                    // service address.
                    string[] azure = (key ?? "").Split(new char[] { '|' }, 2);
                    if (azure.Length < 2 || azure[0].Length == 0)
                        throw new InvalidDataException(L.T(
                            "Za Azure nije upisana regija. Upišite je naredbom "
                            + "Datoteka > Transkript teksta > Ključ API-ja za servis.",
                            "Za Azure nije upisan region. Upišite ga komandom "
                            + "Datoteka > Transkript teksta > Ključ API-ja za servis.",
                            "No region is set for Azure. Enter it with File > Text "
                            + "transcript > Service API key."));
                    Dictionary<string, object> azureDefinition =
                        new Dictionary<string, object>();
                    // A known language gives one locale; anything else gives several candidates
                    // for the service to choose from.
                    azureDefinition["locales"] = AzureLocales(language);
                    azureDefinition["profanityFilterMode"] = "None";
                    boundary = Boundary();
                    string azureJson = Send(service, "POST",
                        string.Format(CultureInfo.InvariantCulture, service.Address, azure[0]),
                        Headers("Ocp-Apim-Subscription-Key", azure[1]),
                        "multipart/form-data; boundary=" + boundary,
                        Multipart(boundary, new List<KeyValuePair<string, string>> {
                            Field("definition", Serialize(azureDefinition)) },
                            "audio", chunk),
                        chunk.DurationMilliseconds, cancelled, progress, 0, 1);
                    return ParseAzure(azureJson);
                case "deepgram":
                    // Options go in the query string and the raw audio bytes form the body, with
                    // the part's own content type instead of multipart.
                    string deepgramAddress = service.Address
                        + "?model=" + service.Model
                        + "&smart_format=true&punctuate=true&utterances=true"
                        + (automatic ? "&detect_language=true" : "&language=" + language);
                    string deepgramJson = Send(service, "POST", deepgramAddress,
                        Headers("Authorization", "Token " + key),
                        chunk.ContentType, chunk.Data,
                        chunk.DurationMilliseconds, cancelled, progress, 0, 1);
                    return ParseDeepgram(deepgramJson);
                case "elevenlabs":
                    boundary = Boundary();
                    fields = new List<KeyValuePair<string, string>> {
                        Field("model_id", service.Model),
                        Field("timestamps_granularity", "word"),
                        Field("tag_audio_events", "false") };
                    if (!automatic)
                        fields.Add(Field("language_code", language));
                    string scribe = Send(service, "POST", service.Address,
                        Headers("xi-api-key", key), "multipart/form-data; boundary=" + boundary,
                        Multipart(boundary, fields, "file", chunk),
                        chunk.DurationMilliseconds, cancelled, progress, 0, 1);
                    // Word times come in seconds, so the scale of 1000 turns them into
                    // milliseconds. Items typed "audio_event" are dropped, and items with no type
                    // count as words.
                    return ParseWords(scribe, "words", "text", "start", "end", 1000,
                        w => (Value(w, "type") as string ?? "word") != "audio_event");
                case "assemblyai":
                    Dictionary<string, string> ah = Headers("authorization", key);
                    // The audio is uploaded first as plain bytes; the JSON answer holds the
                    // upload_url that the transcript request then refers to.
                    string upload = Send(service, "POST", service.Address + "/upload", ah,
                        "application/octet-stream", chunk.Data,
                        chunk.DurationMilliseconds, cancelled, progress, 0, 0.4);
                    Dictionary<string, object> body = new Dictionary<string, object> {
                        { "audio_url", Text(Json(upload), "upload_url") },
                        { "speech_model", service.Model },
                        { "punctuate", true },
                        { "format_text", true } };
                    if (automatic)
                        body["language_detection"] = true;
                    else
                        body["language_code"] = language;
                    string id = Text(Json(Send(service, "POST", service.Address + "/transcript",
                        ah, "application/json", Utf8(Serialize(body)),
                        chunk.DurationMilliseconds, cancelled, progress, 0.4, 0.5)), "id");
                    // Polls every two seconds until the status is "completed". A status of "error"
                    // ends the run with the service's own error text.
                    Poll(service, service.Address + "/transcript/" + id, ah, chunk, cancelled, progress,
                        root => {
                            string status = Text(root, "status");
                            if (status == "error")
                                throw new InvalidDataException(service.Name + ": "
                                    + Text(root, "error"));
                            return status == "completed";
                        });
                    // The sentence list already carries millisecond times, which ParseSentences
                    // reads without scaling.
                    return ParseSentences(Send(service, "GET",
                        service.Address + "/transcript/" + id + "/sentences", ah,
                        null, null, chunk.DurationMilliseconds, cancelled, null, 0, 0));
                case "speechmatics":
                    Dictionary<string, string> sh = Headers("Authorization", "Bearer " + key);
                    // The job settings go as a JSON string in the multipart field "config", next
                    // to the audio in "data_file".
                    Dictionary<string, object> configuration = new Dictionary<string, object> {
                        { "type", "transcription" },
                        { "transcription_config", new Dictionary<string, object> {
                            { "language", automatic ? "auto" : language },
                            { "operating_point", service.Model } } } };
                    string boundaryJob = Boundary();
                    string job = Send(service, "POST", service.Address + "/jobs", sh,
                        "multipart/form-data; boundary=" + boundaryJob,
                        Multipart(boundaryJob, new List<KeyValuePair<string, string>> {
                            Field("config", Serialize(configuration)) }, "data_file", chunk),
                        chunk.DurationMilliseconds, cancelled, progress, 0, 0.5);
                    string jobId = Text(Json(job), "id");
                    Poll(service, service.Address + "/jobs/" + jobId, sh, chunk, cancelled, progress,
                        root => {
                            // The status sits under a nested "job" object. Rejected, deleted and
                            // expired jobs end the run, and only "done" stops polling.
                            string status = Text(Value(root, "job") as Dictionary<string, object>, "status");
                            if (status == "rejected" || status == "deleted" || status == "expired")
                                throw new InvalidDataException(service.Name + L.T(
                                    " nije prepisao snimku (", " nije prepisao snimak (",
                                    " did not transcribe the recording (") + status + ").");
                            return status == "done";
                        });
                    return ParseSpeechmatics(Send(service, "GET",
                        service.Address + "/jobs/" + jobId + "/transcript?format=json-v2", sh,
                        null, null, chunk.DurationMilliseconds, cancelled, null, 0, 0));
                case "gladia":
                    Dictionary<string, string> gh = Headers("x-gladia-key", key);
                    string boundaryUpload = Boundary();
                    // The upload is a multipart body with no fields besides the audio; its answer
                    // gives the audio_url used by the job request.
                    string upload2 = Send(service, "POST", service.Address + "/upload", gh,
                        "multipart/form-data; boundary=" + boundaryUpload,
                        Multipart(boundaryUpload,
                            new List<KeyValuePair<string, string>>(),
                            "audio", chunk),
                        chunk.DurationMilliseconds, cancelled, progress, 0, 0.4);
                    Dictionary<string, object> languageConfig =
                        new Dictionary<string, object>();
                    // An empty languages array is sent for automatic detection, and a single code
                    // otherwise.
                    languageConfig["languages"] = automatic ? (object)new object[0]
                        : new object[] { language };
                    languageConfig["code_switching"] = false;
                    Dictionary<string, object> request = new Dictionary<string, object> {
                        { "audio_url", Text(Json(upload2), "audio_url") },
                        { "language_config", languageConfig } };
                    string job2 = Text(Json(Send(service, "POST", service.Address + "/pre-recorded",
                        gh, "application/json", Utf8(Serialize(request)),
                        chunk.DurationMilliseconds, cancelled, progress, 0.4, 0.5)), "id");
                    Dictionary<string, object> result = null;
                    // The finished callback keeps the root of the last poll, because the
                    // transcript is read from that same answer instead of from a separate GET.
                    Poll(service, service.Address + "/pre-recorded/" + job2, gh, chunk, cancelled, progress,
                        root => {
                            string status = Text(root, "status");
                            if (status == "error")
                                throw new InvalidDataException(service.Name + L.T(
                                    " nije prepisao snimku.", " nije prepisao snimak.",
                                    " did not transcribe the recording.") + " "
                                    + Text(root, "error_code"));
                            if (status == "done")
                                result = root;
                            return status == "done";
                        });
                    // Value returns null on any missing level, so a missing result or
                    // transcription gives an empty list instead of an exception.
                    Dictionary<string, object> full = Value(Value(result, "result")
                        as Dictionary<string, object>, "transcription") as Dictionary<string, object>;
                    return ParseUtterances(full, "utterances", "text");
                default:
                    // All other kinds get a multipart request with a Bearer key. "mistral" gets
                    // the granularity field without brackets and without response_format or
                    // temperature; the rest ask for verbose JSON with segment times at temperature
                    // 0.
                    boundary = Boundary();
                    fields = new List<KeyValuePair<string, string>> {
                        Field("model", service.Model) };
                    if (service.Kind == "mistral")
                        fields.Add(Field("timestamp_granularities", "segment"));
                    else
                    {
                        fields.Add(Field("response_format", "verbose_json"));
                        fields.Add(Field("timestamp_granularities[]", "segment"));
                        fields.Add(Field("temperature", "0"));
                    }
                    if (!automatic)
                        fields.Add(Field("language", language));
                    string response = Send(service, "POST", service.Address,
                        Headers("Authorization", "Bearer " + key),
                        "multipart/form-data; boundary=" + boundary,
                        Multipart(boundary, fields, "file", chunk),
                        chunk.DurationMilliseconds, cancelled, progress, 0, 1);
                    return ParseResponse(response, 0);
            }
        }

        /// <summary>
        /// Returns a made-up waiting fraction of the part that starts at 0.50 and approaches 0.95
        /// without reaching it. The time scale grows with the part length and is shorter for free
        /// services. Example: a 60000 ms part on a paid service gives horizon 3 + 60 × 0.1 = 9 s,
        /// and after 9 s the result is 0.50 + 0.45 × (1 − e⁻¹) ≈ 0.784.
        /// </summary>
        internal static double WaitingFraction(double elapsedSeconds, int durationMilliseconds, bool free)
        {
            double horizon = 3 + durationMilliseconds / 1000.0 * (free ? 0.03 : 0.1);
            return 0.50 + 0.45 * (1 - Math.Exp(-elapsedSeconds / horizon));
        }

        static Dictionary<string, string> Headers(string name, string value)
        {
            return new Dictionary<string, string> { { name, value } };
        }

        static KeyValuePair<string, string> Field(string name, string value)
        {
            return new KeyValuePair<string, string>(name, value);
        }

        /// <summary>
        /// A new GUID for each body makes it very unlikely that the boundary also appears inside
        /// the audio bytes.
        /// </summary>
        static string Boundary()
        {
            return "----Writepad" + Guid.NewGuid().ToString("N");
        }

        static byte[] Utf8(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        static string Serialize(object value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }

        /// <summary>
        /// Parses the text and requires a JSON object at the root. An array, a bare value or empty
        /// text throws InvalidDataException. MaxJsonLength is raised because long transcripts can
        /// exceed the serializer's default limit.
        /// </summary>
        static Dictionary<string, object> Json(string text)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = int.MaxValue;
            Dictionary<string, object> root = null;
            try { root = serializer.DeserializeObject(text ?? "")
                as Dictionary<string, object>; }
            catch (ArgumentException) { }
            if (root == null)
                throw new InvalidDataException(L.T("Servis je vratio neočekivan odgovor.",
                    "Servis je vratio neočekivan odgovor.",
                    "The service returned an unexpected answer."));
            return root;
        }

        /// <summary>
        /// Returns "" for a missing key or null value. Numbers and other values are formatted with
        /// the invariant culture, so decimals use a dot.
        /// </summary>
        static string Text(Dictionary<string, object> item, string name)
        {
            object value = Value(item, name);
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sends one request and returns the whole response body as UTF-8 text. A timer runs beside
        /// the blocking calls. It aborts the request when cancelled turns true, and it reports
        /// waiting progress while a response is awaited. from and to bound the progress fractions
        /// this call may report. Only a call whose range reaches 1.0 reports waiting progress. Any
        /// WebException becomes an InvalidDataException with a readable reason, unless it was
        /// caused by cancelling.
        /// </summary>
        static string Send(CloudService service, string method, string address,
            Dictionary<string, string> headers, string contentType, byte[] body,
            int durationMilliseconds, Func<bool> cancelled, Action<double, bool> progress,
            double from, double to)
        {
            // Adds TLS 1.2 to the process-wide protocol set without removing the protocols already
            // allowed.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            request.Method = method;
            // Without this the body would only be sent after the server's 100-Continue reply,
            // which adds a round trip before each upload.
            request.ServicePoint.Expect100Continue = false;
            request.Accept = "application/json";
            foreach (KeyValuePair<string, string> header in headers)
                request.Headers[header.Key] = header.Value;
            request.UserAgent = "Writepad/" + UpdateChecker.CurrentVersion;
            // Both timeouts are 900000 ms, that is 15 minutes, since a long part can take minutes
            // to upload or to process.
            request.Timeout = 900000;
            request.ReadWriteTimeout = 900000;
            Stopwatch waited = null;
            bool final = to >= 1.0;
            // Fires after 300 ms and then every 500 ms on a thread-pool thread. Aborting the
            // request makes the blocking GetRequestStream, Write or GetResponse throw a
            // WebException, which the catch turns into OperationCanceledException.
            Timer watchdog = new Timer(delegate
            {
                if (cancelled())
                {
                    request.Abort();
                    return;
                }
                // waited is changed on the calling thread, so it is read once into a local to
                // avoid a null between the check and the use.
                Stopwatch clock = waited;
                if (clock != null && final && progress != null)
                    progress(WaitingFraction(clock.Elapsed.TotalSeconds,
                        durationMilliseconds, service.Free), true);
            }, null, 300, 500);
            try
            {
                if (body != null)
                {
                    request.ContentType = contentType;
                    request.ContentLength = body.Length;
                    // Unbuffered writing with a set ContentLength streams the bytes straight to
                    // the network, so the write loop's progress follows real sending and large
                    // parts are not copied again.
                    request.AllowWriteStreamBuffering = false;
                    // When this call also waits for the result, the upload fills only the first
                    // half of the range and the wait fills the second. Otherwise the upload fills
                    // the whole range.
                    double sent = final ? from + (to - from) * 0.5 : to;
                    using (Stream stream = request.GetRequestStream())
                    {
                        // Writes 64 KB at a time so cancellation is checked and progress reported
                        // during long uploads. Example: a 200 KB body with from 0 and sent 0.5
                        // reports 0.5 × 65536 / 204800 = 0.16 after the first block.
                        for (int offset = 0; offset < body.Length; offset += 64 * 1024)
                        {
                            if (cancelled())
                                throw new OperationCanceledException();
                            int count = Math.Min(64 * 1024, body.Length - offset);
                            stream.Write(body, offset, count);
                            if (progress != null)
                                progress(from + (sent - from) * (offset + count) / body.Length, false);
                        }
                    }
                }
                // Starting the stopwatch is what lets the timer begin reporting waiting fractions.
                waited = Stopwatch.StartNew();
                if (progress != null && final)
                    progress(from + (to - from) * 0.5, true);
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    string text = reader.ReadToEnd();
                    // Clearing waited stops the timer's waiting reports once the answer has
                    // arrived.
                    waited = null;
                    return text;
                }
            }
            catch (WebException ex)
            {
                waited = null;
                // An abort made by the timer gives RequestCanceled, which is reported as a cancel
                // and not as a service failure.
                if (cancelled() || ex.Status == WebExceptionStatus.RequestCanceled)
                    throw new OperationCanceledException();
                throw new InvalidDataException(Describe(service, ex));
            }
            finally
            {
                // Disposing the timer ends its callbacks on every exit path, including exceptions.
                watchdog.Dispose();
            }
        }

        /// <summary>
        /// Repeats a GET until finished returns true for the parsed JSON. Between requests it waits
        /// ten steps of 200 ms. At each step it checks cancellation and reports a waiting fraction
        /// measured from the first poll. The status GETs themselves report no progress. finished
        /// can throw to end the run on a failed job.
        /// </summary>
        static void Poll(CloudService service, string address, Dictionary<string, string> headers,
            AudioChunk chunk, Func<bool> cancelled, Action<double, bool> polled, Func<Dictionary<string, object>, bool> finished)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                if (finished(Json(Send(service, "GET", address, headers, null, null,
                    chunk.DurationMilliseconds, cancelled, null, 0, 0))))
                    break;
                for (int tick = 0; tick < 10; tick++)
                {
                    if (cancelled())
                        throw new OperationCanceledException();
                    polled(WaitingFraction(clock.Elapsed.TotalSeconds,
                        chunk.DurationMilliseconds, service.Free), true);
                    Thread.Sleep(200);
                }
                // The limit is checked after each two-second pause, so a run gives up in the first
                // round that ends after three hours.
                if (clock.Elapsed.TotalHours > 3)
                    throw new InvalidDataException(service.Name + L.T(
                        " nije dovršio prijepis ni nakon tri sata.",
                        " nije dovršio prepis ni posle tri sata.",
                        " did not finish the transcription within three hours."));
            }
        }

        /// <summary>
        /// Builds a multipart/form-data body: one part per text field in the given order, then the
        /// audio part with its file name and content type, then the closing boundary with a
        /// trailing "--". Field names and values are written as they are, in UTF-8. Throws if
        /// chunk.Data is null.
        /// </summary>
        internal static byte[] Multipart(string boundary,
            IList<KeyValuePair<string, string>> fields, string fileField, AudioChunk chunk)
        {
            // Reserves room for the audio plus about 1 KB of headers, so the stream seldom has to
            // grow.
            using (MemoryStream body = new MemoryStream(chunk.Data.Length + 1024))
            {
                Action<string> write = delegate(string value)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(value);
                    body.Write(bytes, 0, bytes.Length);
                };
                foreach (KeyValuePair<string, string> field in fields)
                    write("--" + boundary + "\r\nContent-Disposition: form-data; name=\""
                        + field.Key + "\"\r\n\r\n" + field.Value + "\r\n");
                write("--" + boundary + "\r\nContent-Disposition: form-data; name=\""
                    + fileField + "\"; filename=\"" + chunk.FileName
                    + "\"\r\nContent-Type: " + chunk.ContentType + "\r\n\r\n");
                body.Write(chunk.Data, 0, chunk.Data.Length);
                write("\r\n--" + boundary + "--\r\n");
                return body.ToArray();
            }
        }

        /// <summary>
        /// Builds the same multipart body as the default case of Recognize for non-"mistral" kinds,
        /// from a model, an optional language and a part.
        /// </summary>
        internal static byte[] BuildBody(string boundary, string model, string language, AudioChunk chunk)
        {
            List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>
            {
                Field("model", model),
                Field("response_format", "verbose_json"),
                Field("timestamp_granularities[]", "segment"),
                Field("temperature", "0")
            };
            // Same rule as in Recognize: null, empty and "auto" leave the language field out.
            if (!string.IsNullOrEmpty(language) && language != "auto")
                fields.Add(Field("language", language));
            return Multipart(boundary, fields, "file", chunk);
        }

        /// <summary>
        /// Reads a verbose JSON answer. A non-empty "segments" array gives one segment per item,
        /// with times in seconds turned into milliseconds plus offsetMilliseconds. Otherwise the
        /// whole "text" becomes one segment running from the offset for the stated duration.
        /// </summary>
        internal static List<TranscriptSegment> ParseResponse(string json, int offsetMilliseconds)
        {
            List<TranscriptSegment> result = new List<TranscriptSegment>();
            Dictionary<string, object> root = Json(json);
            object list;
            // Once a non-empty segments array is found, its result is returned even if every item
            // was skipped; the whole-text fallback is not used then.
            if (root.TryGetValue("segments", out list) && list is object[] && ((object[])list).Length > 0)
            {
                foreach (Dictionary<string, object> segment in ((object[])list).OfType<Dictionary<string, object>>())
                {
                    string text = (Value(segment, "text") as string ?? "").Trim();
                    if (text.Length == 0)
                        continue;
                    // A segment is dropped only when both limits are crossed. Example:
                    // no_speech_prob 0.8 with avg_logprob −1.3 is dropped, while 0.8 with −0.5 is
                    // kept. A missing avg_logprob reads as 0, so such a segment is kept.
                    if (Value(segment, "no_speech_prob") != null
                        && Number(Value(segment, "no_speech_prob")) > 0.6
                        && Number(Value(segment, "avg_logprob")) < -1.0)
                        continue;
                    result.Add(new TranscriptSegment {
                        Start = offsetMilliseconds + Milliseconds(Value(segment, "start")),
                        End = offsetMilliseconds + Milliseconds(Value(segment, "end")),
                        Text = text });
                }
                return result;
            }
            string whole = (Value(root, "text") as string ?? "").Trim();
            if (whole.Length > 0)
                result.Add(new TranscriptSegment {
                    Start = offsetMilliseconds,
                    End = offsetMilliseconds + Milliseconds(Value(root, "duration")),
                    Text = whole });
            return result;
        }

        /// <summary>
        /// Maps a two-letter language code to the locale list sent in the request.
        /// </summary>
        internal static string[] AzureLocales(string language)
        {
            switch (language)
            {
                case "hr": return new string[] { "hr-HR" };
                case "sr": return new string[] { "sr-RS" };
                case "bs": return new string[] { "bs-BA" };
                case "sl": return new string[] { "sl-SI" };
                case "en": return new string[] { "en-US" };
                case "de": return new string[] { "de-DE" };
                case "it": return new string[] { "it-IT" };
                // Any other value, including "auto" and empty, offers several candidate locales at
                // once.
                default: return new string[] { "hr-HR", "sr-RS", "en-US", "de-DE" };
            }
        }

        /// <summary>
        /// Reads "phrases", whose offsets and durations are already in milliseconds. When no phrase
        /// has text, it joins the "combinedPhrases" texts with spaces into one segment from 0 to
        /// the reported total duration.
        /// </summary>
        internal static List<TranscriptSegment> ParseAzure(string json)
        {
            Dictionary<string, object> root = Json(json);
            List<TranscriptSegment> result = new List<TranscriptSegment>();
            object[] phrases = Value(root, "phrases") as object[];
            if (phrases != null)
                foreach (Dictionary<string, object> item in phrases.OfType<Dictionary<string, object>>())
                {
                    string text = Text(item, "text").Trim();
                    // Missing or unreadable numbers become 0 through Number, so a phrase without
                    // an offset starts at 0.
                    int start = (int)Number(Value(item, "offsetMilliseconds"));
                    if (text.Length > 0)
                        result.Add(new TranscriptSegment {
                            Start = start, End = start + (int)Number(
                                Value(item, "durationMilliseconds")), Text = text });
                }
            if (result.Count == 0)
            {
                object[] combined = Value(root, "combinedPhrases") as object[];
                string text = combined == null ? ""
                    : string.Join(" ", combined.OfType<Dictionary<string, object>>()
                        .Select(c => Text(c, "text").Trim()).Where(t => t.Length > 0));
                if (text.Length > 0)
                    result.Add(new TranscriptSegment { Start = 0,
                        End = (int)Number(Value(root, "durationMilliseconds")), Text = text });
            }
            return result;
        }

        /// <summary>
        /// Uses the utterance list under "results" when it has any text. Otherwise it takes the
        /// transcript of the first alternative of the first channel as one segment with no times. A
        /// missing "results" object gives an empty list.
        /// </summary>
        internal static List<TranscriptSegment> ParseDeepgram(string json)
        {
            Dictionary<string, object> results = Value(Json(json), "results") as Dictionary<string, object>;
            List<TranscriptSegment> all = ParseUtterances(results, "utterances", "transcript");
            if (all.Count > 0 || results == null)
                return all;
            object[] channels = Value(results, "channels") as object[];
            Dictionary<string, object> first = channels == null ? null
                : channels.OfType<Dictionary<string, object>>().FirstOrDefault();
            object[] alternatives = first == null ? null : Value(first, "alternatives") as object[];
            Dictionary<string, object> best = alternatives == null ? null
                : alternatives.OfType<Dictionary<string, object>>().FirstOrDefault();
            string text = Text(best, "transcript").Trim();
            if (text.Length > 0)
                all.Add(new TranscriptSegment { Start = 0, End = 0, Text = text });
            return all;
        }

        /// <summary>
        /// Builds segments from a list of objects with start and end in seconds and text under
        /// textName. If none has text, a "full_transcript" on the parent becomes one segment with
        /// zero times. A null parent or missing list gives an empty list.
        /// </summary>
        internal static List<TranscriptSegment> ParseUtterances(Dictionary<string, object> parent,
            string listName, string textName)
        {
            List<TranscriptSegment> result = new List<TranscriptSegment>();
            object[] list = parent == null ? null : Value(parent, listName) as object[];
            if (list == null)
                return result;
            foreach (Dictionary<string, object> item in list.OfType<Dictionary<string, object>>())
            {
                string text = Text(item, textName).Trim();
                if (text.Length > 0)
                    result.Add(new TranscriptSegment { Start = Milliseconds(Value(item, "start")),
                        End = Milliseconds(Value(item, "end")), Text = text });
            }
            if (result.Count == 0 && parent != null
                && Text(parent, "full_transcript").Trim().Length > 0)
                result.Add(new TranscriptSegment { Text = Text(parent, "full_transcript").Trim() });
            return result;
        }

        /// <summary>
        /// Unlike the other parsers, start and end are taken as whole milliseconds and are not
        /// scaled from seconds.
        /// </summary>
        internal static List<TranscriptSegment> ParseSentences(string json)
        {
            List<TranscriptSegment> result = new List<TranscriptSegment>();
            object[] list = Value(Json(json), "sentences") as object[];
            if (list == null)
                return result;
            foreach (Dictionary<string, object> item in list.OfType<Dictionary<string, object>>())
            {
                string text = Text(item, "text").Trim();
                if (text.Length > 0)
                    result.Add(new TranscriptSegment { Start = (int)Number(Value(item, "start")),
                        End = (int)Number(Value(item, "end")), Text = text });
            }
            return result;
        }

        /// <summary>
        /// Joins word segments into sentence segments. A word's text is appended as it is, so the
        /// caller must supply the spaces between words. A sentence closes after a word ending in .
        /// ! ? or …, or before a word that starts more than 1500 ms after the latest end seen.
        /// Example: "Hi" (0–300), " there." (300–700), " Next" (3000–3400) give "Hi there." from 0
        /// to 700, then "Next" from 3000 to 3400.
        /// </summary>
        internal static List<TranscriptSegment> JoinWords(IEnumerable<TranscriptSegment> words)
        {
            List<TranscriptSegment> result = new List<TranscriptSegment>();
            StringBuilder text = new StringBuilder();
            int start = 0, end = 0;
            Action flush = delegate()
            {
                // Runs of whitespace become single spaces and the ends are trimmed, so leading
                // spaces and empty groups produce no segment.
                string sentence = Regex.Replace(text.ToString(), @"\s+", " ").Trim();
                if (sentence.Length > 0)
                    result.Add(new TranscriptSegment { Start = start, End = end, Text = sentence });
                text.Clear();
            };
            foreach (TranscriptSegment word in words)
            {
                if (text.Length > 0 && word.Start - end > 1500)
                    flush();
                if (text.Length == 0)
                    start = word.Start;
                text.Append(word.Text);
                // end is never reset, so it keeps the latest end of all words so far; this also
                // keeps a word that ends early from shortening its sentence.
                end = Math.Max(end, word.End);
                string trimmed = word.Text.TrimEnd();
                if (trimmed.EndsWith(".", StringComparison.Ordinal) || trimmed.EndsWith("!", StringComparison.Ordinal)
                    || trimmed.EndsWith("?", StringComparison.Ordinal) || trimmed.EndsWith("…", StringComparison.Ordinal))
                    flush();
            }
            // Closes whatever sentence is still open after the last word.
            flush();
            return result;
        }

        /// <summary>
        /// Reads a word list whose times are multiplied by scale and joined into sentences by
        /// JoinWords; items for which keep returns false are skipped. With no list, or an empty
        /// one, the top-level "text" becomes one segment with no times.
        /// </summary>
        static List<TranscriptSegment> ParseWords(string json, string listName, string textName,
            string startName, string endName, double scale, Func<Dictionary<string, object>, bool> keep)
        {
            Dictionary<string, object> root = Json(json);
            object[] list = Value(root, listName) as object[];
            if (list == null || list.Length == 0)
            {
                string text = Text(root, "text").Trim();
                return text.Length == 0 ? new List<TranscriptSegment>()
                    : new List<TranscriptSegment> { new TranscriptSegment { Text = text } };
            }
            return JoinWords(list.OfType<Dictionary<string, object>>()
                .Where(keep)
                .Select(w => new TranscriptSegment {
                    Start = (int)Math.Round(Number(Value(w, startName)) * scale),
                    End = (int)Math.Round(Number(Value(w, endName)) * scale),
                    Text = Text(w, textName) }));
        }

        /// <summary>
        /// Reads each result's first alternative and gives it a leading space, so that JoinWords
        /// can join the pieces as they are. There is no space before the first piece or before
        /// punctuation that does not attach to the next word. Results with empty content are
        /// skipped.
        /// </summary>
        internal static List<TranscriptSegment> ParseSpeechmatics(string json)
        {
            object[] list = Value(Json(json), "results") as object[];
            List<TranscriptSegment> words = new List<TranscriptSegment>();
            if (list == null)
                return words;
            foreach (Dictionary<string, object> result in list.OfType<Dictionary<string, object>>())
            {
                object[] alternatives = Value(result, "alternatives") as object[];
                string content = alternatives == null ? "" : Text(alternatives.OfType<Dictionary<string, object>>()
                    .FirstOrDefault(), "content");
                if (content.Length == 0)
                    continue;
                bool punctuation = Text(result, "type") == "punctuation"
                    && Text(result, "attaches_to") != "next";
                words.Add(new TranscriptSegment {
                    Start = Milliseconds(Value(result, "start_time")),
                    End = Milliseconds(Value(result, "end_time")),
                    Text = (punctuation || words.Count == 0 ? "" : " ") + content });
            }
            return JoinWords(words);
        }

        /// <summary>
        /// Returns null for a null dictionary or a missing key, so the parsers can chain lookups
        /// without checking each level.
        /// </summary>
        static object Value(Dictionary<string, object> item, string name)
        {
            object value;
            return item != null && item.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Turns a JSON number or numeric string into a double, read with the invariant culture;
        /// null or unreadable text gives 0.
        /// </summary>
        static double Number(object value)
        {
            if (value == null)
                return 0;
            try { return Convert.ToDouble(value, CultureInfo.InvariantCulture); }
            catch (FormatException) { return 0; }
            catch (InvalidCastException) { return 0; }
        }

        /// <summary>
        /// Turns seconds into whole milliseconds, for example 1.2344 to 1234.
        /// </summary>
        static int Milliseconds(object seconds)
        {
            return (int)Math.Round(Number(seconds) * 1000.0);
        }

        /// <summary>
        /// Builds the failure text for a WebException. Without an HTTP response it names the
        /// service and adds the exception message. With one, it picks a reason from the status code
        /// and adds any error text found in the JSON body.
        /// </summary>
        static string Describe(CloudService service, WebException ex)
        {
            HttpWebResponse response = ex.Response as HttpWebResponse;
            if (response == null)
                return L.T("Servis ", "Servis ", "The service ") + service.Name
                    + L.T(" nije dostupan. Provjerite vezu s internetom. ",
                        " nije dostupan. Proverite vezu sa internetom. ",
                        " cannot be reached. Check the internet connection. ") + ex.Message;
            int status = (int)response.StatusCode;
            string detail = "";
            try
            {
                using (response)
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    string text = reader.ReadToEnd();
                    Dictionary<string, object> data = new JavaScriptSerializer()
                        .DeserializeObject(text) as Dictionary<string, object>;
                    // Looks for the error text under "error", "detail", "err_msg" and then
                    // "message", taking the first that is present. A nested object gives its own
                    // "message". Example: a 401 body {"error":{"message":"Invalid key"}} adds
                    // "Invalid key" after the key message.
                    object error = data == null ? null
                        : (Value(data, "error") ?? Value(data, "detail")
                        ?? Value(data, "err_msg") ?? Value(data, "message"));
                    detail = error is string ? (string)error
                        : error is Dictionary<string, object>
                          ? Text((Dictionary<string, object>)error, "message") : "";
                }
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            catch (IOException) { }
            string reason;
            switch (status)
            {
                case 429: reason = L.T("Servis je trenutačno preopterećen ili je potrošen iznos na računu. Pokušajte kasnije.", "Servis je trenutno preopterećen ili je potrošen iznos na nalogu. Pokušajte kasnije.", "The service is busy or the account's quota is used up. Try again later."); break;
                case 401: case 403: reason = L.T("Ključ API-ja nije prihvaćen. Upišite ispravan ključ naredbom Datoteka > Transkript teksta > Ključ API-ja za servis.", "Ključ API-ja nije prihvaćen. Upišite ispravan ključ komandom Datoteka > Transkript teksta > Ključ API-ja za servis.", "The API key was not accepted. Enter a valid key with File > Text transcript > Service API key."); break;
                case 413: reason = L.T("Dio snimke je prevelik za servis.", "Deo snimka je prevelik za servis.", "A part of the recording is too large for the service."); break;
                case 402: reason = L.T("Na računu kod servisa nema dovoljno sredstava ili besplatne količine.", "Na nalogu kod servisa nema dovoljno sredstava ili besplatne količine.", "The account with the service has no credit or free amount left."); break;
                // Every other status names its numeric code.
                default: reason = L.T("Servis je odbio zahtjev (", "Servis je odbio zahtev (", "The service refused the request (") + status.ToString(CultureInfo.InvariantCulture) + ")."; break;
            }
            return reason + (detail.Length > 0 ? " " + detail : "");
        }
    }
}
