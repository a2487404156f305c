/*
 * Carries a mode, a record id, a kind, a type, VergiNo and TckNo.
 */
using BrivoVel.Application;
using BrivoVel.Contracts;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed record CustomerElectronicLabelQuery(string Mode, int Id, string Kind, string Type, string VergiNo, string TckNo);
