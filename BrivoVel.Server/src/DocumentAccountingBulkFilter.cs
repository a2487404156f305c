/*
 * Holds a From and To date pair for bulk document accounting.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed record DocumentAccountingBulkFilter(DateOnly From, DateOnly To);
