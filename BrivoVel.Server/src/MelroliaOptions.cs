using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Melrolia aktarımında belge başına kullanılan bölüm, proje ve depo kodları, varsayılan
/// POS seçimi ve isteğe bağlı satış onayları.
/// </summary>
internal sealed record MelroliaOptions(string Department, string Project, string Depot, bool DefaultPos = true, GeneratedSalesConfirmations Confirmations = null);
