using System.Collections.Generic;
using System.Text.Json;

namespace BrivoVel.Application;

/// <summary>
/// Definisyon modunun sunucu yanı haritası: kind kodu ↔ ERP tablosu/ekranı/programı.
/// </summary>
public sealed record WarehouseDefinitionMode(
    string Kind, string Table, string Title, string Form, string Program, bool Global = false);

/// <summary>
/// Yazma komutu: id + versiyon dışarıdan gelir; <see cref="Extra"/> kataloğun kolonları
/// dışında gönderilen ek kolonlardır.
/// </summary>
public sealed record WarehouseDefinitionWrite(
    int Id, string Version, string? Code, string Name,
    Dictionary<string, JsonElement>? Extra = null);

/// <summary>Tekil veya toplu yazma zarfı.</summary>
public sealed record WarehouseDefinitionBatch(WarehouseDefinitionWrite[] Items, string? Scope = null);

/// <summary>Silme komutu.</summary>
public sealed record WarehouseDefinitionDelete(int Id, string Version, string? Scope = null);
