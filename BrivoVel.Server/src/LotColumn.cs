/*
 * Declares LotColumn, describing a column's field, title, width, visibility, format and order.
 */
namespace BrivoVel.Server;

using System.Text.Json;
using BrivoVel.Application;

internal sealed record LotColumn(string field, string title, int width, bool defaultVisible, string format, int order);
