/*
 * Computes payroll deduction amounts for a personnel voucher and holds the per-type rules and
 * request records for personnel vouchers. Breakdown puts the snapshot in PayrollScope.Slot for the
 * call and fills only unset amounts in a copy of the given values. Prorated scales a monthly
 * salary by the days employed in that month. PersonnelVoucherRules maps each voucher type to its
 * cash, bank and debit/credit behaviour, title and line fields, and Normalize rewrites a line's
 * amounts to match that behaviour.
 */
using BrivoVel.Application.PersonnelPayroll;
using BrivoVel.Application.PersonnelPayrollModel;
using System.Runtime.InteropServices;

namespace BrivoVel.Application
{
    public static class PersonnelVoucherPayroll
    {
        public static Dictionary<string,decimal> Breakdown(Erp_EntitiyEntities snapshot,int person,int month,int year,Dictionary<string,decimal> values)
        {
            // The previous slot value is kept and restored in finally, so nested or later calls
            // see their own snapshot even when a calculation throws.
            var previous=PayrollScope.Slot.Value;PayrollScope.Slot.Value=snapshot;
            try{
                // Copies the input, so the caller's dictionary is never modified.
                PayrollAccumulator acc;acc.result=new(values);
                var gross=Into("AgiTutari",ref acc);
                // A missing, zero or negative AgiTutari is recalculated and stored, and it is then
                // subtracted from Tutar before grossing up.
                if(gross <= decimal.Zero) acc.result["AgiTutari"]=gross=PuantajHesaplayici.AgiTutariHesapla(person,month,year);
                var setting=snapshot.PersonelBordroSabitleri.FirstOrDefault(c=> c.Ay == month && c.Yil == year && c.SirketKodu == snapshot.Company);
                // With no constants for this company, month and year, only AgiTutari is filled in.
                if(setting == null) return acc.result;
                // Example: Tutar 5000 and AgiTutari 500 gross up the net 4500 into total.
                var total=PuantajHesaplayici.NettenBrutTutarGetir(Into("Tutar",ref acc) - gross,month,year,person,0);
                // Each deduction is total / 100 * rate. Employee rates of 5, 1 and 9 on a total of
                // 10000 give 1500. A null rate makes the sum null, and then the field is left
                // unset.
                Into("SgkTutar",total / 100 * ((setting.SigortaPrimOranGenelSaglikIsci + setting.SigortaPrimOranIssizlikSigortaIsci + setting.SigortaPrimOranMalYaslilikVeOlumIsci) ?? default(decimal?)),ref acc);
                // SgkTutar must be filled first, because the income tax base is total minus
                // SgkTutar (8500 in the example above).
                Into("GelirVergisiTutar",(total - Into("SgkTutar",ref acc)) / 100 * PuantajHesaplayici.GelirVergisiOraniGetir(year,month,person,0),ref acc);
                Into("DamgaVergisiTutar",total / 100 * setting.DamgaVerOran,ref acc);
                Into("SgkIsverenTutar",total / 100 * ((setting.SigortaPrimOranGenelSaglikIsveren + setting.SigortaPrimOranMalYaslilikVeOlumIsveren + setting.SigortaPrimOranSosyalGuvenlikDestekIsveren) ?? default(decimal?)),ref acc);
                Into("SgkIssizlikIsveren",total / 100 * setting.SigortaPrimOranIssizlikSigortaIsveren,ref acc);
                return acc.result;
            }finally{PayrollScope.Slot.Value=previous;}
        }
        /// <summary>
        /// Start and departure bound the employed days, and a missing bound counts as open-ended.
        /// </summary>
        public static decimal Prorated(decimal salary,DateTime? start,DateTime? departure,int year,int month)
        {
            var first=new DateTime(year,month,1);var last=first.AddMonths(1).AddDays(-1);
            var from=start ?? new DateTime(1900,1,1);var to=departure ?? new DateTime(2100,1,1);
            // Example: in a 30-day month, starting on day 11 with no departure gives 30 - 11 + 1 =
            // 20 days, so a salary of 3000 becomes 3000 / 30 * 20 = 2000. A departure before the
            // first day yields a negative count, which Math.Max clamps to zero.
            var days=from > first ? (from > last ? 0 : ((to < last ? to : last) - from).TotalDays + 1) : to < last ? (to - first).TotalDays + 1 : last.Day;
            return salary / last.Day * (decimal)Math.Max(0,days);
        }
        /// <summary>
        /// Holds the working result dictionary, passed by ref to both Into overloads.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]private struct PayrollAccumulator{public Dictionary<string,decimal> result;}
        /// <summary>
        /// A missing key reads as zero.
        /// </summary>
        private static decimal Into(string key,ref PayrollAccumulator acc){return acc.result.GetValueOrDefault(key);}
        /// <summary>
        /// Writes only when the current value is zero, negative or missing and the computed value
        /// is not null. Negative results are stored as zero, so positive amounts supplied by the
        /// caller are never overwritten.
        /// </summary>
        private static void Into(string field,decimal? value,ref PayrollAccumulator acc){if(Into(field,ref acc) <= decimal.Zero && value != null) acc.result[field]=Math.Max(decimal.Zero,value.Value);}
    }

