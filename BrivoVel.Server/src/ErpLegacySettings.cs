/*
 * Reads a legacy ERP INI-style settings file and calls an external ERP crypto library through
 * reflection. Read guesses the text encoding, splits the file into lines and keeps only the
 * requested "section/key" values. It returns the raw bytes, the lines and the encoding with those
 * values. Crypt encrypts or decrypts one value. Both methods report failure as a CardRuleException
 * with code 409.
 */
namespace BrivoVel.Server;

internal sealed record ErpLegacySettingsData(
    byte[] Bytes,
    string[] Lines,
    System.Text.Encoding Encoding,
    System.Collections.Generic.Dictionary<string, string> Values)
{
    /// <summary>
    /// Lookup is case-insensitive because Read builds Values with an OrdinalIgnoreCase comparer;
    /// keys not requested in Read, or absent from the file, give "".
    /// </summary>
    internal string Get(string section, string key)
        => Values.GetValueOrDefault(section + "/" + key) ?? "";
}

internal static class ErpLegacySettings
{
    internal static async System.Threading.Tasks.Task<ErpLegacySettingsData> Read(
        string path,
        System.Collections.Generic.IEnumerable<string> readKeys,
        System.Threading.CancellationToken ct)
    {
        if(!System.IO.File.Exists(path))
            throw new BrivoVel.Application.CardRuleException(
                "Mevcut ERP settings.cfg dosyası bulunamadı. ERP kurulum yolunu kontrol edin.",409,null);

        var bytes = await System.IO.File.ReadAllBytesAsync(path, ct);
        // The 2,000,000-byte limit is checked only after the whole file has been read into memory.
        if(bytes.Length > 2_000_000)
            throw new BrivoVel.Application.CardRuleException(
                "ERP ayar dosyası boyutu geçersiz.",409,null);

        // Registration makes code page 1254 available to GetEncoding in the fallback branch below;
        // it runs on every call.
        System.Text.Encoding.RegisterProvider(
            System.Text.CodePagesEncodingProvider.Instance);
        System.Text.Encoding encoding;
        string content;
        // FF FE is the UTF-16 little-endian byte order mark.
        if(bytes.Length>=2&&bytes[0]==0xFF&&bytes[1]==0xFE)
        {
            encoding=System.Text.Encoding.Unicode;
            content=encoding.GetString(bytes).TrimStart('\uFEFF');
        }
        else
            try{
                // throwOnInvalidBytes true makes invalid UTF-8 raise DecoderFallbackException,
                // which selects the 1254 fallback. The BOM flag mirrors whether the file began
                // with EF BB BF. GetString keeps a BOM as U+FEFF, hence the TrimStart.
                encoding=new System.Text.UTF8Encoding(
                    bytes.Take(3).SequenceEqual(
                        new byte[]{0xEF,0xBB,0xBF}),
                    true);
                content=encoding.GetString(bytes).TrimStart('\uFEFF');
            }catch(System.Text.DecoderFallbackException){
                encoding=System.Text.Encoding.GetEncoding(1254);
                content=encoding.GetString(bytes);
            }

        var wanted=new System.Collections.Generic.HashSet<string>(
            readKeys,
            System.StringComparer.OrdinalIgnoreCase);
        // CRLF becomes LF before splitting; a lone CR stays in the stored line but the Trim below
        // removes it during parsing.
        var lines=content.Replace("\r\n","\n").Split('\n');
        var values=new System.Collections.Generic.Dictionary<string, string>(
            System.StringComparer.OrdinalIgnoreCase);
        // Keys that come before any section header are looked up as "/Key".
        var section="";
        foreach(var raw in lines)
        {
            var line=raw.Trim();
            // For "[Db]" the section becomes "Db"; spaces inside the brackets are kept.
            if(line.StartsWith('[')&&line.EndsWith(']'))
                section=line[1..^1];
            else{
                var i=line.IndexOf('=');
                // i>0 skips lines with no '=' and lines that start with '='.
                if(i>0)
                {
                    var key=section+"/"+line[..i].Trim();
                    // The value is stored under the caller's spelling from readKeys. For readKeys
                    // "Db/Server" and a file line "server = x" under "[DB]", the result is
                    // Values["Db/Server"]="x". A later duplicate overwrites an earlier one.
                    if(wanted.Contains(key))
                        values[wanted.First(k=>k.Equals(
                            key,
                            System.StringComparison.OrdinalIgnoreCase))]=
                            line[(i+1)..].Trim();
                }
            }
        }
        return new(bytes,lines,encoding,values);
    }

    internal static string Crypt(
        string library,
        string value,
        bool encrypt,
        string label)
    {
        // An empty value returns at once, so the library is not loaded.
        if(value=="")return "";
        try{
            var assembly=System.Reflection.Assembly.LoadFrom(library);
            var type=assembly.GetType("Kutuphanem._CryptoEngine",true)!;
            var instance=System.Activator.CreateInstance(type,"<crypto-engine-key>")!;
            // The overload is picked by exact parameter types: Encrypt(string,bool) or
            // Decrypt(string,bool,bool).
            var method=type.GetMethod(
                encrypt?"Encrypt":"Decrypt",
                encrypt
                    ?new[]{typeof(string),typeof(bool)}
                    :new[]{typeof(string),typeof(bool),typeof(bool)})!;
            return(string)(encrypt
                ?method.Invoke(instance,new object[]{value,true})!
                :method.Invoke(instance,new object[]{value,true,false})!);
        }catch(System.Exception ex)when(
            ex is System.IO.IOException or
               System.TypeLoadException or
               System.Reflection.TargetInvocationException or
               System.BadImageFormatException or
               System.MissingMethodException){
            // Only the listed exception types become this message; any other exception propagates
            // unchanged.
            throw new BrivoVel.Application.CardRuleException(
                "Mevcut ERP "+label+" bağlantı tanımı çözümlenemedi. ERP kitaplığını ve bağlantı ayarını kontrol edin.",409,null);
        }
    }
}
