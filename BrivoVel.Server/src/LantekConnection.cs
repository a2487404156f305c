/*
 * Builds a SQL Server connection for Lantek from encrypted settings in an order import INI,
 * decrypting each value with the given library.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

static class LantekConnection
{
    internal static string Crypt(
        string library, string value, bool encrypt, string label = "Lantek")
        => ErpLegacySettings.Crypt(library, value, encrypt, label);

    internal static SqlConnection OpenDefinition(OrderImportIni ini, string library)
    {
        // Every value comes from the DisProgramsqlLantek section and is decrypted before use.
        string Value(string key) => Crypt(
            library, ini.Get("DisProgramsqlLantek", key), false);

        var server = Value("ad");
        var database = Value("veritaban");
        // Only server and database are required; an empty user name or password passes through as
        // is.
        if (server == "" || database == "")
            throw new CardRuleException("Mevcut ERP Lantek bağlantı tanımı eksik.");
        // The connection is returned unopened; the caller opens and disposes it.
        return new(new SqlConnectionStringBuilder
        {
            DataSource = server,
            InitialCatalog = database,
            UserID = Value("kulad"),
            Password = Value("sifre"),
            IntegratedSecurity = false,
            TrustServerCertificate = true,
            ConnectTimeout = 15,
            MultipleActiveResultSets = true
        }.ConnectionString);
    }
}
