// Stand-in for the maker's package and catalog pipeline: builds the provider packages each listed
// release describes (OFXR zips holding the native tray stand-in, VectorXR's signed installer) and
// writes the catalog envelope signed with the stand-in key, exactly as Catalog checks it.
//
// Usage: mono CatalogTool.exe REPO (LIST REVISION ENVELOPE)...
// A list is a JSON array of catalog releases without Repository, Sha256 and Size, whose Files name
// each package file with its hash left empty. Everything goes to REPO/stubs/catalog/out: the
// stand-in code-signing CA (ca.pem, kept across builds), packages/<URL path of each release> (a
// release listed in several lists is built once, so every envelope names the same bytes) and each
// ENVELOPE file.
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Mirinor.OpenXR;

string repo = Path.GetFullPath(args[0]), output = Path.Combine(repo, "stubs", "catalog", "out");
string build = Path.Combine(output, "build"), packages = Path.Combine(output, "packages");
foreach (string folder in new[] { build, packages }) if (Directory.Exists(folder)) Directory.Delete(folder, true);
Directory.CreateDirectory(build);
string vectorSources = Path.Combine(repo, "stubs", "vectorxr");
CreateSigningCertificate();
string tray = Path.Combine(build, "OFXRBridgeTray.exe");
Run("gcc", "-O2", "-o", tray, Path.Combine(repo, "stubs", "ofxr-tray", "tray.c"));

var built = new Dictionary<string, CatalogRelease>();
for (int i = 1; i + 2 < args.Length; i += 3)
{
    var releases = Json.Read<List<CatalogRelease>>(File.ReadAllText(args[i])).Select(Package).ToList();
    string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(
        new CompatibilityCatalog(1, Catalog.Product, releases, null, long.Parse(args[i + 1])))));
    string message = Path.Combine(build, "message"), signature = message + ".sig";
    File.WriteAllText(message, "MIRINOR-CATALOG-v1\n" + payload);
    Run("openssl", "dgst", "-sha256", "-sign", Path.Combine(repo, "stubs", "catalog", "catalog-signing-key.pem"), "-out", signature, message);
    string envelope = Json.Write(new SignedDocument(payload, Convert.ToBase64String(File.ReadAllBytes(signature))));
    // The app's own check, with the public key it embeds.
    _ = new Catalog(envelope, File.ReadAllText(Path.Combine(repo, "Mirinor.Switcher", "catalog", "trust-public.pem")));
    File.WriteAllText(Path.Combine(output, args[i + 2]), envelope);
}

CatalogRelease Package(CatalogRelease listed)
{
    if (built.TryGetValue(listed.Url, out var done)) return done;
    var release = listed with { Repository = ProviderInfo.All.Single(p => p.Id == listed.Provider).Repository, Files = new(listed.Files) };
    byte[] package = release.Provider == ProviderId.VectorXR ? VectorInstaller(release) : OfxrZip(release);
    string path = Path.Combine(packages, new Uri(release.Url).AbsolutePath.TrimStart('/'));
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllBytes(path, package);
    return built[listed.Url] = release with { Sha256 = SafeFiles.Hash(package), Size = package.Length };
}

byte[] OfxrZip(CatalogRelease release)
{
    using var memory = new MemoryStream();
    using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        foreach (string name in release.Files.Keys.ToList())
        {
            byte[] content = OfxrFile(release, name);
            release.Files[name] = SafeFiles.Hash(content);
            var entry = zip.CreateEntry(release.ArchiveRoot.Length == 0 ? name : release.ArchiveRoot + "/" + name);
            // Fixed times keep a release's zip the same from build to build; the tray is executable.
            entry.LastWriteTime = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
            entry.ExternalAttributes = (name == release.Executable ? 0x81ED : 0x81A4) << 16;
            using var stream = entry.Open();
            stream.Write(content, 0, content.Length);
        }
    return memory.ToArray();
}

byte[] OfxrFile(CatalogRelease release, string name) => Path.GetFileName(name) switch
{
    "OFXRBridgeTray.exe" => File.ReadAllBytes(tray),
    "XR_APILAYER_XRFrameBridge_diagnostic.json" => Manifest("api_layer", "XR_APILAYER_XRFrameBridge_diagnostic", "XR_APILAYER_XRFrameBridge_diagnostic.dll"),
    "OFXR_vulkan_queue_layer.json" => Manifest("layer", "VK_LAYER_OFXR_vulkan_queue", "OFXR_vulkan_queue_layer.dll"),
    _ when name.EndsWith(".dll", StringComparison.Ordinal) => Encoding.UTF8.GetBytes(
        $"Stand-in for {ProviderInfo.NameOf(release.Provider)} {release.Version}'s {name}: it holds no layer code.\n"),
    _ => throw new InvalidDataException("No stand-in for package file " + name)
};

