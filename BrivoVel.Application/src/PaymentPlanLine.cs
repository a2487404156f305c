/*
 * Holds one payment plan line as an immutable record, with Id defaulting to 0.
 */
namespace BrivoVel.Application;

public sealed record PaymentPlanLine(
    DateTime Vade,
    decimal DovizTutar,
    short DovizTuru,
    decimal DovizKuru,
    decimal Tutar,
    string Aciklama,
    int Id = 0);
