/*
 * Carries a producer receipt's header values and its lines as one immutable record, with defaults
 * for numbering, confirmation flags and document type.
 */
namespace BrivoVel.Application
{
    using System;

    /// <summary>
    /// Record equality compares Lines by array reference, so two inputs holding equal but separate
    /// line arrays are not equal.
    /// </summary>
    public sealed record ProducerReceiptInput(
        int Id,
        string Scope,
        string Version,
        string Number,
        DateTime Date,
        string Department,
        int WarehouseId,
        int CustomerId,
        DateTime DueDate,
        int CurrencyId,
        decimal Rate,
        decimal ForeignPayable,
        string DocumentNumber,
        string SpecialCode,
        string Description,
        int Status,
        bool StockAndCustomerIneffective,
        bool CustomerIneffective,
        ProducerReceiptLine[] Lines,
        string NumberMode = "manual",
        int NumberTemplateId = 0,
        bool SentConfirmed = false,
        bool ArchiveConfirmed = false,
        bool ControlConfirmed = false,
        int DocumentType = 2);
}
