/*
 * Keeps the switcher's settings, per-game preset files, log and comparison notes under one local
 * data folder, and clears out leftover temporary files. SafeFiles supplies the path checks,
 * hashing and atomic writes that Storage uses for every path it builds or writes. Cleanup does
 * nothing while any recovery journal exists. Otherwise it deletes only names that match strict
 * patterns, removal backups whose file hashes still match their manifest, and presets that no
 * current install or active setup still uses.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Mirinor.OpenXR;
public sealed class Storage
{
    /// <summary>
    /// The root folder is created first and then checked for reparse points from the root up
    /// through each of its parents, so a linked root makes the constructor throw.
    /// </summary>
    public Storage(string? root=null){Root=Path.GetFullPath(root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MIRINOR OpenXR FG Switcher"));Directory.CreateDirectory(Root);SafeFiles.NoLinks(Root);}
    public string Root{get;}
    public string StatePath=>Path.Combine(Root,"settings.json");
    public string JournalPath=>Path.Combine(Root,"recovery.json");
    /// <summary>
    /// A missing file gives default state, but an unknown schema throws instead of falling back to
    /// defaults.
    /// </summary>
    public AppState Load(){var path=StatePath; if(!File.Exists(path))return new(); var state=Json.Read<AppState>(File.ReadAllText(path)); if(state.Schema!=1)throw new InvalidDataException("Unsupported MIRINOR settings format. Your settings have been preserved."); return state;}
    public void Save(AppState state)=>SafeFiles.AtomicWrite(StatePath,Json.Write(state));
    /// <summary>
    /// The game id must be a 32-hex-digit GUID, so it cannot add separators or dots to the path. An
    /// empty version gives "&lt;provider&gt;.ini". Any other version gives "&lt;provider&gt;-" plus
    /// the first 16 hex characters of the SHA-256 of its UTF-8 bytes. DeleteUnusedPresets rebuilds
    /// these same names to decide what to keep.
    /// </summary>
    public string PresetPath(string gameId,ProviderId provider,string version="")
    {if(!Guid.TryParseExact(gameId,"N",out _))throw new InvalidDataException("Invalid preset identifier.");
     string suffix=version.Length==0?"":"-"+SafeFiles.Hash(Encoding.UTF8.GetBytes(version))[..16];return Path.Combine(Root,"presets",gameId,provider+suffix+".ini");}
    /// <summary>
    /// Only IOException is swallowed, so a failed log write never interrupts the caller.
    /// </summary>
    public void Log(string message){try{File.AppendAllText(Path.Combine(Root,"switcher.log"),$"{DateTimeOffset.Now:O} {message}\n");}catch(IOException){}}
    public void AddNote(ComparisonNote note){string path=Path.Combine(Root,"notes.json");var all=File.Exists(path)?Json.Read<List<ComparisonNote>>(File.ReadAllText(path)):new();all.Add(note);SafeFiles.AtomicWrite(path,Json.Write(all));}
    /// <summary>
    /// Every cell goes through Csv, and Settings is written as JSON inside one quoted cell. The
    /// file is written with a UTF-8 byte order mark.
    /// </summary>
    public void ExportNotes(string path){string source=Path.Combine(Root,"notes.json");var all=File.Exists(source)?Json.Read<List<ComparisonNote>>(File.ReadAllText(source)):[];var csv=new StringBuilder("Time,Game,Executable,Provider,Version,Settings,VectorFeatures,Runtime,RenderFPS,DisplayFPS,Notes,SetupSource\r\n");foreach(var n in all)csv.AppendLine(string.Join(',',new[]{n.Time.ToString("O"),n.Game,n.Executable,ProviderInfo.NameOf(n.Provider),n.Version,Json.Write(n.Settings),n.KeepVectorFeatures.ToString(),n.Runtime,n.RenderFps,n.DisplayFps,n.Notes,n.SetupSource}.Select(Csv)));File.WriteAllText(path,csv.ToString(),new UTF8Encoding(true));}
    public List<ComparisonNote> ReadNotes()=>File.Exists(Path.Combine(Root,"notes.json"))?Json.Read<List<ComparisonNote>>(File.ReadAllText(Path.Combine(Root,"notes.json"))):[];
    /// <summary>
    /// If any of the three recovery journals exists, the method deletes nothing and returns zero
    /// counts with RecoveryPending set.
    /// </summary>
    public CleanupResult CleanupCompletedOperations()
    {if(new[]{JournalPath,Path.Combine(Root,"removal-recovery.json"),Path.Combine(Root,"installation-recovery.json")}.Any(File.Exists))return new(0,0,true,0);
     // Track reads the size before deleting, so FilesDeleted and BytesDeleted count only files
     // that were actually removed.
     int files=0,deferred=0;long bytes=0;void Track(string path){SafeFiles.NoLinks(path);long size=new FileInfo(path).Length;File.Delete(path);files++;bytes+=size;}
     // The listing is copied to an array because entries are deleted while it is walked. A failure
     // on one entry defers only that entry.
     foreach(var folder in new[]{"backups","downloads"})try{string directory=SafeFiles.Child(Root,folder);if(!Directory.Exists(directory))continue;foreach(string path in Directory.EnumerateFileSystemEntries(directory).ToArray())try{SafeFiles.NoLinks(path);string n=Path.GetFileName(path);
            if(folder=="downloads"){
             // Downloads are deleted only when the name is one of the listed prefixes, a
             // 64-hex-digit digest and the matching extension.
             if(Regex.IsMatch(n,@"^(?:(?:Djules|Elliott|Tig3r)-[a-f0-9]{64}\.zip|VectorXR-[a-f0-9]{64}\.exe)$")&&File.Exists(path))Track(path);
            }else if(File.Exists(path)&&Regex.IsMatch(n,@"^(?:(?:vector-(?:install|post-installer|before-review)-)?\d{8}-\d{6}-\d{7}|vector-version-[a-f0-9]{16})\.json$"))Track(path);
            else if(Directory.Exists(path)&&Regex.IsMatch(n,@"^removed-[a-f0-9]{32}$")&&!DeleteCompletedRemoval(path,Track))deferred++;
            }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException){deferred++;Log($"Deferred temporary-file cleanup: {path} ({ex.Message})");}
            // The non-recursive delete removes the folder only once it is empty.
            if(!Directory.EnumerateFileSystemEntries(directory).Any())Directory.Delete(directory,false);
        }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){deferred++;Log($"Deferred temporary-folder cleanup: {ex.Message}");}
     try{DeleteUnusedPresets(Load(),Track);}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException){deferred++;Log($"Deferred preset cleanup: {ex.Message}");}return new(files,bytes,false,deferred);}
    /// <summary>
    /// Nothing is deleted unless every listed file that still exists matches its recorded hash.
    /// Listed files that are already gone are skipped. A manifest with more than 10000 entries is
    /// refused.
    /// </summary>
    private bool DeleteCompletedRemoval(string directory,Action<string> deleteFile)
    {void Prune(string path){SafeFiles.NoLinks(path);foreach(string child in Directory.EnumerateDirectories(path).ToArray())if((File.GetAttributes(child)&FileAttributes.ReparsePoint)==0)Prune(child);if(!Directory.EnumerateFileSystemEntries(path).Any())Directory.Delete(path,false);}
     // Manifest keys are resolved through Child under "files/", so they cannot point outside the
     // removal folder.
     string manifest=SafeFiles.Child(directory,"removal-manifest.json");if(!File.Exists(manifest))return false;RemovalJournal journal=Json.Read<RemovalJournal>(File.ReadAllText(manifest));if(!Guid.TryParseExact(journal.BackupId,"N",out _)||Path.GetFileName(directory)!="removed-"+journal.BackupId||journal.Files==null||journal.Files.Count>10000)return false;var full=new List<string>();foreach(var kvp in journal.Files){string p=SafeFiles.Child(directory,"files/"+kvp.Key);if(!File.Exists(p))continue;if(SafeFiles.HashFile(p)!=kvp.Value)return false;full.Add(p);}
     // The method returns true only when the manifest was the last entry left and the folder
     // itself was deleted.
     foreach(string p in full)deleteFile(p);Prune(directory);if(Directory.EnumerateFileSystemEntries(directory).All(p=>p==manifest)){deleteFile(manifest);Directory.Delete(directory,false);return true;}return false;
     }
    private void DeleteUnusedPresets(AppState state,Action<string> deleteFile)
    {string presets=SafeFiles.Child(Root,"presets");if(!Directory.Exists(presets))return;var retained=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
     // Both the unversioned and the hashed name are kept, matching either form PresetPath can
     // produce.
     void Keep(ProviderId provider,string version){retained.Add($"{provider}.ini");retained.Add($"{provider}-{SafeFiles.Hash(Encoding.UTF8.GetBytes(version))[..16]}.ini");}
     // Only installations whose executable still exists protect their presets.
     foreach(Installation i in state.Installations.Where(i=>File.Exists(i.Executable)))Keep(i.Provider,i.Version);
     // For an active provider that passes IsOfxr, the version comes from the applied setup or the
     // active game. If none is found, the method returns before deleting anything.
     if(ProviderInfo.IsOfxr(state.ActiveProvider)){GamePreset?preset=state.AppliedSetup??state.Games.FirstOrDefault(g=>g.Id==state.ActiveGameId);if(preset?.Versions.GetValueOrDefault(state.ActiveProvider) is{}version)Keep(state.ActiveProvider,version);else return;}
     foreach(string directory in Directory.EnumerateDirectories(presets)){if(!Guid.TryParseExact(Path.GetFileName(directory),"N",out _))continue;SafeFiles.NoLinks(directory);
      // Only files matching the preset naming are deleted. Any other file keeps its GUID folder in
      // place.
      foreach(string file in Directory.EnumerateFiles(directory)){string name=Path.GetFileName(file);if(Regex.IsMatch(name,@"^(Djules|Elliott|Tig3r)(-[a-f0-9]{16})?\.ini$")&&!retained.Contains(name))deleteFile(file);}
      if(!Directory.EnumerateFileSystemEntries(directory).Any())Directory.Delete(directory,false);}
     if(!Directory.EnumerateFileSystemEntries(presets).Any())Directory.Delete(presets,false);
    }
    /// <summary>
    /// A cell starting with a formula character, after leading whitespace, gets an apostrophe
    /// prefix. Quotes are then doubled and the cell is wrapped, so =1+1 becomes "'=1+1" and a"b
    /// becomes "a""b".
    /// </summary>
    internal static string Csv(string? text)
    {text??="";
     if(text.TrimStart().StartsWithAny('=','+','-','@','\t','\r'))text="'"+text;
     return '"'+text.Replace("\"","\"\"")+'"';
     }
}
public static class SafeFiles
{
 /// <summary>
 /// An empty string returns false.
 /// </summary>
 public static bool StartsWithAny(this string value,params char[] chars)=>value.Length>0&&chars.Contains(value[0]);
 public static string Hash(byte[] bytes)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
 /// <summary>
 /// The path is checked for links first, and a missing file returns null instead of throwing.
 /// </summary>
 public static string? HashFile(string path){NoLinks(path);return File.Exists(path)?Hash(File.ReadAllBytes(path)):null;}
 /// <summary>
 /// Parts of the path that do not exist are skipped, so the check also works for paths about to be
 /// created.
 /// </summary>
 public static void NoLinks(string path){for(string? current=Path.GetFullPath(path);current!=null;current=Path.GetDirectoryName(current))if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked files and directories are not supported: "+current);}
 /// <summary>
 /// Only '/'-separated relative paths are accepted. Empty, "." and ".." segments are refused, as
 /// are segments with trailing spaces or dots, invalid characters, or a reserved device name before
 /// the first dot, so "con.txt" fails. The resolved path must also lie under root plus a separator,
 /// compared case-insensitively.
 /// </summary>
 public static string Child(string root,string relative){if(string.IsNullOrWhiteSpace(relative)||relative.Contains('\\')||Path.IsPathRooted(relative))throw new InvalidDataException("Invalid relative filename.");foreach(string part in relative.Split('/'))if(part is ""or "."or".."||part.TrimEnd(' ','.')!=part||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(part.Split('.')[0],"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$",RegexOptions.IgnoreCase))throw new InvalidDataException("Unsafe filename: "+relative);string full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));if(!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Path leaves its package.");NoLinks(full);return full;}
 public static void AtomicWrite(string path,string content)=>AtomicWrite(path,Encoding.UTF8.GetBytes(content));
 /// <summary>
 /// The temporary file sits beside the target with a random name. CreateNew refuses an existing
 /// file, and WriteThrough with Flush(true) pushes the bytes to disk before the overwriting move.
 /// The finally block deletes the temporary file only if the move did not take it.
 /// </summary>
 public static void AtomicWrite(string path,byte[] content)
 {NoLinks(path);Directory.CreateDirectory(Path.GetDirectoryName(path)!);string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
  try{using(var s=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){s.Write(content);s.Flush(true);}File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}
 }
}
public sealed record FileMutation(string Path,byte[]? Before,byte[]? After);
/// <summary>
/// Carries the counts from CleanupCompletedOperations, where RecoveryPending is true only on its
/// early return.
/// </summary>
public sealed record CleanupResult(int FilesDeleted,long BytesDeleted,bool RecoveryPending,int DeferredItems);
public sealed record SwitchJournal
{
 /// <summary>
 /// A new journal starts with Schema 1 and Phase "Prepared".
 /// </summary>
 public int Schema{get;set;}=1;public string Phase{get;set;}="Prepared";
 public AppState Previous{get;set;}=new();public Installation? PreviousTray{get;set;}
 public List<FileMutation> Files{get;set;}=[];public List<RegistryChange> Registry{get;set;}=[];
}
