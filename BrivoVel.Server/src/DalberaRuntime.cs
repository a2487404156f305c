/*
 * Plain record types carrying Dalbera options, an execute ticket, a snapshot pairing a document
 * with its options, and loosely typed state collections.
 */
using BrivoVel.Application;
using System.Text.Json;

namespace BrivoVel.Server;

/// <summary>
/// Only Department is required; when the others are omitted, DefaultPos and DefaultCash are true
/// and Confirmations is null.
/// </summary>
internal sealed record DalberaOptions(
    string Department,
    bool DefaultPos = true,
    bool DefaultCash = true,
    GeneratedSalesConfirmations? Confirmations = null);
internal sealed record DalberaExecute(string Ticket);
internal sealed record DalberaSnapshot(DalberaDocument Document, DalberaOptions Options, string State, string Scope, long Expiry);
/// <summary>
/// Record equality compares these dictionaries and lists by reference, so two states holding equal
/// contents in separate collections are unequal.
/// </summary>
internal sealed record DalberaState(Dictionary<string, object?> Customer, Dictionary<string, object?> Branch, Dictionary<string, object?> Sales, Dictionary<string, object?> Project, Dictionary<string, object?> Existing, List<Dictionary<string, object?>> Materials, List<Dictionary<string, object?>> Warehouses, List<Dictionary<string, object?>> Payments, List<Dictionary<string, object?>> CollectionCustomers, List<Dictionary<string, object?>> Accounts);