byte[] Manifest(string kind, string layer, string library) => Encoding.UTF8.GetBytes(
    $"{{\n  \"file_format_version\": \"1.0.0\",\n  \"{kind}\": {{ \"name\": \"{layer}\", \"library_path\": \"{library}\" }}\n}}\n");

// The app, its uninstaller and its layer, each signed, carried in the signed installer.
byte[] VectorInstaller(CatalogRelease release)
{
    string folder = Path.Combine(build, "VectorXR-" + release.Version), payload = Path.Combine(folder, "payload");
    Directory.CreateDirectory(payload);
    string version = release.Version.TrimStart('v'), info = Path.Combine(folder, "Release.cs");
    File.WriteAllText(info, string.Join("\n",
        $"[assembly: System.Reflection.AssemblyVersion(\"{version}\")]",
        $"[assembly: System.Reflection.AssemblyFileVersion(\"{version}\")]",
        $"[assembly: System.Reflection.AssemblyInformationalVersion(\"{version}\")]",
        "[assembly: System.Reflection.AssemblyCompany(\"DienerTech LLC\")]",
        "[assembly: System.Reflection.AssemblyProduct(\"VectorXR\")]",
        "static class Release",
        "{",
        $"    public const string App = \"{release.Executable}\", Library = \"XR_APILAYER_DIENERTECH_VECTORXR.dll\",",
        "        Manifest = \"XR_APILAYER_DIENERTECH_VECTORXR.json\", LayerKey = @\"SOFTWARE\\Khronos\\OpenXR\\1\\ApiLayers\\Implicit\";",
        "}", ""));
    string Compile(string target, string file, string source, params string[] options)
    {
        string unsigned = Path.Combine(folder, file), signed = Path.Combine(payload, file);
        Run("mcs", [.. options, "-nologo", "-target:" + target, "-out:" + unsigned, Path.Combine(vectorSources, source), info]);
        Run("osslsigncode", "sign", "-certs", Path.Combine(output, "dienertech.pem"), "-key", Path.Combine(output, "dienertech.key"),
            "-n", "VectorXR", "-in", unsigned, "-out", signed);
        return signed;
    }
    Compile("winexe", release.Executable, "VectorXR.cs", "-r:System.Windows.Forms.dll");
    Compile("exe", "uninstall.exe", "Uninstaller.cs");
    Compile("library", "XR_APILAYER_DIENERTECH_VECTORXR.dll", "Layer.cs");
    File.WriteAllBytes(Path.Combine(payload, "XR_APILAYER_DIENERTECH_VECTORXR.json"),
        Manifest("api_layer", "XR_APILAYER_DIENERTECH_VECTORXR", "XR_APILAYER_DIENERTECH_VECTORXR.dll"));
    string[] resources = [.. Directory.GetFiles(payload).Select(f => "-resource:" + f + "," + Path.GetFileName(f))];
    return File.ReadAllBytes(Compile("winexe", "setup.exe", "Installer.cs", resources));
}

// A stand-in CA and its "DienerTech LLC" code-signing certificate, made once and kept, so stand-ins
// installed from an earlier build still verify. Only settings naming out/ca.pem trust it.
void CreateSigningCertificate()
{
    if (File.Exists(Path.Combine(output, "ca.pem")) && File.Exists(Path.Combine(output, "dienertech.key"))) return;
    string Out(string name) => Path.Combine(output, name);
    Run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", Out("ca.key"), "-out", Out("ca.pem"), "-days", "3650",
        "-subj", "/CN=MIRINOR stand-in code-signing CA", "-addext", "basicConstraints=critical,CA:TRUE",
        "-addext", "keyUsage=critical,keyCertSign,cRLSign");
    Run("openssl", "req", "-newkey", "rsa:2048", "-nodes", "-keyout", Out("dienertech.key.new"), "-out", Out("dienertech.csr"),
        "-subj", "/O=DienerTech LLC/CN=DienerTech LLC");
    File.WriteAllText(Out("dienertech.ext"), "basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature\nextendedKeyUsage=codeSigning\n");
    Run("openssl", "x509", "-req", "-in", Out("dienertech.csr"), "-CA", Out("ca.pem"), "-CAkey", Out("ca.key"), "-set_serial", "1",
        "-days", "3650", "-extfile", Out("dienertech.ext"), "-out", Out("dienertech.pem"));
    File.Move(Out("dienertech.key.new"), Out("dienertech.key"));
}

void Run(string file, params string[] arguments)
{
    var start = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (string argument in arguments) start.ArgumentList.Add(argument);
    using var process = Process.Start(start)!;
    var error = process.StandardError.ReadToEndAsync();
    string text = process.StandardOutput.ReadToEnd() + error.Result;
    process.WaitForExit();
    if (process.ExitCode != 0) throw new IOException(file + " failed (exit " + process.ExitCode + "):\n" + text);
}
