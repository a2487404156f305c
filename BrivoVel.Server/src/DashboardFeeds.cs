/*
 * Reads two dashboard feeds over HTTP through the "dashboard" named client: exchange and market
 * prices as JSON, and economy news as XML. Exchange lets one caller in at a time on a single-slot
 * semaphore and serves a shared snapshot for 60 seconds. Otherwise it calls ReadExchange with up
 * to two retries on transient failures, and ParseExchange tolerates a response that lacks its
 * final closing brace. News tries two feed URLs in order and returns the first one that ParseNews
 * turns into at least one row.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace BrivoVel.Server;

/// <summary>BORSA ÖZETİ ve ERP HABERLERİ kaynaklarını sunucu yardımcısı olarak okur.</summary>
internal sealed class DashboardFeeds(IHttpClientFactory clients)
{
    private readonly IHttpClientFactory httpClients = clients;
    /// <summary>
    /// Held across the cache check, the fetch and every retry, so concurrent callers wait and then
    /// reuse the snapshot the first caller stored instead of fetching again.
    /// </summary>
    private readonly SemaphoreSlim exchangeGate = new(1, 1);
    /// <summary>
    /// Read and written only while exchangeGate is held; null means no successful fetch yet.
    /// </summary>
    private object? exchangeSnapshot;
    private DateTimeOffset exchangeExpires;

    internal async Task<object> Exchange(CancellationToken ct)
    {
        await exchangeGate.WaitAsync(ct);
        try
        {
            ct.ThrowIfCancellationRequested();
            // A failed refresh leaves the old snapshot and expiry in place, but an expired
            // snapshot is never served, so callers get the error instead.
            if (exchangeSnapshot is not null && DateTimeOffset.UtcNow < exchangeExpires) return exchangeSnapshot;
            // Counts failed tries: the first transient failure waits 500 ms, the second 1000 ms,
            // and a third no longer matches the filter (attempt is 2), so it propagates after at
            // most three reads.
            var attempt = 0;
            while (true)
            {
                try
                {
                    var data = await ReadExchange(ct);
                    exchangeSnapshot = data;
                    exchangeExpires = DateTimeOffset.UtcNow.AddSeconds(60);
                    return data;
                }
                catch (Exception exception) when (attempt < 2 && !ct.IsCancellationRequested && Transient(exception))
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(500 * (attempt + 1)), ct);
                }

                attempt++;
            }
        }
        finally
        {
            exchangeGate.Release();
        }
    }

    /// <summary>
    /// Only JSON errors, TaskCanceledException, and HttpRequestException without a status (a
    /// connection-level failure) or with 408, 429 or any 5xx count as transient; a 404 or the
    /// empty-rows error fails at once.
    /// </summary>
    private static bool Transient(Exception error) =>
        error is JsonException or TaskCanceledException ||
        error is HttpRequestException
        {
            StatusCode: null or System.Net.HttpStatusCode.RequestTimeout or System.Net.HttpStatusCode.TooManyRequests or >= System.Net.HttpStatusCode.InternalServerError
        };

    private async Task<object> ReadExchange(CancellationToken ct)
    {
        using var client = httpClients.CreateClient("dashboard");
        using var response = await client.GetAsync("https://finans.truncgil.com/v4/today.json", ct);
        response.EnsureSuccessStatusCode();
        // The document is disposed when the method returns; only decimals and strings copied out
        // of it reach the result.
        using var document = ParseExchange(await response.Content.ReadAsStringAsync(ct));
        var root = document.RootElement;
        var rows = new List<object>();
        // Each entry is source key, display label and group; rows keep this order, and keys absent
        // from the response are skipped.
        foreach (var (code, label, group) in new[]
        {
            ("USD", "Amerikan Doları (USD)", "Döviz"), ("EUR", "Euro (EUR)", "Döviz"),
            ("GBP", "İngiliz Sterlini (GBP)", "Döviz"), ("RUB", "Rus Rublesi (RUB)", "Döviz"),
            ("SAR", "Suudi Arabistan Riyali", "Döviz"), ("CNY", "Çin Yuanı", "Döviz"),
            ("ONS", "Ons Altın USD", "Altın"), ("GRA", "Gram Altın TRY", "Altın"),
            ("CEYREKALTIN", "Çeyrek Altın", "Altın"), ("YARIMALTIN", "Yarım Altın", "Altın"),
            ("TAMALTIN", "Tam Altın", "Altın"), ("YIA", "22 Ayar Altın", "Altın"),
            ("18AYARALTIN", "18 Ayar Altın", "Altın"), ("14AYARALTIN", "14 Ayar Altın", "Altın"),
            ("GUMUS", "Gümüş Gram", "Gümüş"), ("GPL", "Platin Gram", "Platin"),
            ("PAL", "Paladyum Gram", "Paladyum"), ("BRENT", "Brent Petrol", "Brent"),
            ("XU100", "Bist 100", "XU100"), ("BTC", "Bitcoin", "BTC"), ("ETH", "Ethereum", "ETH"),
            ("USDT", "Tether", "USDT")
        })
        {
            if (!root.TryGetProperty(code, out var item)) continue;
            // The buy column comes from TRY_Price for the three crypto keys and from Selling for
            // BRENT and XU100, so those two show the same value twice; every other key uses
            // Buying.
            var field = code is "BTC" or "ETH" or "USDT" ? "TRY_Price" : code is "BRENT" or "XU100" ? "Selling" : "Buying";
            var buying = Decimal(field);
            var selling = Decimal("Selling");
            // A row needs both prices, so an item whose selling price is missing or unparseable is
            // dropped rather than shown half-empty.
            if (buying.HasValue && selling.HasValue) rows.Add(new { group, label, alis = buying, satis = selling });

            decimal? Decimal(string field)
            {
                // Reads the current loop item; a missing property gives null, and a JSON null
                // fails TryParse and also gives null.
                if (!item.TryGetProperty(field, out var value)) return null;
                // Kaynak sayıyı çift tırnağa yazabildiği için hem JSON sayı hem
                // tırnaklı sayı değişmez kültürle normalize edilir.
                if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number)) return number;
                return decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out number) ? number : null;
            }
        }
        // Not transient, so it is not retried, and no snapshot is stored.
        if (rows.Count == 0) throw new InvalidOperationException("Borsa kaynağı geçerli fiyat döndürmedi.");
        // updatedAt is the raw Update_Date text, or null when the key is absent.
        return new
        {
            source = "Truncgil",
            updatedAt = root.TryGetProperty("Update_Date", out var stamp) ? stamp.ToString() : null,
            rows
        };
    }

    /// <summary>
    /// The caller owns and must dispose the returned document.
    /// </summary>
    internal static JsonDocument ParseExchange(string text)
    {
        try
        {
            return JsonDocument.Parse(text);
        }
        catch (JsonException)
        {
            // Kapanış parantezi eksik gelen yanıt bir kez onarılmaya çalışılır.
            using var repaired = JsonDocument.Parse(text.TrimEnd() + "}");
            if (repaired.RootElement.ValueKind != JsonValueKind.Object)
                throw new JsonException("Borsa yanıtı nesne olmalıdır.");
            // The repaired document is disposed on return, so its root is parsed again into an
            // independent document; for example '{"USD":{"Buying":"1"}' gains one brace and
            // parses, while a second failure throws JsonException, which Exchange treats as
            // transient.
            return JsonDocument.Parse(repaired.RootElement.GetRawText());
        }
    }

    /// <summary>
    /// Sources are tried in order; an empty feed, an HTTP error, malformed XML or a client timeout
    /// moves on to the next.
    /// </summary>
    internal async Task<object> News(CancellationToken ct)
    {
        foreach (var url in new[]
        {
            "https://www.trthaber.com/xml_mobile.php?tur=xml_genel&kategori=ekonomi&adet=20&selectEx=yorumSay,okunmaadedi,anasayfamanset,kategorimanset",
            "https://www.hurriyet.com.tr/rss/ekonomi"
        })
        {
            try
            {
                using var client = httpClients.CreateClient("dashboard");
                using var response = await client.GetAsync(url, ct);
                response.EnsureSuccessStatusCode();
                var text = await response.Content.ReadAsStringAsync(ct);
                var rows = ParseNews(text, new Uri(url));
                if (rows.Count > 0) return new { source = new Uri(url).Host, rows };
            }
            catch (Exception exception) when (exception is HttpRequestException or XmlException or TaskCanceledException)
            {
                // Cancellation by the caller stops the search instead of falling through to the
                // next source.
                if (ct.IsCancellationRequested) throw;
            }
        }
        // Reached when every source failed or produced no rows.
        throw new HttpRequestException("ERP haber kaynakları okunamadı.");
    }

    internal static List<object> ParseNews(string text, Uri source)
    {
        var reader = new StringReader(text);
        // A DOCTYPE, or more than two million characters, raises XmlException, which News catches;
        // no external entities are resolved.
        using var xmlReader = XmlReader.Create(reader, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 2_000_000
        });
        var document = XDocument.Load(xmlReader);
        var rows = new List<object>();
        // Matches item (RSS) or haber elements in any namespace, in document order, keeping at
        // most the first 20.
        foreach (var item in document.Descendants().Where(x =>
                     x.Name.LocalName is "item" or "haber").Take(20))
        {
            // Returns the first child, in document order, whose local name matches any key
            // ignoring case, not the first key that exists; absent gives an empty string.
            string Field(string[] keys) => item.Elements()
                .FirstOrDefault(x => keys.Contains(x.Name.LocalName, StringComparer.OrdinalIgnoreCase))?.Value ?? "";
            var link = Url(Field(["link", "guid", "haber_link"]));
            // Items without an absolute http or https link are left out entirely.
            if (link is null) continue;
            // Önce haber_resim ya da manset_resim alanı; ikisi boşsa media içeriği,
            // küçük resim veya görsel eki kullanılır.
            var image = Url(Field(["haber_resim", "manset_resim"]));
            foreach (var media in item.Descendants().Where(x =>
                         x.Name.LocalName is "content" or "thumbnail" or "enclosure"))
            {
                if (image is not null) break;
                var type = (string?)media.Attribute("type");
                if (media.Name.LocalName == "enclosure" && type?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) != true)
                    continue;
                if (media.Name.LocalName != "content" || type is null || type.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                    image = Url((string?)media.Attribute("url"));
            }

            var published = Field(["pubDate", "haber_tarihi"]);
            // Bu biçimdeki tarih Türkiye saatiyle (UTC+3) yorumlanır.
            var turkishEpoch = published.Length > 5 ? published[5..] : published;
            // The plain format is tried as is and then without its first five characters; a match
            // becomes round-trip text with a +03:00 offset, while any other format, such as an RFC
            // 822 pubDate, passes through unchanged.
            if (DateTime.TryParseExact(published, "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var legacyTurkey) ||
                DateTime.TryParseExact(turkishEpoch, "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out legacyTurkey))
                published = new DateTimeOffset(legacyTurkey, TimeSpan.FromHours(3)).ToString("O");
            // Title and description go through Plain, so markup in them becomes text.
            rows.Add(new
            {
                title = Plain(Field(["title", "haber_manset"])),
                description = Plain(Field(["description", "haber_aciklama"])),
                publishedAt = published,
                link,
                image
            });
        }
        return rows;

        string? Url(string? value)
        {
            // Relative values resolve against the feed URL after entity decoding, so "&amp;"
            // becomes "&". Non-http(s) results give null.
            return !string.IsNullOrWhiteSpace(value) &&
                Uri.TryCreate(source, System.Net.WebUtility.HtmlDecode(value.Trim()), out var uri) &&
                uri.Scheme is "http" or "https" ? uri.AbsoluteUri : null;
        }
    }

    /// <summary>
    /// Tags are replaced with a space before entities are decoded, so encoded markup such as
    /// "&amp;lt;b&amp;gt;" stays as literal "&lt;b&gt;"; a regex running past one second throws.
    /// </summary>
    private static string Plain(string value) => System.Net.WebUtility.HtmlDecode(
        System.Text.RegularExpressions.Regex.Replace(value, "<[^>]*>", " ", System.Text.RegularExpressions.RegexOptions.None,
            TimeSpan.FromSeconds(1))).Trim();
}
