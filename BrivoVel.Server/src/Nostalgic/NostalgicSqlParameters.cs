/*
 * Turns a report filter and a company code into a parameterised SqlCommand. Report SQL builders
 * call InListeOlustur to write IN-list placeholders, then call Bind to attach values under those
 * same names.
 */
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server.Nostalgic;

/// <summary>
/// Nostaljik rapor SQL'lerine ortak SqlParameter binding.
/// </summary>
internal static class NostalgicSqlParameters
{
    internal static string InListeOlustur(int count, string prefix)
        => string.Join(", ", Enumerable.Range(0, count).Select(i => prefix + i));

    internal static SqlCommand Bind(string sql, NostaljikRaporFiltreDegerleri f, string company)
    {
        var cmd = new SqlCommand { CommandText = sql };
        // The company and both dates are always bound; a null company becomes an empty string.
        cmd.Parameters.Add("@SirketKodu", SqlDbType.VarChar).Value = company ?? "";
        cmd.Parameters.Add("@TarihBaslangic", SqlDbType.DateTime).Value = f.TarihBaslangic;
        cmd.Parameters.Add("@TarihBitis", SqlDbType.DateTime).Value = f.TarihBitis;

        foreach (var (name, val) in new[]
        {
            ("@CariKodBas", f.CariKodBaslangic),
            ("@CariKodBit", f.CariKodBitis),
            ("@MalzemeKodBas", f.MalzemeKodBaslangic),
            ("@MalzemeKodBit", f.MalzemeKodBitis),
            ("@KategoriKodu", f.KategoriKodu),
            ("@AltKategoriKodu", f.AltKategoriKodu),
            ("@GrupKodu", f.GrupKodu)
        })
        {
            // A blank filter binds no parameter, so SQL may use these names only under the same
            // blank test. Bound values are trimmed.
            if (!string.IsNullOrWhiteSpace(val))
                cmd.Parameters.Add(name, SqlDbType.VarChar).Value = val.Trim();
        }

        // Uses zero-based @Amb, @CPl and @BPl names to match InListeOlustur. A null list binds
        // nothing.
        for (int a = 0; a < (f.AmbarKodlari?.Count ?? 0); a++)
            cmd.Parameters.Add("@Amb" + a, SqlDbType.VarChar).Value = f.AmbarKodlari![a];
        for (int a = 0; a < (f.CariPlasiyerIdListesi?.Count ?? 0); a++)
            cmd.Parameters.Add("@CPl" + a, SqlDbType.Int).Value = f.CariPlasiyerIdListesi![a];
        for (int a = 0; a < (f.BelgePlasiyerIdListesi?.Count ?? 0); a++)
            cmd.Parameters.Add("@BPl" + a, SqlDbType.Int).Value = f.BelgePlasiyerIdListesi![a];

        return cmd;
    }
}
