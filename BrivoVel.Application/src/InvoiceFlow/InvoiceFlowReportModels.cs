/*
 * Plain data holders for the invoice flow diagram. FaturaAkisSemasiModel carries the invoice
 * header and totals plus lists of FaturaAkisDugum nodes and FaturaAkisBag edges, and each node
 * carries its own FaturaAkisEtkiSatiri rows and product text lines. The classes hold no logic
 * beyond constructors that create empty lists.
 */
using System;
using System.Collections.Generic;
using BrivoVel.Application.InvoiceFlow;

namespace BrivoVel.Application.InvoiceFlow;

using static InvoiceFlowLabels;

/// <summary>Raporlama modelleri.</summary>
public class FaturaAkisEtkiSatiri
{
    public string Etiket { get; set; }

    public decimal Tutar { get; set; }
}

public class FaturaAkisDugum
{
    /// <summary>
    /// String key; FaturaAkisBag holds KaynakId and HedefId as strings, the same type as this Id.
    /// </summary>
    public string Id { get; set; }
    public FaturaAkisAsama Asama { get; set; }
    public string Baslik { get; set; }
    public string No { get; set; }
    public string TurAdi { get; set; }
    public DateTime? BelgeTarihi { get; set; }
    public DateTime? KayitZamani { get; set; }
    public decimal Tutar { get; set; }
    public List<FaturaAkisEtkiSatiri> EtkiSatirlari { get; set; }
    public List<string> UrunSatirlari { get; set; }
    public string AltSatir { get; set; }
    public string DurumYazi { get; set; }
    /// <summary>
    /// This KaynakId is an int, unlike the string FaturaAkisBag.KaynakId, so the two are not
    /// interchangeable values.
    /// </summary>
    public int KaynakId { get; set; }
    public int KaynakTuru { get; set; }
    public int HareketModul { get; set; }
    public bool Acilabilir { get; set; }
    public bool Vurgulu { get; set; }

    /// <summary>
    /// Creating both lists here lets builders call Add at once; a caller that later sets either
    /// list to null brings null checks back.
    /// </summary>
    public FaturaAkisDugum()
    {
        EtkiSatirlari = new List<FaturaAkisEtkiSatiri>();
        UrunSatirlari = new List<string>();
    }
}

public class FaturaAkisBag
{
    public string KaynakId { get; set; }
    public string HedefId { get; set; }
    public string Etiket { get; set; }
    public FaturaAkisBagTipi Tip { get; set; }
}

public class FaturaAkisSemasiModel
{
    public int BelgeId { get; set; }
    public string FaturaNo { get; set; }
    public string FaturaTurAdi { get; set; }
    public DateTime? FaturaTarihi { get; set; }
    public string CariKodu { get; set; }
    public string CariAdi { get; set; }
    public decimal GenelToplam { get; set; }
    public decimal KapatilanTutar { get; set; }
    public decimal AcikTutar { get; set; }
    public FaturaAkisOdemeDurumu OdemeDurumu { get; set; }
    public string OdemeDurumYazi { get; set; }
    public string Hata { get; set; }
    public List<FaturaAkisDugum> Dugumler { get; set; }
    public List<FaturaAkisBag> Baglar { get; set; }

    /// <summary>
    /// Both collections start empty, so a model that only has Hata set still has non-null Dugumler
    /// and Baglar.
    /// </summary>
    public FaturaAkisSemasiModel()
    {
        Dugumler = new List<FaturaAkisDugum>();
        Baglar = new List<FaturaAkisBag>();
    }
}
