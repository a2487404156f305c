/*
 * Turns a flat list of BalancePlanPrintRow records into a two-sided print table: Aktif records
 * fill the left-hand columns and Pasif records fill the right-hand columns of the same rows. Each
 * side is walked in Kod order. Whenever Grup or AltGrup changes, a header row carrying summed
 * totals is inserted before the line itself. The Aktif pass appends rows; the Pasif pass then
 * writes into those rows by index and appends more only when it runs past them. The finished
 * DataTable is copied into a ReportDataTable, with decimals turned into invariant-culture strings.
 */
using System.Data;
using System.Globalization;

namespace BrivoVel.Application;

public static class BalancePlanPrint
{
    /// <summary>
    /// Returns a snapshot holding one table named Bilanco. Records whose Aktif is null appear on
    /// neither side, and records whose OncekiDonem and MevcutDonem are both null or zero produce no
    /// line row.
    /// </summary>
    public static ReportDataSnapshot Create(IReadOnlyList<BalancePlanPrintRow> records)
    {
        // Column order matters because the Rows.Add calls below are positional: indexes 0-8 are
        // the Aktif half and 9-17 the Pasif half, while indexes 18-21 are only ever written by
        // name.
        var raporYazdir = new DataTable();

        // Because ordering is by Kod alone, a header is emitted every time Grup or AltGrup differs
        // from the previous kept record, so a group whose codes are not contiguous gets more than
        // one header.
        var aktifKayitlar = records.Where(a => a.Aktif == true).OrderBy(a => a.Kod);
        var pasifKayitlar = records.Where(a => a.Aktif == false).OrderBy(a => a.Kod);

        raporYazdir.Columns.Add("AktifAdi");
        raporYazdir.Columns.Add("AktifKodu");
        raporYazdir.Columns.Add("AktifOncekiDonem", Type.GetType("System.Decimal"));

        raporYazdir.Columns.Add("AktifOncekiDonemToplamAra", Type.GetType("System.Decimal"));
        raporYazdir.Columns.Add("AktifOncekiDonemToplamGenel", Type.GetType("System.Decimal"));

        raporYazdir.Columns.Add("AktifCariDonem", Type.GetType("System.Decimal"));

        raporYazdir.Columns.Add("AktifCariDonemToplamAra", Type.GetType("System.Decimal"));
        raporYazdir.Columns.Add("AktifCariDonemToplamGenel", Type.GetType("System.Decimal"));
        // Holds 1 on header rows and 0 on line rows; PasifToplamSatiri does the same for the
        // right-hand half.
        raporYazdir.Columns.Add("AktifToplamSatiri", Type.GetType("System.Int32"));

        raporYazdir.Columns.Add("PasifAdi");
        raporYazdir.Columns.Add("PasifKodu");
        raporYazdir.Columns.Add("PasifOncekiDonem", Type.GetType("System.Decimal"));

        raporYazdir.Columns.Add("PasifOncekiDonemToplamAra", Type.GetType("System.Decimal"));
        raporYazdir.Columns.Add("PasifOncekiDonemToplamGenel", Type.GetType("System.Decimal"));

        raporYazdir.Columns.Add("PasifCariDonem", Type.GetType("System.Decimal"));

        raporYazdir.Columns.Add("PasifCariDonemToplamAra", Type.GetType("System.Decimal"));
        raporYazdir.Columns.Add("PasifCariDonemToplamGenel", Type.GetType("System.Decimal"));
        raporYazdir.Columns.Add("PasifToplamSatiri", Type.GetType("System.Int32"));

        raporYazdir.Columns.Add("CariDonemTarihleri");
        raporYazdir.Columns.Add("OncekiDonemTarihleri");
        raporYazdir.Columns.Add("AktifAdiEnglish");
        raporYazdir.Columns.Add("PasifAdiEnglish");

        // These hold the last Grup and AltGrup emitted. Both start empty, so the first kept record
        // gets headers unless its Grup or AltGrup is itself the empty string.
        var grup = "";
        var altGrup = "";

        // A typed null passed wherever a cell should print blank; Rows.Add leaves such a cell as
        // DBNull.
        decimal? bosSayi = null;

        foreach (var item in aktifKayitlar)
        {
            // A record is dropped only when both amounts are null or zero. For example,
            // OncekiDonem 0 with MevcutDonem 5 is kept.
            if ((item.OncekiDonem is null || item.OncekiDonem == decimal.Zero)
                && (item.MevcutDonem is null || item.MevcutDonem == decimal.Zero))
            {
                continue;
            }

            if (grup != item.Grup)
            {
                // Group totals sum every record in records with this Grup, whatever its Aktif
                // flag, counting null amounts as 0. A zero sum prints blank; for example, 100,
                // null and -100 give 0, which is written as null.
                var toplamMevcutDonem = records.Where(r => r.Grup == item.Grup).Sum(r => r.MevcutDonem ?? 0);
                var toplamConMevcutDonem = records.Where(r => r.Grup == item.Grup).Sum(r => r.OncekiDonem ?? 0);

                // By position, the OncekiDonem total lands in AktifOncekiDonemToplamGenel, the
                // MevcutDonem total in AktifCariDonemToplamGenel, and 1 in AktifToplamSatiri.
                raporYazdir.Rows.Add(item.Grup, "", bosSayi, bosSayi, toplamConMevcutDonem == decimal.Zero ? bosSayi : toplamConMevcutDonem, bosSayi, bosSayi, toplamMevcutDonem == decimal.Zero ? bosSayi : toplamMevcutDonem, 1);
                // Rows[Count - 1] is the row just added. Each row carries the date labels of the
                // record that produced it, and any exception while setting them is swallowed.
                try { raporYazdir.Rows[raporYazdir.Rows.Count - 1]["CariDonemTarihleri"] = item.MevcutDonemTarihleri; raporYazdir.Rows[raporYazdir.Rows.Count - 1]["OncekiDonemTarihleri"] = item.OncekiDonemTarihleri; } catch { }
                try { raporYazdir.Rows[raporYazdir.Rows.Count - 1]["AktifAdiEnglish"] = item.Grup; } catch { }
                grup = item.Grup!;
            }

            if (altGrup != item.AltGrup)
            {
                // Subgroup totals match on both Grup and AltGrup, so subgroups with the same name
                // in different groups are summed separately.
                var toplamMevcutDonem = records.Where(r => r.Grup == item.Grup && r.AltGrup == item.AltGrup).Sum(r => r.MevcutDonem ?? 0);
                var toplamConMevcutDonem = records.Where(r => r.Grup == item.Grup && r.AltGrup == item.AltGrup).Sum(r => r.OncekiDonem ?? 0);
                // Here the totals go to the ToplamAra columns (indexes 3 and 6) rather than
                // ToplamGenel, which is what separates subgroup header rows from group header rows
                // in the output.
                raporYazdir.Rows.Add(item.AltGrup, "", bosSayi, toplamConMevcutDonem == decimal.Zero ? bosSayi : toplamConMevcutDonem, bosSayi, bosSayi, toplamMevcutDonem == decimal.Zero ? bosSayi : toplamMevcutDonem, bosSayi, 1);
                altGrup = item.AltGrup!;
                try { raporYazdir.Rows[raporYazdir.Rows.Count - 1]["CariDonemTarihleri"] = item.MevcutDonemTarihleri; raporYazdir.Rows[raporYazdir.Rows.Count - 1]["OncekiDonemTarihleri"] = item.OncekiDonemTarihleri; } catch { }
                try { raporYazdir.Rows[raporYazdir.Rows.Count - 1]["AktifAdiEnglish"] = item.AltGrup; } catch { }
            }

            // A line row puts its own amounts in AktifOncekiDonem and AktifCariDonem and 0 in
            // AktifToplamSatiri.
            raporYazdir.Rows.Add(item.Adi, item.Kod, item.OncekiDonem, bosSayi, bosSayi, item.MevcutDonem, bosSayi, bosSayi, 0);

            try { raporYazdir.Rows[raporYazdir.Rows.Count - 1]["CariDonemTarihleri"] = item.MevcutDonemTarihleri; raporYazdir.Rows[raporYazdir.Rows.Count - 1]["OncekiDonemTarihleri"] = item.OncekiDonemTarihleri; } catch { }
            try { raporYazdir.Rows[raporYazdir.Rows.Count - 1]["AktifAdiEnglish"] = item.NameEnglish; } catch { }
        }

        // Both trackers are reset for the Pasif pass. i is the table row the next Pasif entry goes
        // into, starting at row 0 so Pasif entries sit beside the Aktif rows.
        grup = "";
        altGrup = "";
        var i = 0;

        foreach (var item in pasifKayitlar)
        {
            if ((item.OncekiDonem is null || item.OncekiDonem == decimal.Zero)
                && (item.MevcutDonem is null || item.MevcutDonem == decimal.Zero))
            {
                continue;
            }

            if (grup != item.Grup)
            {
                var toplamMevcutDonem = records.Where(r => r.Grup == item.Grup).Sum(r => r.MevcutDonem ?? 0);
                var toplamConMevcutDonem = records.Where(r => r.Grup == item.Grup).Sum(r => r.OncekiDonem ?? 0);

                // Once i is past the last row, a new row is appended with a blank Aktif half (nine
                // leading values) and the Pasif values at indexes 9-17; otherwise the existing
                // row's Pasif cells are set by name. For example, with 4 Aktif rows and 6 Pasif
                // entries, rows 0-3 are filled in place and 2 rows are appended.
                if (raporYazdir.Rows.Count < i + 1)
                {
                    raporYazdir.Rows.Add("", "", bosSayi, bosSayi, bosSayi, bosSayi, bosSayi, bosSayi, 0, item.Grup, "", bosSayi, bosSayi, toplamConMevcutDonem == decimal.Zero ? bosSayi : toplamConMevcutDonem, bosSayi, bosSayi, toplamMevcutDonem == decimal.Zero ? bosSayi : toplamMevcutDonem, 1);
                    try { raporYazdir.Rows[raporYazdir.Rows.Count - 1]["CariDonemTarihleri"] = item.MevcutDonemTarihleri; raporYazdir.Rows[raporYazdir.Rows.Count - 1]["OncekiDonemTarihleri"] = item.OncekiDonemTarihleri; } catch { }
                }
                else
                {
                    raporYazdir.Rows[i]["PasifAdi"] = item.Grup;
                    raporYazdir.Rows[i]["PasifKodu"] = "";

                    // A zero total is simply not written, which leaves the cell DBNull, just as
                    // the appended branch stores null.
                    if (toplamConMevcutDonem != decimal.Zero)
                    {
                        raporYazdir.Rows[i]["PasifOncekiDonemToplamGenel"] = toplamConMevcutDonem;
                    }
                    if (toplamMevcutDonem != decimal.Zero)
                    {
                        raporYazdir.Rows[i]["PasifCariDonemToplamGenel"] = toplamMevcutDonem;
                    }
                    raporYazdir.Rows[i]["PasifToplamSatiri"] = 1;
                    try { raporYazdir.Rows[i]["PasifAdiEnglish"] = item.Grup; } catch { }
                }
                // Every header and every line advances i, so each one takes its own row in the
                // Pasif half.
                i++;
                grup = item.Grup!;
            }

            if (altGrup != item.AltGrup)
            {
                var toplamMevcutDonem = records.Where(r => r.Grup == item.Grup && r.AltGrup == item.AltGrup).Sum(r => r.MevcutDonem ?? 0);
                var toplamConMevcutDonem = records.Where(r => r.Grup == item.Grup && r.AltGrup == item.AltGrup).Sum(r => r.OncekiDonem ?? 0);

                if (raporYazdir.Rows.Count < i + 1)
                {
                    // By position, the subgroup totals land at indexes 12 and 15, the Pasif
                    // ToplamAra columns.
                    raporYazdir.Rows.Add("", "", bosSayi, bosSayi, bosSayi, bosSayi, bosSayi, bosSayi, 0, item.AltGrup, "", bosSayi, toplamConMevcutDonem == decimal.Zero ? bosSayi : toplamConMevcutDonem, bosSayi, bosSayi, toplamMevcutDonem == decimal.Zero ? bosSayi : toplamMevcutDonem, bosSayi, 1);
                    try { raporYazdir.Rows[raporYazdir.Rows.Count - 1]["CariDonemTarihleri"] = item.MevcutDonemTarihleri; raporYazdir.Rows[raporYazdir.Rows.Count - 1]["OncekiDonemTarihleri"] = item.OncekiDonemTarihleri; } catch { }
                }
                else
                {
                    // Filling an existing row leaves its date cells as the Aktif record on that
                    // row set them.
                    raporYazdir.Rows[i]["PasifAdi"] = item.AltGrup;
                    raporYazdir.Rows[i]["PasifKodu"] = "";

                    if (toplamConMevcutDonem != decimal.Zero)
                    {
                        raporYazdir.Rows[i]["PasifOncekiDonemToplamAra"] = toplamConMevcutDonem;
                    }
                    if (toplamMevcutDonem != decimal.Zero)
                    {
                        raporYazdir.Rows[i]["PasifCariDonemToplamAra"] = toplamMevcutDonem;
                    }
                    try { raporYazdir.Rows[i]["PasifAdiEnglish"] = item.AltGrup; } catch { }
                    raporYazdir.Rows[i]["PasifToplamSatiri"] = 1;
                }

                altGrup = item.AltGrup!;
                i++;
            }

            // A Pasif line row goes at row i, using the same append-or-fill choice as the headers.
            if (raporYazdir.Rows.Count < i + 1)
            {
                raporYazdir.Rows.Add("", "", bosSayi, bosSayi, bosSayi, bosSayi, bosSayi, bosSayi, 0, item.Adi, item.Kod, item.OncekiDonem, bosSayi, bosSayi, item.MevcutDonem, bosSayi, bosSayi, 0);
                try { raporYazdir.Rows[raporYazdir.Rows.Count - 1]["CariDonemTarihleri"] = item.MevcutDonemTarihleri; raporYazdir.Rows[raporYazdir.Rows.Count - 1]["OncekiDonemTarihleri"] = item.OncekiDonemTarihleri; } catch { }
            }
            else
            {
                raporYazdir.Rows[i]["PasifAdi"] = item.Adi;
                raporYazdir.Rows[i]["PasifKodu"] = item.Kod;
                try { raporYazdir.Rows[i]["PasifOncekiDonem"] = item.OncekiDonem; } catch { }
                try { raporYazdir.Rows[i]["PasifCariDonem"] = item.MevcutDonem; } catch { }
                try { raporYazdir.Rows[i]["PasifAdiEnglish"] = item.NameEnglish; } catch { }
                raporYazdir.Rows[i]["PasifToplamSatiri"] = 0;
            }
            i++;
        }

        raporYazdir.TableName = "Bilanco";

        // Re-expresses the table as named columns tagged decimal, int or string, plus one
        // dictionary per row. DBNull becomes null, and decimals become invariant-culture strings,
        // so 1234.50m becomes "1234.50" whatever the current culture.
        var table = new ReportDataTable(
            "Bilanco",
            raporYazdir.Columns
                .Cast<DataColumn>()
                .Select(c => new ReportDataColumn(
                    c.ColumnName,
                    c.DataType == typeof(decimal) ? "decimal" : c.DataType == typeof(int) ? "int" : "string"))
                .ToArray(),
            raporYazdir.Rows
                .Cast<DataRow>()
                .Select(r => raporYazdir.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => r[c] is DBNull ? null : r[c] is decimal dec ? dec.ToString(CultureInfo.InvariantCulture) : r[c]))
                .ToArray());

        // The converted Bilanco table is the only table in the returned snapshot.
        return new ReportDataSnapshot(
            "NewDataSet",
            "Bilanco",
            "XtraReportMuhasebeBilancoWeb",
            [ table ]);
    }
}
