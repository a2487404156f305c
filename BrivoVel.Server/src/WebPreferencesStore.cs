/*
 * Records carrying preference values with their scope and revision, as read and as saved.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record PreferencesSnapshot(bool Available, string Scope, long Revision, ErpPreferences Values, string? Reason = null);
internal sealed record PreferencesSave(ErpPreferences Values, long Revision, string Scope);
