/*
 * Turns one spreadsheet row of string cells into a column-name-to-value dictionary for one of
 * three target tables, chosen by an integer mode (0, 2 or 9). Row calls Mode first, so an
 * unsupported mode or a wrong cell count fails before any mapping. Every row starts active and
 * stamped with the company code, and fields the sheet lacks get fixed defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application;

public static class DataTransferExcelRules
{
    /// <summary>
    /// An unsupported mode throws with status 409 rather than falling back to a default table.
    /// </summary>
    public static (string Table, int Width) Mode(int mode) => mode switch
    {
        0 => ("Cariler", 12),
        2 => ("Personel", 7),
        9 => ("MuhasebeHesapPlani", 5),
        _ => throw new CardRuleException("Bu Excel modunun kayıt aktarımı henüz desteklenmiyor.", 409, null)
    };
    public static Dictionary<string,object?> Row(int mode, string[] r, string company)
    {
        var m = Mode(mode); if (r.Length != m.Width) throw new ArgumentException("Excel sütun eşlemesi eksik.");
        var row = new Dictionary<string,object?>{["Aktif"]=true,["SirketKodu"]=company};
        if (mode == 0)
        {
            // If the type cell is not a number, the parse fails quietly and ct stays 0.
            short.TryParse(r[2], out short ct);
            var cols = new [] { "Kodu","Adi","Turu","Adres","Ilce","Il","VergiDaire","VergiNo","TckNo","Tel1","Fax","Ozelkod1" };
            // Column 2 stores the parsed short, and the other eleven columns store the raw
            // strings.
            for(int i=0;i<cols.Length;i++) row[cols[i]] = i==2 ? ct : r[i];
            row["KonumLatitude"]=0m; row["KonumLongitude"]=0m;
        }
        else if (mode == 2)
        {
            var cols = new[] { "Kodu", "Adi", "TckNo", "DogumTarihi", "CepTelNo", "Aciklama", "Adres" };
            // Column 3 is skipped here and only set below when it parses as a tr-TR date, so an
            // unreadable birth date leaves the key absent.
            for (var i = 0; i < cols.Length; i++) if(i!=3) row[cols[i]] = r[i];
            if (DateTime.TryParse(r[3], System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), System.Globalization.DateTimeStyles.None, out var birth)) row["DogumTarihi"]=birth;
            foreach (var key in new[]{"TanimliEkOdeme1","TanimliEkOdeme2","TanimliEkOdeme3","TanimliPrim1","TanimliPrim2","TanimliPrim3","Maasi","ZiraatAileYardimi","ZiraatGosterge","ZiraatKasaTazminati","ZiraatMakamTazminati","ZiraatOzelHizmetTazminati","ZiraatTabanAylik"}) row[key]=0m;
            row["ZiraatOdaPersoneli"]=false;
        }
        else
        {
            // Direction mapping: an unparseable cell enables both sides, 0 enables both, 1 enables
            // debit only and 2 enables credit only; for example, d=1 gives Alacak false and Borc
            // true.
            var direction = short.TryParse(r[3], out var d);
            row["Kod"]=r[0]; row["Adi"]=r[1]; row["Aciklama"]=r[2];
            row["HesapIsleyisAlacak"]=!direction||d==0||d==2;
            row["HesapIsleyisBorc"]=!direction||d==0||d==1;
            // A number outside 0..2, such as 5, nulls both flags.
            if(direction&&(d<0||d>2)){row["HesapIsleyisAlacak"]=null;row["HesapIsleyisBorc"]=null;}
            // AnaHesap takes up to the first three characters of the code, so "100.01" becomes
            // "100"; an empty category gets the fallback label.
            row["Kategori"]=r[4]==""?"Bilinmeyen / Diğer":r[4]; row["OzelKodu"]=""; row["Birimi"]=""; row["AnaHesap"]=r[0][..Math.Min(3,r[0].Length)];
        }
        return row;
    }
}
