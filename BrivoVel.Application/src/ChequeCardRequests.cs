namespace BrivoVel.Application;

/// <summary>Çek/senet kartı ekleme, düzenleme, silme ve özel alan kaydı isteği.</summary>
public sealed record ChequeCardInput(int Id, string Scope, string Version, int Type, int CustomerId,
    string NumberMode, int NumberTemplateId, Dictionary<string, string> Values);

/// <summary>Çek/senet kartı ödeme, bordro, İptal ve ciro komutu.</summary>
public sealed record ChequeCardCommand(int Id, string Scope, string Version, string Action,
    int PersonId = 0, string Description = "", string Lawyer = "");
