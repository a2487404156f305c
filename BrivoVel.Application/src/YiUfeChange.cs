namespace BrivoVel.Application;

/// <summary>
/// Yİ-ÜFE Endeksi veri modeli.
/// </summary>
/// <param name="Id">Benzersiz kimlik.</param>
/// <param name="Yil">Bilgilerin ait olduğu yıl.</param>
/// <param name="Ay">Bilgilerin ait olduğu ay.</param>
/// <param name="YiUfe">Yİ-ÜFE değeri.</param>
/// <param name="Version">Data versiyon bilgisi.</param>
public sealed record YiUfeChange(int Id, int? Yil, int? Ay, string YiUfe, string Version = "");
