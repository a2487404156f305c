/*
 * Records for an export voucher field and a write request, with optional trailing parameters.
 */
namespace BrivoVel.Application;
public sealed record ExportVoucherField(string Key, string Label, string Section, string Kind = "text");
public sealed record ExportVoucherWrite(int Id,string Scope,string Version,Dictionary<string,string> Values,string Suffix="",bool SameCustomer=false,string OrderVersion="");
