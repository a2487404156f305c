/*
 * Carries the material ids, date and mode string for a producer receipt price lookup.
 */
using Newtonsoft.Json;


namespace BrivoVel.Server;

internal sealed record ProducerReceiptPriceRequest(int[] MaterialIds, DateTime Date, string Mode);
