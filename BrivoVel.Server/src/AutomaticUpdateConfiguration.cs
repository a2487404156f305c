/*
 * Builds the configuration that a scheduled updater run uses, from the IIS site folder named by
 * "--contentRoot". It reads environmentVariable entries from that folder's web.config when the
 * file is present and picks the environment name from them. It then layers the appsettings files,
 * process environment variables and the web.config values, with later sources taking precedence.
 */
using System.Xml;
using System.Xml.Linq;

namespace BrivoVel.Server;

internal static class AutomaticUpdateConfiguration
{
    internal static ConfigurationRoot Load(string[] args)
    {
        // Scheduled jobs do not receive the variables IIS passes to the site,
        // so the web.config values are read and applied last.
        var rootIndex = Array.IndexOf(args, "--contentRoot");
        if (rootIndex < 0 || rootIndex + 1 >= args.Length)
            throw new ArgumentException("IIS fiziksel klasörü --contentRoot ile verilmelidir.");
        var folder = Path.GetFullPath(args[rootIndex + 1]);
        var webConfiguration = new Dictionary<string, string?>();
        var webConfigPath = Path.Combine(folder, "web.config");
        if (File.Exists(webConfigPath))
        {
            // DTDs are prohibited, no resolver is set and input is capped at 4,000,000 characters.
            using var reader = XmlReader.Create(webConfigPath, new()
            {
                DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
                MaxCharactersInDocument = 4_000_000
            });
            foreach (var variable in XDocument.Load(reader).Descendants("environmentVariable"))
            {
                var name = (string?)variable.Attribute("name");
                if (!string.IsNullOrWhiteSpace(name))
                    webConfiguration[name.Replace("__", ":")] = (string?)variable.Attribute("value");
            }
        }
        // Values from web.config take precedence over process variables, and ASPNETCORE_ over
        // DOTNET_; with none set, "Production" is used.
        var environmentName = webConfiguration.GetValueOrDefault("ASPNETCORE_ENVIRONMENT")
            ?? webConfiguration.GetValueOrDefault("DOTNET_ENVIRONMENT")
            ?? Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
            ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
            ?? "Production";
        // The name goes into a file name below, so only letters, digits, '-' and '_' are allowed;
        // "Staging" selects appsettings.Staging.json.
        if (environmentName.Any(c => !char.IsLetterOrDigit(c) && c is not '-' and not '_'))
            throw new ArgumentException("Sunucu ortam adı geçersiz.");
        return (ConfigurationRoot)new ConfigurationBuilder()
            .SetBasePath(folder)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
            .AddJsonFile("appsettings." + environmentName + ".json", optional: true, reloadOnChange: false)
            .AddJsonFile("appsettings.local.json", optional: true, reloadOnChange: false)
            .AddEnvironmentVariables()
            .AddInMemoryCollection(webConfiguration)
            .Build();
    }
}
