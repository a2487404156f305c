/*
 * Reads the Pay and Payda values for a trimmed withholding code, preferring the row for the given
 * company over shared rows whose company is null or empty, then the lowest Id; returns null when
 * nothing matches.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal static class SqlInvoiceWithholdingCatalog{
internal static async Task<Dictionary<string,object?>?> Read(SqlConnection c,SqlTransaction? t,string company,int timeout,string code,CancellationToken ct)=>(await SqlRowReader.Read(c,t,"SELECT TOP(1) Pay,Payda FROM dbo.TevkifatKodlari WHERE LTRIM(RTRIM(Kodu))=@code AND (SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu='') ORDER BY CASE WHEN SirketKodu=@company THEN 0 ELSE 1 END,Id",timeout,ct,("@code",code.Trim()),("@company",company))).FirstOrDefault();}
