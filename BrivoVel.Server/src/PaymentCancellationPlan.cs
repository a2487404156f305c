/*
 * Immutable records with value equality for cancellation movements and plan entries, each holding
 * a currency, a total and a foreign amount.
 */
namespace BrivoVel.Server;

internal sealed record CancellationMovement(int Project, int Currency, decimal Rate,
                                            decimal Total, decimal Foreign)
{
}

internal sealed record CancellationPlan(int Movement, int Payment, DateTime Due,
                                        int Currency, decimal Total, decimal Foreign);
