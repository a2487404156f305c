/*
 * Holds the e-invoice choices that InvoiceElectronicRules.Validate checks; every member defaults
 * to zero, false, empty or null.
 */
using System;

namespace BrivoVel.Application;

public sealed record InvoiceElectronicInfo(
    int Scenario = 0,
    int Type = 0,
    bool InternetSale = false,
    string PaymentCode = "",
    bool VatExempt = false,
    string ExemptionCode = "",
    string SpecialBaseCode = "",
    string ExportRegisteredCode = "",
    string ReturnInvoiceNumber = "",
    DateTime? ReturnInvoiceDate = default);
