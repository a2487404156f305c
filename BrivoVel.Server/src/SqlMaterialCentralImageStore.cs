/*
 * Lists barcoded materials for a central image workflow, split by whether a picture exists. In
 * mode "upload" it returns materials whose chosen image has data, with one barcode each: the
 * lowest-ID barcode of the first unit. Any other mode returns materials without image data, with
 * one row per company barcode. Rows are limited by the financial report scope on Malzemeler, and
 * rows with an empty barcode are dropped.
 */
using Microsoft.Data.SqlClient;
using System.Text.Json;
namespace BrivoVel.Server;

internal sealed class SqlMaterialCentralImageStore(ErpDatabaseSettings settings, string company)
{
    ErpDatabaseSettings erpSettings = settings;
    string companyCode = company;
    internal async Task<List<Dictionary<string, object?>>> Candidates(SqlConnection c, SqlTransaction? t, CustomerAccess access,
        string mode, CancellationToken ct)
    {
        var scope = await new SqlFinancialReportScope(c, t, access, erpSettings.CommandTimeoutSeconds, null).Where("Malzemeler", "m", ct, false);
        // Picks one image per material, preferring the company's own row over shared rows whose
        // company is NULL or empty, then the lowest ID. size is the byte length of img1.
        var picture = "OUTER APPLY(SELECT TOP(1) r.ID,DATALENGTH(r.img1) size FROM dbo.MalzemeResimleri r " +
            "WHERE r.MalzemeId=m.MalzemeId AND (r.SirketKodu=@company OR r.SirketKodu IS NULL OR r.SirketKodu=N'') " +
            "ORDER BY CASE WHEN r.SirketKodu=@company THEN 0 ELSE 1 END,r.ID) picture";
        var barcode = mode == "upload"
            ? "CROSS APPLY(SELECT TOP(1) ID,Barkod FROM dbo.MalzemeBarkodlari b WHERE b.MalzemeId=m.MalzemeId AND b.SirketKodu=@company AND b.BirimSira=1 ORDER BY b.ID) b"
            : "JOIN dbo.MalzemeBarkodlari b ON b.MalzemeId=m.MalzemeId AND b.SirketKodu=@company";
        // A material with no image row has a NULL size, which COALESCE turns into 0, so it counts
        // as lacking a picture.
        var state = mode == "upload" ? "COALESCE(picture.size,0)>0" : "COALESCE(picture.size,0)=0";
        // The access lists are serialized to JSON parameters for use by the scope predicate.
        var rows = await SqlRowReader.Read(c, t, $"""
            SELECT m.MalzemeId id,m.Kodu code,m.Adi name,b.ID barcodeId,b.Barkod barcode FROM dbo.Malzemeler m
            {picture} {barcode} WHERE ({scope}) AND {state} AND NULLIF(b.Barkod,N'') IS NOT NULL
            ORDER BY m.MalzemeId,b.ID
            """, erpSettings.CommandTimeoutSeconds, ct, ("@company", companyCode), ("@codes", JsonSerializer.Serialize(access.Codes)),
            ("@departments", JsonSerializer.Serialize(access.Departments)), ("@types", JsonSerializer.Serialize(access.HiddenTypes)));
        return rows;
    }
}
