/*
 * Parses timed transcript lines into segments, joins segments into text with or without start
 * times, counts words, and resolves the dictation language and cloud service from AppSettings with
 * fallbacks. FromSettings gathers the resolved language, timestamp flag and service into one
 * Choice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using WeCantSpell.Hunspell;

namespace WriterApp {
 internal sealed class TranscriptSegment { public int Start,End; public string Text; }

 internal static class TranscriptionEngine {
  internal const string DefaultService="groq";
  /// <summary>
  /// Matches lines such as "[0:01:02.500 --&gt; 0:01:05.000] text"; hours may have any number of
  /// digits, the other fields are fixed width.
  /// </summary>
  static readonly Regex segmentLine=new Regex(@"^\[(\d+):(\d{2}):(\d{2})\.(\d{3}) --> (\d+):(\d{2}):(\d{2})\.(\d{3})\]\s*(.*)$",RegexOptions.CultureInvariant);
  internal static TranscriptSegment ParseSegment(string line) {
   var m=segmentLine.Match(line??""); if(!m.Success) return null;
   // Groups i to i+3 are hours, minutes, seconds and milliseconds, so 0:01:02.500 gives
   // ((0*60+1)*60+2)*1000+500 = 62500 ms; an hour field too long for int makes int.Parse throw.
   Func<int,int> stamp=i=>((int.Parse(m.Groups[i].Value,CultureInfo.InvariantCulture)*60+int.Parse(m.Groups[i+1].Value,CultureInfo.InvariantCulture))*60+int.Parse(m.Groups[i+2].Value,CultureInfo.InvariantCulture))*1000+int.Parse(m.Groups[i+3].Value,CultureInfo.InvariantCulture);
   // A null or non-matching line yields null, so callers must skip it.
   return new TranscriptSegment{Start=stamp(1),End=stamp(5),Text=m.Groups[9].Value.Trim()};
  }
  internal static string Format(IList<TranscriptSegment> segments,bool timestamps) {
   var b=new StringBuilder();
   for(int i=0;i<segments.Count;i++) {
    var s=segments[i]; if(timestamps) {
     // With timestamps every segment goes on its own line, prefixed only by its start time.
     if(i>0) b.Append("\r\n"); b.Append('[').Append(DictationForm.FormatTime(s.Start)).Append("] ").Append(s.Text);
    } else {
     // Segments are otherwise joined by a space, but a gap of at least 2000 ms from the previous
     // end starts a new paragraph: end 10000, start 12500 gives a blank line.
     if(i>0) b.Append(s.Start-segments[i-1].End>=2000?"\r\n\r\n":" ");
     b.Append(s.Text);
    }
   }
   return b.ToString();
  }

  // Broj riječi: svaki niz slova ili brojki, bez obzira na abecedu i dijakritike.
  internal static int CountWords(string text) { return Regex.Matches(text??"",@"[\p{L}\p{N}]+").Count; }
 }

 internal static class TranscriptionOptions {
  /// <summary>
  /// Codes and Names must stay in the same order, since LanguageName finds a code's name by its
  /// index.
  /// </summary>
  internal static readonly string[] Codes={"hr","sr","bs","sl","en","de","it","auto"};
  internal static string[] Names() {
   return new[] {L.T("Hrvatski","Hrvatski","Croatian"),L.T("Srpski","Srpski","Serbian"),L.T("Bosanski","Bosanski","Bosnian"),L.T("Slovenski","Slovenački","Slovenian"),L.T("Engleski","Engleski","English"),L.T("Njemački","Nemački","German"),L.T("Talijanski","Italijanski","Italian"),L.T("Prepoznaj automatski","Prepoznaj automatski","Detect automatically")};
  }

  // Jezik diktata i njegov prikazni naziv; nevaljan kod vraća se netaknut.
  internal static string LanguageOf(AppSettings settings) { return settings.transcriptionLanguage??L.T("hr","sr","en"); }
  internal static string LanguageName(string code) { int i=Array.IndexOf(Codes,code); return i>=0?Names()[i]:code; }

  // Kodovi usluga i prikazni nazivi.
  internal static string[] ServiceIds() { return CloudService.All.Select(s=>s.Id).ToArray(); }
  /// <summary>
  /// A null or unknown service id falls back to the default service.
  /// </summary>
  internal static string ServiceOf(AppSettings settings) { return CloudService.Find(settings.transcriptionService)!=null?settings.transcriptionService:TranscriptionEngine.DefaultService; }
  internal static string ServiceName(string id) { var service=CloudService.Find(id)??CloudService.Find(TranscriptionEngine.DefaultService); return service.DisplayName; }

  internal sealed class Choice { public string Language; public bool Timestamps; public string Service=TranscriptionEngine.DefaultService; }
  internal static Choice FromSettings(AppSettings settings) { return new Choice{Language=LanguageOf(settings),Timestamps=settings.transcriptionTimestamps,Service=ServiceOf(settings)}; }
 }
}
