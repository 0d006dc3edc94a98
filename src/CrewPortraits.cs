/*
 * Adds crew portraits and boat emblems from a local game installation to a JSON career export, and
 * counts them afterwards. Members reads each career's crew config records into appearance keys.
 * Enrich gives each key an officer TGA file, taken from the manual map or else from the index
 * formula, and gives each career a boat emblem. It then reads each TGA once through ReadStable,
 * shrinks it to a PNG in DecodeTga, and stores the assets, refs and issues under crew_portraits.
 * Count reads that block back to tally recognized, confirmed and unavailable images. Portraits and
 * emblems share one image cache and one byte budget.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal static class CrewPortraits {
 /// <summary>
 /// Total PNG bytes that one Enrich call may embed, shared by portraits and emblems: 786432 = 768
 /// KiB. Each single image is also capped at 128 KiB.
 /// </summary>
 internal const int ImageBudget = 786432;
 /// <summary>
 /// Builds the appearance key from four fields in a fixed order. It returns "" if any field is
 /// missing or is not a non-negative integer. Reformatting with the invariant culture removes
 /// leading zeros, so Type=2, Index=05, HeadIdx=1, HeadTgaIdx=0 gives "2|5|1|0".
 /// </summary>
 internal static string Key(Dictionary<string,string> v){var names=new[]{"Type","Index","HeadIdx","HeadTgaIdx"};var values=new List<string>();foreach(var name in names){string s;if(!v.TryGetValue(name,out s)){return "";}int n;if(!int.TryParse(s,out n)||n<0){return "";}values.Add(n.ToString(CultureInfo.InvariantCulture));}return string.Join("|",values.ToArray());}
 /// <summary>
 /// Only Type 2 with an Index of 0 to 23 has a default portrait, and the last two key parts are not
 /// read. Indices 12 to 23 reuse the files of 0 to 11. Index 5 gives slot 5, 5/4+1=2 and 5%4+1=2,
 /// so Off022.tga. Index 23 gives slot 11, so Off034.tga.
 /// </summary>
 internal static string OfficerFile(string key){var parts=(key??"").Split('|');int type,index;if(parts.Length!=4||!int.TryParse(parts[0],out type)||type!=2||!int.TryParse(parts[1],out index)||index<0||index>23){return "";}int slot=index%12;return "Off0"+(slot/4+1)+(slot%4+1)+".tga";}
 /// <summary>
 /// One qualifying crew section, with the career name, the source file name and hash, the section
 /// name, the appearance key and the display name.
 /// </summary>
 private sealed class Member { public string Career,File,FileHash,Section,Key,Name; }
 private static string Value(Dictionary<string,string> v,string k){string s;return v.TryGetValue(k,out s)?s:"";}
 private static Dictionary<string,object> Obj(object v){return v as Dictionary<string,object>;}
 /// <summary>
 /// Yields only the dictionary elements of a JSON array. A string is skipped even though it is
 /// enumerable, and null yields nothing.
 /// </summary>
 private static IEnumerable<Dictionary<string,object>> Rows(object x){var e=x as IEnumerable;if(e==null||x is string){yield break;}foreach(var o in e){var d=Obj(o);if(d!=null){yield return d;}}}
 private static object Get(Dictionary<string,object> v,string k){object x;return v.TryGetValue(k,out x)?x:null;}
 /// <summary>
 /// Convert.ToString turns a missing key (null) into "", so callers never see null.
 /// </summary>
 private static string S(Dictionary<string,object> v,string k){return Convert.ToString(Get(v,k));}
 /// <summary>
 /// Yields crew members in career order. Within a career, crew files come newest first by the
 /// modified_utc string, then by name.
 /// </summary>
 private static IEnumerable<Member> Members(Dictionary<string,object> packet){
  // Accepts crew_config_*.cfg, crew.cfg and crew_N.cfg at any folder depth, in any letter case,
  // for example "1/CREW_CONFIG_FF2.cfg".
  foreach(var career in Rows(Get(packet,"careers")))foreach(var file in Rows(Get(career,"files")).Where(x=>Regex.IsMatch(S(x,"name"),@"(^|/)(crew_config_.+|crew(_\d+)?)\.cfg$",RegexOptions.IgnoreCase)).OrderByDescending(x=>S(x,"modified_utc"),StringComparer.Ordinal).ThenBy(x=>S(x,"name"),StringComparer.OrdinalIgnoreCase)){
   string section="";var values=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
   // Records are a flat list: a "section" record opens a section, and "key" records fill it with
   // the value cut at the first ';' and trimmed. A later duplicate key overwrites an earlier one.
   // The extra empty section record at the end flushes the last real section.
   foreach(var r in Rows(Get(file,"records")).Concat(new[]{new Dictionary<string,object>{{"section",""}}})){
    // On each section boundary, the finished section becomes a Member only if it is named
    // CREW_MEMBER_<digits>, has a NrComp of 0 or more and yields a complete Key. So NrComp=-1
    // drops the member.
    if(r.ContainsKey("section")){var key=Key(values);int n;if(Regex.IsMatch(section,"^CREW_MEMBER_\\d+$",RegexOptions.IgnoreCase)&&int.TryParse(Value(values,"NrComp"),out n)&&n>=0&&key!=""){yield return new Member{Career=S(career,"name"),File=S(file,"name"),FileHash=S(file,"sha256"),Section=section,Key=key,Name=Value(values,"Name")};}section=S(r,"section");values.Clear();}
    else if(r.ContainsKey("key")){values[S(r,"key")]=S(r,"value").Split(';')[0].Trim();}}}
 }
 /// <summary>
 /// Maps each appearance key to its crew names. A name that differs from the existing ones is
 /// appended after " / ", and the joined text is cut to 180 characters. An empty packet gives an
 /// empty map.
 /// </summary>
 internal static Dictionary<string,string> Keys(string packet){var r=new Dictionary<string,string>(StringComparer.Ordinal);if(string.IsNullOrEmpty(packet)){return r;}foreach(var m in Members(Daten.Json.Deserialize<Dictionary<string,object>>(packet))){string who;if(!r.TryGetValue(m.Key,out who)){r[m.Key]=m.Name;}else if(!who.Split(new[]{" / "},StringSplitOptions.None).Contains(m.Name)){r[m.Key]=(who+" / "+m.Name).Substring(0,Math.Min(180,(who+" / "+m.Name).Length));}}return r;}
 internal sealed class PortraitStatus {
  public int PortraitsRecognized;
  public int PortraitsConfirmed;
  /// <summary>
  /// Pending is derived from the two counters and is not stored.
  /// </summary>
  public int PortraitsPending { get { return PortraitsRecognized - PortraitsConfirmed; } }
  public int EmblemsRecognized;
  public int EmblemsConfirmed;
  public int EmblemsPending { get { return EmblemsRecognized - EmblemsConfirmed; } }
  public int Unavailable;
  public bool Enriched;
 }
 /// <summary>
 /// Any parse or lookup failure, such as a ref without portrait_sha256, ends counting silently and
 /// returns the counts gathered so far.
 /// </summary>
 internal static PortraitStatus Count(string packet,HashSet<string> confirmed){
  var status=new PortraitStatus();
  if(string.IsNullOrEmpty(packet)){return status;}
  try{var root=Daten.Json.Deserialize<Dictionary<string,object>>(packet);object portraits;
  // Enriched becomes true for any crew_portraits object, including the skipped_payload_limit form,
  // which has no refs.
  if(root.TryGetValue("crew_portraits",out portraits) && portraits is Dictionary<string,object>){
   var payload=(Dictionary<string,object>)portraits;status.Enriched=true;
   object refs;if(payload.TryGetValue("refs",out refs) && refs is IEnumerable){
    foreach(var item in (IEnumerable)refs){
     var row=item as Dictionary<string,object>;if(row==null){continue;}
     // A null confirmed set means nothing counts as confirmed.
     var sha=Convert.ToString(row["portrait_sha256"])??"";var confirmedPortrait=confirmed!=null&&confirmed.Contains(sha);
     // An emblem ref is told apart from a portrait only by the presence of emblem_path.
     if(row.ContainsKey("emblem_path")){status.EmblemsRecognized++;if(confirmedPortrait){status.EmblemsConfirmed++;}}
     else{status.PortraitsRecognized++;if(confirmedPortrait){status.PortraitsConfirmed++;}}
    }
   }
   // Every issue entry counts as unavailable, whether it concerns a portrait or an emblem, and
   // whatever its status text.
   object issues;if(payload.TryGetValue("issues",out issues) && issues is IEnumerable){foreach(var _ in (IEnumerable)issues){status.Unavailable++;}}
  }}catch{}
  return status;
 }
 /// <summary>
 /// Counts recognized images with none confirmed.
 /// </summary>
 internal static PortraitStatus Count(string packet){return Count(packet,null);}
 /// <summary>
 /// An existing file decides alone: only a trimmed "1" means consent, so a stored "0" stays revoked
 /// even when legacyConsent is set. Without a file, legacy consent is written out as "1". IO and
 /// permission errors yield false.
 /// </summary>
 internal static bool LoadConsent(string file,bool legacyConsent){try{if(File.Exists(file)){return File.ReadAllText(file).Trim()=="1";}if(legacyConsent){File.WriteAllText(file,"1");return true;}}catch(IOException){}catch(UnauthorizedAccessException){}return false;}
 /// <summary>
 /// Each line is "key=file". Blank lines and '#' lines are skipped, and trimming removes CR from
 /// CRLF text. "emblem:&lt;career&gt;" keys take a path that is normalized as an emblem. All other
 /// keys must be four digit groups, written as Key writes them with no leading zeros, and point to
 /// a plain .tga file name. A malformed or duplicate line throws, so no partial map is returned.
 /// </summary>
 internal static Dictionary<string,string> Map(string text){var map=new Dictionary<string,string>(StringComparer.Ordinal);foreach(var line in (text??"").Split('\n')){var v=line.Trim();if(v==""||v.StartsWith("#"))continue;int i=v.IndexOf('=');if(i<=0)throw new IOException("Porträtzuordnung: erwartet Type|Index|HeadIdx|HeadTgaIdx=Dateiname.tga");var key=v.Substring(0,i).Trim();var file=v.Substring(i+1).Trim();if(key.StartsWith("emblem:",StringComparison.Ordinal)){if(key.Length<=7||key.Length>150||map.ContainsKey(key))throw new IOException("Ungültige Karriere-Wappenzuordnung.");map[key]=NormalizeEmblemPath(file);continue;}if(!Regex.IsMatch(key,@"^\d+\|\d+\|\d+\|\d+$")||!Regex.IsMatch(file,@"^[a-zA-Z0-9_ .-]{1,120}\.tga$",RegexOptions.IgnoreCase)||file.Contains("..")||map.ContainsKey(key))throw new IOException("Ungültige oder doppelte Porträtzuordnung: " + key);map[key]=file;}return map;}
 /// <summary>
 /// Slashes are unified before the checks, so "..\x.tga" is rejected as a ".." segment. A bare name
 /// gets the SubEmblems folder: "my.tga" becomes "data/Emblems/SubEmblems/my.tga". A path under
 /// data/Emblems outside SubEmblems or Flotillas fails the final check. The 220-character limit
 /// applies before the prefix is added.
 /// </summary>
 internal static string NormalizeEmblemPath(string value){string v=(value??"").Trim().Trim('"').Replace('\\','/');if(v.Length<5||v.Length>220||v.StartsWith("/")||v.Contains(":")||v.Split('/').Any(x=>x==".."||x=="."||x=="")||!v.EndsWith(".tga",StringComparison.OrdinalIgnoreCase))throw new IOException("Wappen: relative TGA-Datei im data/Emblems-Ordner erforderlich.");if(v.StartsWith("data/Emblems/",StringComparison.OrdinalIgnoreCase)){}else if(v.StartsWith("SubEmblems/",StringComparison.OrdinalIgnoreCase)||v.StartsWith("Flotillas/",StringComparison.OrdinalIgnoreCase)){v="data/Emblems/"+v;}else v="data/Emblems/SubEmblems/"+v;if(!Regex.IsMatch(v,@"^data/Emblems/(SubEmblems|Flotillas)/.+\.tga$",RegexOptions.IgnoreCase))throw new IOException("Wappen außerhalb des erlaubten Ordners.");return v;}
 /// <summary>
 /// UNC roots starting with two backslashes are refused. Every directory from the image's folder up
 /// to the root, and then the file itself, is passed to LocalFiles.DemandLocal.
 /// </summary>
 internal static string EmblemPath(string root,string relative){root=Path.GetFullPath(root);if(root.StartsWith("\\\\"))throw new IOException("Nur lokale Installation.");var path=Path.Combine(root,NormalizeEmblemPath(relative).Replace('/',Path.DirectorySeparatorChar));for(var d=new DirectoryInfo(Path.GetDirectoryName(path));d!=null;d=d.Parent)LocalFiles.DemandLocal(d.FullName);LocalFiles.DemandLocal(path);return path;}
 internal static string[] Careers(string packet){if(string.IsNullOrEmpty(packet))return new string[0];return Rows(Get(Daten.Json.Deserialize<Dictionary<string,object>>(packet),"careers")).Select(c=>S(c,"name")).ToArray();}
 /// <summary>
 /// The roster's first path segment is the patrol number: "1/CREW_CONFIG_FF2.cfg" gives patrol 1. A
 /// non-numeric segment gives "". Only that career's Patrol(s).cfg sections with a matching
 /// PatrolNumber are read, and in them any key containing "emblem" whose value ends in .tga.
 /// Flotillas paths and invalid paths are dropped.
 /// </summary>
 internal static string AutoEmblem(Dictionary<string,object> packet,string career,string roster){int patrol;string first=(roster??"").Split('/')[0];if(!int.TryParse(first,out patrol))return "";var found=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var c in Rows(Get(packet,"careers")).Where(x=>S(x,"name")==career))foreach(var f in Rows(Get(c,"files")).Where(x=>Regex.IsMatch(S(x,"name"),@"(^|/)Patrols?(_\d+)?\.cfg$",RegexOptions.IgnoreCase))){var values=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(var r in Rows(Get(f,"records")).Concat(new[]{new Dictionary<string,object>{{"section",""}}})){if(r.ContainsKey("section")){int p;if(int.TryParse(Value(values,"PatrolNumber"),out p)&&p==patrol){foreach(var pair in values.Where(v=>v.Key.IndexOf("emblem",StringComparison.OrdinalIgnoreCase)>=0 && v.Value.EndsWith(".tga",StringComparison.OrdinalIgnoreCase))){try{var candidate=NormalizeEmblemPath(pair.Value);if(candidate.StartsWith("data/Emblems/SubEmblems/",StringComparison.OrdinalIgnoreCase))found.Add(candidate);}catch(IOException){}}}values.Clear();}else if(r.ContainsKey("key"))values[S(r,"key")]=S(r,"value").Split(';')[0].Trim();}}
  // The emblem is chosen only when exactly one distinct path remains. None, or two different ones,
  // give "" rather than a guess.
  return found.Count==1 ? found.First() : "";
 }
 /// <summary>
 /// The name comes from Map's file-name pattern or from OfficerFile, so it carries no folder parts.
 /// The locality checks match EmblemPath.
 /// </summary>
 private static string PortraitPath(string root,string name){root=Path.GetFullPath(root);if(root.StartsWith("\\\\"))throw new IOException("Nur lokale Spielinstallation zulässig.");var path=Path.Combine(root,"data","Menu","Data","ofaces",name);for(var d=new DirectoryInfo(Path.GetDirectoryName(path));d!=null;d=d.Parent)LocalFiles.DemandLocal(d.FullName);LocalFiles.DemandLocal(path);return path;}
 /// <summary>
 /// The file is refused if it is under 18 bytes, over 8 MiB, or written less than 8 seconds ago,
 /// and on Windows if WindowsFileUsers reports it in use. It is read in 64 KiB chunks with check
 /// and cancellation between chunks. Size and timestamp are compared again afterwards, so a file
 /// changed during the read throws instead of returning mixed bytes.
 /// </summary>
 internal static byte[] ReadStable(string path,Action check,CancellationToken cancel){check();var fi=new FileInfo(path);long size=fi.Length;var stamp=fi.LastWriteTimeUtc;if(size<18||size>8388608||(DateTime.UtcNow-stamp)<TimeSpan.FromSeconds(8))throw new IOException("TGA nicht stabil oder zu groß.");if(Environment.OSVersion.Platform==PlatformID.Win32NT&&!WindowsFileUsers.AreFree(new[]{path}))throw new IOException("TGA-Datei noch in Benutzung.");var data=new byte[(int)size];using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)){int off=0;while(off<data.Length){check();cancel.ThrowIfCancellationRequested();int n=stream.Read(data,off,Math.Min(65536,data.Length-off));if(n==0)throw new IOException("TGA unvollständig.");off+=n;}}check();fi.Refresh();if(fi.Length!=size||fi.LastWriteTimeUtc!=stamp)throw new IOException("TGA verändert.");return data;}
 internal static byte[] DecodeTga(byte[] b,Action check=null){
  // Header bytes: [1] must be 0 (no colour map), [2] must be 2 (raw) or 10 (RLE truecolor), [16]
  // must be 24 or 32 bits per pixel, and the interleave bits of [17] must be 0.
  if(b==null||b.Length<18||b[1]!=0||(b[2]!=2&&b[2]!=10)||(b[16]!=24&&b[16]!=32)||(b[17]&0xC0)!=0)throw new IOException("Nicht unterstützte TGA (24/32 Bit Truecolor erwartet).");
  // Width and height are little-endian 16-bit values. Pixel data starts after the 18-byte header
  // plus the ID field, whose length is in byte [0].
  int w=b[12]+256*b[13],h=b[14]+256*b[15],bpp=b[16]/8,pos=18+b[0],n=w*h;
  if(w<1||h<1||w>1024||h>1024||pos>b.Length)throw new IOException("Ungültige TGA-Größe.");
  // check runs once every 4096 pixels. Raw images decode as one-pixel runs.
  using(var bmp=new Bitmap(w,h,PixelFormat.Format32bppArgb)){int i=0;while(i<n){if(check!=null&&(i&4095)==0)check();int run=1;bool rle=false;
   // RLE packet header: the low 7 bits plus 1 give the run length, and the high bit means one
   // pixel is repeated instead of run literal pixels, so 0x81 means two copies of one pixel.
   if(b[2]==10){if(pos>=b.Length)throw new IOException("TGA-RLE unvollständig.");int header=b[pos++];run=(header&0x7F)+1;rle=(header&0x80)!=0;}
   // Rejects a run that passes the pixel count or a read past the buffer before any pixel of that
   // run is written.
   if(run>n-i||pos+(rle?bpp:run*bpp)>b.Length)throw new IOException("TGA-Pixeldaten unvollständig.");
   // Bit 0x10 flips x, and bit 0x20 clear means rows are stored bottom-up. Pixels are B,G,R(,A),
   // and alpha is used only for 32-bit data with alpha bits declared. In the 1x2 self-test, the
   // first stored pixel (red) lands at y=1.
   for(int q=0;q<run;q++){int p=pos+(rle?0:q*bpp),x=i%w,y=i/w;if((b[17]&0x10)!=0)x=w-1-x;if((b[17]&0x20)==0)y=h-1-y;int a=(bpp==4&&(b[17]&0x0F)!=0)?b[p+3]:255;bmp.SetPixel(x,y,Color.FromArgb(a,b[p+2],b[p+1],b[p]));i++;}
   pos+=rle?bpp:run*bpp;
  }
  // Fits the image into 128x256 without enlarging it. 1024x1024 gives scale 0.125, so 128x128.
  // 64x512 gives 0.5, so 32x256.
  double scale=Math.Min(1.0,Math.Min(128.0/w,256.0/h));int tw=Math.Max(1,(int)Math.Round(w*scale)),th=Math.Max(1,(int)Math.Round(h*scale));
  using(var small=new Bitmap(tw,th,PixelFormat.Format32bppArgb))using(var gr=Graphics.FromImage(small))using(var ms=new MemoryStream()){gr.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;gr.DrawImage(bmp,0,0,tw,th);small.Save(ms,ImageFormat.Png);return ms.ToArray();}
 }}
 /// <summary>
 /// An empty root returns the packet unchanged, which makes export opt-in. Map errors throw before
 /// any file is touched.
 /// </summary>
 internal static string Enrich(string packet,string root,string mapText,Action check,CancellationToken cancel){
  if(string.IsNullOrEmpty(root))return packet;check();var manual=Map(mapText);var parsed=Daten.Json.Deserialize<Dictionary<string,object>>(packet);
  // images holds one asset per PNG hash. cache maps a file name, or "emblem/"+path, to its PNG
  // hash, or to "" after a failure. sha keeps the raw TGA hash per file. total tracks the shared
  // budget.
  var images=new Dictionary<string,object>();var refs=new List<object>();var issues=new List<object>();var cache=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);var sha=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);int total=0;
  // A manual mapping overrides the index formula for the same key. Keys with neither are skipped.
  foreach(var m in Members(parsed)){check();cancel.ThrowIfCancellationRequested();string file;if(!manual.TryGetValue(m.Key,out file))file=OfficerFile(m.Key);if(string.IsNullOrEmpty(file))continue;string sum;
   // Each file is read once, case-insensitively. Cancellation is rethrown. IO, permission,
   // argument and GDI+ errors, including a blown budget, record one "unavailable" issue and cache
   // "", so later members using that file skip it silently. Other exceptions propagate.
   if(!cache.TryGetValue(file,out sum)){try{var raw=ReadStable(PortraitPath(root,file),check,cancel);var png=DecodeTga(raw,check);check();sum=Daten.Hash(png);
      // Identical PNGs from different files are stored once and count against the budget once.
      if(!images.ContainsKey(sum)){if(png.Length>131072||total+png.Length>ImageBudget)throw new IOException("Porträtbudget erreicht.");images[sum]=new{sha256=sum,source_sha256=Daten.Hash(raw),file=file,mime="image/png",base64=Convert.ToBase64String(png)};total+=png.Length;}
      cache[file]=sum;sha[file]=Daten.Hash(raw);
   }catch(OperationCanceledException){throw;}catch(Exception ex){if(!(ex is IOException)&&!(ex is UnauthorizedAccessException)&&!(ex is ArgumentException)&&!(ex is System.Runtime.InteropServices.ExternalException))throw;check();cache[file]="";issues.Add(new{file=file,status="unavailable"});continue;}}
   // Skips members whose file failed earlier.
   if(string.IsNullOrEmpty(sum))continue;
   // The ref carries only the relative TGA file name, never the installation root.
   refs.Add(new{career=m.Career,source_file=m.File,source_sha256=m.FileHash,section=m.Section,appearance_key=m.Key,portrait_sha256=sum,tga_file=file,tga_sha256=sha[file]});
  }
  // One emblem attempt per distinct career, crew file and file hash, taking the first member of
  // each group.
  foreach(var ident in Members(parsed).GroupBy(x=>x.Career+"\n"+x.File+"\n"+x.FileHash).Select(g=>g.First())){
   // A user's "emblem:<career>" entry beats the patrol-based guess, and explicitSel records which
   // source was used.
   check();cancel.ThrowIfCancellationRequested();string emblem;var explicitSel=manual.TryGetValue("emblem:"+ident.Career,out emblem);if(!explicitSel)emblem=AutoEmblem(parsed,ident.Career,ident.File);if(string.IsNullOrEmpty(emblem))continue;
   // Emblem failures become issues without a cache entry: missing or unreadable files are
   // "emblem_unavailable", and bad paths or images are "emblem_invalid".
   try{var cacheKey="emblem/"+emblem;string imageSha;if(!cache.TryGetValue(cacheKey,out imageSha)){var raw=ReadStable(EmblemPath(root,emblem),check,cancel);var png=DecodeTga(raw,check);imageSha=Daten.Hash(png);if(!images.ContainsKey(imageSha)){if(png.Length>131072||total+png.Length>ImageBudget)throw new IOException("Bildbudget erreicht.");images[imageSha]=new{sha256=imageSha,source_sha256=Daten.Hash(raw),file=Path.GetFileName(emblem),mime="image/png",base64=Convert.ToBase64String(png)};total+=png.Length;}cache[cacheKey]=imageSha;}
    // The section "__boat_emblem" and emblem_path mark this ref as an emblem for Count.
    refs.Add(new{career=ident.Career,source_file=ident.File,source_sha256=ident.FileHash,section="__boat_emblem",portrait_sha256=imageSha,emblem_path=emblem,emblem_mapping=explicitSel?"user_selected":"game_reference"});
   }catch(OperationCanceledException){throw;}catch(IOException){check();issues.Add(new{file=emblem,status="emblem_unavailable"});}catch(UnauthorizedAccessException){check();issues.Add(new{file=emblem,status="emblem_unavailable"});}catch(ArgumentException){check();issues.Add(new{file=emblem,status="emblem_invalid"});}catch(System.Runtime.InteropServices.ExternalException){check();issues.Add(new{file=emblem,status="emblem_invalid"});}
  }
  parsed["crew_portraits"]=new{schema="alritra.sh3.portraits.v1",scope="current_installation",mapping="sh3_officer_index_v1_with_overrides",private_upload_consent=true,public_display_allowed=true,assets=images,refs=refs,issues=issues};
  // If the full payload serializes above 16 MiB, it is replaced by a skipped marker with no
  // images. If even that fails, the original packet is returned.
  string result=WithinBudget(parsed);check();if(result!=null)return result;
  parsed["crew_portraits"]=new{schema="alritra.sh3.portraits.v1",status="skipped_payload_limit",private_upload_consent=true,public_display_allowed=true};
  return WithinBudget(parsed)??packet;
 }
 private static string WithinBudget(Dictionary<string,object> parsed){
  // Returns null for oversize text or serializer errors, which lets Enrich fall back.
  try{var text=Daten.Json.Serialize(parsed);return Encoding.UTF8.GetByteCount(text)<=16777216?text:null;}
  catch(InvalidOperationException){return null;}
  catch(ArgumentException){return null;}
 }
 /// <summary>
 /// Throws on the first failed check. The temporary installation is deleted in the finally block
 /// either way.
 /// </summary>
 internal static void SelfTest(){
  if(NormalizeEmblemPath("my.tga")!="data/Emblems/SubEmblems/my.tga")throw new Exception("emblem path");
  try{NormalizeEmblemPath("../../secret.tga");throw new Exception("unsafe emblem accepted");}catch(IOException){}
  if(Map("emblem:Test=data/Emblems/SubEmblems/Flotillas/Test.tga").Count!=1)throw new Exception("emblem override");
  // A 1x2 bottom-up 24-bit image: the first pixel is red (byte 20) and the second is blue (byte
  // 21).
  var tga=new byte[24];tga[2]=2;tga[12]=1;tga[14]=2;tga[16]=24;tga[20]=255;tga[21]=255;
  using(var ms=new MemoryStream(DecodeTga(tga,null)))using(var bmp=new Bitmap(ms)){if(bmp.Width!=1||bmp.Height!=2||bmp.GetPixel(0,0).B<200||bmp.GetPixel(0,1).R<200)throw new Exception("TGA orientation test");}
  if(OfficerFile("2|0|0|0")!="Off011.tga"||OfficerFile("2|23|0|0")!="Off034.tga"||OfficerFile("2|5|0|0")!="Off022.tga"||OfficerFile("1|5|0|0")!=""||OfficerFile("2|24|0|0")!="")throw new Exception("officer index mapping");
  var m=Map("2|5|1|0=Off011.tga");if(m.Count!=1)throw new Exception("mapping test");
  try{Map("2|5|1|0=../secret.tga");throw new Exception("unsafe mapping accepted");}catch(IOException){}
  string packet="{\"careers\":[{\"name\":\"Test\",\"files\":[{\"name\":\"1/CREW_CONFIG_FF2.cfg\",\"records\":[{\"section\":\"CREW_MEMBER_1\"},{\"key\":\"Name\",\"value\":\"Test\"},{\"key\":\"NrComp\",\"value\":\"0\"},{\"key\":\"Type\",\"value\":\"2\"},{\"key\":\"Index\",\"value\":\"5\"},{\"key\":\"HeadIdx\",\"value\":\"1\"},{\"key\":\"HeadTgaIdx\",\"value\":\"0\"},{\"section\":\"CREW_MEMBER_2\"},{\"key\":\"NrComp\",\"value\":\"-1\"}]}]}]}";
  if(Keys(packet).Count!=1||!Keys(packet).ContainsKey("2|5|1|0"))throw new Exception("crew key test");
  // A 2x1 top-down RLE image: one packet 0x81 repeats a blue pixel twice.
  var rle=new byte[22];rle[2]=10;rle[12]=2;rle[14]=1;rle[16]=24;rle[17]=32;rle[18]=0x81;rle[19]=255;
  using(var ms=new MemoryStream(DecodeTga(rle,null)))using(var bmp=new Bitmap(ms)){if(bmp.Width!=2||bmp.GetPixel(0,0).B<200||bmp.GetPixel(1,0).B<200)throw new Exception("RLE test");}
  var root=Path.Combine(Path.GetTempPath(),"ff-portrait-"+Guid.NewGuid().ToString("N"));
  var dir=Path.Combine(root,"data","Menu","Data","ofaces");Directory.CreateDirectory(dir);
  try{
   var consent=Path.Combine(root,"consent.txt");
   if(LoadConsent(consent,false))throw new Exception("new consent default");
   if(!LoadConsent(consent,true))throw new Exception("legacy consent migration");
   File.WriteAllText(consent,"0");if(LoadConsent(consent,true))throw new Exception("revoked consent restored");
   // Test images are back-dated to pass ReadStable's 8-second age check.
   var file=Path.Combine(dir,"Off011.tga");File.WriteAllBytes(file,tga);File.SetLastWriteTimeUtc(file,new DateTime(2020,1,1,0,0,0,DateTimeKind.Utc));
   string map="2|5|1|0=Off011.tga";Action noop=()=>{};
   // Automatische Zuordnung auch ohne manuelle Datei
   var auto=Path.Combine(dir,"Off022.tga");File.WriteAllBytes(auto,tga);File.SetLastWriteTimeUtc(auto,new DateTime(2020,1,1,0,0,0,DateTimeKind.Utc));
   // With an empty map, key 2|5|1|0 resolves through OfficerFile to Off022.tga.
   var autoPacket=Enrich(packet,root,"",noop,CancellationToken.None);
   if(!autoPacket.Contains("image/png"))throw new Exception("automatic portrait mapping failed");
   // Bootswappen: Pfad aus den Patrols.cfg-Einträgen der Karriere
   var boat=Path.Combine(new[]{root,"data","Emblems","SubEmblems"});Directory.CreateDirectory(boat);
   var boatTga=Path.Combine(boat,"custom.tga");File.WriteAllBytes(boatTga,tga);File.SetLastWriteTimeUtc(boatTga,new DateTime(2020,1,1,0,0,0,DateTimeKind.Utc));
   var boatPacket=Daten.Json.Deserialize<Dictionary<string,object>>(packet);var fileRow=Rows(Get(Rows(Get(boatPacket,"careers")).First(),"files")).ToList();
   var patrol=new List<object>{new Dictionary<string,object>{{"section","Patrol 1"}},new Dictionary<string,object>{{"key","PatrolNumber"},{"value","1"}},new Dictionary<string,object>{{"key","Emblem"},{"value","data/Emblems/SubEmblems/custom.tga"}}};
   fileRow.Add(new Dictionary<string,object>{{"name","Patrols.cfg"},{"records",patrol}});Rows(Get(boatPacket,"careers")).First()["files"]=fileRow;
   // Roster "1/..." selects patrol 1, the only patrol in the test file.
   if(AutoEmblem(boatPacket,"Test","1/CREW_CONFIG_FF2.cfg")!="data/Emblems/SubEmblems/custom.tga")throw new Exception("automatic boat emblem");
   if(AutoEmblem(boatPacket,"Other","1/CREW_CONFIG_FF2.cfg")!="")throw new Exception("cross career emblem");
   if(AutoEmblem(boatPacket,"Test","2/CREW_CONFIG_FF2.cfg")!="")throw new Exception("cross patrol emblem");
   ((Dictionary<string,object>)patrol[2])["value"]="data/Emblems/Flotillas/custom.tga";
   // A Flotillas path is never chosen automatically.
   if(AutoEmblem(boatPacket,"Test","1/CREW_CONFIG_FF2.cfg")!="")throw new Exception("fleet emblem treated as boat");
   ((Dictionary<string,object>)patrol[2])["value"]="data/Emblems/SubEmblems/custom.tga";
   patrol.Add(new Dictionary<string,object>{{"key","OtherEmblem"},{"value","data/Emblems/SubEmblems/other.tga"}});
   // A second distinct emblem key makes the choice ambiguous, so nothing is chosen.
   if(AutoEmblem(boatPacket,"Test","1/CREW_CONFIG_FF2.cfg")!="")throw new Exception("ambiguous emblem accepted");
   var withEmblem=map+"\nemblem:Test=data/Emblems/SubEmblems/custom.tga";
   var emblemPacket=Enrich(packet,root,withEmblem,noop,CancellationToken.None);
   if(!emblemPacket.Contains("__boat_emblem")||!emblemPacket.Contains("user_selected"))throw new Exception("emblem not exported");
   // Repeated runs must give identical text, so the output depends only on the inputs.
   if(emblemPacket!=Enrich(packet,root,withEmblem,noop,CancellationToken.None))throw new Exception("emblem dedupe");
   if(!tga.SequenceEqual(File.ReadAllBytes(boatTga)))throw new Exception("emblem original modified");
   var p=Enrich(packet,root,map,noop,CancellationToken.None);
   // Checks the payload and that the temporary root path never leaks into the export.
   if(!p.Contains("image/png")||!p.Contains("CREW_MEMBER_1")||!p.Contains("tga_sha256")||p.Contains(root))throw new Exception("portrait payload");
   if(p!=Enrich(packet,root,map,noop,CancellationToken.None))throw new Exception("portrait dedupe");
   if(packet!=Enrich(packet,"","",noop,CancellationToken.None))throw new Exception("opt-in required");
   if(!tga.SequenceEqual(File.ReadAllBytes(file)))throw new Exception("TGA modified");
   // Änderung am Quellbild wird erkannt; fehlendes Bild degradiert sauber
   tga[20]=0;tga[18]=255;File.WriteAllBytes(file,tga);File.SetLastWriteTimeUtc(file,new DateTime(2020,1,1,0,0,0,DateTimeKind.Utc));
   if(p==Enrich(packet,root,map,noop,CancellationToken.None))throw new Exception("changed image ignored");
   // A deleted file must become an issue with no embedded image.
   File.Delete(file);var missing=Enrich(packet,root,map,noop,CancellationToken.None);
   if(!missing.Contains("unavailable")||missing.Contains("image/png"))throw new Exception("missing image handling");
   // Abbruch vor weiterer Datei-/Verarbeitungsarbeit
   using(var cts=new CancellationTokenSource()){cts.Cancel();try{Enrich(packet,root,map,noop,cts.Token);throw new Exception("cancellation ignored");}catch(OperationCanceledException){}}
   // Anzahl erkannter und bestätigter Porträts
   var count=Count(packet);if(count.Enriched)throw new Exception("count on unenriched packet");
   File.WriteAllBytes(file,tga);File.SetLastWriteTimeUtc(file,new DateTime(2020,1,1,0,0,0,DateTimeKind.Utc));
   var portraitPacket=Enrich(packet,root,map,noop,CancellationToken.None);
   // Without a confirmed set, the single portrait counts as recognized but not confirmed.
   var portraitCount=Count(portraitPacket);if(!portraitCount.Enriched||portraitCount.PortraitsRecognized!=1||portraitCount.PortraitsConfirmed!=0)throw new Exception("count enriched portraits");
   var pending=Count(portraitPacket,new HashSet<string>());if(pending.PortraitsConfirmed!=0||pending.PortraitsPending!=1)throw new Exception("count pending portraits");
   var parsedCount=Daten.Json.Deserialize<Dictionary<string,object>>(portraitPacket);var crewPortraits=(Dictionary<string,object>)parsedCount["crew_portraits"];var portraitSha=Convert.ToString(Rows(crewPortraits["refs"]).First()["portrait_sha256"]);
   var confirmed=Count(portraitPacket,new HashSet<string>{portraitSha});if(confirmed.PortraitsConfirmed!=1||confirmed.PortraitsPending!=0)throw new Exception("confirmed portrait count");
  }finally{Directory.Delete(root,true);}
 }
}
