/*
 * Builds one printable report table for a cooperative member record, picking the report name, rows
 * and column types from the filter's Type. Type 5 gives one masked member card, 2 and 3 list
 * members (3 adding balances and totals), 1 lists a member's movements with running debt totals,
 * and every other type prints a single movement document. Each branch fills the shared rows list
 * and the types map, and the types map becomes the returned column list.
 */
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class CooperativeStore
{
    /// <summary>
    /// Keeps the first three characters and appends four stars; the padding covers short input, so
    /// "Abcdef" gives "Abc****" and "Al" gives "Al*****".
    /// </summary>
    private static string A(string s) => (s + "****").Substring(0, 3) + "****";
    public async Task<ReportDataTable> PrintAsync(ReportPrintFilter input, IConfiguration config, CancellationToken ct)
    {
        // Type 5 and any unlisted type both get "SicilKartlari", but only type 5 takes the card
        // branch below.
        var name = input.Type switch
        {
            1 => "SicilHareket",
            2 => "SicilBilgisi",
            3 => "SicilBorcalacak",
            4 => "SicilKartHareketleri",
            _ => "SicilKartlari"
        };
        var rows = new List<Dictionary<string, object?>>();
        var types = new Dictionary<string, string>();

        if (input.Type == 5)
        {
            var card = await Raw("cards", input.DocumentId, ct);
            var item = card.Where(p => CardFields.Split(' ').Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
            var names = S(card, "Adi").Split(' ');
            // Three-word names mask the first and third words, two-word names both words, and any
            // other count masks the whole string with a trailing space.
            item["MaskeliAdSoyad"] = names.Length == 3 ? $"{A(names[0])} {A(names[2])}" : names.Length == 2 ? $"{A(names[0])} {A(names[1])}" : $"{A(S(card, "Adi"))} ";
            // Shows only the first two characters followed by nine stars; the padding keeps
            // Substring from throwing on short values.
            item["MaskeliTckno"] = (S(card, "TckNo")+"****").Substring(0,2) + "*********";
            rows.Add(item);
            foreach (var pair in item)
                types[pair.Key] = DataType(pair.Value);
        }
        else if (input.Type is 2 or 3)
        {
            var list = await List(input.Type is 2 ? "list" : "balances", new CooperativeFilter(null, 0, "", 0, null, "", input.SicilGroups, ""), ct);
            // Type 3 adds the balance columns so they pass the filter and receive types below.
            var allowed = ("Kodu Adi Soyadi BabaAdi AnneAdi DogumYeri DogumTarihi Il IlKodu Ilce IlceId GirisTarihi CikisTarihi Koy Tel1 CepTel1 CepTel2 Bucak MahalleId Adres TckNo VergiNo BagNo Aktif Aciklama Ozelkod1 Ozelkod2 Ozelkod3 Ozelkod4 Ozelkod5 KapsamDisi GrupKodu DevirTarihi DevirBilgisi BasvuruTarihi BasvuruNo KapiNo DevirBilgisiKullanici SonFaizHesapTarihi SonIhbarTarihi SonTahakkukTarihi AdiSoyadi"
                    + (input.Type == 3 ? " Bakiye FaizTutari AidatTutari OdemeTutari" : ""))
                .Split(' ')
                .ToHashSet();
            foreach (var member in list)
            {
                var item = member.Where(p => allowed.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
                if (input.Type == 3)
                {
                    var movements = await Movements(new(null, I(member, "Id"), "", 0, null, "", null, ""), ct);
                    // Movements missing any of Borc, Alacak or FaizTutari are left out of the sum,
                    // so Bakiye counts only complete rows.
                    item["Bakiye"] = movements.Where(h => h.GetValueOrDefault("Borc") != null && h.GetValueOrDefault("Alacak") != null && h.GetValueOrDefault("FaizTutari") != null).Sum(h => N(h, "Borc") - N(h, "Alacak") + N(h, "FaizTutari"));
                }
                // Runs one query per member and takes the lowest-Id image; a member with no image
                // gets a null Resim.
                var photoRows = await Rows("SELECT TOP(1) img1 FROM dbo.SicilKartResimleri WHERE SicilId=@id ORDER BY Id", ct, ("@id", I(member, "Id")));
                var photo = photoRows.FirstOrDefault();
                item["Resim"] = photo == null ? null : photo.GetValueOrDefault("img1");
                rows.Add(item);
            }
            foreach (var key in allowed)
                types[key] = key.Contains("Tarihi") ? "dateTime" : (decimalsForReport.Contains(key) ? "decimal" : (key is "Aktif" or "KapsamDisi" ? "boolean" : "string"));
            types["Resim"] = "base64Binary";
        }
        else if (input.Type == 1)
        {
            var card = await Raw("cards", input.DocumentId, ct);
            // Requires input.To; Value throws InvalidOperationException when it is null.
            var movements = await Movements(new(input.To.Value.ToDateTime(TimeOnly.MinValue), input.DocumentId, "", 0, null, "", null, ""), ct);
            var debt = movements.Where(r => !B(r, "GecikmeCezasi")).Sum(r => N(r, "Borc"));
            var credit = movements.Where(r => !B(r, "GecikmeCezasi")).Sum(r => N(r, "Alacak"));
            // Late-penalty rows count their interest as debt, while ordinary rows contribute only
            // Borc.
            var penaltyDebt = movements.Where(r => B(r, "GecikmeCezasi")).Sum(r => N(r, "Borc") + N(r, "FaizTutari"));
            var penaltyCredit = movements.Where(r => B(r, "GecikmeCezasi")).Sum(r => N(r, "Alacak"));
            var columns = "Tarih No Aciklama Borc Alacak FaizOrani FaizTutari BolumKodu EkAciklama Id Adi Soyadi TckNo Adres Tel1 CepTel1 Ilce Il VergiNo GrupKodu Kodu SonBakiye FaizTutarToplam AidatTutari AidatOdemesi GecikmeTutari GecikmeOdemesi AidatBorcu GecikmeBorcu ToplamBorc".Split(' ');
            foreach (var r in movements.Where(r => !B(r, "GecikmeCezasi")))
            {
                // Each column is read from the movement first and falls back to the member card,
                // so card details repeat on every row.
                var item = columns.ToDictionary(k => k, k => r.GetValueOrDefault(k) ?? card.GetValueOrDefault(k));
                item["Id"] = S(r, "Id");
                // Unlike the split totals, this balance covers all movements, penalty rows
                // included.
                item["SonBakiye"] = movements.Sum(h => N(h, "Borc") - N(h, "Alacak") + N(h, "FaizTutari"));
                item["FaizTutarToplam"] = movements.Sum(h => N(h, "FaizTutari"));
                item["AidatTutari"] = debt;
                item["AidatOdemesi"] = credit;
                item["GecikmeTutari"] = penaltyDebt;
                item["GecikmeOdemesi"] = penaltyCredit;
                item["AidatBorcu"] = debt - credit;
                item["GecikmeBorcu"] = penaltyDebt - penaltyCredit;
                // With debt 100, credit 40, penalty debt 10 and penalty credit 0 this gives 60 +
                // 10 = 70.
                item["ToplamBorc"] = debt + penaltyDebt - credit - penaltyCredit;
                rows.Add(item);
            }
            foreach (var key in columns)
                types[key] = key == "Tarih" ? "dateTime" : (decimalsForReport.Contains(key) || key is "SonBakiye" or "FaizTutarToplam" or "AidatOdemesi" or "GecikmeBorcu" or "GecikmeTutari" or "GecikmeOdemesi" or "AidatBorcu" or "ToplamBorc" ? "decimal" : "string");
        }
        else
        {
            // Any type other than 1, 2, 3 or 5 reaches this branch.
            var got = await Raw("movements", input.DocumentId, ct);
            var marks = await Movements(new(null, I(got, "SicilId"), "", 0, null, "", null, ""), ct);
            // Single throws unless exactly one listed movement of that member has the requested
            // Id.
            var listed = marks.Single(h => I(h, "Id") == input.DocumentId);
            var columns = "Aciklama Alacak Id Borc No SirketKodu Tarih Tur SicilId Durumu TuruSozel DurumYazi SKodu SAdi Ekleyen EklemeTarihi DuzenlemeTarihi Duzenleyen OdemeTipi OdemeSekliTuru EkAciklama Ozelkod GizliBelge FaizOrani FaizTutari EskiDevirSicilAdi".Split(' ');
            var item = columns.ToDictionary(k => k, k => listed.GetValueOrDefault(k));
            // A value of 0 means "Banka"; otherwise Durumu 1 gives "Nakit", 2 gives "Visa Pos" and
            // anything else an empty label.
            item["OdemeSekliTuru"] = I(got, "OdemeSekliTuru") == 0 ? "Banka" : I(got, "Durumu") == 1 ? "Nakit" : I(got, "Durumu") == 2 ? "Visa Pos" : "";
            item["TutarYaziile"] = new ErpAmountWords(config).Turkish(N(got, "Borc") + N(got, "Alacak"));
            rows.Add(item);
            // The payment label is forced to string, and TutarYaziile gets its type here because
            // it is added after the columns.
            foreach (var k in item.Keys)
                types[k] = k == "OdemeSekliTuru" ? "string" : DataType(item[k]);
        }
        // Column order follows the order in which keys were first added to the types map.
        return new(name, types.Select(p => new ReportDataColumn(p.Key, p.Value)).ToArray(), rows);
    }
}
