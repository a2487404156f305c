/*
 * Declares a sealed positional record that bundles one command's inputs.
 */
namespace BrivoVel.Server;

/// <summary>
/// Record equality compares Rows by array reference, not by contents.
/// </summary>
sealed record ElektraCommand(string Scope, int Mode, ElektraOptions Options, string[][] Rows, string Version = "", int Group = 0, BrivoVel.Application.GeneratedSalesConfirmations? Confirmations = null);
