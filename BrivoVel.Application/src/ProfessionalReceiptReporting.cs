/*
 * Maps the two professional receipt kinds, document types 5 and 10, to their program code, title
 * and sales flag. It also computes withholding and VAT for each line and for the receipt as a
 * whole. Calculate first checks the document type and the input flags, then calls
 * ProducerReceiptRules.Calculate without keeping its result, so only exceptions from that call
 * have an effect. It then prices each line and totals the lines.
 */
namespace BrivoVel.Application
{
    /// <summary>Serbest meslek makbuzu türü: alınan (3-2-6) veya kesilen (2-2-6).</summary>
    public sealed record ProfessionalReceiptMode(int Type, string Program, string Title, bool Sales)
    {
        /// <summary>
        /// Only 5 (received, Sales false) and 10 (issued, Sales true) are accepted.
        /// </summary>
        public static ProfessionalReceiptMode Get(int type) => type switch
        {
            5 => new(5, "3-2-6", "Alınan Serbest Meslek Makbuzu", false),
            10 => new(10, "2-2-6", "Kesilen Serbest Meslek Makbuzu", true),
            _ => throw new ArgumentException("Serbest meslek makbuzu türü geçersiz.")
        };
    }

    /// <summary>3-2-6/2-2-6 makbuzlarında stopaj ve KDV oran/matrah ilişkisi.</summary>
    public static class ProfessionalReceiptRules
    {
        /// <summary>
        /// The rate is capped at 100 but not floored, and the result is always rounded to 2 places
        /// away from zero. For example, gross 333.33 at 20 gives 66.666, which becomes 66.67.
        /// </summary>
        static decimal Tax(decimal gross, decimal rate) => Math.Round(gross * Math.Min(100, rate) / 100, 2, MidpointRounding.AwayFromZero);
        /// <summary>Tutar alanından, kalemin brüt matrahına göre oranı geri hesaplar.</summary>
        public static decimal RateFromAmount(ProducerReceiptLine line, string field, decimal amount)
        {
            if (field != "GvStopajOrani" && field != "KdvOran") throw new ArgumentException("Geçersiz makbuz tutar alanı.");
            var gross = line.Quantity * line.Price;
            if (gross == 0) throw new ArgumentException("Sıfır matrahta oran hesaplanamaz.");
            // The result is not rounded: amount 200 on a gross of 1000 gives a rate of 20.
            return amount / (gross / 100);
        }
        /// <summary>Proje veya üretici kesintisi içeren kalemler reddedilir; yalnızca stopaj ve KDV hesaplanır.</summary>
        public static ProducerReceiptAmounts Calculate(ProducerReceiptInput input, int scale = 2)
        {
            // Called only to throw on an unknown document type before any other work is done.
            _ = ProfessionalReceiptMode.Get(input.DocumentType);
            if (input.StockAndCustomerIneffective || input.CustomerIneffective) throw new ArgumentException("Bu makbuzda tüccar etkisiz alanları bulunmuyor.");
            ProducerReceiptRules.Calculate(input, scale);
            var lines = new List<ProducerReceiptLineAmounts>();
            decimal Total(Func<ProducerReceiptLineAmounts, decimal> m) => Math.Round(lines.Sum(m), scale, MidpointRounding.AwayFromZero);
            foreach (var l in input.Lines)
            {
                // A line with a negative project id, any non-zero deduction rate or a tag number
                // other than "" is rejected.
                if (l.ProjectId < 0 || l.PastureRate != 0 || l.SocialSecurityRate != 0 || l.ExchangeRegistrationRate != 0 || l.TagNumber != "")
                    throw new ArgumentException("Makbuz kaleminin proje veya kesinti alanı geçersiz.");
                var gross = l.Quantity * l.Price;
                var income = Tax(gross, l.IncomeTaxRate);
                var vat = Tax(gross, l.VatRate);
                // The values stored per line are gross, withholding, three zeros, payable (gross −
                // withholding + VAT), quantity × unit factor, VAT, and gross − withholding. For
                // example, 2 × 500 at 20% withholding and 20% VAT gives 1000, 200, 200 and a
                // payable of 1000.
                lines.Add(new(gross, income, 0, 0, 0, gross - income + vat, l.Quantity * l.UnitFactor, vat, gross - income));
            }
            // Totals are sums of line values that were already rounded, and each total is then
            // rounded again to scale.
            var g = Total(l => l.Gross); var i = Total(l => l.IncomeTax); var v = Total(l => l.Vat);
            // The payable total is rebuilt from the rounded totals rather than summed from the
            // line payables. ForeignPayable is passed through unchanged.
            return new(lines, g, i, 0, 0, 0, g - i + v, input.ForeignPayable, v, g - i);
        }
    }
}
