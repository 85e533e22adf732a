/*
 * Loads a signed catalog of mod releases, checks its RSA signature, and rejects any release that
 * breaks the structural rules before anything uses it. After loading, Get, Latest and Supports
 * pick the releases this build can use. Verify checks an installed copy against its entry, and
 * ValidateCoexistence looks up blocked version pairs. Updates take two calls: ReviewUpdate builds
 * a second Catalog with the same key and refuses rollbacks or altered packages, then
 * UseReviewedUpdate swaps in its document.
 */
using System.Security.Cryptography;
using System.Text;

namespace Mirinor.OpenXR;

public sealed class Catalog
{
  public const string Product = "MIRINOR-OpenXR-FG-Switcher";
  /// <summary>
  /// Kept so that ReviewUpdate checks later envelopes with the same key and UseReviewedUpdate can
  /// refuse a catalog loaded with another key.
  /// </summary>
  private readonly string publicKey;
  public CompatibilityCatalog Document { get; private set; }
  /// <summary>
  /// Supports compares each release's MinimumSwitcherVersion with this assembly version.
  /// </summary>
  public static Version SwitcherVersion => typeof(Catalog).Assembly.GetName().Version!;
  public Catalog(string envelope, string publicKey)
  {
    this.publicKey=publicKey;
    // The envelope text is capped at 6 MiB before parsing, and the decoded payload at 4 MiB.
    if(envelope.Length>6291456)throw new InvalidDataException("Catalog is too large.");
    var signed=Json.Read<SignedDocument>(envelope);
    if(string.IsNullOrWhiteSpace(signed.Payload)||string.IsNullOrWhiteSpace(signed.Signature))throw new InvalidDataException("Catalog signature is missing.");
    var raw=Convert.FromBase64String(signed.Payload);
    if(raw.Length>4194304)throw new InvalidDataException("Catalog is too large.");
    using var rsa=RSA.Create();
    rsa.ImportFromPem(publicKey);
    // The signature covers a fixed prefix plus the base64 payload text, not the decoded bytes.
    var message=Encoding.UTF8.GetBytes("MIRINOR-CATALOG-v1\n"+signed.Payload);
    if(!rsa.VerifyData(message,Convert.FromBase64String(signed.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new InvalidDataException("Catalog signature is invalid.");
    // The payload is parsed only after the signature has verified.
    Document=Json.Read<CompatibilityCatalog>(Encoding.UTF8.GetString(raw));
    // A catalog must hold between 1 and 1000 releases.
    if(Document.Schema!=1||Document.Product!=Product||Document.Revision<0||Document.Releases is null||Document.Releases.Count>1000||Document.Releases.Count==0)throw new InvalidDataException("Unsupported catalog.");
    // Keys must be unique. The repository must match the provider's, and the URL must be a GitHub
    // release download under that repository. The hash must be 64 lowercase hex characters, and
    // the size must be from 1 byte to 512 MiB.
    var keys=new HashSet<string>();foreach(var r in Document.Releases){if(r is null||string.IsNullOrWhiteSpace(r.Version)||r.Repository is null||r.Url is null||r.Sha256 is null||r.Files is null)throw new InvalidDataException("Incomplete catalog release.");var provider=ProviderInfo.All.SingleOrDefault(p=>p.Id==r.Provider)??throw new InvalidDataException("Unknown catalog provider.");if(!keys.Add(r.Key)||r.Repository!=provider.Repository||!r.Url.StartsWith("https://github.com/"+provider.Repository+"/releases/download/",StringComparison.Ordinal)||!IsHash(r.Sha256)||r.Size<=0||r.Size>512L*1024*1024)throw new InvalidDataException("Invalid catalog release.");
      if(r.DjulesHybrid&&r.Provider!=ProviderId.Djules)throw new InvalidDataException("Invalid djules capabilities.");
      // The 4x and HUD-fix flags also require the hybrid flag.
      if((r.DjulesFourX||r.DjulesHudFix)&&(r.Provider!=ProviderId.Djules||!r.DjulesHybrid))throw new InvalidDataException("Invalid djules 0.2.14.3 capabilities.");
      // Build is -1 when the version has only two parts, so "1.2" is rejected while "1.2.0"
      // passes.
      if(!Version.TryParse(r.MinimumSwitcherVersion,out var minimumSwitcher)||minimumSwitcher.Major<0||minimumSwitcher.Build<0)throw new InvalidDataException("Invalid minimum switcher version.");
      // The result is discarded; the call exists so that any executable or inventory path
      // SafeFiles.Child refuses also fails catalog loading.
      SafeFiles.Child(Path.GetTempPath(),r.Executable);
      foreach(var file in r.Files){SafeFiles.Child(Path.GetTempPath(),file.Key);if(!IsHash(file.Value))throw new InvalidDataException("Invalid inventory hash.");}
      // VectorXR entries may leave the executable out of the inventory, because Verify checks
      // VectorXR by version rather than by hashes.
      if(r.Provider!=ProviderId.VectorXR&&!r.Files.ContainsKey(r.Executable))throw new InvalidDataException("Missing executable inventory.");
    }
  }
  /// <summary>
  /// Only lowercase hex counts, so an uppercase digest is rejected.
  /// </summary>
  static bool IsHash(string value)=>value.Length==64&&value.All(c=>c>='0'&&c<='9'||c>='a'&&c<='f');
  /// <summary>
  /// Tig3r releases must also carry the settings contract this build implements.
  /// </summary>
  public bool Supports(CatalogRelease release)=>Version.Parse(release.MinimumSwitcherVersion)<=SwitcherVersion && (release.Provider!=ProviderId.Tig3r || release.SettingsContract==Tig3rConfiguration.Contract);
  public CatalogRelease Get(string key)
  {
    var r=Document.Releases.SingleOrDefault(r=>r.Key==key)??throw new InvalidDataException("This provider version has not been reviewed by MIRINOR.");
    // A known but too-new release gets a separate message telling the user to update.
    if(!Supports(r))throw new InvalidDataException("This mod version needs MIRINOR "+r.MinimumSwitcherVersion+" or newer for its settings. Update MIRINOR first.");
    return r;
  }
  /// <summary>
  /// Document order decides, so the last matching entry wins. Enumerable.Last throws when nothing
  /// matches.
  /// </summary>
  public CatalogRelease Latest(ProviderId provider)=>Document.Releases.Last(r=>r.Provider==provider&&Supports(r));
  public Catalog ReviewUpdate(string envelope)
  {
    // The constructor runs the signature check and all validation again for the incoming envelope.
    var next=new Catalog(envelope,publicKey);
    if(next.Document.Revision<Document.Revision)throw new InvalidDataException("Provider catalog rollback refused.");
    foreach(var previous in Document.Releases){
      var incoming=next.Document.Releases.SingleOrDefault(r=>r.Key==previous.Key);
      // Every earlier release must survive with the same hash, size, URL, executable, archive root
      // and file inventory. New releases may be added.
      if(incoming is null||incoming.Sha256!=previous.Sha256||incoming.Size!=previous.Size||incoming.Url!=previous.Url||incoming.Executable!=previous.Executable||incoming.ArchiveRoot!=previous.ArchiveRoot||incoming.Files.Count!=previous.Files.Count||previous.Files.Any(p=>incoming.Files.GetValueOrDefault(p.Key)!=p.Value))throw new InvalidDataException("A provider catalog must preserve published package identities.");
    }
    // An equal revision is accepted only when both documents serialize identically, so re-fetching
    // an unchanged catalog still passes.
    if(next.Document.Revision==Document.Revision&&Json.Write(next.Document)!=Json.Write(Document))throw new InvalidDataException("Changed provider catalog needs a newer revision.");
    return next;
  }
  public void UseReviewedUpdate(Catalog next){if(!string.Equals(next.publicKey,publicKey,StringComparison.Ordinal))throw new InvalidDataException("Provider catalog identity changed.");Document=next.Document;}
  public void ValidateCoexistence(Installation provider,Installation vector)
  {
    // BlockedCombinations may be null. A match needs the provider, its version and the VectorXR
    // version.
    var conflict=Document.BlockedCombinations?.FirstOrDefault(b=>b.Provider==provider.Provider&&b.Version==provider.Version&&b.VectorVersion==vector.Version);
    if(conflict is not null)throw new InvalidOperationException("This combination has a known conflict: "+conflict.Reason);
  }
  public void Verify(Installation installation)
  {
    var release=Get(installation.CatalogKey);
    // The executable path must equal the directory joined with the catalog's executable, compared
    // case-insensitively.
    if(release.Provider!=installation.Provider||release.Version!=installation.Version||!Path.GetFullPath(installation.Executable).Equals(SafeFiles.Child(installation.Directory,release.Executable),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Provider identity does not match its catalog entry.");
    if(installation.Provider==ProviderId.VectorXR){Authenticode.RequireDienerTech(installation.Executable);var current=System.Diagnostics.FileVersionInfo.GetVersionInfo(installation.Executable).ProductVersion?.Split('+')[0]?.TrimStart('v');Version? version=Version.TryParse(current,out var parsed)?new Version(parsed.Major,parsed.Minor,Math.Max(0,parsed.Build),Math.Max(0,parsed.Revision)):null;Version? reviewed=Version.TryParse(release.Version.TrimStart('v'),out var reviewedParsed)?new Version(reviewedParsed.Major,reviewedParsed.Minor,Math.Max(0,reviewedParsed.Build),Math.Max(0,reviewedParsed.Revision)):null;if(version==null||version!=reviewed)throw new InvalidDataException("VectorXR's installed version is not supported by this catalog.");return;}
    // For other providers, every inventory file is rehashed and must match exactly.
    foreach(var f in release.Files)if(SafeFiles.HashFile(SafeFiles.Child(installation.Directory,f.Key))!=f.Value)throw new InvalidDataException("Provider file changed or missing: "+f.Key);
  }
}
