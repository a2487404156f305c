namespace BrivoVel.Server;

/// <summary>
/// Content, file name and MIME type for a download response.
/// </summary>
internal sealed record ServiceMaintenanceAssetBytes(byte[] Bytes, string Name, string Mime);
