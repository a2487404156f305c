namespace BrivoVel.Server;

/// <summary>
/// Bir malzeme fişinin basılı PDF'i; içerik, fiş numarası ve sürümüyle birlikte taşınır.
/// </summary>
internal sealed record MaterialVoucherPdf(byte[] Content, string Number, string Version);
