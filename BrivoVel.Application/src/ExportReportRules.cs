/*
 * Checks in order that the id is positive and the type is 1–4, that approval was given and that
 * linked records exist. It throws ArgumentException for the first check and CardRuleException with
 * 409 for the others.
 */
namespace BrivoVel.Application;
/// <summary>
/// Types 3 and 4 share the last message.
/// </summary>
public static class ExportReportRules { public static void Validate(int id, int type, bool approved, int linkedRecords) { if (id <= 0 || type < 1 || type > 4) throw new ArgumentException("Yazdırılacak ihracat fişini seçin."); if (!approved) throw new CardRuleException("İhracat fişi için yönetim onayı gerekli. Önce onay isteyin.", 409); if (linkedRecords == 0) throw new CardRuleException(type == 1 ? "Önce Proforma Invoice (Teklif) oluşturun." : type == 2 ? "Önce Commercial Invoice (Sipariş) oluşturun." : "Önce Packing List oluşturun.", 409); } }
