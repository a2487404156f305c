/*
 * Holds the policy for the cheque and note screens: it maps screen modes, statuses, card types,
 * receipt types and operations to program codes or display labels, builds card field lists and
 * decides when an amount is locked. Program throws on an unknown mode, and Note relies on it to
 * validate before testing for note screens. The label methods return an empty string for unmatched
 * codes. Codes valid only for notes, such as statuses 6, 7 and 10 and operation 8, also yield an
 * empty string for cheques.
 */
namespace BrivoVel.Application;

/// <summary>Çek/senet ekranı politika katmanı.</summary>
public static class ChequeWorkspaceRules
{
    /// <summary>
    /// Shared by both card kinds; Fields appends either ChequeFields or NoteFields after these.
    /// </summary>
    public static readonly string[] CommonFields = ["No", "Vade", "Tutar", "DovizTuru", "DovizTutari", "DovizKuru", "SeriNo", "Ozelkod", "OdemeYeri", "Durumu", "Ciro", "GizliBelge", "BorcluAdi", "BorcluVergiNoTckNo", "Aciklama", "OzelDurumBilgisi", "ProjeId", "Resim"];
    public static readonly string[] ChequeFields = ["Banka", "BankaId", "BankaHesapNo", "BankaIBAN", "BankaSubeKodu", "BankaSubeAdi", "SabitGirisTarihi", "SabitCikisTarihi", "Kesideci", "CirantaAval"];
    public static readonly string[] NoteFields = ["Kefil1", "Kefil2"];

    public static string Program(string mode) => mode switch
    {
        "cheques" => "4-1-9",
        "notes" => "4-1-10",
        "receipts" => "4-2-4",
        "cheque-movements" => "4-2-7",
        "note-movements" => "4-2-8",
        _ => throw new ArgumentException("Çek/senet ekranı geçersiz.")
    };

    public static bool Note(string mode)
    {
        // Validates the mode, so an unknown mode throws instead of returning false.
        _ = Program(mode);
        return mode is "notes" or "note-movements";
    }

    public static string Status(int status, bool note) => status switch
    {
        0 => "Portföyde",
        1 => "Ciro Edildi",
        2 => "Teminata Verildi",
        3 => "Tahsile Verildi",
        4 => "Karşılığı Yok",
        5 => "Tahsil Edilemiyor",
        6 when note => "Tahsile Verildi (Protestolu)",
        7 when note => "Protesto Edildi",
        8 => "Tahsil Edildi",
        9 => "İade Edildi",
        10 when note => "Protesto Edildi-Ödendi",
        _ => ""
    };

    public static string CardType(int type, bool note) => type switch
    {
        1 => note ? "Müşteri Senedi" : "Müşteri Çeki",
        2 => note ? "Borç Senedi" : "Borç Çeki",
        _ => ""
    };

    public static string ReceiptType(int type) => type switch
    {
        1 => "Çek Giriş Bordrosu (Müşteri Çeki)",
        2 => "Çek Çıkış Bordrosu (Borç Çeki)",
        3 => "Müşteri Çeki İşlem Bordrosu",
        4 => "Borç Çeki İşlem Bordrosu",
        11 => "Senet Giriş Bordrosu (Müşteri Senedi)",
        12 => "Senet Çıkış Bordrosu (Borç Senedi)",
        13 => "Müşteri Senedi İşlem Bordrosu",
        14 => "Borç Senedi İşlem Bordrosu",
        _ => ""
    };

    /// <summary>
    /// When debt is true, note and collateral are ignored and only operations 1 and 2 have labels.
    /// For operation 3, the label is built from collateral and note.
    /// </summary>
    public static string Operation(int op, bool note, bool debt = false, bool collateral = false)
    {
        if (debt) return op switch { 1 => "Tahsil", 2 => "İade", _ => "" };
        return op switch
        {
            1 => "Müşteride Tahsil",
            2 => "Müşteriye Portföyden İade",
            3 => "Banka " + (collateral ? "Teminat" : "Tahsil") + " Hesabına " + (note ? "Senet" : "Çek") + " Çıkışı",
            4 => "Banka Tahsil",
            5 => "Bankada Karşılığı Yok",
            6 => "Bankadan Portföye İade",
            7 => "Cirodan Portföye İade",
            8 when note => "Bankadan Protesto Edildi",
            _ => ""
        };
    }

    /// <summary>
    /// An amount stays editable only in portfolio status 0, with no movements and no endorsement.
    /// </summary>
    public static bool AmountLocked(bool hasMovement, bool endorsed, int status) => hasMovement || endorsed || status != 0;

    public static decimal CardAmount(decimal amount, int currency, decimal foreignAmount, decimal rate)
    {
        // A currency of 1 or less, or a zero foreign amount, keeps the local amount. Otherwise, a
        // zero rate is treated as 1: currency 2 with foreign amount 100 gives 100 at rate 0 and
        // 3000 at rate 30.
        return currency <= 1 || foreignAmount == 0m ? amount : foreignAmount * (rate == 0m ? 1m : rate);
    }

    public static string[] Fields(bool note)
    {
        // A new array is sized for the common fields plus the chosen kind's fields. It is filled
        // in that order, so callers never receive the static arrays themselves.
        var result = new string[CommonFields.Length + (note ? NoteFields : ChequeFields).Length];
        var source = note ? NoteFields : ChequeFields;
        int destination = 0;
        CommonFields.CopyTo(result, destination);
        destination += CommonFields.Length;
        source.CopyTo(result, destination);
        destination += source.Length;
        return result;
    }
}
