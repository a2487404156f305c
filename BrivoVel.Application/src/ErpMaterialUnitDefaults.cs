/*
 * Builds the default field map for a material's units. The main unit carries the given weight as
 * both its net and gross kilograms.
 */
namespace BrivoVel.Application;

/// <summary>ERP defaults for material units.</summary>
public static class ErpMaterialUnitDefaults
{
    public static Dictionary<string, object?> Values(string mainUnit, decimal mainWeight = 0)
    {
        var values = new Dictionary<string, object?>
        {
            ["Brm1"] = string.IsNullOrWhiteSpace(mainUnit) ? "" : mainUnit,
            ["Brm1NetKg"] = mainWeight,
            ["Brm1BrutKg"] = mainWeight,
            ["Brm1Hacim"] = 0m,
        };
        // Units 2 to 4 start with an empty name, a multiplier of 1, and zero weights and volume.
        for (var u = 2; u <= 4; u++)
        {
            values["Brm" + u] = "";
            values["Brm" + u + "Carpan"] = 1m;
            values["Brm" + u + "NetKg"] = values["Brm" + u + "BrutKg"] = values["Brm" + u + "Hacim"] = 0m;
        }
        return values;
    }
}