    public sealed record PersonnelVoucherSave(
        int Id,
        string Scope,
        string Version,
        int Type,
        Dictionary<string,string> Values,
        Dictionary<string,string>[] Lines,
        bool Cash=false,
        bool ServiceInvoice=false,
        bool IncomeTax=false,
        bool SocialSecurity=false,
        bool StampTax=false,
        PersonnelPendingDocument[]? Documents=null);

    public sealed record PersonnelVoucherCommand(
        int Id,
        string Scope,
        string Version);

    public static class PersonnelVoucherRules
    {
        /// <summary>
        /// Types 1 through 23 plus 90 and 91.
        /// </summary>
        public static readonly int[] Types = [.. Enumerable.Range(1,23),90,91];
        public static readonly int[] NewTypes = [2,3,5,6,7,8,9,10,11,12,13,16,21,22,90,91];
        public static readonly PersonnelField[] Header = [
            new("No","Fiş No","Genel","text"),
            new("Tarih","Tarih","Genel","date"),
            new("BolumKodu","Şb/Bölüm","Genel","text"),
            new("IlgiliAy","İlgili Ay","Genel","integer"),
            new("Durumu","Durumu","Genel","integer"),
            new("BelgeNo","Belge No","Genel","text"),
            new("Ozelkod","Özel Kod","Genel","text"),
            new("Aciklama","Açıklama","Genel","text"),
            new("KasaId","Kasa","Genel","integer"),
            new("BankaHesapId","Banka Hesabı","Genel","integer"),
            new("GizliBelge","Gizli Belge","Genel","boolean")
        ];
        /// <summary>
        /// For type 5 these keys become decimal line fields in the Puantaj group, and Breakdown
        /// fills several of them.
        /// </summary>
        public static readonly string[] PayrollFields = [
            "GelirVergisiTutar","SgkTutar","PrimTutar","FazlaMesaiTutar","DamgaVergisiTutar",
            "NetMaasi","GenelTatilUcret","KidemTazminati","IhbarTazminati","AgiTutari","SgkIsverenTutar",
            "SgkIssizlikIsveren","YillikIzınTutar","Kesinti1","Kesinti2","Kesinti3"
        ];
        public static bool Cash(int type)=>type is 1 or 2 or 10 or 11;
        /// <summary>
        /// Any type not listed, such as 19, 90 or 91, is "mixed".
        /// </summary>
        public static string AmountMode(int type)=>type is 1 or 2 or 3 or 5 or 6 or 7 or 8 or 9 or 22 ? "credit" : type is 10 or 11 or 12 or 13 or 16 or 21 ? "debit" : "mixed";
        public static bool Bank(int type)=>type is 3 or 12 or 13 or 21 or 22;
        /// <summary>
        /// Types without a title, such as 4 or 14, map to an empty string.
        /// </summary>
        public static string Title(int type)=>type switch{
            1=>"Nakit Fazla Ödeme Tahsilatı",2=>"Personelden Maaş Avans İadesi Kasa Tahsilatı",3=>"Bankadan Personel Maaş Avans İadesi",
            5=>"Personel Hakedişi Puantajlı Genel (Alacak)",6=>"Personel Maaş Hakedişi (Alacak)",7=>"Personel Prim Hakedişi (Alacak)",
            8=>"Personel EkÖdeme Hakedişi (Alacak)",9=>"Personel Muhtelif Alacak Fişi",10=>"Personel Nakit Maaş Ödemesi",
            11=>"Personel Nakit Avans Ödemesi",12=>"Personel Banka Hesaba Maaş Yatırma",13=>"Personel Banka Hesaba Avans Yatırma",
            16=>"Personel Muhtelif Borç Fişi",19=>"Personel Diğer Fiş",21=>"Personele Gönderilen Havale Eft",22=>"Personelden Gelen Havale Eft",
            90=>"Devirden Fişi",91=>"Virman Fişi",_=>""
        };

        public static PersonnelField[] LineFields(int type)=>[
            new("PersonelId","Personel","Kalemler","integer"),new("Tutar","Tutar","Kalemler","decimal"),new("Borc","Borç","Kalemler","decimal"),
            new("Alacak","Alacak","Kalemler","decimal"),new("Aciklama","Açıklama","Kalemler","text"),new("Vade","Vade","Kalemler","date"),
            .. type==5 ? PayrollFields.Select(k=>new PersonnelField(k,k,"Puantaj","decimal")) : Array.Empty<PersonnelField>()
        ];
        public static void Normalize(int type,int status,Dictionary<string,object?> line){
            // A missing or null key counts as zero, and a value Convert.ToDecimal cannot read
            // throws.
            decimal N(string key)=>Convert.ToDecimal(line.GetValueOrDefault(key) ?? 0);
            // Credit and debit types copy Tutar into one side and zero the other. Mixed types
            // derive Tutar instead: Borc 100 and Alacak 40 give a Tutar of 60.
            if(AmountMode(type)=="credit") {line["Borc"]=decimal.Zero;line["Alacak"]=N("Tutar");}
            else if(AmountMode(type)=="debit") {line["Alacak"]=decimal.Zero;line["Borc"]=N("Tutar");}
            else line["Tutar"]=N("Borc")-N("Alacak");
            // Only status 0 sets a direction: -1 for a positive Tutar, and 1 for zero or negative.
            // Any other status stores 0.
            line["GirisCikisKodu"]=status==0 ? (N("Tutar")>0?-1:1) : 0;
        }
    }
}
