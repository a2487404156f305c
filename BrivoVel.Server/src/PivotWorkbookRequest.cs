/*
 * Request record that carries a workbook as a raw byte array.
 */
namespace BrivoVel.Server;

internal sealed record PivotWorkbookRequest(byte[] Workbook);
