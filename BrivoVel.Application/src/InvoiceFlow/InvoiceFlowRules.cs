/*
 * Builds a document-flow diagram for one invoice. Getir loads the invoice and walks its lines back
 * to the linked irsaliye, Siparis and Teklif records, adding a node and labelled edges for each to
 * a FaturaAkisSemasiModel. Amounts from invoice lines and irsaliye lines are summed into
 * per-document dictionaries, which later supply each node's impact rows and the edge labels. After
 * that chain, static helpers append the invoice's cari movements and their closings (explicit
 * CariOzelHesap pairs or a FIFO match over the cari's movements), cash or bank payments, the
 * accounting voucher and related return invoices. Every edge goes through BagEkle, which drops an
 * edge unless both of its end nodes are already in the model, so nodes must be added before the
 * edges that touch them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrivoVel.Application.InvoiceFlow
{
    /// <summary>
    /// Holds only the data context. Graph building starts in Getir, and every other member is a
    /// static helper that receives the context as a parameter.
    /// </summary>
    public sealed class InvoiceFlowRules
    {
        /// <summary>
        /// Data context for every query. Getir wraps it in a using block, so it is disposed when
        /// Getir returns.
        /// </summary>
        private InvoiceFlowData db;

        public InvoiceFlowRules(InvoiceFlowData data)
        {
            db = data;
        }

        /// <summary>
        /// Always returns a model. For a non-positive id or an unknown invoice only Hata is set and
        /// no nodes are added. Otherwise the model holds the invoice node plus every linked node
        /// and edge. The steps run in a fixed order because later steps read the ID lists and
        /// amount maps that earlier steps fill, and edges are created only after every node kind
        /// has been added.
        /// </summary>
        public FaturaAkisSemasiModel Getir(int belgeId)
        {
            FaturaAkisSemasiModel model = new FaturaAkisSemasiModel { BelgeId = belgeId };

            // Ids of zero or below are rejected before any query runs, so the context is never
            // opened for them.
            if (belgeId <= 0)
            {
                model.Hata = "Fatura seçilmedi.";
                return model;
            }

            using (db)
            {
                Belgeler fatura = db.Belgeler.FirstOrDefault(b => b.BelgeId == belgeId);
                if (fatura == null)
                {
                    model.Hata = "Fatura kaydı bulunamadı.";
                    return model;
                }

                // Null text and amounts fall back to an empty string and zero, so these header
                // fields never hold nulls.
                model.FaturaNo = fatura.No ?? "";
                model.FaturaTurAdi = BelgeTurAdi(fatura.Turu);
                model.FaturaTarihi = fatura.Tarih;
                model.GenelToplam = fatura.GenelToplam ?? 0m;

                // The cari is looked up only for a positive id. If no row is found, CariKodu and
                // CariAdi keep their defaults, and FaturaDugumuOlustur then shows the record text
                // instead of the cari name.
                if (fatura.CariId != null && fatura.CariId.Value > 0)
                {
                    Cari cari = db.Cariler.FirstOrDefault(c => c.CariId == fatura.CariId.Value);
                    if (cari != null)
                    {
                        model.CariKodu = cari.Kodu ?? "";
                        model.CariAdi = cari.Adi ?? "";
                    }
                }

                // Fatura kalemleri -> hangi irsaliyeden, sipariş/teklif bağlantısı
                var detaylar = db.BelgeDetaylari.Where(d => d.BelgeId == belgeId)
                    .Select(d => new { d.IrsaliyeId, d.SiparisId, d.TeklifId, d.GenelTutar }).ToList();

                // Distinct positive IrsaliyeId values from the invoice lines. MalzemeFisleri rows
                // whose FaturaId is this invoice are then merged in through IdEkle, which skips
                // zeros and duplicates. Example: lines with IrsaliyeId 30, 30 and null, plus a fis
                // with Id 41, give [30, 41].
                List<int> irsaliyeIdler = detaylar.Where(d => d.IrsaliyeId.HasValue && d.IrsaliyeId.Value > 0).Select(d => d.IrsaliyeId.Value).Distinct().ToList();
                // Faturaya bağlı malzeme fişleri de irsaliye olarak eklenir
                foreach (int mid in db.MalzemeFisleri.Where(m => m.FaturaId == belgeId).Select(m => m.Id).ToList())
                {
                    IdEkle(irsaliyeIdler, mid);
                }

                // These lists hold raw ids as stored on the lines. Each id may be a detail-row id
                // or a header id; SiparisBaslikIdMapGetir and TeklifBaslikIdMapGetir resolve them
                // to headers later.
                List<int> siparisIdler = detaylar.Where(d => d.SiparisId.HasValue && d.SiparisId.Value > 0).Select(d => d.SiparisId.Value).Distinct().ToList();
                List<int> teklifIdler = detaylar.Where(d => d.TeklifId.HasValue && d.TeklifId.Value > 0).Select(d => d.TeklifId.Value).Distinct().ToList();
                // Keyed by irsaliye id. Each value lists the Siparis header ids found on that
                // irsaliye's lines, and the list later yields SIPARIS to IRSALIYE edges.
                Dictionary<int, List<int>> irsaliyeSiparisMap = new Dictionary<int, List<int>>();

                // İrsaliye kalemlerindeki sipariş ID'leri sipariş başlık ID'sine çözülüp irsaliyeye bağlanır.
                if (irsaliyeIdler.Count > 0)
                {
                    // Reads every BelgeDetaylari row that points at one of the irsaliye ids and
                    // carries a SiparisId, not only this invoice's own lines. Orders reached only
                    // through an irsaliye are therefore also included.
                    var irsSip = db.BelgeDetaylari
                        .Where(d => d.IrsaliyeId.HasValue && irsaliyeIdler.Contains(d.IrsaliyeId.Value) && (d.SiparisId.HasValue && d.SiparisId.Value > 0))
                        .Select(d => new { IrsaliyeId = d.IrsaliyeId.Value, SiparisId = d.SiparisId.Value }).ToList();
                    foreach (var s in irsSip)
                    {
                        // The raw order ids also go into siparisIdler, so these orders become
                        // nodes once they are resolved to headers.
                        IdEkle(siparisIdler, s.SiparisId);
                    }
                    // Maps raw order ids to header ids in one call. Ids that resolve to no header
                    // are left out of the map and are skipped by the TryGetValue check below.
                    Dictionary<int, int> orderDetailToHeader = SiparisBaslikIdMapGetir(db, irsSip.Select(s => s.SiparisId).Distinct().ToList());
                    foreach (var s in irsSip)
                    {
                        int siparisBaslikId;
                        if (orderDetailToHeader.TryGetValue(s.SiparisId, out siparisBaslikId) && siparisBaslikId > 0)
                        {
                            TeklifEkle(irsaliyeSiparisMap, s.IrsaliyeId, siparisBaslikId);
                        }
                    }
                }

                // Header-level id lists that decide which Siparis and Teklif nodes are created.
                // teklifBaslikIdler keeps growing in the steps below as more Teklif links are
                // found, so it must be complete before the Teklif nodes are queried.
                List<int> siparisBaslikIdler = SiparisBaslikIdleriniCoz(db, siparisIdler);
                List<int> teklifBaslikIdler = TeklifBaslikIdleriniCoz(db, teklifIdler);

                // Keyed by Siparis header id; each value lists Teklif header ids and later yields
                // TEKLIF to SIPARIS edges.
                Dictionary<int, List<int>> teklifSiparisMap = new Dictionary<int, List<int>>();
                // Keyed by irsaliye id, for Teklif links that have no resolvable order.
                Dictionary<int, List<int>> teklifIrsaliyeMap = new Dictionary<int, List<int>>();
                // Teklif header ids linked to an invoice line that has neither an order nor an
                // irsaliye; these later get direct TEKLIF to FATURA edges.
                List<int> bireyselTeklifIrsaliyeler = new List<int>();

                // Siparişe bağlı teklifler
                if (siparisBaslikIdler.Count > 0)
                {
                    // Header-level link: a Siparis row's own TeklifId, when positive, both adds
                    // the Teklif as a node and links it to that order.
                    List<Siparisler> siprs = db.Siparisler.Where(s => siparisBaslikIdler.Contains(s.SiparisId)).ToList();
                    foreach (var sp in siprs.Select(s => new { s.SiparisId, s.TeklifId }).ToList())
                    {
                        if (sp.TeklifId != null && sp.TeklifId.Value > 0)
                        {
                            IdEkle(teklifBaslikIdler, sp.TeklifId.Value);
                            TeklifEkle(teklifSiparisMap, sp.SiparisId, sp.TeklifId.Value);
                        }
                    }

                    // Sipariş detay -> teklif detay (bazı kayıtlarda sadece detay bağı var)
                    var spTkDet = db.SiparisDetaylari
                        .Where(d => d.SiparisId != null && siparisBaslikIdler.Contains(d.SiparisId.Value) && d.TeklifDetayId != null && d.TeklifDetayId.Value > 0)
                        .Select(d => new { SiparisId = d.SiparisId.Value, TeklifDetayId = d.TeklifDetayId.Value }).ToList();
                    // Detail-level links. Each order line's TeklifDetayId is mapped to its Teklif
                    // header through TeklifDetaylari, and ids with no header match are skipped by
                    // TryGetValue.
                    if (spTkDet.Count > 0)
                    {
                        List<int> detayIdler = spTkDet.Select(x => x.TeklifDetayId).Distinct().ToList();
                        Dictionary<int, int> detayTeklifMap = db.TeklifDetaylari
                            .Where(t => detayIdler.Contains(t.ID) && t.TeklifId != null && t.TeklifId.Value > 0)
                            .Select(t => new { t.ID, TeklifId = t.TeklifId.Value }).ToList().ToDictionary(x => x.ID, x => x.TeklifId);
                        foreach (var x in spTkDet)
                        {
                            int tkId;
                            if (detayTeklifMap.TryGetValue(x.TeklifDetayId, out tkId))
                            {
                                IdEkle(teklifBaslikIdler, tkId);
                                TeklifEkle(teklifSiparisMap, x.SiparisId, tkId);
                            }
                        }
                    }
                }

                // Raw-to-header maps for the invoice's own line ids, reused by the three loops
                // over detaylar below.
                Dictionary<int, int> siparisIdDetayMap = SiparisBaslikIdMapGetir(db, siparisIdler);
                Dictionary<int, int> teklifIdDetayMap = TeklifBaslikIdMapGetir(db, teklifIdler);

                // Tutar kırılımları: teklif üründen siparişe, siparişten irsaliyeye/faturaya
                Dictionary<int, decimal> siparisFaturaTutar = new Dictionary<int, decimal>();
                // Shipped amount per Siparis header, taken from irsaliye lines or, failing that,
                // from invoice lines.
                Dictionary<int, decimal> siparisIrsaliyeTutar = new Dictionary<int, decimal>();
                // Shipped amount per order and irsaliye pair, under a text key of the form header
                // id, colon, irsaliye id, such as "7:30".
                Dictionary<string, decimal> siparisIrsTutar = new Dictionary<string, decimal>();
                // Invoiced amount per irsaliye id, summed from the invoice lines that point at it.
                Dictionary<int, decimal> irsaliyeFaturaTutar = new Dictionary<int, decimal>();
                // Amount on each irsaliye's own lines that came from a resolved order.
                Dictionary<int, decimal> irsaliyeSiparisTutar = new Dictionary<int, decimal>();
                Dictionary<int, decimal> teklifFaturaTutar = new Dictionary<int, decimal>();

                // Each invoice line adds its GenelTutar to the order, irsaliye and Teklif it
                // resolves to. TutarEkle ignores id 0, so a line without a resolved order adds
                // nothing to siparisFaturaTutar. Example: a line with detail id 12 (header 7),
                // irsaliye 30 and 100, plus a line with header 7, irsaliye 31 and 50, give
                // siparisFaturaTutar[7] = 150, irsaliyeFaturaTutar[30] = 100 and [31] = 50.
                foreach (var d in detaylar)
                {
                    decimal tutar = d.GenelTutar ?? 0m;
                    int siparisBaslikId = 0;
                    int teklifBaslikId = 0;

                    if (d.SiparisId != null && d.SiparisId.Value > 0)
                    {
                        // When the raw id is missing from the map, TryGetValue sets
                        // siparisBaslikId to 0, which TutarEkle then ignores.
                        siparisIdDetayMap.TryGetValue(d.SiparisId.Value, out siparisBaslikId);
                    }
                    if (d.TeklifId != null && d.TeklifId.Value > 0)
                    {
                        teklifIdDetayMap.TryGetValue(d.TeklifId.Value, out teklifBaslikId);
                    }

                    // The irsaliye id is used as stored; it needs no header resolution.
                    int irsId = d.IrsaliyeId ?? 0;
                    TutarEkle(siparisFaturaTutar, siparisBaslikId, tutar);
                    TutarEkle(irsaliyeFaturaTutar, irsId, tutar);
                    TutarEkle(teklifFaturaTutar, teklifBaslikId, tutar);
                }

                // İrsaliye belgelerinin kendi kalemlerinden siparişten sevk edilen tutarlar
                if (irsaliyeIdler.Count > 0)
                {
                    // Rows whose BelgeId equals their IrsaliyeId are taken as the irsaliye
                    // document's own lines. Only lines whose SiparisId resolves to a header
                    // contribute; the others are skipped by the continue below.
                    var iskKalemler = db.BelgeDetaylari.Where(d =>
                        d.IrsaliyeId != null && irsaliyeIdler.Contains(d.IrsaliyeId.Value) && d.BelgeId == d.IrsaliyeId)
                        .Select(d => new { IrsaliyeId = d.IrsaliyeId.Value, d.SiparisId, d.GenelTutar }).ToList();
                    if (iskKalemler.Count > 0)
                    {
                        List<int> iskirsIdSip = iskKalemler.Where(s => s.SiparisId != null && s.SiparisId.Value > 0).Select(s => s.SiparisId.Value).Distinct().ToList();
                        Dictionary<int, int> iskToplamSipBaslik = SiparisBaslikIdMapGetir(db, iskirsIdSip);
                        foreach (var k in iskKalemler)
                        {
                            decimal kTutar = k.GenelTutar ?? 0m;
                            int kSip = 0;
                            if (k.SiparisId != null && k.SiparisId.Value > 0)
                            {
                                iskToplamSipBaslik.TryGetValue(k.SiparisId.Value, out kSip);
                            }
                            if (kSip <= 0)
                            {
                                continue;
                            }
                            TutarEkle(irsaliyeSiparisTutar, k.IrsaliyeId, kTutar);
                            TutarEkle(siparisIrsaliyeTutar, kSip, kTutar);
                            // Example: a line of irsaliye 30 from order header 7 for 80 adds 80 to
                            // irsaliyeSiparisTutar[30], to siparisIrsaliyeTutar[7] and to
                            // siparisIrsTutar["7:30"].
                            TutarEkle(siparisIrsTutar, kSip + ":" + k.IrsaliyeId.ToString(), kTutar);
                        }
                    }
                }

                // Sevk tutarı bulunamayan siparişler fatura kalemlerinden tamamlanır
                HashSet<int> sevkCozulenSiparisIdler = new HashSet<int>(siparisIrsaliyeTutar.Where(kv => kv.Value > 0.009m).Select(kv => kv.Key));

                // For each invoice line that has both a resolved order and an irsaliye: an order
                // missing from the set above gets the line amount added to its shipped total,
                // summed over all such lines. The pair key is set only when absent, so when
                // several invoice lines share one pair, only the first line's amount is stored.
                foreach (var d in detaylar)
                {
                    if (d.SiparisId.HasValue
                        && d.SiparisId.Value > 0
                        && d.IrsaliyeId.HasValue
                        && d.IrsaliyeId.Value > 0
                        && siparisIdDetayMap.TryGetValue(d.SiparisId.Value, out int kaydedilenSip)
                        && kaydedilenSip > 0)
                    {
                        string kaydedildiAnahtar = kaydedilenSip + ":" + d.IrsaliyeId.Value;

                        if (!sevkCozulenSiparisIdler.Contains(kaydedilenSip))
                        {
                            TutarEkle(siparisIrsaliyeTutar, kaydedilenSip, d.GenelTutar ?? 0m);
                        }

                        if (!siparisIrsTutar.ContainsKey(kaydedildiAnahtar))
                        {
                            TutarEkle(siparisIrsTutar, kaydedildiAnahtar, d.GenelTutar ?? 0m);
                        }
                    }
                }

                // Links each invoice line's Teklif header by preference: to the line's order, else
                // to its irsaliye, else straight to the invoice. Example: a line with a Teklif and
                // an irsaliye but no order goes into teklifIrsaliyeMap.
                foreach (var d in detaylar)
                {
                    int teklifId = 0;
                    if (d.TeklifId != null && d.TeklifId.Value > 0)
                    {
                        teklifIdDetayMap.TryGetValue(d.TeklifId.Value, out teklifId);
                    }

                    int siparisId = 0;
                    if (d.SiparisId != null && d.SiparisId.Value > 0)
                    {
                        siparisIdDetayMap.TryGetValue(d.SiparisId.Value, out siparisId);
                    }

                    int irsId = d.IrsaliyeId ?? 0;

                    if (teklifId > 0)
                    {
                        // Teklif headers are added even if no link is made, so each one found on
                        // an invoice line becomes a node.
                        IdEkle(teklifBaslikIdler, teklifId);
                        if (siparisId > 0)
                        {
                            TeklifEkle(teklifSiparisMap, siparisId, teklifId);
                        }
                        else if (irsId > 0)
                        {
                            TeklifEkle(teklifIrsaliyeMap, irsId, teklifId);
                        }
                        else
                        {
                            IdEkle(bireyselTeklifIrsaliyeler, teklifId);
                        }
                    }
                }

                // Teklif links carried on irsaliye lines, including those of other documents,
                // follow the same preference: an order when its id resolves to a header, otherwise
                // the irsaliye itself.
                if (irsaliyeIdler.Count > 0)
                {
                    var irsaliyeTeklifBaglari = db.BelgeDetaylari
                        .Where(d => d.IrsaliyeId != null && irsaliyeIdler.Contains(d.IrsaliyeId.Value) && d.TeklifId != null && d.TeklifId.Value > 0)
                        .Select(d => new { IrsaliyeId = d.IrsaliyeId.Value, d.SiparisId, TeklifId = d.TeklifId.Value }).ToList();
                    if (irsaliyeTeklifBaglari.Count > 0)
                    {
                        Dictionary<int, int> irsaliyeDetayTeklifBaslikMap = TeklifBaslikIdMapGetir(db, irsaliyeTeklifBaglari.Select(s => s.TeklifId).Distinct().ToList());
                        Dictionary<int, int> irsaliyeDetayToplamSipBaslikMap = SiparisBaslikIdMapGetir(db, irsaliyeTeklifBaglari.Where(s => s.SiparisId != null && s.SiparisId.Value > 0).Select(s => s.SiparisId.Value).Distinct().ToList());
                        foreach (var s in irsaliyeTeklifBaglari)
                        {
                            int teklifBaslikId;
                            // Lines whose TeklifId resolves to no header are skipped, so they add
                            // neither a node nor a link.
                            if (!irsaliyeDetayTeklifBaslikMap.TryGetValue(s.TeklifId, out teklifBaslikId) || teklifBaslikId <= 0)
                            {
                                continue;
                            }
                            IdEkle(teklifBaslikIdler, teklifBaslikId);
                            int siparisBaslikId = 0;
                            if (s.SiparisId != null && s.SiparisId.Value > 0)
                            {
                                irsaliyeDetayToplamSipBaslikMap.TryGetValue(s.SiparisId.Value, out siparisBaslikId);
                            }
                            if (siparisBaslikId > 0)
                            {
                                TeklifEkle(teklifSiparisMap, siparisBaslikId, teklifBaslikId);
                            }
                            else
                            {
                                TeklifEkle(teklifIrsaliyeMap, s.IrsaliyeId, teklifBaslikId);
                            }
                        }
                    }
                }

                // Faturaya düğüm ve bağlar
                FaturaAkisDugum faturaDugum = FaturaDugumuOlustur(fatura, model);
                model.Dugumler.Add(faturaDugum);

                // Teklif düğümleri
                if (teklifBaslikIdler.Count > 0)
                {
                    // Nodes are built only for ids that have a Teklifler row. An id without a row
                    // gets no node, and BagEkle then drops every edge that refers to it.
                    foreach (Teklifler t in db.Teklifler.Where(t => teklifBaslikIdler.Contains(t.TeklifId)).ToList())
                    {
                        model.Dugumler.Add(new FaturaAkisDugum
                        {
                            Id = "TEKLIF:" + t.TeklifId,
                            Asama = FaturaAkisAsama.Teklif,
                            Baslik = "Teklif",
                            No = t.No ?? "",
                            TurAdi = InvoiceFlowLabels.TeklifFisi_Turu_SozelGetir(t.Turu ?? (short)0),
                            BelgeTarihi = t.Tarih,
                            KayitZamani = t.EklemeZamani,
                            Tutar = t.GenelToplam ?? 0m,
                            AltSatir = KayitYazi(t.EklemeZamani, t.EkleyenKullaniciAdiSoyadi),
                            KaynakId = t.TeklifId,
                            KaynakTuru = t.Turu ?? (short)0,
                            Acilabilir = true,
                            EtkiSatirlari = EtkiSatirlariOlustur(TutarOku(teklifFaturaTutar, t.TeklifId), "Faturalanan")
                        });
                    }
                }

                // Sipariş düğümleri
                if (siparisBaslikIdler.Count > 0)
                {
                    // Siparis nodes show up to two impact rows: shipped, from
                    // siparisIrsaliyeTutar, and invoiced, from siparisFaturaTutar.
                    foreach (Siparisler s in db.Siparisler.Where(s => siparisBaslikIdler.Contains(s.SiparisId)).ToList())
                    {
                        model.Dugumler.Add(new FaturaAkisDugum
                        {
                            Id = "SIPARIS:" + s.SiparisId,
                            Asama = FaturaAkisAsama.Siparis,
                            Baslik = "Sipariş",
                            No = s.No ?? "",
                            TurAdi = InvoiceFlowLabels.SiparisFisi_Turu_SozelGetir(s.Turu ?? (short)0),
                            BelgeTarihi = s.Tarih,
                            KayitZamani = s.EklemeZamani,
                            Tutar = s.GenelToplam ?? 0m,
                            AltSatir = KayitYazi(s.EklemeZamani, s.EkleyenKullaniciAdiSoyadi),
                            KaynakId = s.SiparisId,
                            KaynakTuru = s.Turu ?? (short)0,
                            Acilabilir = true,
                            EtkiSatirlari = EtkiSatirlariOlustur(TutarOku(siparisIrsaliyeTutar, s.SiparisId), "Sevkedilen", TutarOku(siparisFaturaTutar, s.SiparisId), "Faturalanan")
                        });
                    }
                }

                // İrsaliye düğümleri
                if (irsaliyeIdler.Count > 0)
                {
                    // Irsaliye ids are first looked up in MalzemeFisleri; bulunanIrsaliye records
                    // which ids were found there.
                    List<MalzemeFisleri> irsaliyeler = db.MalzemeFisleri.Where(b => irsaliyeIdler.Contains(b.Id)).ToList();
                    HashSet<int> bulunanIrsaliye = new HashSet<int>(irsaliyeler.Select(i => i.Id));
                    foreach (MalzemeFisleri i in irsaliyeler)
                    {
                        model.Dugumler.Add(new FaturaAkisDugum
                        {
                            Id = "IRSALIYE:" + i.Id,
                            Asama = FaturaAkisAsama.Irsaliye,
                            Baslik = "İrsaliye",
                            No = i.No ?? "",
                            TurAdi = BelgeTurAdi(i.Turu),
                            BelgeTarihi = i.Tarih,
                            KayitZamani = i.EklemeZamani,
                            Tutar = i.GenelToplam ?? 0m,
                            AltSatir = KayitYazi(i.EklemeZamani, i.EkleyenKullaniciAdiSoyadi),
                            KaynakId = i.Id,
                            KaynakTuru = i.Turu ?? (short)0,
                            Acilabilir = true,
                            EtkiSatirlari = EtkiSatirlariOlustur(TutarOku(irsaliyeSiparisTutar, i.Id), "Siparişten", TutarOku(irsaliyeFaturaTutar, i.Id), "Faturalanan")
                        });
                    }

                    // Ids not found in MalzemeFisleri are looked up in Belgeler. These nodes carry
                    // HareketModul 3, the same module the invoice node uses, and show only the
                    // invoiced impact row.
                    List<int> eksikIrsaliye = irsaliyeIdler.Where(id => !bulunanIrsaliye.Contains(id)).ToList();
                    if (eksikIrsaliye.Count > 0)
                    {
                        foreach (Belgeler b in db.Belgeler.Where(b => eksikIrsaliye.Contains(b.BelgeId)).ToList())
                        {
                            model.Dugumler.Add(new FaturaAkisDugum
                            {
                                Id = "IRSALIYE:" + b.BelgeId,
                                Asama = FaturaAkisAsama.Irsaliye,
                                Baslik = "İrsaliye",
                                No = b.No ?? "",
                                TurAdi = BelgeTurAdi(b.Turu),
                                BelgeTarihi = b.Tarih,
                                KayitZamani = b.EklemeZamani,
                                Tutar = b.GenelToplam ?? 0m,
                                AltSatir = KayitYazi(b.EklemeZamani, b.EkleyenKullaniciAdiSoyadi),
                                KaynakId = b.BelgeId,
                                KaynakTuru = b.Turu ?? (short)0,
                                HareketModul = 3,
                                Acilabilir = true,
                                EtkiSatirlari = EtkiSatirlariOlustur(TutarOku(irsaliyeFaturaTutar, b.BelgeId), "Faturalanan")
                            });
                        }
                    }
                }

                // Bağlar: teklif -> sipariş / sipariş -> irsaliye / irsaliye -> fatura
                foreach (KeyValuePair<int, List<int>> kv in teklifSiparisMap)
                {
                    // Edges are added only now, once all Teklif, Siparis and irsaliye nodes exist.
                    // Each map key is the target and each list entry the source.
                    foreach (int tkId in kv.Value)
                    {
                        BagEkle(model, "TEKLIF:" + tkId, "SIPARIS:" + kv.Key, "tekliften", FaturaAkisBagTipi.TekliftenSiparis);
                    }
                }
                foreach (KeyValuePair<int, List<int>> kv in teklifIrsaliyeMap)
                {
                    foreach (int tkId in kv.Value)
                    {
                        BagEkle(model, "TEKLIF:" + tkId, "IRSALIYE:" + kv.Key, "tekliften", FaturaAkisBagTipi.TekliftenIrsaliye);
                    }
                }
                foreach (KeyValuePair<int, List<int>> kv in irsaliyeSiparisMap)
                {
                    foreach (int spId in kv.Value)
                    {
                        // Bağ etiketi siparişten bu irsaliyeye sevk edilen tutarı gösterir
                        decimal taneTutar = TutarOku(siparisIrsTutar, spId + ":" + kv.Key);
                        // The label shows the shipped amount for this exact order and irsaliye
                        // pair when it is above 0.009, formatted with tr-TR N2, so 1234.5 reads
                        // "sevkedilen 1.234,50". Otherwise the plain word "siparişten" is used.
                        string bgYol = taneTutar > 0.009m ? "sevkedilen " + taneTutar.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) : "siparişten";
                        BagEkle(model, "SIPARIS:" + spId, "IRSALIYE:" + kv.Key, bgYol, FaturaAkisBagTipi.SiparistenIrsaliye);
                    }
                }
                // Every irsaliye id gets an edge to the invoice, including those added only
                // through MalzemeFisleri. Ids without a node are dropped by BagEkle.
                foreach (int id in irsaliyeIdler)
                {
                    // İrsaliye->fatura bağında faturalanan pay yazılır
                    decimal isk = TutarOku(irsaliyeFaturaTutar, id);
                    // Example: irsaliyeFaturaTutar[30] = 100 gives the label "faturalanan 100,00".
                    // An irsaliye with no invoiced amount gets "irsaliyeden".
                    string key = isk > 0.009m ? "faturalanan " + isk.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) : "irsaliyeden";
                    BagEkle(model, "IRSALIYE:" + id, faturaDugum.Id, key, FaturaAkisBagTipi.IrsaliyedenFatura);
                }

                // Doğrudan siparişten gelen fatura satırları (irsaliye kalemi bulunamadıysa)
                List<int> direktSiparisHam = detaylar.Where(d => d.SiparisId.HasValue
                    && d.SiparisId.Value > 0
                    && (!(d.IrsaliyeId.HasValue) || !(d.IrsaliyeId.Value > 0))).Select(d => d.SiparisId.Value).Distinct().ToList();
                // The raw ids come from invoice lines that have an order but no positive irsaliye.
                // They are resolved to headers, and each header gets a SIPARIS to FATURA edge. The
                // amount in the label is the order's whole siparisFaturaTutar, which also includes
                // that order's lines that did go through an irsaliye.
                foreach (int kod in SiparisBaslikIdleriniCoz(db, direktSiparisHam))
                {
                    decimal kur = TutarOku(siparisFaturaTutar, kod);
                    string lat = kur > 0.009m ? "faturalanan " + kur.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) : "direkt sipariş";
                    BagEkle(model, "SIPARIS:" + kod, faturaDugum.Id, lat, FaturaAkisBagTipi.SiparistenFatura);
                }
                // Teklif headers collected in bireyselTeklifIrsaliyeler get a direct edge to the
                // invoice, labelled with their invoiced amount when it is above 0.009.
                foreach (int id in bireyselTeklifIrsaliyeler)
                {
                    decimal lng = TutarOku(teklifFaturaTutar, id);
                    string lot = lng > 0.009m ? "faturalanan " + lng.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) : "direkt teklif";
                    BagEkle(model, "TEKLIF:" + id, faturaDugum.Id, lot, FaturaAkisBagTipi.TekliftenFatura);
                }

                // These three steps run last and in this order. Each appends its nodes and links
                // them to the invoice node; CariVeOdemeDoldur also sets the model's payment totals
                // and status.
                CariVeOdemeDoldur(db, fatura, faturaDugum, model);
                MuhasebeDoldur(db, fatura, faturaDugum, model);
                IadeDoldur(db, fatura, faturaDugum, model);
            }

            // Reached both after a full build and after the early returns inside the using block.
            return model;
        }

        // ---------- Cari, peşin, ödeme ----------

        private static void CariVeOdemeDoldur(InvoiceFlowData erp, Belgeler fatura, FaturaAkisDugum faturaDugum, FaturaAkisSemasiModel model)
        {
            // Only cari movements whose HareketBelgeId is this invoice and whose HareketModul is 3
            // are used, in ascending ID.
            List<CariHareketleri> hareketler = erp.CariHareketleri
                .Where(h => h.HareketBelgeId == fatura.BelgeId && h.HareketModul == 3)
                .OrderBy(h => h.ID).ToList();

            // Running totals over all of the invoice's movements, passed to OdemeDurumuHesapla at
            // the end.
            decimal toplamAcik = 0m;
            decimal toplamHareket = 0m;

            // With no movements, a non-openable CARI:YOK placeholder is linked to the invoice.
            // Cash or bank payments are still added, and the status is computed from zero totals.
            if (hareketler.Count == 0)
            {
                model.Dugumler.Add(new FaturaAkisDugum
                {
                    Id = "CARI:YOK",
                    Asama = FaturaAkisAsama.CariHareket,
                    Baslik = "Cari hareket",
                    No = "-",
                    TurAdi = "Oluşmamış",
                    Tutar = 0m,
                    AltSatir = "Bu faturaya cari hareket yazılmamış.",
                    DurumYazi = "Yok",
                    Acilabilir = false
                });
                BagEkle(model, faturaDugum.Id, "CARI:YOK", "cari", FaturaAkisBagTipi.FaturadanCari);
                PesinOdemeEkle(erp, fatura, faturaDugum.Id, model);
                OdemeDurumuHesapla(model, 0m, 0m);
                return;
            }

            // Carinin tüm hareketleri FIFO kapama için gerektiğinde bir kez yüklenir
            List<CariHareketleri> cariGenelHareketler = null;
            // Each movement gets its own CARI node, closing nodes, an optional open-balance node
            // and its share of the totals.
            foreach (CariHareketleri hareket in hareketler)
            {
                // The amount is taken from Tutar, or from Borc plus Alacak when Tutar is null,
                // always as an absolute value. Example: Tutar null, Borc 0 and Alacak 500 give
                // 500; Tutar -500 also gives 500.
                decimal hareketTutar = Math.Abs(hareket.Tutar ?? ((hareket.Borc ?? 0m) + (hareket.Alacak ?? 0m)));
                string cariDugumId = "CARI:" + hareket.ID;
                decimal kapamaToplam = 0m;
                // Each entry holds the closing node id, the counterpart movement (which may be
                // null) and the closed amount. kapatilanHedefIdler keeps a counterpart from being
                // listed twice for this movement.
                List<System.Tuple<string, CariHareketleri, decimal>> kapatilanHareketler = new List<System.Tuple<string, CariHareketleri, decimal>>();
                HashSet<int> kapatilanHedefIdler = new HashSet<int>();

                // Explicit closing records in which this movement is either the debit or the
                // credit side.
                List<CariOzelHesap> ozelHesaplar = erp.CariOzelHesap
                    .Where(k => k.CariHareketBorcId == hareket.ID || k.CariHareketAlacakId == hareket.ID)
                    .ToList();

                foreach (CariOzelHesap ozel in ozelHesaplar)
                {
                    // The counterpart is the opposite side of the pair. Example: a record with
                    // debit id 10 and credit id 25, read for movement 10, gives counterpart 25. A
                    // missing side gives 0 and the record is skipped.
                    int karsiId = ozel.CariHareketBorcId == hareket.ID ? ozel.CariHareketAlacakId ?? 0 : ozel.CariHareketBorcId ?? 0;
                    if (karsiId <= 0)
                    {
                        continue;
                    }
                    // A counterpart that is not found stays null, but its amount still counts
                    // toward kapamaToplam; OdemeKapamaDugumuEkle handles the null.
                    CariHareketleri karsiHareket = erp.CariHareketleri.FirstOrDefault(h => h.ID == karsiId);
                    decimal oz = ozel.Tutar ?? 0m;
                    kapamaToplam += oz;
                    kapatilanHedefIdler.Add(karsiId);
                    kapatilanHareketler.Add(System.Tuple.Create("ODEME:" + ozel.Id, karsiHareket, oz));
                }

                // Özel hesap kaydı yoksa kapamalar carinin hareketleri üzerinden FIFO ile çözülür.
                if (ozelHesaplar.Count == 0 && fatura.CariId != null && fatura.CariId.Value > 0)
                {
                    // The cari's full history is loaded at most once per call, ordered by Tarih
                    // and then ID. That order is the FIFO order CariFifoKapamalariBul relies on,
                    // and the list is reused for every later movement of this invoice.
                    if (cariGenelHareketler == null)
                    {
                        int cariId = fatura.CariId.Value;
                        cariGenelHareketler = erp.CariHareketleri
                            .Where(h => h.CariId == cariId)
                            .OrderBy(h => h.Tarih).ThenBy(h => h.ID).ToList();
                    }

                    // FIFO results with no counterpart, with an amount of 0.009 or less, or with
                    // an already listed counterpart are ignored. Node ids use the form ODEME:H:
                    // plus the counterpart's id.
                    foreach (var fifo in CariFifoKapamalariBul(cariGenelHareketler, hareket.ID))
                    {
                        if (fifo.Karsi == null || fifo.Tutar <= 0.009m)
                        {
                            continue;
                        }
                        if (kapatilanHedefIdler.Contains(fifo.Karsi.ID))
                        {
                            continue;
                        }

                        kapamaToplam += fifo.Tutar;
                        kapatilanHedefIdler.Add(fifo.Karsi.ID);
                        kapatilanHareketler.Add(System.Tuple.Create("ODEME:H:" + fifo.Karsi.ID, fifo.Karsi, fifo.Tutar));
                    }
                }

                // When closings were found, the open amount is the movement amount minus their
                // sum, floored at zero; otherwise the stored open-amount fields decide. Example:
                // 1000 with 400 closed leaves 600, and 1000 with 1200 closed leaves 0.
                decimal acikTutar;
                if (kapamaToplam > 0.009m)
                {
                    acikTutar = Math.Max(0m, hareketTutar - kapamaToplam);
                }
                else
                {
                    acikTutar = AcikTutarGetir(hareket, hareketTutar);
                }

                toplamHareket += hareketTutar;
                toplamAcik += acikTutar;

                // Up to 0.009 open means closed. An open amount below the full amount by more than
                // 0.009 means a partial closing; otherwise the whole amount is open. Example: 600
                // of 1000 open gives "Parçalı kapama".
                string kapamaDurumu = acikTutar <= 0.009m
                    ? "Kapandı"
                    : acikTutar + 0.009m < hareketTutar ? "Parçalı kapama" : "Açık bakiye";

                model.Dugumler.Add(new FaturaAkisDugum
                {
                    Id = cariDugumId,
                    Asama = FaturaAkisAsama.CariHareket,
                    Baslik = "Cari hareket",
                    No = hareket.No ?? fatura.No ?? "",
                    TurAdi = CariHareketTurYazi(hareket),
                    BelgeTarihi = hareket.Tarih,
                    KayitZamani = hareket.KayitTarihi,
                    Tutar = hareketTutar,
                    AltSatir = "Açık: " + acikTutar.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + "  /  " + hareketTutar.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")),
                    DurumYazi = kapamaDurumu,
                    KaynakId = hareket.HareketBelgeId ?? fatura.BelgeId,
                    KaynakTuru = fatura.Turu ?? (short)0,
                    HareketModul = hareket.HareketModul ?? (short)3,
                    Acilabilir = true
                });

                BagEkle(model, faturaDugum.Id, cariDugumId, "cari hareket", FaturaAkisBagTipi.FaturadanCari);

                // The direction comes from this movement's own Alacak and Borc. It only chooses
                // payment or collection wording for the closing nodes' titles.
                bool faturaAlacakli = (hareket.Alacak ?? 0m) > (hareket.Borc ?? 0m);
                foreach (System.Tuple<string, CariHareketleri, decimal> kapanan in kapatilanHareketler)
                {
                    OdemeKapamaDugumuEkle(model, cariDugumId, kapanan.Item1, kapanan.Item2, kapanan.Item3, faturaAlacakli);
                }

                // Açık bakiye
                if (acikTutar > 0.009m)
                {
                    // The open-balance node uses the same threshold as the status text: "Kalan
                    // açık" when part is closed, "Tamamı açık" when nothing is.
                    string acikId = "ACIK:" + hareket.ID;
                    model.Dugumler.Add(new FaturaAkisDugum
                    {
                        Id = acikId,
                        Asama = FaturaAkisAsama.Odeme,
                        Baslik = "Açık bakiye",
                        No = "",
                        TurAdi = acikTutar + 0.009m < hareketTutar ? "Kalan açık" : "Tamamı açık",
                        Tutar = acikTutar,
                        AltSatir = "Henüz kapatılmamış tutar bekliyor.",
                        DurumYazi = "Açık",
                        KaynakId = hareket.ID,
                        Acilabilir = false
                    });
                    BagEkle(model, cariDugumId, acikId, "açık bekliyor", FaturaAkisBagTipi.CaridenAcikBakiye);
                }
            }

            // Cash and bank payments are added after the movements. The status then uses the
            // summed totals and, for zero totals, whether any payment node exists.
            PesinOdemeEkle(erp, fatura, faturaDugum.Id, model);
            OdemeDurumuHesapla(model, toplamHareket, toplamAcik);
        }

        /// <summary>
        /// Adds one closing node under a cari movement node, with a date and type line, a truncated
        /// description or a fixed text, and an edge labelled with the type and amount. A null
        /// counterpart gives a non-openable node with empty number, type and date.
        /// </summary>
        private static void OdemeKapamaDugumuEkle(
            FaturaAkisSemasiModel model,
            string cariDugumId,
            string odemeId,
            CariHareketleri karsi,
            decimal kapamaTutari,
            bool faturaAlacakli)
        {
            // CariHareketTurYazi returns an empty string for a null counterpart, so both kTip and
            // the date text are blank in that case.
            string kTip = CariHareketTurYazi(karsi);
            DateTime? kapamaTarihi = karsi == null ? null : karsi.Tarih;
            string kTarihMeta = kapamaTarihi.HasValue ? kapamaTarihi.Value.ToString("dd.MM.yyyy") : "";
            string kAciklamayi = karsi != null ? (karsi.Aciklama ?? "").Trim() : "";
            // Descriptions longer than 48 characters are cut to their first 48 characters followed
            // by an ellipsis; a 60-character text becomes 48 plus "…".
            if (kAciklamayi.Length > 48)
            {
                kAciklamayi = kAciklamayi.Substring(0, 48) + "…";
            }
            string kEk;
            // Sub-line precedence: date with type when both exist, else the description, else the
            // type alone, else the fixed closing text.
            if (!string.IsNullOrWhiteSpace(kTarihMeta) && !string.IsNullOrWhiteSpace(kTip))
            {
                kEk = kTarihMeta + "  ·  " + kTip;
            }
            else if (!string.IsNullOrWhiteSpace(kAciklamayi))
            {
                kEk = kAciklamayi;
            }
            else if (!string.IsNullOrWhiteSpace(kTip))
            {
                kEk = kTip;
            }
            else
            {
                kEk = "Özel hesap kapama";
            }
            // Example edge labels: a known type gives that type followed by "1.250,00"; an unknown
            // type gives "kapatıldı 1.250,00".
            string kTutarYolu = !string.IsNullOrWhiteSpace(kTip)
                ? (kTip + " " + kapamaTutari.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")))
                : ("kapatıldı " + kapamaTutari.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")));

            model.Dugumler.Add(new FaturaAkisDugum
            {
                Id = odemeId,
                Asama = FaturaAkisAsama.Odeme,
                Baslik = OdemeBaslik(karsi, faturaAlacakli),
                No = karsi == null ? "" : (karsi.No ?? ""),
                TurAdi = string.IsNullOrWhiteSpace(kTip) ? "Kapama" : kTip,
                BelgeTarihi = kapamaTarihi,
                KayitZamani = karsi == null ? (DateTime?)null : karsi.KayitTarihi,
                Tutar = kapamaTutari,
                AltSatir = kEk,
                DurumYazi = "Kapama",
                KaynakId = karsi == null ? 0 : (karsi.HareketBelgeId ?? karsi.ID),
                KaynakTuru = karsi == null ? (short)0 : (karsi.Turu ?? (short)0),
                HareketModul = karsi == null ? (short)0 : (karsi.HareketModul ?? (short)0),
                Acilabilir = karsi != null
            });
            BagEkle(model, cariDugumId, odemeId, kTutarYolu, FaturaAkisBagTipi.CaridenOdeme);
        }

        /*
         * Özel hesap eşleşmesi olmadığında carinin hareketleri sırayla FIFO eşlenir:
         * her borç en eski açık alacağı, her alacak en eski açık borcu kapatır;
         * kalan tutar daha sonra gelen hareketlerle kapanmaya devam eder.
         */
        private class CariFifoAcikSatir
        {
            public int Id	{ get;set; }
            /// <summary>
            /// Amount of this movement not yet matched. It is reduced in place as later movements
            /// consume it, and entries at 0.009 or less are passed over.
            /// </summary>
            public decimal Kalan	{ get;set; }
            public CariHareketleri Hareket	{ get;set; }
        }
        /// <summary>
        /// One counterpart of the target movement, with the total amount matched between them.
        /// </summary>
        private class CariFifoKapama
        {
            public CariHareketleri Karsi	{ get;set; }
            public decimal Tutar	{ get;set; }
        }
        /// <summary>
        /// Replays the cari's whole history in the given order: each debit consumes the oldest open
        /// credits, and each credit the oldest open debits. Pairs not involving hedefId are still
        /// matched because they use up balances, but only pairs involving hedefId are returned.
        /// Example: debit 1 of 100, credit 2 of 60, credit 3 of 50. Credit 2 takes 60 of debit 1,
        /// credit 3 takes the remaining 40, and 10 of credit 3 stays open. For hedefId 1 the result
        /// is counterpart 2 with 60 and counterpart 3 with 40.
        /// </summary>
        private static List<CariFifoKapama> CariFifoKapamalariBul(List<CariHareketleri> hareketler, int hedefId)
        {
            List<CariFifoKapama> sonuc = new List<CariFifoKapama>();
            // Null or empty input, or a non-positive target, gives an empty list.
            if (hareketler == null || hareketler.Count == 0 || hedefId <= 0)
            {
                return sonuc;
            }

            List<CariFifoAcikSatir> acikBorclar = new List<CariFifoAcikSatir>();
            List<CariFifoAcikSatir> acikAlacaklar = new List<CariFifoAcikSatir>();

            foreach (CariHareketleri hareket in hareketler)
            {
                decimal borc;
                decimal alacak;
                // Splits the movement into debit and credit parts, falling back to Tutar when both
                // are near zero.
                HareketYonTutar(hareket, out borc, out alacak);

                if (borc > 0.009m)
                {
                    decimal kalanBorc = borc;
                    // Open lists are kept in insertion order, which follows the input order, so
                    // the oldest open entry is consumed first.
                    foreach (CariFifoAcikSatir alacakSatiri in acikAlacaklar)
                    {
                        if (kalanBorc <= 0.009m)
                        {
                            break;
                        }
                        if (alacakSatiri.Kalan <= 0.009m)
                        {
                            continue;
                        }
                        decimal oz = Math.Min(kalanBorc, alacakSatiri.Kalan);
                        alacakSatiri.Kalan -= oz;
                        kalanBorc -= oz;
                        FifoKapamaEkle(sonuc, hedefId, hareket, alacakSatiri.Hareket, oz);
                    }
                    // Only a remainder above 0.009 is queued as an open debit.
                    if (kalanBorc > 0.009m)
                    {
                        acikBorclar.Add(new CariFifoAcikSatir { Id = hareket.ID, Kalan = kalanBorc, Hareket = hareket });
                    }
                }

                // The credit side runs after the debit side. A movement with both parts can match
                // its own just-queued debit; FifoKapamaEkle drops such self pairs.
                if (alacak > 0.009m)
                {
                    decimal kalanAlacak = alacak;
                    foreach (CariFifoAcikSatir borcSatiri in acikBorclar)
                    {
                        if (kalanAlacak <= 0.009m)
                        {
                            break;
                        }
                        if (borcSatiri.Kalan <= 0.009m)
                        {
                            continue;
                        }
                        decimal oz = Math.Min(kalanAlacak, borcSatiri.Kalan);
                        borcSatiri.Kalan -= oz;
                        kalanAlacak -= oz;
                        FifoKapamaEkle(sonuc, hedefId, hareket, borcSatiri.Hareket, oz);
                    }
                    if (kalanAlacak > 0.009m)
                    {
                        acikAlacaklar.Add(new CariFifoAcikSatir { Id = hareket.ID, Kalan = kalanAlacak, Hareket = hareket });
                    }
                }
            }

            return sonuc;
        }

        /// <summary>
        /// Records one matched pair only when one side is the target and the amount exceeds 0.009,
        /// storing the other side as the counterpart. Repeat matches with the same counterpart are
        /// summed. Example: two matches of 30 and 20 with movement 9 give one entry of 50.
        /// </summary>
        private static void FifoKapamaEkle(List<CariFifoKapama> sonuc, int hedefId, CariHareketleri a, CariHareketleri b, decimal tutar)
        {
            if (tutar <= 0.009m || a == null || b == null)
            {
                return;
            }

            CariHareketleri karsi;
            {
                if (a.ID == hedefId)
                {
                    karsi = b;
                }
                else if (b.ID == hedefId)
                {
                    karsi = a;
                }
                else
                {
                    return;
                }
            }

            // When both sides are the target, which happens when a movement matches its own
            // leftover, the pair is not recorded.
            if (karsi.ID == hedefId)
            {
                return;
            }

            CariFifoKapama mevcut = sonuc.FirstOrDefault(x => x.Karsi != null && x.Karsi.ID == karsi.ID);
            if (mevcut != null)
            {
                mevcut.Tutar += tutar;
                return;
            }

            sonuc.Add(new CariFifoKapama { Karsi = karsi, Tutar = tutar });
        }

        /// <summary>
        /// Absolute Borc and Alacak are used when either is above 0.009. Otherwise Tutar is used: a
        /// negative GirisCikisKodu makes it a debit, and any other value, or null, makes it a
        /// credit. Example: Borc and Alacak null, Tutar 300 and GirisCikisKodu -1 give borc 300.
        /// </summary>
        private static void HareketYonTutar(CariHareketleri h, out decimal borc, out decimal alacak)
        {
            borc = Math.Abs(h.Borc ?? 0m);
            alacak = Math.Abs(h.Alacak ?? 0m);
            if (borc > 0.009m || alacak > 0.009m)
            {
                return;
            }
            decimal t = Math.Abs(h.Tutar ?? 0m);
            if (t <= 0.009m) { return; }
            if (h.GirisCikisKodu != null && h.GirisCikisKodu.Value < 0)
            {
                borc = t;
            }
            else
            {
                alacak = t;
            }
        }

        /// <summary>
        /// Tries the cari-movement label for Turu first. If that is blank, bank-module movements
        /// use the bank label and cash-module movements the cash label; other modules give an empty
        /// string.
        /// </summary>
        private static string CariHareketTurYazi(CariHareketleri hareket)
        {
            if (hareket == null)
            {
                return "";
            }

            string z = InvoiceFlowLabels.CariHareketleri_Turu_SozelGetir(hareket.Turu);
            if (!string.IsNullOrWhiteSpace(z))
            {
                return z;
            }

            short modul = hareket.HareketModul ?? (short)0;
            short tur = hareket.Turu ?? (short)0;
            if (modul == 7)
            {
                // A type of 70 or more is reduced by 70 before the bank label lookup, so 72 is
                // looked up as 2.
                z = InvoiceFlowLabels.BankaFisi_Turu_SozelGetir(tur >= (short)70 ? (short)(tur - (short)70) : tur);
            }
            else if (modul == 4)
            {
                z = InvoiceFlowLabels.KasaFisi_Turu_SozelGetir(tur);
            }
            return z ?? "";
        }

        /// <summary>
        /// Adds at most one cash node and one bank node, each only when its flag is true and its id
        /// is positive, and skips a node whose id is already in the model. Both are linked straight
        /// from the invoice node.
        /// </summary>
        private static void PesinOdemeEkle(InvoiceFlowData erp, Belgeler fatura, string faturaDugumId, FaturaAkisSemasiModel model)
        {
            if ((fatura.Pesin ?? false) && fatura.KasaHareketId != null && fatura.KasaHareketId.Value > 0)
            {
                KasaFisi kasa = erp.KasaFisleri.FirstOrDefault(k => k.ID == fatura.KasaHareketId.Value);
                if (kasa != null && !model.Dugumler.Any(d => d.Id == "KASA:" + kasa.ID))
                {
                    // The wording follows the invoice type through FaturaAlacakliMi, not the
                    // direction of the cari movement.
                    bool alacakli = FaturaAlacakliMi(fatura);
                    model.Dugumler.Add(new FaturaAkisDugum
                    {
                        Id = "KASA:" + kasa.ID,
                        Asama = FaturaAkisAsama.Odeme,
                        Baslik = alacakli ? "Peşin kasa ödemesi" : "Peşin kasa tahsilatı",
                        No = kasa.No ?? "",
                        TurAdi = InvoiceFlowLabels.KasaFisi_Turu_SozelGetir(kasa.Turu ?? (short)0),
                        BelgeTarihi = kasa.Tarih,
                        KayitZamani = kasa.EklemeZamani,
                        Tutar = kasa.Toplam ?? 0m,
                        AltSatir = (kasa.Aciklama ?? "").Trim(),
                        DurumYazi = "Peşin",
                        KaynakId = kasa.ID,
                        KaynakTuru = kasa.Turu ?? (short)0,
                        HareketModul = 4,
                        Acilabilir = true
                    });
                    BagEkle(model, faturaDugumId, "KASA:" + kasa.ID, "peşin kasa", FaturaAkisBagTipi.CaridenOdeme);
                }
            }

            // The bank node has no record time, and its amount comes from the bank fis's Tutar.
            if ((fatura.Banka ?? false) && fatura.BankaFisId != null && fatura.BankaFisId.Value > 0)
            {
                BankaFisleri banka = erp.BankaFisleri.FirstOrDefault(b => b.ID == fatura.BankaFisId.Value);
                if (banka != null && !model.Dugumler.Any(d => d.Id == "BANKA:" + banka.ID))
                {
                    bool alacakli = FaturaAlacakliMi(fatura);
                    model.Dugumler.Add(new FaturaAkisDugum
                    {
                        Id = "BANKA:" + banka.ID,
                        Asama = FaturaAkisAsama.Odeme,
                        Baslik = alacakli ? "Banka ödemesi" : "Banka tahsilatı",
                        No = banka.No ?? "",
                        TurAdi = InvoiceFlowLabels.BankaFisi_Turu_SozelGetir(banka.Turu ?? (short)0),
                        BelgeTarihi = banka.Tarih,
                        Tutar = banka.Tutar ?? 0m,
                        AltSatir = (banka.Aciklama ?? "").Trim(),
                        DurumYazi = "Banka",
                        KaynakId = banka.ID,
                        KaynakTuru = banka.Turu ?? (short)0,
                        HareketModul = 7,
                        Acilabilir = true
                    });
                    BagEkle(model, faturaDugumId, "BANKA:" + banka.ID, "banka", FaturaAkisBagTipi.CaridenOdeme);
                }
            }
        }

        /// <summary>
        /// Adds exactly one accounting node: the voucher when one is found, otherwise the
        /// MUHASEBE:YOK placeholder. Either way it is linked from the invoice.
        /// </summary>
        private static void MuhasebeDoldur(InvoiceFlowData erp, Belgeler fatura, FaturaAkisDugum faturaDugum, FaturaAkisSemasiModel model)
        {
            int fisId = fatura.MuhasebeFisId ?? 0;
            // The fallback search runs only when the invoice has no voucher id but is flagged as
            // posted. It takes the first matching detail row's FisId, or 0 when none exists.
            if (fisId <= 0 && (fatura.Muhasebelesti ?? false))
            {
                // Fatura tablosunda fiş bağı boş kalmışsa fiş detaylarında belge referansıyla aranır.
                fisId = erp.MuhasebeFisDetaylari
                    .Where(d => d.KaynakBelgeReferans == fatura.BelgeId && d.KaynakBelgeTuru == (short)3 && d.FisId != null && d.FisId.Value > 0)
                    .Select(d => d.FisId)
                    .FirstOrDefault() ?? 0;
            }

            MuhasebeFisleri fis = fisId > 0 ? erp.MuhasebeFisleri.FirstOrDefault(f => f.Id == fisId) : null;
            if (fis != null)
            {
                string fisBaslik = InvoiceFlowLabels.MuhasebeFisi_Turu_SozelGetir(fis.Turu ?? (short)0);
                if (string.IsNullOrWhiteSpace(fisBaslik))
                {
                    fisBaslik = "Muhasebe fişi";
                }
                string fisMeta = "";
                // Example meta text: "Yevmiye 15" followed by a separator and the user name, or
                // just one of the two when the other is missing.
                if (fis.YevmiyeNo != null && fis.YevmiyeNo.Value > 0)
                {
                    fisMeta = "Yevmiye " + fis.YevmiyeNo.Value.ToString();
                }
                if (!string.IsNullOrWhiteSpace(fis.EkleyenKullaniciAdiSoyadi))
                {
                    fisMeta = string.IsNullOrEmpty(fisMeta) ? fis.EkleyenKullaniciAdiSoyadi : fisMeta + "  ·  " + fis.EkleyenKullaniciAdiSoyadi;
                }
                model.Dugumler.Add(new FaturaAkisDugum
                {
                    Id = "MUHASEBE:" + fis.Id,
                    Asama = FaturaAkisAsama.Muhasebe,
                    Baslik = "Muhasebe",
                    No = fis.No ?? "",
                    TurAdi = fisBaslik,
                    BelgeTarihi = fis.Tarih,
                    KayitZamani = fis.EklemeZamani ?? fis.KayitTarihi,
                    Tutar = fis.Tutar ?? (fatura.GenelToplam ?? 0m),
                    AltSatir = string.IsNullOrWhiteSpace(fisMeta) ? "Muhasebe kaydı oluşmuş." : fisMeta,
                    DurumYazi = "Edildi",
                    KaynakId = fis.Id,
                    KaynakTuru = fis.Turu ?? (short)0,
                    Acilabilir = true
                });
                BagEkle(model, faturaDugum.Id, "MUHASEBE:" + fis.Id, "muhasebeleşti", FaturaAkisBagTipi.FaturadanMuhasebe);
            }
            else
            {
                // The placeholder wording separates an invoice flagged as posted but without a
                // voucher from one not yet posted.
                bool muhasebelesti = fatura.Muhasebelesti ?? false;
                model.Dugumler.Add(new FaturaAkisDugum
                {
                    Id = "MUHASEBE:YOK",
                    Asama = FaturaAkisAsama.Muhasebe,
                    Baslik = "Muhasebe",
                    No = "-",
                    TurAdi = muhasebelesti ? "Fiş bağlanmamış" : "Bekliyor",
                    Tutar = 0m,
                    AltSatir = muhasebelesti ? "Muhasebeleşti işaretli, fiş kaydı bulunamadı." : "Bu fatura henüz muhasebeleşmemiş.",
                    DurumYazi = muhasebelesti ? "Fişsiz" : "Edilmedi",
                    Acilabilir = false
                });
                BagEkle(model, faturaDugum.Id, "MUHASEBE:YOK", muhasebelesti ? "fişsiz" : "muhasebeleşmedi", FaturaAkisBagTipi.FaturadanMuhasebe);
            }
        }

        // ---------- İade ----------

        private static void IadeDoldur(InvoiceFlowData erp, Belgeler fatura, FaturaAkisDugum faturaDugum, FaturaAkisSemasiModel model)
        {
            // Works in two directions. A return invoice gets its product lines and a link from its
            // source invoice, and any invoice gets links to the returns that point at it.
            short ftur = fatura.Turu ?? (short)0;

            // Types 3 and 6 are the ones FaturaDugumuOlustur tags as returns. Only these load
            // product lines onto the invoice node and look up a source invoice.
            if (ftur == (short)3 || ftur == (short)6)
            {
                faturaDugum.UrunSatirlari = IadeUrunSatirlariGetir(erp, fatura.BelgeId);

                Belgeler kaynak = KaynakFaturaBul(erp, fatura);
                if (kaynak != null && !model.Dugumler.Any(d => d.Id == "KAYNAK:" + kaynak.BelgeId))
                {
                    model.Dugumler.Add(new FaturaAkisDugum
                    {
                        Id = "KAYNAK:" + kaynak.BelgeId,
                        Asama = FaturaAkisAsama.KaynakFatura,
                        Baslik = "Kaynak fatura",
                        No = kaynak.No ?? "",
                        TurAdi = BelgeTurAdi(kaynak.Turu),
                        BelgeTarihi = kaynak.Tarih,
                        KayitZamani = kaynak.EklemeZamani,
                        Tutar = kaynak.GenelToplam ?? 0m,
                        AltSatir = "Bu iadenin bağlandığı fatura.",
                        DurumYazi = kaynak.Durumu != null && (int)kaynak.Durumu.Value == 1 ? "İptal" : "Kaynak",
                        KaynakId = kaynak.BelgeId,
                        KaynakTuru = kaynak.Turu ?? (short)0,
                        HareketModul = 3,
                        Acilabilir = true
                    });
                    // The edge runs from the source invoice to this return, so the source appears
                    // upstream of it.
                    BagEkle(model, "KAYNAK:" + kaynak.BelgeId, faturaDugum.Id, "iade edilen", FaturaAkisBagTipi.KaynakFaturadanIade);
                }
            }

            // Returns already in the model are skipped, so each return node is added once.
            foreach (Belgeler iade in IadeFaturalariniBul(erp, fatura))
            {
                string iadeId = "IADE:" + iade.BelgeId;
                if (model.Dugumler.Any(d => d.Id == iadeId))
                {
                    continue;
                }

                List<string> urunSatirlari = IadeUrunSatirlariGetir(erp, iade.BelgeId);
                // The sub-line shows posting state and adds a note when the return has no usable
                // product lines.
                string durum = (iade.Muhasebelesti ?? false) ? "Muhasebeleşti" : "Muhasebeleşmedi";
                decimal tutar = iade.GenelToplam ?? 0m;

                model.Dugumler.Add(new FaturaAkisDugum
                {
                    Id = iadeId,
                    Asama = FaturaAkisAsama.Iade,
                    Baslik = "İade faturası",
                    No = iade.No ?? "",
                    TurAdi = BelgeTurAdi(iade.Turu),
                    BelgeTarihi = iade.Tarih,
                    KayitZamani = iade.EklemeZamani,
                    Tutar = tutar,
                    AltSatir = urunSatirlari.Count == 0 ? durum + "  ·  İade kalemi yok." : durum,
                    DurumYazi = iade.Durumu != null && (int)iade.Durumu.Value == 1 ? "İptal" : "İade",
                    KaynakId = iade.BelgeId,
                    KaynakTuru = iade.Turu ?? (short)0,
                    HareketModul = 3,
                    Acilabilir = true,
                    UrunSatirlari = urunSatirlari
                });

                // Example: a return of 250 gives the label "iade 250,00"; a zero total gives just
                // "iade".
                string bagEtiket = tutar > 0.009m ? "iade " + tutar.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) : "iade";
                BagEkle(model, faturaDugum.Id, iadeId, bagEtiket, FaturaAkisBagTipi.FaturadanIade);
            }
        }

        /// <summary>
        /// Finds returns whose IadeFaturaNo equals this invoice's number. Types 7 to 10 look for
        /// type 3 returns, and types 1, 2, 4 and 5 for type 6; any other type returns an empty
        /// list. Each later narrowing step applies only when it leaves at least one candidate.
        /// </summary>
        private static List<Belgeler> IadeFaturalariniBul(InvoiceFlowData erp, Belgeler fatura)
        {
            List<Belgeler> sonuc = new List<Belgeler>();
            // A blank invoice number gives an empty list before any query.
            string no = (fatura.No ?? "").Trim();
            if (no.Length == 0)
            {
                return sonuc;
            }

            short ftur = fatura.Turu ?? (short)0;
            short iadeTuru;
            if (ftur == (short)7 || ftur == (short)8 || ftur == (short)9 || ftur == (short)10)
            {
                iadeTuru = (short)3;
            }
            else if (ftur == (short)1 || ftur == (short)2 || ftur == (short)4 || ftur == (short)5)
            {
                iadeTuru = (short)6;
            }
            else
            {
                return sonuc;
            }

            // Both the trimmed and the raw number are compared, so stored values with or without
            // surrounding spaces match.
            string hamNo = fatura.No ?? "";
            IQueryable<Belgeler> sorgu = erp.Belgeler
                .Where(b => b.BelgeId != fatura.BelgeId
                    && b.Turu == iadeTuru
                    && b.IadeFaturaNo != null
                    && (b.IadeFaturaNo == no || b.IadeFaturaNo == hamNo));

            // Candidates with the same SirketKodu or with none are kept; the filter applies only
            // when the invoice has a SirketKodu.
            if (!string.IsNullOrEmpty(fatura.SirketKodu))
            {
                string sirket = fatura.SirketKodu;
                sorgu = sorgu.Where(b => b.SirketKodu == sirket || b.SirketKodu == null);
            }

            List<Belgeler> adaylar = sorgu.ToList();

            // When nothing matched, the same cari's returns are loaded and compared in memory,
            // trimmed and ignoring case.
            if (adaylar.Count == 0 && fatura.CariId != null && fatura.CariId.Value > 0)
            {
                int cariId = fatura.CariId.Value;
                List<Belgeler> cariAdaylar = erp.Belgeler.Where(b => b.CariId == cariId && b.Turu == iadeTuru && b.IadeFaturaNo != null && b.IadeFaturaNo != "" && b.BelgeId != fatura.BelgeId).ToList();
                adaylar = cariAdaylar.Where(b => string.Equals((b.IadeFaturaNo ?? "").Trim(), no, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            // Candidates with no cari, or the invoice's cari, are preferred, but only when at
            // least one such candidate exists.
            if (fatura.CariId != null && fatura.CariId.Value > 0)
            {
                int cariId = fatura.CariId.Value;
                List<Belgeler> ayniCari = adaylar.Where(b => !b.CariId.HasValue || b.CariId.Value == cariId).ToList();
                if (ayniCari.Count > 0)
                {
                    adaylar = ayniCari;
                }
            }

            // Candidates whose IadeFaturaTarihi is missing or falls on the invoice's day are
            // preferred, under the same non-empty rule.
            if (fatura.Tarih.HasValue)
            {
                DateTime gun = fatura.Tarih.Value.Date;
                List<Belgeler> ayniGun = adaylar.Where(b => !b.IadeFaturaTarihi.HasValue || b.IadeFaturaTarihi.Value.Date == gun).ToList();
                if (ayniGun.Count > 0)
                {
                    adaylar = ayniGun;
                }
            }

            // Results are ordered by date and then id, giving a stable node order.
            return adaylar.OrderBy(b => b.Tarih).ThenBy(b => b.BelgeId).ToList();
        }

        /// <summary>
        /// Finds the invoice a return points at through its IadeFaturaNo. Type 6 returns search
        /// types 1, 2, 4 and 5, and any other type searches types 7 to 10. Among the candidates
        /// left after narrowing, the one with the highest BelgeId is returned, or null.
        /// </summary>
        private static Belgeler KaynakFaturaBul(InvoiceFlowData erp, Belgeler iade)
        {
            // A blank IadeFaturaNo gives null before any query.
            string no = (iade.IadeFaturaNo ?? "").Trim();
            if (no.Length == 0)
            {
                return null;
            }

            short iadeTuru = iade.Turu ?? (short)0;
            string hamNo = iade.IadeFaturaNo ?? "";
            IQueryable<Belgeler> sorgu = erp.Belgeler.Where(b =>
                b.BelgeId != iade.BelgeId && b.No != null && (b.No == no || b.No == hamNo));
            if (iadeTuru == (short)6)
            {
                sorgu = sorgu.Where(b => b.Turu == (short)1 || b.Turu == (short)2 || b.Turu == (short)4 || b.Turu == (short)5);
            }
            else
            {
                sorgu = sorgu.Where(b => b.Turu == (short)7 || b.Turu == (short)8 || b.Turu == (short)9 || b.Turu == (short)10);
            }

            if (!string.IsNullOrEmpty(iade.SirketKodu))
            {
                string sirket = iade.SirketKodu;
                sorgu = sorgu.Where(b => b.SirketKodu == sirket || b.SirketKodu == null);
            }

            List<Belgeler> adaylar = sorgu.ToList();

            if (adaylar.Count == 0 && iade.CariId != null && iade.CariId.Value > 0)
            {
                int cariId = iade.CariId.Value;
                IQueryable<Belgeler> cariSorgu = erp.Belgeler.Where(b => b.CariId == cariId && b.No != null && b.BelgeId != iade.BelgeId);
                if (iadeTuru == (short)6)
                {
                    cariSorgu = cariSorgu.Where(b => b.Turu == (short)1 || b.Turu == (short)2 || b.Turu == (short)4 || b.Turu == (short)5);
                }
                else
                {
                    cariSorgu = cariSorgu.Where(b => b.Turu == (short)7 || b.Turu == (short)8 || b.Turu == (short)9 || b.Turu == (short)10);
                }

                List<Belgeler> cariListe = cariSorgu.ToList();
                adaylar = cariListe.Where(b => string.Equals((b.No ?? "").Trim(), no, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            // Unlike IadeFaturalariniBul, a candidate must carry exactly the return's cari, so
            // candidates with no cari are not preferred here.
            if (iade.CariId != null && iade.CariId.Value > 0)
            {
                int cariId = iade.CariId.Value;
                List<Belgeler> ayniCari = adaylar.Where(b => b.CariId == cariId).ToList();
                if (ayniCari.Count > 0)
                {
                    adaylar = ayniCari;
                }
            }

            // The candidate's own Tarih must fall on the return's IadeFaturaTarihi day; candidates
            // without a Tarih are not preferred.
            if (iade.IadeFaturaTarihi.HasValue)
            {
                DateTime gun = iade.IadeFaturaTarihi.Value.Date;
                List<Belgeler> ayniGun = adaylar.Where(b => b.Tarih.HasValue && b.Tarih.Value.Date == gun).ToList();
                if (ayniGun.Count > 0)
                {
                    adaylar = ayniGun;
                }
            }

            return adaylar.OrderByDescending(b => b.BelgeId).FirstOrDefault();
        }

        /// <summary>
        /// Builds one text line per document line, in ID order, for display on a return node.
        /// Example: "KOD  Ad   ·   5,00 AD   ·   120,00". Lines with neither a material code nor
        /// any name are left out.
        /// </summary>
        private static List<string> IadeUrunSatirlariGetir(InvoiceFlowData erp, int belgeId)
        {
            List<string> satirlar = new List<string>();
            List<BelgeDetaylari> detaylar = erp.BelgeDetaylari.Where(d => d.BelgeId == belgeId).OrderBy(d => d.ID).ToList();
            List<int> malzemeIdler = detaylar.Where(d => d.MalzemeId.HasValue && d.MalzemeId.Value > 0).Select(d => d.MalzemeId.Value).Distinct().ToList();
            Dictionary<int, Malzeme> malzemeler = new Dictionary<int, Malzeme>();
            if (malzemeIdler.Count > 0)
            {
                // All referenced materials are loaded in one query and indexed by id.
                foreach (Malzeme m in erp.Malzemeler.Where(m => malzemeIdler.Contains(m.MalzemeId)))
                {
                    malzemeler[m.MalzemeId] = m;
                }
            }

            foreach (BelgeDetaylari d in detaylar)
            {
                string kod = "";
                string ad = "";
                Malzeme m;
                if (d.MalzemeId.HasValue && malzemeler.TryGetValue(d.MalzemeId.Value, out m))
                {
                    kod = (m.Kodu ?? "").Trim();
                    ad = (m.Adi ?? "").Trim();
                }
                // The name falls back from the material name to Aciklama and then to
                // DetayAciklama.
                if (string.IsNullOrWhiteSpace(ad))
                {
                    ad = (d.Aciklama ?? "").Trim();
                }
                if (string.IsNullOrWhiteSpace(ad))
                {
                    ad = (d.DetayAciklama ?? "").Trim();
                }
                if (string.IsNullOrWhiteSpace(kod) && string.IsNullOrWhiteSpace(ad))
                {
                    continue;
                }

                // Quantity falls back from Miktar to AnaMiktari and then to zero; the unit is
                // appended only when present.
                decimal miktar = d.Miktar ?? d.AnaMiktari ?? 0m;
                string birim = (d.Brm ?? "").Trim();
                decimal tutar = d.GenelTutar ?? 0m;
                string solMetin = string.IsNullOrWhiteSpace(kod) ? ad : kod + "  " + ad;
                string miktarMetni = miktar.ToString("N2", CultureInfo.GetCultureInfo("tr-TR"));
                if (!string.IsNullOrWhiteSpace(birim))
                {
                    miktarMetni = miktarMetni + " " + birim;
                }
                satirlar.Add(solMetin + "   ·   " + miktarMetni + "   ·   " + tutar.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")));
            }

            return satirlar;
        }

        // ---------- Bilgi metinleri ----------

        private static FaturaAkisDugum FaturaDugumuOlustur(Belgeler fatura, FaturaAkisSemasiModel model)
        {
            // Tags come from cancel state, cash and bank flags, the irsaliye flag and return type,
            // joined with " · ". With no tags the node reads "Merkez belge".
            List<string> etiketler = new List<string>();
            if (fatura.Durumu != null && (int)fatura.Durumu.Value == 1)
            {
                etiketler.Add("İptal");
            }
            if (fatura.Pesin ?? false)
            {
                etiketler.Add("Peşin");
            }
            if (fatura.Banka ?? false)
            {
                etiketler.Add("Banka");
            }
            if (fatura.IrsaliyeYerineGecer ?? false)
            {
                etiketler.Add("İrsaliye yerine geçer");
            }
            if (fatura.Turu == (short)3 || fatura.Turu == (short)6)
            {
                etiketler.Add("İade");
            }

            return new FaturaAkisDugum
            {
                Id = "FATURA:" + fatura.BelgeId,
                Asama = FaturaAkisAsama.Fatura,
                Baslik = "Fatura",
                No = fatura.No ?? "",
                TurAdi = model.FaturaTurAdi,
                BelgeTarihi = fatura.Tarih,
                KayitZamani = fatura.EklemeZamani,
                Tutar = fatura.GenelToplam ?? 0m,
                AltSatir = string.IsNullOrWhiteSpace(model.CariAdi) ? KayitYazi(fatura.EklemeZamani, fatura.EkleyenKullaniciAdiSoyadi) : (model.CariKodu + "  " + model.CariAdi).Trim(),
                DurumYazi = etiketler.Count > 0 ? string.Join(" · ", etiketler) : "Merkez belge",
                KaynakId = fatura.BelgeId,
                KaynakTuru = fatura.Turu ?? (short)0,
                HareketModul = 3,
                Acilabilir = true,
                Vurgulu = true
            };
        }

        /// <summary>
        /// Sets open and closed totals and the status. Example: movements of 1000 with 600 open
        /// give AcikTutar 600 and KapatilanTutar 400, so the status is partial with "kalan 600,00".
        /// 1000 with 0 open gives Kapandi, and 1000 with 1000 open gives Acik.
        /// </summary>
        private static void OdemeDurumuHesapla(FaturaAkisSemasiModel model, decimal toplamHareket, decimal toplamAcik)
        {
            model.AcikTutar = Math.Max(0m, toplamAcik);
            model.KapatilanTutar = Math.Max(0m, toplamHareket - model.AcikTutar);

            if (toplamHareket <= 0.009m)
            {
                // With no movement totals, only payment nodes that are not open-balance nodes
                // count. If a cash or bank node exists, the code falls through, and with AcikTutar
                // 0 the status becomes Kapandi.
                bool odemeDugumVar = model.Dugumler.Any(d => d.Asama == FaturaAkisAsama.Odeme && !d.Id.StartsWith("ACIK:"));
                if (!odemeDugumVar)
                {
                    model.OdemeDurumu = FaturaAkisOdemeDurumu.Yok;
                    model.OdemeDurumYazi = "Cari hareket yok";
                    return;
                }
            }

            if (model.AcikTutar <= 0.009m)
            {
                model.OdemeDurumu = FaturaAkisOdemeDurumu.Kapandi;
                model.OdemeDurumYazi = "Ödendi / kapandı";
            }
            else if (model.KapatilanTutar > 0.009m)
            {
                model.OdemeDurumu = FaturaAkisOdemeDurumu.Parcali;
                model.OdemeDurumYazi = "Parçalı kapama — kalan " + model.AcikTutar.ToString("N2", CultureInfo.GetCultureInfo("tr-TR"));
            }
            else
            {
                model.OdemeDurumu = FaturaAkisOdemeDurumu.Acik;
                model.OdemeDurumYazi = "Açık bakiyede bekliyor";
            }
        }

        /// <summary>
        /// Precedence: AcikTutarOzelHesap, then AcikTutar, each floored at zero, then 0 when
        /// OzelHesapKapatildi is set, else the full amount.
        /// </summary>
        private static decimal AcikTutarGetir(CariHareketleri hareket, decimal hareketTutari)
        {
            if (hareket.AcikTutarOzelHesap != null)
            {
                decimal oz = hareket.AcikTutarOzelHesap.Value;
                return Math.Max(0m, oz);
            }
            if (hareket.AcikTutar != null)
            {
                decimal a = hareket.AcikTutar.Value;
                return Math.Max(0m, a);
            }
            if (hareket.OzelHesapKapatildi ?? false)
            {
                return 0m;
            }
            return hareketTutari;
        }

        /// <summary>
        /// Returns false only for types 6, 7, 8 and 9; every other type, including a null type read
        /// as 0, gives true.
        /// </summary>
        private static bool FaturaAlacakliMi(Belgeler fatura)
        {
            short tur = fatura.Turu ?? (short)0;
            return !(tur == (short)8 || tur == (short)6 || tur == (short)7 || tur == (short)9);
        }

        /// <summary>
        /// The title depends on the counterpart's module and, for most modules, on faturaAlacakli.
        /// Modules 2 and 3 use the same text in both directions, and a null counterpart gives
        /// "Kapama".
        /// </summary>
        private static string OdemeBaslik(CariHareketleri karsi, bool faturaAlacakli)
        {
            if (karsi == null) { return "Kapama"; }
            short modul = karsi.HareketModul ?? (short)0;
            switch (modul)
            {
                case 4:
                    return faturaAlacakli ? "Kasa ödemesi" : "Kasa tahsilatı";
                case 7:
                    return faturaAlacakli ? "Banka ödemesi" : "Banka tahsilatı";
                case 6:
                    return faturaAlacakli ? "Çek / senet ödemesi" : "Çek / senet tahsilatı";
                case 8:
                    return faturaAlacakli ? "Kredi kartı ödemesi" : "Kredi kartı tahsilatı";
                case 2:
                    return "Cari fiş";
                case 3:
                    return "Belge mahsubu";
                default:
                    return faturaAlacakli ? "Ödeme kapaması" : "Tahsilat kapaması";
            }
        }

        /// <summary>
        /// Tries the invoice label, then the material fis label, then "Belge"; null also gives
        /// "Belge".
        /// </summary>
        private static string BelgeTurAdi(short? turu)
        {
            if (turu == null) { return "Belge"; }
            string z = InvoiceFlowLabels.Fatura_Turu_SozelGetir(turu.Value);
            if (!string.IsNullOrWhiteSpace(z)) { return z; }
            z = InvoiceFlowLabels.MalzemeFisi_Turu_SozelGetir(turu.Value);
            if (!string.IsNullOrWhiteSpace(z)) { return z; }
            return "Belge";
        }

        /// <summary>
        /// Formats a record line as "Kayıt: " with the time in dd.MM.yyyy HH:mm and the user after
        /// a separator. Without a time it gives "Kayıt: " and the user, or an empty string when the
        /// user is blank too.
        /// </summary>
        private static string KayitYazi(DateTime? zaman, string kullanici)
        {
            if (zaman == null)
            {
                return string.IsNullOrWhiteSpace(kullanici) ? "" : "Kayıt: " + kullanici;
            }
            string sonuc = "Kayıt: " + zaman.Value.ToString("dd.MM.yyyy HH:mm");
            if (!string.IsNullOrWhiteSpace(kullanici))
            {
                sonuc = sonuc + "  ·  " + kullanici;
            }
            return sonuc;
        }

        // ---------- ID kırılımları ----------

        private static void IdEkle(List<int> liste, int id)
        {
            // Keeps the list free of zeros, negatives and duplicates while preserving insertion
            // order; the Contains check is a linear scan.
            if (id > 0 && !liste.Contains(id))
            {
                liste.Add(id);
            }
        }

        /// <summary>
        /// Returns the distinct header ids that the raw ids resolve to; ids that resolve to nothing
        /// are simply dropped.
        /// </summary>
        private static List<int> SiparisBaslikIdleriniCoz(InvoiceFlowData erp, List<int> hamIdler)
        {
            Dictionary<int, int> map = SiparisBaslikIdMapGetir(erp, hamIdler);
            return map.Values.Where(id => id > 0).Distinct().ToList();
        }
        /// <summary>
        /// Maps each raw id to a Siparis header id. Detail-row ids are tried first; ids left over
        /// are kept only if they are header ids themselves. Example: raw [12, 40], where detail 12
        /// belongs to header 7 and 40 is a header, gives {12: 7, 40: 40}. An id that matches both
        /// is read as a detail id.
        /// </summary>
        private static Dictionary<int, int> SiparisBaslikIdMapGetir(InvoiceFlowData erp, List<int> hamIdler)
        {
            Dictionary<int, int> map = new Dictionary<int, int>();
            if (hamIdler == null || hamIdler.Count == 0)
            {
                return map;
            }

            // 1) Önce SiparisDetaylari.ID gelmiş olabilir -> SiparisId döner
            foreach (var kv in erp.SiparisDetaylari.Where(d => hamIdler.Contains(d.ID) && d.SiparisId != null && d.SiparisId.Value > 0)
                .Select(d => new { d.ID, SiparisId = d.SiparisId.Value }).ToList())
            {
                map[kv.ID] = kv.SiparisId;
            }

            // 2) Sonra Siparisler.SiparisId ile direkt eşleşenleri doğrular
            List<int> kalan = hamIdler.Where(id => !map.ContainsKey(id)).ToList();
            if (kalan.Count > 0)
            {
                foreach (int spId in erp.Siparisler.Where(s => kalan.Contains(s.SiparisId)).Select(s => s.SiparisId).ToList())
                {
                    map[spId] = spId;
                }
            }

            return map;
        }
        /// <summary>
        /// The Teklif counterpart of SiparisBaslikIdleriniCoz: distinct resolved header ids.
        /// </summary>
        private static List<int> TeklifBaslikIdleriniCoz(InvoiceFlowData erp, List<int> hamIdler)
        {
            Dictionary<int, int> map = TeklifBaslikIdMapGetir(erp, hamIdler);
            return map.Values.Where(id => id > 0).Distinct().ToList();
        }
        /// <summary>
        /// Same two-step resolution as the Siparis map, using TeklifDetaylari and then Teklifler.
        /// </summary>
        private static Dictionary<int, int> TeklifBaslikIdMapGetir(InvoiceFlowData erp, List<int> hamIdler)
        {
            Dictionary<int, int> map = new Dictionary<int, int>();
            if (hamIdler == null || hamIdler.Count == 0)
            {
                return map;
            }

            // 1) Önce TeklifDetaylari.ID gelmiş olabilir -> TeklifId döner
            foreach (var kv in erp.TeklifDetaylari.Where(d => hamIdler.Contains(d.ID) && d.TeklifId != null && d.TeklifId.Value > 0)
                .Select(d => new { d.ID, TeklifId = d.TeklifId.Value }).ToList())
            {
                map[kv.ID] = kv.TeklifId;
            }

            // 2) Sonra Teklifler.TeklifId ile direkt eşleşenleri doğrular
            List<int> kalan = hamIdler.Where(id => !map.ContainsKey(id)).ToList();
            if (kalan.Count > 0)
            {
                foreach (int tkId in erp.Teklifler.Where(t => kalan.Contains(t.TeklifId)).Select(t => t.TeklifId).ToList())
                {
                    map[tkId] = tkId;
                }
            }

            return map;
        }

        /// <summary>
        /// Adds a value to the list under a key, creating the list on first use and skipping
        /// duplicates. Despite the parameter names, it fills all three link maps in Getir.
        /// </summary>
        private static void TeklifEkle(Dictionary<int, List<int>> map, int siparisId, int teklifId)
        {
            List<int> liste;
            if (!map.TryGetValue(siparisId, out liste))
            {
                liste = new List<int>();
                map[siparisId] = liste;
            }
            if (!liste.Contains(teklifId))
            {
                liste.Add(teklifId);
            }
        }

        /// <summary>
        /// Adds to the running sum for a positive id; ids of zero or below are ignored. Example:
        /// {5: 100} plus (5, 20) gives {5: 120}.
        /// </summary>
        private static void TutarEkle(Dictionary<int, decimal> map, int id, decimal tutar)
        {
            if (id <= 0)
            {
                return;
            }
            decimal mevcut;
            map.TryGetValue(id, out mevcut);
            map[id] = mevcut + tutar;
        }

        /// <summary>
        /// Same running sum for text keys; a null or empty key is ignored.
        /// </summary>
        private static void TutarEkle(Dictionary<string, decimal> map, string anahtar, decimal tutar)
        {
            if (string.IsNullOrEmpty(anahtar))
            {
                return;
            }
            decimal mevcut;
            map.TryGetValue(anahtar, out mevcut);
            map[anahtar] = mevcut + tutar;
        }

        /// <summary>
        /// Returns the stored sum, or 0 for a missing key or a non-positive id.
        /// </summary>
        private static decimal TutarOku(Dictionary<int, decimal> map, int id)
        {
            decimal t;
            if (id > 0 && map.TryGetValue(id, out t))
            {
                return t;
            }
            return 0m;
        }

        /// <summary>
        /// Returns the stored sum for a text key, or 0 when the key is empty or absent.
        /// </summary>
        private static decimal TutarOku(Dictionary<string, decimal> map, string anahtar)
        {
            decimal t;
            if (!string.IsNullOrEmpty(anahtar) && map.TryGetValue(anahtar, out t))
            {
                return t;
            }
            return 0m;
        }

        /// <summary>
        /// Single-row form: passes a zero second amount with no label, which the general form
        /// drops.
        /// </summary>
        private static List<FaturaAkisEtkiSatiri> EtkiSatirlariOlustur(decimal tutar1, string etiket1)
        {
            return EtkiSatirlariOlustur(tutar1, etiket1, 0m, null);
        }

        /// <summary>
        /// Builds up to two impact rows, keeping each only when it has a label and an amount above
        /// 0.009.
        /// </summary>
        private static List<FaturaAkisEtkiSatiri> EtkiSatirlariOlustur(decimal tutar1, string etiket1, decimal tutar2, string etiket2)
        {
            List<FaturaAkisEtkiSatiri> sonuc = new List<FaturaAkisEtkiSatiri>();
            if (!string.IsNullOrWhiteSpace(etiket1) && tutar1 > 0.009m)
            {
                sonuc.Add(new FaturaAkisEtkiSatiri { Etiket = etiket1, Tutar = tutar1 });
            }
            if (!string.IsNullOrWhiteSpace(etiket2) && tutar2 > 0.009m)
            {
                sonuc.Add(new FaturaAkisEtkiSatiri { Etiket = etiket2, Tutar = tutar2 });
            }
            return sonuc;
        }

        /// <summary>
        /// Adds an edge only when both end nodes are already in the model and no edge with the same
        /// source, target and type exists. When a duplicate is attempted, the first label is kept.
        /// </summary>
        private static void BagEkle(FaturaAkisSemasiModel model, string kaynakId, string hedefId, string etiket, FaturaAkisBagTipi tip)
        {
            if (!model.Dugumler.Any(d => d.Id == kaynakId) || !model.Dugumler.Any(d => d.Id == hedefId))
            {
                return;
            }
            if (model.Baglar.Any(b => b.KaynakId == kaynakId && b.HedefId == hedefId && b.Tip == tip))
            {
                return;
            }
            model.Baglar.Add(new FaturaAkisBag
            {
                KaynakId = kaynakId,
                HedefId = hedefId,
                Etiket = etiket,
                Tip = tip
            });
        }
    }
}
