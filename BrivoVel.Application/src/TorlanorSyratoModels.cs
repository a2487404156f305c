/*
 * Option and line records; by default the options create customers, materials and payment terms
 * and use the default POS, with empty department, depot and project.
 */
namespace BrivoVel.Application;

public sealed record TorlanorSyratoOptions(
    string Department = "",
    string Depot = "",
    string Project = "",
    bool CreateCustomers = true,
    bool CreateMaterials = true,
    bool CreatePaymentTerms = true,
    bool DefaultPos = true,
    GeneratedSalesConfirmations? Confirmations = null);

public sealed record TorlanorSyratoLine(
    string Code,
    string Unit,
    decimal Quantity,
    decimal Price,
    decimal Vat,
    decimal[] Discounts);
