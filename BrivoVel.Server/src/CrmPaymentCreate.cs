/*
 * Carries the fields of one payment-link creation request.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record CrmPaymentCreate(Guid OperationId, string Scope, int CustomerId, string Amount, string Description, string Note);
