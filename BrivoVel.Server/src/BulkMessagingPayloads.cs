/*
 * Records that carry bulk messaging data between the endpoints and the service: the send input
 * with its recipients, source descriptions and contact rows.
 */
using Microsoft.Extensions.DependencyInjection;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record BulkMessageSource(string Id, string Name, string Program,
    string[] Phones, bool Email);

/// <summary>
/// When omitted, Phone holds the literal text "phone".
/// </summary>
internal sealed record BulkRecipient(string Source, int Id, string Phone = "phone");

internal sealed record BulkMessageInput(string Scope, Guid RequestId, string Channel,
    string Subject, string Text, BulkRecipient[] Recipients);

internal sealed record BulkMessageContact(int Id, string Code, string Name, string Phone,
    string Phone2, string Tel1, string Tel2, string Tel3, string Email, decimal Balance);
