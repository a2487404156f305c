/*
 * Immutable positional record holding a line, a target, a VAT-included flag and a slot.
 */
namespace BrivoVel.Server;
internal sealed record MobileDiscountInput(int Line,decimal Target,bool VatIncluded,int Slot);
