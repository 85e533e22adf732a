/*
 * Downloads a size-limited file over HTTPS, following redirects by hand so each hop is checked
 * against a fixed host list. It also unpacks a ZIP into a folder, rejecting duplicate or linked
 * entries and excessive expanded size. Both methods hold the whole payload in memory.
 */
using System.IO.Compression;
using System.Net;
namespace Mirinor.OpenXR;

public static class Downloads
{
  public static async Task<byte[]> Get(Uri uri,long limit,CancellationToken ct=default)
  {
    // Automatic redirects are off so the loop can check each Location before requesting it.
    using var handler=new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false};
    using var client=new HttpClient(handler){Timeout=TimeSpan.FromMinutes(5)};
    client.DefaultRequestHeaders.UserAgent.ParseAdd(Catalog.Product+"/0.1.0");
    // At most five requests are made; if the fifth is still a redirect, the method throws.
    for(var redirects=0;redirects<5;redirects++)
    {
      if(uri.Scheme!="https"||!new[]{"github.com","api.github.com","release-assets.githubusercontent.com","objects.githubusercontent.com","switcher-downloads.example"}.Contains(uri.Host)||!uri.IsDefaultPort||uri.UserInfo.Length!=0)throw new InvalidDataException("Unexpected download destination.");
      using var response=await client.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,ct);
      var code=(int)response.StatusCode;
      // A relative Location is resolved against the current URI.
      if(code>=300&&code<400){uri=new Uri(uri,response.Headers.Location??throw new InvalidDataException("Missing redirect."));continue;}
      response.EnsureSuccessStatusCode();
      // Any success other than 200 is rejected. A missing Content-Length passes here and is
      // limited while streaming.
      if(response.StatusCode!=HttpStatusCode.OK||response.Content.Headers.ContentLength>limit)throw new InvalidDataException("Invalid download size.");
      using var input=await response.Content.ReadAsStreamAsync(ct);
      using var output=new MemoryStream();
      var buffer=new byte[64*1024];
      int read;
      while((read=await input.ReadAsync(buffer,ct))>0)
      {
        // The limit is enforced during reading, so an oversized body stops at the first chunk that
        // would exceed it.
        if(output.Length+read>limit)throw new InvalidDataException("Download exceeds its limit.");
        await output.WriteAsync(buffer.AsMemory(0,read),ct);
      }
      return output.ToArray();
    }
    throw new InvalidDataException("Too many download redirects.");
  }
  public static void Extract(byte[] bytes,string destination)
  {
    using var zip=new ZipArchive(new MemoryStream(bytes));
    // Names are compared case-insensitively, so "A/x" and "a/x" count as duplicates.
    var folders=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    long expanded=0;
    if(zip.Entries.Count>10000)throw new InvalidDataException("Too many package files.");
    foreach(var entry in zip.Entries)
    {
      // Backslashes are normalized, and a trailing slash marks a directory entry.
      var relative=entry.FullName.Replace('\\','/');
      var name=relative.TrimEnd('/');
      if(name.Length==0)continue;
      var path=SafeFiles.Child(destination,name);
      // The high 16 bits hold a Unix mode, where file type 0xA000 is a symlink. Bit 0x400 is the
      // Windows reparse-point attribute.
      if(!folders.Add(name)||((entry.ExternalAttributes>>16)&0xF000)==0xA000||(entry.ExternalAttributes&0x400)!=0)throw new InvalidDataException("Duplicate or linked archive entry.");
      // Declared sizes are totalled before writing, capping the package at 1 GiB.
      expanded+=entry.Length;if(expanded>1024L*1024*1024)throw new InvalidDataException("Package expands beyond its limit.");
      if(relative.EndsWith('/')){Directory.CreateDirectory(path);continue;}
      Directory.CreateDirectory(Path.GetDirectoryName(path)!);
      using var source=entry.Open();
      // CreateNew fails if the file already exists.
      using var target=new FileStream(path,FileMode.CreateNew);
      var buffer=new byte[64*1024];
      int read;long copied=0;
      // The actual bytes must match the entry's declared length exactly, neither more nor fewer.
      while((read=source.Read(buffer))!=0){copied+=read;if(copied>entry.Length)throw new InvalidDataException("Invalid ZIP entry length.");target.Write(buffer,0,read);}
      if(copied!=entry.Length)throw new InvalidDataException("Truncated ZIP entry.");
      // On Unix the entry's recorded permissions (a tray's execute bit) are kept; Windows ignores them.
      if(Path.DirectorySeparatorChar=='/'&&((entry.ExternalAttributes>>16)&0x1FF) is var mode and not 0)File.SetUnixFileMode(path,(UnixFileMode)mode);
    }
  }
}
