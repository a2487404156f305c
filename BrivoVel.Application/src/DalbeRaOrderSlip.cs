/*
 * Carries one order slip's header, customer, ship-to, staff and warehouse fields plus its line
 * items and conversion details as a settable data holder with no logic.
 */
namespace BrivoVel.Application;

public class DalbeRaOrderSlip
{
   /// <summary>
   /// Neither list property has an initializer, so Items and ConversionDetails stay null until a
   /// caller assigns them.
   /// </summary>
   public List<DalbeRaOrderItem> Items { get; set; }
    public string? Oid { get; set; }
    public int Type { get; set; }
    public DateTime ActualDate { get; set; }
    /// <summary>
    /// DueDate, ShipmentDate and CanceledDate can be null, whereas ActualDate is a plain DateTime
    /// and reads as DateTime.MinValue if never set.
    /// </summary>
    public DateTime? DueDate { get; set; }
    public DateTime? ShipmentDate { get; set; }
    public string? SlipNo { get; set; }
    public string? DocumentNo { get; set; }
    public bool IsEInvoice { get; set; }
    public bool VATIncluded { get; set; }
    public DateTime? CanceledDate { get; set; }
    public int SlipState { get; set; }
    public List<DalbeRaConversionDetail> ConversionDetails { get; set; }

    public string? CurrentAccountCode { get; set; }
    public string? CurrentAccountName { get; set; }
    public string? CurrentAccountERPCode { get; set; }
    public string? CurrentAccountCustomCode4 { get; set; }
    public string? ShipToCurrentAccountCode { get; set; }
    public string? ShipToCurrentAccountCustomCode4 { get; set; }
    public string? ShipToCurrentAccountName { get; set; }
    public string? ShipToAddress1 { get; set; }
    public string? ShipToAddress2 { get; set; }
    public string StaffShortCustomCode1 { get; set; }
    public string StaffERPCode { get; set; }
    public string StaffName { get; set; }
    public decimal GrandTotal { get; set; }
    public string? AddDescription1 { get; set; }
    public string? Description { get; set; }
    public string? SourceWarehouseCode { get; set; }
    public string? SourceWarehouseERPCode { get; set; }
}
