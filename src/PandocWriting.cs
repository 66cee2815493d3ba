/*
 * Turns editor commands into Pandoc Markdown edits and keeps a small sidecar file of reader
 * settings next to an exported source. Insert and Heading both take the full text plus a selection
 * and return a PandocEdit holding the whole new text and the new selection, so the caller replaces
 * the document in one step. Insert first builds the markup for the command's kind, then places it:
 * table commands rebuild it, metadata goes to the top of the document, and block kinds get
 * blank-line padding. WriteDefaults and ReadDefaults share the ".pandoc.yaml" path convention and
 * the single "from:" line.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
namespace WriterApp
{
 internal static class PandocWriting
 {
  /// <summary>
  /// Built once, when the class is first used, from the embedded command list; any failure here
  /// surfaces as a type initialization error.
  /// </summary>
  internal static readonly List<PandocCommand> Commands=Load();
  internal static bool SupportsPlainWriting(PandocCommand command)
  {
   // A null id is treated as empty so the regex never throws; the anchors accept heading1 to
   // heading6 but reject heading7 or heading10.
   return command.id=="bold" || command.id=="italic" || command.id=="underline" || command.id=="body" || Regex.IsMatch(command.id??"","^heading[1-6]$");
  }
  static List<PandocCommand> Load()
  {
   // MaxJsonLength is raised so a large command list is not rejected by the serializer's default
   // size limit. Each entry is read as name/value pairs and set on the field of that exact name:
   // Mono's serializer binds a key to the first member matching it without case, which for
   // "category" and "rule" is the read-only Category or Rule property, so those fields stayed empty.
   using(var r=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Writer.PandocCommands.json"),Encoding.UTF8))return new JavaScriptSerializer{MaxJsonLength=int.MaxValue}.Deserialize<List<Dictionary<string,string>>>(r.ReadToEnd()).Select(x=>{var c=new PandocCommand();foreach(var f in x)typeof(PandocCommand).GetField(f.Key).SetValue(c,f.Value);return c;}).ToList();
  }
  internal static string Rules
  {
   // Two texts, each given in three variants, joined by a blank line.
   get{return L.T("U izborniku Pisanje kvačicom odaberite Pisanje (običan tekst) ili Pisanje (Pandoc Markdown). Novi dokumenti počinju u običnom načinu. Odabir se pamti prema imenu spremljene datoteke. Promjena načina ne prepisuje tekst. Otvaranje .md datoteke odabire Markdown. U Markdown načinu podržane oznake postaju oblikovanje u Wordu i PDF-u. Sljedeća pravila odnose se na taj način.","U meniju Pisanje kvačicom izaberite Pisanje (običan tekst) ili Pisanje (Pandoc Markdown). Novi dokumenti počinju u običnom režimu. Izbor se pamti prema imenu sačuvane datoteke. Promena režima ne prepisuje tekst. Otvaranje .md datoteke bira Markdown. U Markdown režimu podržane oznake postaju oblikovanje u Wordu i PDF-u. Sledeća pravila odnose se na taj režim.","In Writing, check Writing (plain text) or Writing (Pandoc Markdown). New documents start in plain writing. The choice is remembered by the saved filename. Changing modes does not rewrite text. Opening an .md file selects Markdown. In Markdown mode, supported markers become formatting in Word and PDF. The following rules apply to that mode.")+"\r\n\r\n"+L.T("Pišite običan tekst s oznakama Pandoc Markdowna. Prazan redak odvaja odlomke i blokove; jedan prijelaz retka obično je razmak. Naslov počinje s 1–6 znakova # i razmakom. Uvlake pišite razmacima, a kod i formule zatvorite odgovarajućim graničnicima.\r\n\r\nOdaberite naredbu za prikaz pravila i primjera. Umetanje čuva označeni tekst. Ogledne adrese, nazive datoteka, ključeve citata i identifikatore zamijenite stvarnima. Word i drugi formati razlikuju se u prikazu sirovog sadržaja, klasa, slika i formula.\r\n\r\nCtrl+Alt+M: ovaj vodič. Shift+F6: HTML pregled i povratak pisanju. Ctrl+plus/minus/0: veličina pregleda. Naslovi H1–H6 i ostala HTML struktura dostupni su čitaču zaslona. Ctrl+B/I/U: Bold/Italic/Underline uključeno ili isključeno. Ctrl+F12: izvoz izvornika .md. Word spremanje čuva podržanu strukturu. HTML pregled koristi Microsoft Edge WebView2 Runtime. PDF putem Windows ispisa koristi RTF prikaz.\r\n\r\nIzbornik Proširenja upravlja proširenjima Markdown čitača u uključenom Pandocu 3.11. Pri izvozu izvornika sprema se i datoteka .pandoc.yaml. Bibliografija i slike traže stvarne datoteke relativno mapi dokumenta.","Pišite običan tekst sa oznakama Pandoc Markdowna. Prazan red odvaja pasuse i blokove; jedan prelazak u novi red obično je razmak. Naslov počinje sa 1–6 znakova # i razmakom. Uvlačite razmacima, a kod i formule zatvorite odgovarajućim oznakama.\r\n\r\nIzaberite naredbu za pravila i primer. Umetanje čuva izabrani tekst. Ctrl+Alt+M otvara vodič, Shift+F6 HTML pregled, a Ctrl+F12 izvozi .md izvornik. Word čuva podržanu strukturu, dok PDF koristi Windows štampu.\r\n\r\nProširenja kontrolišu opcije Markdown čitača u Pandocu 3.11. Izvoz izvornika čuva i .pandoc.yaml podešavanja. Slike i bibliografija koriste datoteke relativno fascikli dokumenta.","Write plain text using Pandoc Markdown markers. Blank lines separate paragraphs and blocks; a single newline normally becomes a space. Begin headings with 1–6 # characters followed by a space. Indent with spaces and close code/math delimiters.\r\n\r\nSelect a command to read its rule and example. Insertion preserves selected text. Ctrl+Alt+M opens this guide, Shift+F6 opens HTML preview, and Ctrl+F12 exports .md source. Word keeps supported structure, while PDF uses Windows printing.\r\n\r\nExtensions controls reader options in bundled Pandoc 3.11. Source export also saves .pandoc.yaml settings. Images and bibliographies use files resolved relative to the document folder.");}
  }
  static int LongestRun(string text,char c)
  {
   // Returns the longest unbroken run of c; for example "a``b```" with '`' gives 3, and an empty
   // text gives 0.
   int best=0,cur=0;foreach(char x in text){cur=x==c?cur+1:0;best=Math.Max(best,cur);}return best;
  }
  internal static void WriteDefaults(string markdownPath,DocumentMeta meta)
  {
   // Writes "from: <format>" and "citeproc: true" as UTF-8 without a byte order mark; ReadDefaults
   // later reads back only the from line.
   AtomicFile.Write(markdownPath+".pandoc.yaml",path=>File.WriteAllText(path,"from: "+PandocEngine.InputFormat(meta)+"\nciteproc: true\n",new UTF8Encoding(false)),false);
  }
  internal static void ReadDefaults(string markdownPath,DocumentMeta meta)
  {
   string path=markdownPath+".pandoc.yaml";
   // A missing file, or one over 16 KiB, leaves meta unchanged.
   if(!File.Exists(path)||new FileInfo(path).Length>16384)return;
   // Only a line of the form "from: markdown" followed by +name or -name pairs counts; any other
   // format name makes the method return without changes.
   Match m=Regex.Match(File.ReadAllText(path,Encoding.UTF8),@"(?m)^from: (markdown(?:[+-][a-z_]+)*)\s*$");
   if(!m.Success)return;
   // Valid names come from a fresh DocumentMeta, so unknown extension names in the file are
   // skipped silently.
   var known=PandocEngine.Extensions(new DocumentMeta());
   // Substring(8) drops "markdown"; for example "+footnotes-smart" enables footnotes and disables
   // smart, and extensions that are not named keep their current values.
   foreach(Match x in Regex.Matches(m.Groups[1].Value.Substring(8),@"([+-])([a-z_]+)"))
    if(known.ContainsKey(x.Groups[2].Value))PandocEngine.SetExtension(meta,x.Groups[2].Value,x.Groups[1].Value=="+");
  }
  internal static PandocEdit Insert(PandocCommand command,string text,int start,int length)
  {
   // selected is always the real selection, while sample falls back to a placeholder word when
   // nothing is selected.
   string selected=text.Substring(start,length);string sample=length==0?L.T("tekst","tekst","text"):selected;
   string template=command.template;int offset=0,sel=sample.Length;
   // A template without {{text}} cannot wrap the selection, so the insert point moves to the
   // selection's end and the selected text is kept.
   if(selected.Length>0&&template.IndexOf("{{text}}",StringComparison.Ordinal)<0&&command.kind!="literal"&&command.kind!="metadata"){start+=length;length=0;}
   // Literal text goes in at start without replacing anything, and the caret ends up after it with
   // no selection.
   if(command.kind=="literal"){length=0;template=command.template;offset=template.Length;sel=0;}
   else if(command.kind=="prefix")
   {
    // The range grows to whole lines: from the start of the first line to the newline after the
    // last selected character. For "ab\ncd\nef" with start 4 and length 1, the result is start 3,
    // length 2 and sample "cd".
    int end=text.IndexOf('\n',start+Math.Max(0,length-1));if(end<0)end=text.Length;
    start=start==0?0:text.LastIndexOf('\n',start-1)+1;length=end-start;sample=text.Substring(start,length);if(sample.Length==0)sample=L.T("tekst","tekst","text");
   // The template must contain {{text}}; only the part before it is used. Each non-empty line gets
   // that prefix, so "a\n\nb" with "> " becomes "> a\n\n> b".
   string prefix=template.Substring(0,template.IndexOf("{{text}}",StringComparison.Ordinal));template=string.Join("\n",sample.Split('\n').Select(line=>line.Length==0?"":prefix+line));
   offset=prefix.Length;sel=sample.Split('\n')[0].Length;
   }
   else if(command.kind=="code"||command.kind=="inlinecodeattr")
   {
    // The fence is one backtick longer than any run inside the sample, so "a``b" is wrapped as
    // ```a``b```.
    string fence=new string('`',Math.Max(1,LongestRun(sample,'`')+1));
    // The padding space keeps a leading or trailing backtick in the sample from joining the fence.
    string space=(sample.StartsWith("`")||sample.EndsWith("`")||(sample.StartsWith(" ")&&sample.EndsWith(" ")&&!string.IsNullOrWhiteSpace(sample)))?" ":"";
    // Whatever follows the template's last backtick is appended after the closing fence.
    string suffix=command.kind=="inlinecodeattr"?command.template.Substring(command.template.LastIndexOf('`')+1):"";
    template=fence+space+sample+space+fence+suffix;offset=fence.Length+space.Length;
   }
   else if(command.kind=="fence")
   {
    // The fence is at least three markers long and always longer than any run of the marker inside
    // the sample.
    char marker=command.template[0];string fence=new string(marker,Math.Max(3,LongestRun(sample,marker)+1));
    // This assumes the template's first line is three markers followed by an info string; the rest
    // of the template is rebuilt around the sample.
    int newline=command.template.IndexOf('\n');string info=command.template.Substring(3,newline-3);
    template=fence+info+"\n"+sample+"\n"+fence;offset=fence.Length+info.Length+1;
   }
   else if(command.kind=="escape")
   {
    // Every ASCII punctuation character gets a backslash, so "a*b" becomes "a\*b", and the whole
    // result is selected.
    template=Regex.Replace(sample,"([!\"#$%&'()*+,\\-./:;<=>?@\\[\\]\\\\^_`{|}~])","\\$1");sel=template.Length;
   }
   else if(command.kind=="footnote")
   {
    // Picks the first label, counting from 1, whose "[^label]" reference does not already appear
    // anywhere in the text.
    int i=1;string label;do{label="biljeska"+(i++);}while(text.Contains("[^"+label+"]"));
    string marker="[^"+label+"]";string before=text.Substring(0,start),after=text.Substring(start+length);
    string body=before+selected+marker+after;string content=L.T("Tekst fusnote","Tekst fusnote","Footnote text");
    // Puts the definition after exactly one blank line, then selects the placeholder content; the
    // early return skips the placement steps below.
    string sep=body.EndsWith("\n\n")?"":body.EndsWith("\n")?"\n":"\n\n",def="[^"+label+"]: ";
    return new PandocEdit{Text=body+sep+def+content+"\n",SelectionStart=body.Length+sep.Length+def.Length,SelectionLength=content.Length};
   }
   else
   {
    // Spaces are backslash-escaped, so "a b" becomes "a\ b".
    if(command.kind=="supsub")sample=sample.Replace(" ","\\ ");
    // Backslashes are escaped first so the escapes added afterwards are not doubled; CR is dropped
    // and LF becomes the two characters \n.
    if(command.id=="yaml")sample=sample.Replace("\\","\\\\").Replace("\"","\\\"").Replace("\r","").Replace("\n","\\n");
    // The caret goes to the first {{text}}. With no placeholder, the whole template is selected
    // from offset 0.
    int caret=template.IndexOf("{{text}}",StringComparison.Ordinal);template=template.Replace("{{text}}",sample);offset=caret<0?0:caret;sel=caret<0?template.Length:sample.Length;
   }
   if(command.id=="grid-table"||command.id=="simple-table"||command.id=="multiline-table")
   {
    string[] lines=sample.Replace("\r","").Split('\n');string one=string.Join(" ",lines);
    // The column is two wider than the longest line (grid) or the joined sample (others), and
    // never narrower than 12; for example "abc" gives 12.
    int width=Math.Max(12,(command.id=="grid-table"?lines.Max(x=>x.Length):one.Length)+2);
    string first=L.T("Naziv","Naziv","Name"),second=L.T("Opis","Opis","Description");
    if(command.id=="grid-table")
    {
     string rule="+"+new string('-',width+2)+"+"+new string('-',15)+"+",header="+"+new string('=',width+2)+"+"+new string('=',15)+"+";
     var sb=new StringBuilder(rule+"\n| "+first.PadRight(width)+" | "+second.PadRight(13)+" |\n"+header+"\n");
     foreach(string x in lines)sb.Append("| ").Append(x.PadRight(width)).Append(" | ").Append("1".PadRight(13)).Append(" |\n");
     // Every line before the first data row is width+20 long plus its newline, so the search starts
     // at the first cell text of that row and never matches a header cell.
     template=sb.Append(rule).ToString();offset=template.IndexOf(lines[0],header.Length+rule.Length+width+25,StringComparison.Ordinal);
    }
    else
    {
     // The data row holds the joined sample with "1" in the second column; the multiline form
     // wraps this between dash lines of width+15.
     string head=first.PadRight(width)+"  "+second+"\n"+new string('-',width)+"  -------------\n",row=one.PadRight(width)+"  1";
     template=command.id=="simple-table"?head+row:new string('-',width+15)+"\n"+head+row+"\n\n"+new string('-',width+15);
     offset=template.IndexOf(one,head.Length,StringComparison.Ordinal);
    }
    // Falls back to 0 if the sample was not found.
    if(offset<0)offset=0;sel=command.id=="grid-table"?lines[0].Length:one.Length;
   }
   if(command.kind=="metadata")
   {
    // Matches only a YAML block at the very start of the text (an optional BOM is allowed), ending
    // at the first "---" or "..." line. Its index is therefore 0, so positions inside it are also
    // positions in the text.
    Match existing=Regex.Match(text,@"\A(?:\uFEFF)?---[ \t]*\n.*?\n(?:---|\.\.\.)[ \t]*(?:\n|$)",RegexOptions.Singleline);
    if(existing.Success&&template.StartsWith("---\n"))
    {
     // The template must start with "---\n" and end with "\n---"; only the inner field lines are
     // kept.
     string fields=template.Substring(4,template.Length-8);
    foreach(Match field in Regex.Matches(fields,@"^([A-Za-z][A-Za-z0-9_-]*):",RegexOptions.Multiline))
    {
     Match found=Regex.Match(existing.Value,"^"+Regex.Escape(field.Groups[1].Value)+":.*",RegexOptions.Multiline);
     // When a key already exists, the text is left unchanged and the existing line is selected
     // with a message.
     if(found.Success)return new PandocEdit{Text=text,SelectionStart=found.Index,SelectionLength=found.Length,Message=L.T("Polje već postoji. Uredite označeno polje: ","Polje već postoji. Uredite označeno polje: ","Field already exists. Edit the selected field: ")+field.Groups[1].Value};
    }
    // New fields go in before the closing delimiter. For "---\na: 1\n---\nBody" the closing line
    // starts at 9.
    start=existing.Value.LastIndexOf('\n',existing.Value.TrimEnd('\n').Length-1)+1;length=0;template=fields+"\n";offset=0;sel=fields.Length;
    }
    else
    {
     // A "% " title block is refused if either kind of metadata is already there; the existing
     // block or first line is selected.
     if(template.StartsWith("% ")&&(existing.Success||text.StartsWith("% ")))return new PandocEdit{Text=text,SelectionStart=0,SelectionLength=existing.Success?existing.Length:text.IndexOf('\n')<0?text.Length:text.IndexOf('\n'),Message=L.T("Dokument već ima naslovne metapodatke.","Dokument već ima naslovne metapodatke.","The document already has title metadata.")};
     start=0;length=0;template=template+"\n\n";
     if(text.StartsWith("% "))
     {
      // New metadata goes after the leading % lines, and offset counts the newline added in front
      // of it.
      Match titles=Regex.Match(text,@"\A(?:%[^\n]*(?:\n|$))+");start=titles.Length;template="\n"+template;offset++;
     }
    }
   }
   else if(command.kind=="block"||command.kind=="fence"||command.kind=="prefix")
   {
   string before=text.Substring(0,start),after=text.Substring(start+length);
   // Uses no padding at the document start or after a blank line, one newline after a single
   // newline, and two otherwise; post follows the same rule.
   string pre=before.Length==0||before.EndsWith("\n\n")?"":before.EndsWith("\n")?"\n":"\n\n";
   string post=after.StartsWith("\n\n")?"":after.StartsWith("\n")?"\n":"\n\n";
    template=pre+template+post;offset+=pre.Length;
   }
   // All placement above only sets start, length, template and offset; the splice happens here
   // once.
   return new PandocEdit{Text=text.Substring(0,start)+template+text.Substring(start+length),SelectionStart=start+offset,SelectionLength=sel};
  }
  internal static PandocEdit Heading(string source,int selection,int length,int level)
  {
   MarkdownDocument model=MarkdownDocument.Parse(source);
   // Line starts are found for the first selected character and the last one (or the caret when
   // nothing is selected).
   int start=selection==0?0:source.LastIndexOf('\n',selection-1)+1;
   int end=selection+Math.Max(0,length-1),last=end==0?0:source.LastIndexOf('\n',end-1)+1;
   var edits=new List<Tuple<int,int,string,int>>();
   for(int at=start;at<=last;)
   {
    int newline=source.IndexOf('\n',at);if(newline<0)newline=source.Length;int next=newline+1;
    // A line starting inside a parsed code range is left as it is.
    if(!model.CodeRanges.Any(x=>at>=x.Item1&&at<x.Item1+x.Item2))
    {
    string raw=source.Substring(at,newline-at);
    // Matches an ATX marker: up to three spaces, 1 to 6 '#' characters, then whitespace or end of
    // line.
    var existing=Regex.Match(raw,@"^ {0,3}#{1,6}(?:[ \t]+|$)");
    string text=existing.Success?raw.Substring(existing.Length):raw;
   // For a parsed heading with no '#' marker, an underline of = or - on the next line is pulled
   // into the replaced range, so it is removed.
   if(model.Headings.Any(h=>h.Start==at)&&!existing.Success&&next<source.Length)
   {
    int underline=source.IndexOf('\n',next);if(underline<0)underline=source.Length;
    if(Regex.IsMatch(source.Substring(next,underline-next),@"^ {0,3}(=+|-+)[ \t]*$")){newline=underline;next=newline+1;}
   }
    // Clearing an ATX heading also drops a trailing attribute block, so "## Title {#id}" becomes
    // "Title".
    if(level==0&&existing.Success)text=Regex.Replace(text,@"\s+\{[^{}]*\}\s*$","");
    string prefix=level==0?"":new string('#',level)+" ",before=source.Substring(0,at),after=source.Substring(newline);
    // Adds a newline before and after the heading unless a blank line or the document edge is
    // already there.
    string pre=level>0&&before.Length>0&&!before.EndsWith("\n\n")?"\n":"",post=level>0&&after.Length>1&&!after.StartsWith("\n\n")?"\n":"";
    // The caret is kept at the same place in the content, shifted left by the removed marker and
    // clamped at 0.
    int offset=Math.Max(0,selection-at-(existing.Success?existing.Length:0));
    edits.Add(Tuple.Create(at,newline-at,pre+prefix+text+post,pre.Length+prefix.Length+Math.Min(text.Length,offset)));
    }
    // next goes past the end only for the final line without a newline, which ends the loop.
    if(next>source.Length)break;at=next;
   }
   string document=source;int cursor=selection;
   // Edits run from last to first so earlier offsets stay valid; the caret follows only the edit
   // on the first selected line.
   foreach(var edit in edits.OrderByDescending(x=>x.Item1))
   {
    document=document.Substring(0,edit.Item1)+edit.Item3+document.Substring(edit.Item1+edit.Item2);
    if(edit.Item1==start)cursor=edit.Item1+edit.Item4;
   }
   return new PandocEdit{Text=document,SelectionStart=Math.Min(document.Length,Math.Max(0,cursor)),SelectionLength=0};
  }
 }
}
