/*
 * Downloads and parses the central bank's exchange-rate XML bulletins. Read accepts only days up
 * to today in Turkish time. For today, it tries today.xml and accepts it if it is at most seven
 * days old, otherwise it walks back one archive day at a time for up to seven days. For any
 * earlier day, it fetches that day's archive file, whose date must match exactly. Fetch returns
 * null for a 404 and passes other HTTP failures on as exceptions, and Parse turns the XML into
 * per-unit rates.
 */
using System.Net;
using System.Xml;
using System.Xml.Linq;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Buying and Selling are per single unit, and Unit keeps the divisor the bulletin quoted.
/// </summary>
internal sealed record TcmbRate(string Code,decimal Buying,decimal Selling,int Unit);
internal sealed record TcmbBulletin(DateTime Date,TcmbRate[] Rates);

internal sealed class TcmbRateClient(IHttpClientFactory clients)
{
    internal static TcmbBulletin Parse(string xml)
    {
        // DTDs are prohibited, no resolver is set, and document size is capped, so entity
        // expansion and external loads are refused.
        using var reader=XmlReader.Create(new StringReader(xml),new(){DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=2_000_000});
        var root=XDocument.Load(reader).Root??throw new ArgumentException("TCMB bülteni boş.");
        // The Tarih attribute must match dd.MM.yyyy exactly, or the whole bulletin is rejected.
        if(!DateTime.TryParseExact((string?)root.Attribute("Tarih"),"dd.MM.yyyy",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var date))throw new ArgumentException("TCMB bülten tarihi doğrulanamadı.");
        var rates=new List<TcmbRate>();
        foreach(var currency in root.Elements("Currency"))
        {
            var code=(string?)currency.Attribute("Kod");if(string.IsNullOrWhiteSpace(code))continue;
            // The unit is checked before prices are checked for presence, so a bad unit throws
            // even for a currency that would be skipped.
            if(!int.TryParse(currency.Element("Unit")?.Value,out var unit)||unit<=0)throw new ArgumentException("TCMB döviz birimi doğrulanamadı.");
            var buyingText=currency.Element("ForexBuying")?.Value;var sellingText=currency.Element("ForexSelling")?.Value;
            if(string.IsNullOrWhiteSpace(buyingText) || string.IsNullOrWhiteSpace(sellingText))continue;
            // AllowDecimalPoint alone rejects signs and thousands separators, so "-1" and "1,000"
            // fail. Zero is also rejected.
            if(!decimal.TryParse(buyingText,System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out var buying)||!decimal.TryParse(sellingText,System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out var selling)||buying<=0||selling<=0)throw new ArgumentException("TCMB kuru doğrulanamadı.");
            // For example, Unit 100 with ForexBuying 25.50 stores a buying rate of 0.255.
            rates.Add(new(code,buying/unit,selling/unit,unit));
        }
        // An empty result or any repeated currency code makes the bulletin invalid.
        if(rates.Count==0||rates.GroupBy(r=>r.Code).Any(g=>g.Count()>1))throw new ArgumentException("TCMB bülteninde geçerli ve tekil kur bulunamadı.");
        return new(date.Date,rates.ToArray());
    }
    internal static DateTime Today()=>TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow,"Turkey Standard Time").Date;
    async Task<TcmbBulletin?> Fetch(string path,CancellationToken ct)
    {
        using var response=await clients.CreateClient("tcmb").GetAsync("https://www.tcmb.gov.tr/kurlar/"+path,ct);
        if(response.StatusCode==HttpStatusCode.NotFound)return null;
        response.EnsureSuccessStatusCode();
        var xml=await response.Content.ReadAsStringAsync(ct);
        return Parse(xml);
    }
    internal async Task<TcmbBulletin?> Read(DateTime day,CancellationToken ct)
    {
        // The lower bound is the earliest day this client will query.
        if(day>Today()||day<new DateTime(1996,4,16))throw new ArgumentException("TCMB için 16.04.1996 ile bugün arasında bir tarih seçin.");
        if(day==Today())
        {
            var current=await Fetch("today.xml",ct);
            // today.xml may still hold an earlier bulletin, so it is accepted only if dated no
            // later than today and no more than seven days back.
            if(current!=null&&current.Date<=day&&current.Date>=day.AddDays(-7))return current;
            // A null fallback means that day's archive file returned 404. A date mismatch throws
            // and ends the loop.
            for(var back=1;back<=7;back++){var fallback=await Historical(day.AddDays(-back),ct);if(fallback!=null)return fallback;}
            return null;
        }
        return await Historical(day,ct);
    }
    async Task<TcmbBulletin?> Historical(DateTime day,CancellationToken ct)
    {
        // The archive path is a yyyyMM folder followed by a ddMMyyyy file name.
        var bulletin=await Fetch(day.ToString("yyyyMM/ddMMyyyy",System.Globalization.CultureInfo.InvariantCulture)+".xml",ct);
        if(bulletin!=null&&bulletin.Date!=day)throw new ArgumentException("TCMB arşiv bülten tarihi istenen gün ile uyuşmuyor.");
        return bulletin;
    }
}
