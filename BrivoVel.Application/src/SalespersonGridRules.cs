/*
 * Declares records for salesperson grid fields and saved values keyed by field.
 */
using System.Text.Json;
namespace BrivoVel.Application;
public sealed record SalespersonField(string Key,string Label,string Kind="text",bool Hidden=false);
public sealed record SalespersonSave(int Id,string Scope,string Version,Dictionary<string,string> Values);
