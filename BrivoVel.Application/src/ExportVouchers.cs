using System.Text.Json;

namespace BrivoVel.Application
{
#pragma warning disable CA1707 // Identifiers should not contain underscores.
    public static class ExportVouchers
    {
        public const string Program = "22-2-1";

        /// <summary>What kind of file the document behind the folder belongs to.</summary>
        public static System.String DocumentMime(System.String extension)
        {
            // The extension is lowercased so that ".PDF" matches. An unlisted extension becomes
            // "diger".
            var kind = extension.ToLowerInvariant() switch
            {
                ".pdf" => "pdf",
                ".xls" => "xls",
                ".xlsx" => "xlsx",
                ".jpg" => "jpg",
                ".png" => "png",
                ".doc" => "doc",
                ".docx" => "docx",
                ".zip" => "zip",
                ".rar" => "rar",
                _ => "diger",
            };
            return "application/" + kind;
        }

        public static System.Collections.Generic.Dictionary<System.String, System.Object?> Parse(ExportVoucherWrite input, System.DateTime today)
            => ForeignTradeVoucherFields.Parse(input, today, "İhracat fişi");

        public static readonly System.String[] DocumentTypes = new System.String[]
        {
            "Gümrük Beyannamesi", "Konşimento", "Kantar Fİşi",
            "Onaylı Proforma Fatura", "Onaylı Çeki Listesi", "Onaylı Invoice", "Imzalı Irsaliye",
            "E-fatura", "Menşei Sahadatnamesi", "Tarım Bakanlığı Raporu", "Euro1", "Diğer1",
            "Diğer2", "Diğer3", "Diğer4", "Diğer5"
        };

        // The totals on an order form. A line without a rate, or with a zero rate, is worth 1.
        public static ExportOrderTotals Totals(System.Collections.Generic.IEnumerable<ExportOrderAmount> rows)
        {
            var n = 0m;
            var t = 0m;
            var tt = 0m;
            var nt = 0m;
            var st = 0m;
            var ft = 0m;
            foreach (var row in rows)
            {
                // Net and Tax are divided by the rate to give foreign amounts, so 300 at rate 30
                // adds 10. Total and ForeignTotal are summed as given. An empty sequence returns
                // all zeros.
                var rate = row.Rate is null or 0m ? 1m : row.Rate.Value;
                n += row.Net;
                t += row.Tax;
                tt += row.Total;
                nt += row.Net / rate;
                st += row.Tax / rate;
                ft += row.ForeignTotal;
            }
            return new ExportOrderTotals(n, t, tt, nt, st, ft);
        }

        // The costs split lives in ForeignTradeCostRules.
        public static ExportCostShare[] Allocate(decimal cost, ExportCostLine[] lines, string key) => ForeignTradeCostRules.Allocate(cost, lines, key);
        /// <summary>
        /// Moves an amount from the old rate to the new one. Zero and nothing are left alone,
        /// and so is the amount when either rate is not positive.
        /// </summary>
        public static System.Nullable<System.Decimal> Revalue(System.Nullable<System.Decimal> amount, System.Decimal oldRate, System.Decimal newRate)
        {
            if (amount is null or 0 || oldRate <= 0 || newRate <= 0)
                return amount;
            // The amount is divided before it is multiplied. For example, 100 at old rate 20
            // becomes 125 at new rate 25.
            return amount.Value / oldRate * newRate;
        }

        /// <summary>
        /// Closing an export form needs management approval.
        /// </summary>
        public static void DemandClose(System.Boolean approved)
        {
            if (!approved)
                throw new System.ArgumentException("İhracat Fişi İçin Yönetim Onayı Gerekli!");
        }

        // The load of the lines and the larger of the vehicle's volume and weight percentages.

        public static ExportLoad Load(System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<System.String, System.Object?>> lines, System.Boolean baseUnit, System.Decimal vehicleVolume, System.Decimal vehicleWeight)
        {
            var volume = 0m;
            var gross = 0m;
            var net = 0m;
            foreach (var row in lines)
            {
                // In base-unit mode the quantity is always read against unit slot 1. Otherwise
                // BrmSira picks one of the four unit slots, and a row whose slot is outside 1 to 4
                // is skipped entirely.
                var slot = baseUnit ? 1 : (System.Int32)Dec(row, "BrmSira");
                if (slot < 1 || slot > 4) continue;
                // A row with no BrmCarpani gets factor 0 in base-unit mode, so it adds nothing to
                // the load.
                var factor = baseUnit ? Dec(row, "BrmCarpani") : 1m;
                var quantity = Dec(row, "Miktar") * factor;
                volume += quantity * Dec(row, "Brm" + slot + "Hacim");
                gross += quantity * Dec(row, "Brm" + slot + "BrutKg");
                net += quantity * Dec(row, "Brm" + slot + "NetKg");
            }
            // A vehicle capacity of zero gives 0 percent rather than dividing by zero. For
            // example, 30 of 60 volume is 50 and 9000 of 12000 kg is 75, so Percent is 75.
            var vehiclePercent = vehicleVolume == 0m ? 0m : volume / vehicleVolume * 100m;
            var weightPercent = vehicleWeight == 0m ? 0m : gross / vehicleWeight * 100m;
            return new ExportLoad(volume, gross, net, vehicleVolume, vehicleWeight, System.Math.Max(vehiclePercent, weightPercent));
        }

        /// <summary>
        /// A missing key, null or DBNull counts as 0. Any other value goes through
        /// Convert.ToDecimal.
        /// </summary>
        static System.Decimal Dec(System.Collections.Generic.Dictionary<System.String, System.Object?> r, System.String f)
            => r.GetValueOrDefault(f) is null or System.DBNull ? 0m : System.Convert.ToDecimal(r[f]);

        public static readonly ExportVoucherField[] Fields = ForeignTradeVoucherFields.Fields;
    }

    /// <summary>
    /// The load of an export form and how full its vehicle is, as the larger of the
    /// volume and weight percentages.
    /// </summary>
    public sealed record ExportLoad(
        decimal Volume,
        decimal Gross, decimal Net,
        decimal VehicleVolume, decimal VehicleWeight,
        decimal Percent);

    /// <summary>
    /// The rows read from a list export, and diagnostics for what could not be read.
    /// </summary>
    public sealed record FileInvoiceParse(FileInvoiceRow[] Rows, string[] Diagnostics);
#pragma warning restore CA1707 // Identifiers should not contain underscores
}
