/*
 * Contract for downloading and uploading JPEG bytes keyed by barcode; Prepare has a default no-op
 * body, so implementers may skip it.
 */
namespace BrivoVel.Server;

internal interface IMaterialCentralImageClient
{
    bool UploadAvailable { get; }
    bool InsecureUpload { get; }
    Task<byte[]> Download(string barcode, CancellationToken ct);
    Task Upload(string barcode, byte[] jpeg, bool allowLegacyHttp, CancellationToken ct);
    Task Prepare(CancellationToken ct) { return Task.CompletedTask; }
}
