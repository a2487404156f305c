/*
 * Loads the fixed expense-category lists once from an embedded JSON resource with "existing",
 * "opex" and "capex" arrays.
 */
using System.Text.Json;

namespace BrivoVel.Application;

public static class ServiceExpenseCategories
{
    public const string OpexType = "Operasyonel Giderler(Opex)";
    public const string CapexType = "Yatırım Giderleri (Capex)";
    public static IReadOnlyList<string> Existing { get; }
    public static IReadOnlyList<string> All { get; }

    static ServiceExpenseCategories()
    {
        // A missing resource throws inside the static constructor, so the first use of the class
        // fails with TypeInitializationException.
        using var stream = typeof(ServiceExpenseCategories).Assembly.GetManifestResourceStream("Quantum.ServiceExpenseCategories.json") ?? throw new InvalidOperationException("Hizmet gider kategorileri eksik.");
        using var document = JsonDocument.Parse(stream);
        Existing = Array.AsReadOnly(Load("existing"));
        // Keeps the order existing, opex, capex, and keeps any duplicates.
        All = Array.AsReadOnly(Existing.Concat(Load("opex")).Concat(Load("capex")).ToArray());

        string[] Load(string key)
            => document.RootElement.GetProperty(key).EnumerateArray().Select(v => v.GetString()!).ToArray();
    }
}
