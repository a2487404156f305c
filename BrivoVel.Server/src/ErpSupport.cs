/*
 * Declares shared string constants and the service contracts that server code calls for bulk SMS
 * and email, login network lookup, an edition check, rendering and building outgoing documents
 * from a snapshot dictionary, signing XML bytes, a send-licence check for a company and an
 * electronic transport call.
 */
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace BrivoVel.Server
{
    internal static class ErpSabitleri
    {
        internal const string CariMenuKodu = "4-1-1";
        /// <summary>
        /// Only the key text is defined here, so writers and readers must both use this constant
        /// for their keys to match.
        /// </summary>
        internal const string CompanySessionKey = "CompanyId";
        internal const string LanguageSessionKey = "Language";
    }
    internal interface IBulkMessageTransport
    {
        /// <summary>
        /// SMS and email take different settings types, so a caller must hold the settings that
        /// match the channel it uses.
        /// </summary>
        Task<BulkTransportResult> SendSms(BulkSmsSettings settings, string address, string text, CancellationToken ct);
        Task<BulkTransportResult> SendEmail(ReportSmtpSettings settings, string address, string subject, string text, CancellationToken ct);
    }
    internal interface IWebLoginNetwork { Task<WebLoginNetworkInfo> Resolve(HttpContext context, CancellationToken ct); }
    internal interface IErpEditionLicense { bool Professional(); }
    /// <summary>
    /// Both this and Build take the same read-only snapshot whose values may be null, and return
    /// the document as raw bytes.
    /// </summary>
    internal interface IOutgoingMatbuRenderer { Task<byte[]> Matbu(IReadOnlyDictionary<string, object?> snapshot, CancellationToken ct); }
    internal interface IOutgoingUblBuilder { Task<byte[]> Build(IReadOnlyDictionary<string, object?> snapshot, CancellationToken ct); }
    internal interface IErpUblSigner { Task<byte[]> Sign(byte[] xml, UblSignatureScope scope, CancellationToken ct); }
    /// <summary>
    /// The plain Task carries no result, so a failed check can only show as a faulted task.
    /// </summary>
    internal interface IErpElectronicSendLicense { Task Verify(IReadOnlyDictionary<string, object?> company, CancellationToken ct); }
    internal interface IErpElectronicTransport { Task<JsonElement> Execute(ElectronicBridgeInput input, CancellationToken ct); }
}
