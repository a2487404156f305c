/*
 * Carries the data for saving a lot card, with free-form field values kept as raw JSON elements.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BrivoVel.Application
{
    /// <summary>
    /// Omitted arguments mean manual numbering, no image, no stock in kg and zero for each linked
    /// id.
    /// </summary>
    public sealed record LotCardSave(
        string Kind,
        int Id,
        string Version,
        string Scope,
        Dictionary<string, JsonElement> Values,
        bool KgStock = false,
        string Department = "",
        string NumberingMode = "manual",
        int NumberTemplateId = 0,
        int CuttingOrderId = 0,
        int SourceLotId = 0,
        LotImageInput Image = null);
}
