namespace BrivoVel.Server;

/// <summary>
/// A receipt attachment as stored; the cheque receipt handler sends it as a download under Name.
/// </summary>
internal sealed record ChequeAttachmentFile(string Name, byte[] Bytes);
