/*
 * Builds a SQL filter for a row alias that matches a company. Either the row's SirketKodu field,
 * read through JSON so the column may be absent, equals the company, or that field is empty and
 * every Cariler row sharing its CARIKOD belongs to that company.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;
internal static class MobileCollectionCompany{
    internal static string Predicate(string alias,string company="@company",string prefix="dbo."){
        var kodu="NULLIF(JSON_VALUE((SELECT "+alias+".* FOR JSON PATH,WITHOUT_ARRAY_WRAPPER),'$.SirketKodu'),N'')";
        return $"({kodu}={company} OR ({kodu} IS NULL AND EXISTS(SELECT 1 FROM {prefix}Cariler webmc WHERE webmc.Kodu={alias}.CARIKOD AND webmc.SirketKodu={company}) AND NOT EXISTS(SELECT 1 FROM {prefix}Cariler webmcother WHERE webmcother.Kodu={alias}.CARIKOD AND ISNULL(webmcother.SirketKodu,N'')<>{company})))";
    }
}
