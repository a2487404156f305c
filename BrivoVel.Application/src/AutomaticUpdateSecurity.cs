/*
 * Checks signed update manifests and downloaded packages, unpacks zip packages into an empty
 * staging folder, and validates update policy settings. Verify checks the RSA signature over the
 * decoded payload before any JSON is parsed, then checks the manifest's address, version, size,
 * hash and publish time. VerifyFile then compares a file on disk against that manifest's size and
 * SHA-256. Extract makes one pass over all entries to check names and declared sizes, writes
 * nothing if any entry fails, and writes files only in a second pass with byte caps.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace BrivoVel.Application;
public static class AutomaticUpdatePackage {
    /// <summary>
    /// Verify rejects any manifest whose MinimumUpdaterVersion is above this value.
    /// </summary>
    public const string UpdaterVersion="1.0.0";
    /// <summary>
    /// Removing CR and trimming gives the same key the same digest whether it uses CRLF or LF line
    /// endings. The result is the uppercase hex of the SHA-256 of the UTF-8 bytes.
    /// </summary>
    public static string PemFingerprint(string pem)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pem.Replace("\r","").Trim())));
    // Sabit 128 MiB güvenlik alanı bırakılır.
    public static void EnsureSpace(string path,long required){ if(new System.IO.DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(path))!).AvailableFreeSpace<required+128L*1024*1024) throw new ArgumentException("Güncelleme hazırlama diskinde yeterli boş alan yok."); }
    /// <summary>
    /// Both versions need at least three parts, because "1.2" parses with Build -1 and throws.
    /// Comparison is numeric per part, so 1.2.10 is newer than 1.2.9.
    /// </summary>
    public static bool IsNewer(string installed,string offered){ // Tanınmayan sürüm son kararlı pakete yükseltilmez.
        if(!Version.TryParse(installed,out var current)||current.Build<0||!Version.TryParse(offered,out var next)||next.Build<0) throw new ArgumentException("Kurulu ve önerilen sürüm doğrulanmalıdır; bilinmeyen sürüme otomatik güncelleme uygulanmaz.");
        return next>current;
    }
    /// <summary>
    /// The 131072 and 4096 limits count base64 characters. Malformed base64 throws FormatException.
    /// A valid signature is still refused if the key is under 3072 bits.
    /// </summary>
    public static AutomaticUpdateManifest Verify(SignedUpdateEnvelope envelope,string publicKeyPem,DateTimeOffset now) {
        if(envelope is null||envelope.Payload is null||envelope.Signature is null||envelope.Payload.Length>131072||envelope.Signature.Length>4096) throw new ArgumentException("Güncelleme bildirimi geçersiz.");
        var payload=Convert.FromBase64String(envelope.Payload);
        var sig=Convert.FromBase64String(envelope.Signature);
        using var key=RSA.Create();key.ImportFromPem(publicKeyPem);
        if(key.KeySize<3072||!key.VerifyData(payload,sig,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1)) throw new CryptographicException("Güncelleme imzası doğrulanamadı.");
        // Doğrulanan manifestin içindeki tanınmayan ek alanlar açık hatayla reddedilir.
        var manifest=JsonSerializer.Deserialize<AutomaticUpdateManifest>(payload,new JsonSerializerOptions(JsonSerializerDefaults.Web){UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow})??throw new ArgumentException("Güncelleme bildirimi boş.");
        // The returned Uri is discarded; the call is made only so that an unacceptable address
        // throws.
        Https(manifest.PackageUrl);
        // The version must round-trip exactly: "01.2.3" parses, but its ToString is "1.2.3", so it
        // is rejected.
        if(!Version.TryParse(manifest.Version,out var offered)||offered.Build<0||offered.ToString()!=manifest.Version||!Version.TryParse(manifest.MinimumUpdaterVersion,out var minimum)||minimum>Version.Parse(UpdaterVersion)) throw new ArgumentException("Sürüm veya güncelleyici uyumluluğu geçersiz.");
        // Size must be between 1 byte and 2 GiB. A null Sha256 fails because null is not 64.
        // PublishedAt may be up to five minutes after now.
        if(manifest.Size<1||manifest.Size>2147483648||manifest.Sha256?.Length!=64||!manifest.Sha256.All(Uri.IsHexDigit)||manifest.PublishedAt>now.AddMinutes(5)||manifest.PublishedAt.Year<2026) throw new ArgumentException("Paket boyutu, özeti veya yayın tarihi geçersiz.");
        return manifest;
    }
    /// <summary>
    /// Needs an absolute HTTPS address with no user info and no fragment.
    /// </summary>
    public static Uri Https(string address) { if(!Uri.TryCreate(address,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps||uri.UserInfo.Length!=0||uri.Fragment.Length!=0) throw new ArgumentException("Güncelleme adresi kullanıcı/parola içermeyen HTTPS adresi olmalıdır."); return uri; }
    /// <summary>
    /// The manifest should come from Verify, which guarantees Sha256 is 64 hex digits so
    /// FromHexString cannot fail. Size is checked before the costlier hash, and FixedTimeEquals
    /// compares the digests.
    /// </summary>
    public static async Task VerifyFile(string file,AutomaticUpdateManifest manifest,CancellationToken ct) {
        await using var stream=new System.IO.FileStream(file,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read,81920,true);
        if(stream.Length!=manifest.Size) throw new CryptographicException("Güncelleme paketi boyutu uyuşmuyor.");
        // Hesaplama iptal edilebilir.
        if(!CryptographicOperations.FixedTimeEquals(await SHA256.HashDataAsync(stream,ct),Convert.FromHexString(manifest.Sha256))) throw new CryptographicException("Güncelleme paketi özeti uyuşmuyor.");
    }
    /// <summary>
    /// The random sibling folder is never created: validate-only Extract returns before writing.
    /// Only the first-pass checks and the reparse-point walk over existing parent folders run.
    /// </summary>
    public static void ValidateArchive(string file)=>Extract(file,System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(file))!,"archive-check-"+Guid.NewGuid().ToString("N")),8L*1024*1024*1024,true);
    // Yalnız normal dosya/klasör: bağlantı, aygıt, yineleme ve güvenli olmayan yol reddedilir.
    public static void Extract(string file,string destination,long maximumExpandedBytes=8L*1024*1024*1024,bool validateOnly=false) {
        // The trailing separator stops a sibling such as "stage2" from passing a prefix check
        // against "stage".
        var root=System.IO.Path.GetFullPath(destination)+System.IO.Path.DirectorySeparatorChar;
        // Mevcut/üst yoldaki bağlantı güvenilir olsa da hedef asla dışarı yönlenmemeli.
        for(var d=new System.IO.DirectoryInfo(System.IO.Path.GetFullPath(destination));d is not null;d=d.Parent){if(d.Exists&&(d.Attributes&System.IO.FileAttributes.ReparsePoint)!=0) throw new ArgumentException("Hazırlama klasörü bağlantı veya yönlendirme içeremez.");}
        // The destination must be missing or empty. The CreateNew writes later also rely on this.
        if(System.IO.Directory.Exists(destination)&&System.IO.Directory.EnumerateFileSystemEntries(destination).Any()) throw new ArgumentException("Paket yalnız boş hazırlama klasörüne açılır.");
        using var zip=System.IO.Compression.ZipFile.OpenRead(file);
        // From 1 to 50000 entries are accepted.
        if(zip.Entries.Count is<1 or>50000) throw new ArgumentException("Paket dosya sayısı geçersiz.");
        // Paths are compared case-insensitively, so "a.txt" and "A.TXT" count as duplicates. The
        // total sums declared uncompressed lengths.
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
        foreach(var e in zip.Entries){
            // Backslashes are normalised so the segment checks see both separators.
            var name=e.FullName.Replace('\\','/');
            // Mutlak kök ve Windows sürücü/device tokenları reddedilir; altta StartsWith yine zorunludur.
            if(name.Length==0||name.StartsWith('/')||name.Split('/').Any(p=>p==".."||p=="."||p.Contains(':')||p.EndsWith(' ')||p.EndsWith('.')||Reserved(p))||name.Any(char.IsControl)||((e.ExternalAttributes>>16)&0xF000)==0xA000||(e.ExternalAttributes&0x400)is not 0) throw new ArgumentException("Paket yolu veya bağlantı türü geçersiz.");
            var full=System.IO.Path.GetFullPath(System.IO.Path.Combine(destination,name));
            // Any name that resolves outside root after normalisation is rejected, as is a path
            // already in seen.
            if(!full.StartsWith(root,StringComparison.OrdinalIgnoreCase)||!seen.Add(full)) throw new ArgumentException("Paket yolu dışarı çıkıyor veya yineleniyor.");
            // checked throws OverflowException if the sum overflows. The limit is tested after
            // each entry.
            checked{total+=e.Length;}if(total>maximumExpandedBytes) throw new ArgumentException("Açılmış paket boyutu sınırı aşıyor.");
        }
        if(validateOnly) return;
        // Space is checked against the declared total plus the fixed margin.
        EnsureSpace(destination,total);
        System.IO.Directory.CreateDirectory(destination);
        long actual=0;
        foreach(var e in zip.Entries){
            // The name is not checked again here; this relies on the first pass having accepted
            // every entry in the same order.
            var target=System.IO.Path.GetFullPath(System.IO.Path.Combine(destination,e.FullName.Replace('\\','/')));
            // Entries ending in a separator are folders and must declare zero length.
            if(e.FullName.EndsWith('/')||e.FullName.EndsWith('\\')){if(e.Length is not 0)throw new ArgumentException("Paket klasörü veri içeremez.");System.IO.Directory.CreateDirectory(target);continue;}
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
            // CreateNew throws if the file already exists, so nothing is overwritten.
            using var input=e.Open();using var output=new System.IO.FileStream(target,System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.None);var buffer=new byte[81920];long entryBytes=0;
            // Counts bytes actually decompressed rather than trusting the header; both counters
            // are checked for overflow.
            int read;while((read=input.Read(buffer))>0){entryBytes=checked(entryBytes+read);actual=checked(actual+read);
                // Girdinin ilan ettiği bayt sayısı şişkin gömülü dosyayı sınırlar.
                if(entryBytes>e.Length||actual>maximumExpandedBytes) throw new ArgumentException("Paket açma boyutu sınırı aşıldı.");output.Write(buffer,0,read);}
            // A stream shorter than its declared length means a truncated or corrupt entry.
            if(entryBytes!=e.Length) throw new ArgumentException("Paket dosyası eksik veya bozuk.");
        }
    }
    /// <summary>
    /// Only the part before the first dot is tested, so "nul.txt" becomes NUL and is reserved.
    /// COM1–COM9 and LPT1–LPT9 match, but COM0 and COM10 do not.
    /// </summary>
    static bool Reserved(string name) { var s=name.Split('.')[0].ToUpperInvariant();return s is "CON"or"PRN"or"AUX"or"NUL"||(s.Length==4&&(s.StartsWith("COM")||s.StartsWith("LPT"))&&s[3]is>='1'and<='9'); }
}
/// <summary>
/// Validate allows at most one binding per company.
/// </summary>
public sealed record UpdateCalendarBinding(int CompanyId,int CalendarId);
/// <summary>
/// An empty ManifestUrl or PublicKeyPem passes Validate only while Enabled is false.
/// </summary>
public sealed record AutomaticUpdatePolicy(bool Enabled,string ManifestUrl,string PublicKeyPem,UpdateCalendarBinding[] Calendars,int? NotificationCompanyId);
public sealed record AutomaticUpdatePolicySave(string Scope,string Version,AutomaticUpdatePolicy Policy);
public sealed record AutomaticUpdateRetry(string Scope,Guid RunId);
public static class AutomaticUpdatePolicyRules {
    // Taramayı gerçekten başlatacak şirket listesi ayrıca verilebilir.
    public static void Validate(AutomaticUpdatePolicy policy,IEnumerable<int> companyIds,IEnumerable<int>? scheduledCompanyIds=null) {
        // Nulls and oversized strings are rejected before any parsing.
        if(policy is null||policy.ManifestUrl is null||policy.PublicKeyPem is null||policy.Calendars is null||policy.ManifestUrl.Length>2000||policy.PublicKeyPem.Length>8000) throw new ArgumentException("Güncelleme ayarları geçersiz.");
        if(policy.ManifestUrl.Length>0)AutomaticUpdatePackage.Https(policy.ManifestUrl);
        if(policy.PublicKeyPem.Length>0){
            // Any PEM text containing a private key label is refused before import.
            if(policy.PublicKeyPem.Contains("PRIVATE KEY",StringComparison.Ordinal))throw new ArgumentException("Yalnız açık imza anahtarı girilebilir; özel anahtar sunucuya kaydedilmez.");
            // ImportFromPem throws if the text holds no importable RSA key.
            using var key=RSA.Create();key.ImportFromPem(policy.PublicKeyPem);
            if(key.KeySize<3072)throw new ArgumentException("RSA açık anahtarı en az 3072 bit olmalıdır.");
        }
        // Two bindings for company 5 give a distinct count of 1 against a length of 2, so this
        // throws.
        if(policy.Calendars.Any(b=>b is null||b.CompanyId<=0||b.CalendarId<=0)||policy.Calendars.Select(b=>b.CompanyId).Distinct().Count()!=policy.Calendars.Length) throw new ArgumentException("Her şirket için tek geçerli takvim seçilmelidir.");
        var companies=companyIds.ToHashSet();
        // Every bound company and the notification company must appear in companyIds.
        if(policy.Calendars.Any(b=>!companies.Contains(b.CompanyId))||(policy.NotificationCompanyId is int notify&&!companies.Contains(notify))) throw new ArgumentException("Şirket seçimi geçersiz.");
        // When no scheduled list is given, all of companyIds counts as scheduled.
        var scheduled=(scheduledCompanyIds??companyIds).ToHashSet();
        // For an enabled policy the bindings must match the scheduled set exactly. With scheduled
        // {1,2}, bindings for {1} or for {1,2,3} both fail.
        if(policy.Enabled&&(policy.ManifestUrl.Length==0||policy.PublicKeyPem.Length==0||policy.NotificationCompanyId is null||scheduled.Count==0||!scheduled.SetEquals(policy.Calendars.Select(b=>b.CompanyId)))) throw new ArgumentException("Etkinleştirmek için adres, açık imza anahtarı, SMTP şirketi ve çalışma saati tanımlı şirketlerin takvimleri seçilmelidir. Saati olmayan şirketler değerlendirme dışıdır.");
    }
}
