/*
 * Reads the ERP database settings from configuration once, in the constructor, and rejects bad
 * values with InvalidOperationException. An empty connection string is allowed and means not
 * configured, and the timeout defaults to 30 seconds.
 */
using Microsoft.Extensions.Configuration;
namespace BrivoVel.Server;
internal sealed class ErpDatabaseSettings
{
    internal string SystemConnectionString{get;}
    internal int? DefaultCompanyId{get;}
    internal string SharedBusinessDatabase{get;}
    internal int CommandTimeoutSeconds{get;}
    internal bool Configured=>!string.IsNullOrWhiteSpace(SystemConnectionString);
    internal ErpDatabaseSettings(IConfiguration config)
    {
        SystemConnectionString=config.GetConnectionString("SystemDb")??"";
        DefaultCompanyId=config.GetValue<int?>("Erp:DefaultCompanyId");
        SharedBusinessDatabase=config["Erp:SharedBusinessDatabase"]??"";
        CommandTimeoutSeconds=config.GetValue("Erp:CommandTimeoutSeconds",30);
        // Accepted timeouts are 1 to 120 seconds inclusive.
        if(CommandTimeoutSeconds<1||CommandTimeoutSeconds>120)throw new InvalidOperationException("ERP sorgu süresi 1–120 saniye olmalı.");
        // A missing company id (null) passes; only a zero or negative value throws.
        if(DefaultCompanyId is <=0)throw new InvalidOperationException("Varsayılan şirket kimliği geçersiz.");
        if(Configured)
        {
            // The builder only parses the string to catch malformed syntax. Its result is
            // discarded, and the error message leaves the connection string out.
            try{var checkBuilder=new System.Data.Common.DbConnectionStringBuilder{ConnectionString=SystemConnectionString};}
            catch(ArgumentException){throw new InvalidOperationException("SystemDb bağlantı dizesinin biçimi geçersiz. Değeri sunucu JSON dosyasında kontrol edin.");}
        }
    }
    public override string ToString()=>"ERP database settings (credentials hidden)";
}
