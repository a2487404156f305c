/*
 * Works out invoice due dates from payment terms and combines them over payment plan lines, either
 * as one amount-weighted average date or as one entry per term. It also handles planned-payment
 * header values, VAT-included price display and conversion, print labels and a fixed-price lookup.
 * A PaymentId of 0 means due on the invoice date; every other id is looked up in the terms
 * dictionary, so a missing id throws KeyNotFoundException.
 */
using BrivoVel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application
{
    public sealed record InvoicePaymentPlanEntry(int PaymentId,DateTime Due,decimal Total,decimal ForeignTotal);

    public static class InvoicePaymentPlanning
    {
        /// <summary>
        /// A fixed date wins over Days. With Days 30 and retainTime false, the result is midnight
        /// thirty days after the date; with retainTime true, the time of day is kept.
        /// </summary>
        public static DateTime Due(InvoicePaymentTerm term,DateTime date,bool retainTime=false)
        {
            if(term.FixedDate is not null) return term.FixedDate.GetValueOrDefault();
            return (retainTime ? date : date.Date).AddDays(checked(term.Days ?? throw new ArgumentException("Ödeme kodunun vade günü bulunamadı.")));
        }
        public static DateTime Average(DateTime date,IReadOnlyList<InvoicePaymentPlanLine> lines,IReadOnlyDictionary<int,InvoicePaymentTerm> terms)
        {
            var total=0d; var days=0d;
            foreach(var line in lines)
            {
                var amount=(double)line.Total; total+=amount;
                var due=line.PaymentId==0 ? date.Date : Due(terms[line.PaymentId],date);
                // Each line's day offset is weighted by its amount. Lines of 100 at 0 days and 300
                // at 40 days give days 12000 and total 400, which averages to 30 days.
                days+=(due-date.Date).TotalDays*amount;
            }
            // A zero total, including when negative amounts cancel out, returns the input date
            // with its time of day.
            if(total==0) return date;
            // AddDays throws ArgumentOutOfRangeException, a subclass of ArgumentException, which
            // is caught here and rethrown with a plain message.
            try {return date.Date.AddDays(days/total);}
            catch(ArgumentException) {throw new ArgumentException("Ödeme planının ortalama vadesi tarih sınırını aşıyor.");}
        }
        /// <summary>
        /// Lines are grouped by term in order of first appearance. Total and ForeignTotal both get
        /// the same summed amount. Term due dates keep the time of day.
        /// </summary>
        public static InvoicePaymentPlanEntry[] Split(DateTime date,IReadOnlyList<InvoicePaymentPlanLine> lines,IReadOnlyDictionary<int,InvoicePaymentTerm> terms)
            => lines.GroupBy(l=>l.PaymentId).Select(g=>new InvoicePaymentPlanEntry(g.Key,g.Key==0 ? date : Due(terms[g.Key],date,true),g.Sum(l=>l.Total),g.Sum(l=>l.Total))).ToArray();

        public static DateTime DispatchAverage(DateTime date,IReadOnlyList<InvoicePaymentPlanLine> lines,IReadOnlyDictionary<int,InvoicePaymentTerm> terms)
        {
            var total=0m; var days=0m;
            // Due keeps the time of day but is compared with midnight, so the time adds a
            // fractional day to the weight.
            foreach(var line in lines){var due=line.PaymentId==0 ? date : Due(terms[line.PaymentId],date,true); total+=line.Total; days+=(decimal)(due-date.Date).TotalDays*line.Total;}
            if(total==0) return date.Date;
            // The result is cut back to midnight. Unlike Average, an out-of-range date falls back
            // to the invoice date instead of throwing.
            try {return date.Date.AddDays((double)(days/total)).Date;}
            catch(ArgumentOutOfRangeException) {return date.Date;}
        }
    }

    public sealed record InvoicePaymentTerm(int Id,int? Days,DateTime? FixedDate){
        /// <summary>Ödeme kodunun fatura tarihine göre vade tarihini hesaplar.</summary>
        public DateTime Due(DateTime invoiceDate)
        {
            // Requires a positive Id, either a fixed date or Days, and Days within ±36500.
            if(Id<=0 || FixedDate is null && Days is null || Days is < -36500 or > 36500) throw new ArgumentException("Ödeme kodunun vade tanımı geçersiz.");
            DateTime due=FixedDate ?? invoiceDate.Date.AddDays(Days!.Value);
            if(due.Year<1900) throw new ArgumentException("Ödeme kodunun vade tarihi geçersiz.");
            return due;
        }
    }

    public sealed record InvoicePlannedPayment(bool Enabled=false,DateTime? Date=null,int Days=0)
    {
        public void Validate()
        {if(Enabled && (Date is not {} d || d.Year<1900 || d.Year>=9999)) throw new ArgumentException("Planlanan ödeme tarihini kontrol edin.");}
        /// <summary>
        /// The date is used only if the header holds a boxed DateTime. A null header or null flag
        /// yields a disabled plan.
        /// </summary>
        public static InvoicePlannedPayment Read(IReadOnlyDictionary<string,object?>? header)
            => header is null ? new(false,default,0) : new(Convert.ToBoolean(header.GetValueOrDefault("OdemePlanlandi"),System.Globalization.CultureInfo.InvariantCulture),header.GetValueOrDefault("OdemePlanlananTarih") as DateTime?,header.GetValueOrDefault("OdemeGun") is null?0:Convert.ToInt32(header["OdemeGun"],System.Globalization.CultureInfo.InvariantCulture));
        public InvoiceEditInput Apply(InvoiceEditInput input)
        {
            Validate();
            // Date is non-null here because Validate has already passed.
            return input with {DueDate=Enabled ? Date!.Value.Date : input.DueDate,PlannedPayment=this};
        }
    }
    public static class InvoicePriceInput
    {
        /// <summary>
        /// The `and` range binds tighter than `or`, so the sales types are 3, 7, 8 and 9.
        /// </summary>
        public static bool Included(int type,bool sales,bool purchases)
            => (type is 3 or >=7 and <=9 && sales) || (type is 1 or 4 or 6 && purchases);

        /// <summary>KDV dahil gösterimde net birim fiyata KDV ekler; hesaplama yuvarlatmaz.</summary>
        public static decimal Display(decimal net,decimal vat,bool included)
        {
            // A net of 100 at 18 VAT gives 118.
            try {return included ? net*(decimal.One+vat/ 100m) : net;}
            catch(OverflowException) {throw new ArgumentException("KDV dahil fiyat sayısal sınırı aşıyor.");}
        }
        public static InvoiceEditInput WithoutVat(InvoiceEditInput input)
        {
            if(!input.VatIncluded)return input;
            InvoiceCalculations.Calculate(input);
            // Each price is divided back to net, for example 118 at 18 VAT gives 100, with no
            // rounding.
            return input with {VatIncluded=false,Lines=input.Lines.Select(line=>line with {Price=line.Price/(decimal.One+line.Vat/100m)}).ToArray()};
        }
    }
    public static class InvoicePrintRules
    {
        /// <summary>Net tutar ve vergi tutarından tam sayıya yuvarlanmış KDV oranını hesaplar.</summary>
        public static decimal EffectiveVat(decimal net,decimal tax)
            => net==0 ? 0m : decimal.Round(tax/(net/100m),0,MidpointRounding.ToEven);
        /// <summary>
        /// Unknown types give an empty string.
        /// </summary>
        public static string TypeName(int type)=>type switch{1=>"Alım Faturası",2=>"Müstahsil Makbuzu",3=>"Toptan Satış İade Faturası",4=>"Alınan Hizmet Faturası",5=>"Alınan Serbest Meslek Makbuzu",6=>"Alım İade faturası",7=>"Perakende Satış Fişi",8=>"Toptan Satış Faturası",9=>"Verilen Hizmet Faturası",10=>"Kesilen Serbest Meslek Makbuzu",_=>""};
    }
    public static class InvoicePriceRules
    {
        public static decimal Fixed(IReadOnlyDictionary<string, object?> material, IReadOnlyDictionary<string, object?> customer, IReadOnlyDictionary<string, object?> company, string kind)
            => ErpPricingRules.Fixed(material, customer, company, kind);
    }
    public sealed record InvoiceReapplyWithholding(string Code,decimal Pay,decimal Denominator);
}
