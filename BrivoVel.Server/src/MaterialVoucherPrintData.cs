using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>Bir malzeme fişinin basımında kullanılan veri kesiti, sürümü ve numarası.</summary>
internal sealed record MaterialVoucherPrintData(ReportDataSnapshot Snapshot, string Version, string Number);
