/*
 * Proves a browser user's public IP address through an external licensing authority and keeps the
 * verified address in the session for a short time. A GET to Route calls Begin, which stores a
 * per-session binding and caches a nonce challenge. The client then obtains a proof from the
 * authority's URL and POSTs it back. Accept sends that proof and the nonce to the authority over
 * SOAP, checks the reply with Parse, and saves an Observation that Read returns. Preserve must
 * wrap later middleware so that the observation survives a session that gets replaced during
 * login.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server
{
    internal sealed record WebReportDesignSession(
        Guid Id, int UserId, int CompanyId, string Company,
        string Kind, string Version, DateTime ExpiresAt, string Directory,
        int LayoutId = 0,
        ReportPrintFilter ReportFilter = null,
        string ReportScope = null,
        ReportLayoutCreate PendingLayout = null,
        bool ErpLayout = false);

    internal sealed class WebPublicIpProof(IConfiguration configuration, IHttpClientFactory clients, IMemoryCache cache)
    {
        internal const string Route = "/api/auth/network";
        private const string BindingKey = "Web App public IP binding", ChallengeKey = "Web App public IP challenge", ObservationKey = "Web App public IP observation";
        private sealed record Challenge(string Nonce, string Connection);
        internal sealed record Observation(string Ip, string Connection, DateTimeOffset Expires);
        /// <summary>
        /// Returns null, which turns the whole feature off, unless the configured URL is absolute
        /// HTTPS with no user info, query or fragment.
        /// </summary>
        internal Uri Authority => Uri.TryCreate(configuration["Licensing:AuthorityUrl"], UriKind.Absolute, out Uri value) && value.Scheme == Uri.UriSchemeHttps && value.UserInfo == "" && value.Query == "" && value.Fragment == "" ? value : null;
        /// <summary>
        /// Fingerprints the network path as the SHA-256 hex of the normalized remote address plus
        /// the raw X-Forwarded-For and Forwarded headers joined by "|". If any of these differ
        /// between requests, a challenge or observation is rejected.
        /// </summary>
        internal static string Connection(HttpContext context) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(WebLoginNetwork.Normalize(context.Connection.RemoteIpAddress) + "|" + (string)context.Request.Headers["X-Forwarded-For"] + "|" + (string)context.Request.Headers["Forwarded"])));
        private static Observation Current(HttpContext context)
        {
            ISession session = context.Features.Get<ISessionFeature>()?.Session; if (session?.IsAvailable != true) return null;
            string value = session.GetString(ObservationKey);
            // When the session holds no value, this falls back to the copy that Preserve put in
            // request items. Either source counts only if it has not expired and its connection
            // fingerprint matches. Malformed JSON is treated as absent.
            try { var observation = value == null ? context.Items[ObservationKey] as Observation : JsonSerializer.Deserialize<Observation>(value); return observation != null && observation.Expires > DateTimeOffset.UtcNow && observation.Connection == Connection(context) ? observation : null; }
            catch (JsonException) { return null; }
        }
        internal static string Read(HttpContext context) => Current(context)?.Ip;
        // Giriş işlemi yeni oturum çerezi üretebildiği için gözlem oturumun dışında
        // istek öğelerinde korunur. Son kullanma ve bağlantı bağı okuma sırasında
        // yeniden kontrol edilir.
        internal static async Task Preserve(HttpContext context, RequestDelegate next)
        {
            // The copy is taken before the pipeline runs, while the old session can still be read.
            var observed = Current(context); if (observed != null) context.Items[ObservationKey] = observed;
            try { await next(context); }
            finally { if (context.Session.GetString(ObservationKey) == null) { var observation = Current(context); if (observation != null) context.Session.SetString(ObservationKey, JsonSerializer.Serialize(observation)); } }
        }
        internal object Begin(HttpContext context)
        {
            Uri authority = Authority; if (authority == null) return new { Enabled = false };
            // The binding is created once per session. Later calls reuse it, so each new Begin
            // replaces any outstanding challenge under the same cache key.
            string binding = context.Session.GetString(BindingKey); if (binding == null) { binding = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)); context.Session.SetString(BindingKey, binding); }
            string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            cache.Set(ChallengeKey + binding, new Challenge(nonce, Connection(context)), TimeSpan.FromMinutes(2));
            return new { Enabled = true, Nonce = nonce, Url = new Uri(authority, "WebPublicIp.ashx").AbsoluteUri };
        }
        internal async Task<bool> Accept(HttpContext context, string proof, CancellationToken ct)
        {
            string binding = context.Session.GetString(BindingKey); Uri authority = Authority; Challenge challenge;
            // Empty or oversized proofs, a missing or expired challenge, and a challenge made from
            // a different connection fingerprint are all rejected before any outbound call.
            if (authority == null || binding == null || string.IsNullOrEmpty(proof) || proof.Length > 2048 || !cache.TryGetValue(ChallengeKey + binding, out challenge) || challenge == null || challenge.Connection != Connection(context)) return false;
            string nsValue = configuration["Licensing:SoapNamespace"] ?? "http://tempuri.org/";
            using var message = new HttpRequestMessage(HttpMethod.Post, authority);
            message.Headers.Add("SOAPAction", "\"" + nsValue.TrimEnd('/') + "/WebPlatformPublicIpDogrula\"");
            message.Content = new StringContent(Build(proof, challenge.Nonce, nsValue), Encoding.UTF8, "text/xml");
            using var response = await clients.CreateClient("public-ip-proof").SendAsync(message, ct);
            if (!response.IsSuccessStatusCode) return false;
            string ip = Parse(await response.Content.ReadAsStringAsync(ct), challenge.Nonce, nsValue);
            // After the await, the session binding and the cached challenge must still be the
            // same. A Begin that ran meanwhile makes this attempt fail instead of accepting a
            // stale nonce.
            if (ip == null || context.Session.GetString(BindingKey) != binding || !cache.TryGetValue(ChallengeKey + binding, out Challenge latest) || latest != challenge) return false;
            // Removing the challenge makes it single-use. The verified IP stays valid for five
            // minutes.
            cache.Remove(ChallengeKey + binding); context.Session.SetString(ObservationKey, JsonSerializer.Serialize(new Observation(ip, challenge.Connection, DateTimeOffset.UtcNow.AddMinutes(5)))); return true;
        }
        internal static string Build(string proof, string nonce, string nsValue)
        {
            XNamespace ns = nsValue, soap = "http://schemas.xmlsoap.org/soap/envelope/";
            // XElement escapes the proof and nonce as text content, so the client's proof cannot
            // change the envelope structure.
            return new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap), new XElement(soap + "Body", new XElement(ns + "WebPlatformPublicIpDogrula", new XElement(ns + "proof", proof), new XElement(ns + "nonce", nonce))))).ToString(SaveOptions.DisableFormatting);
        }
        internal static string Parse(string xml, string nonce, string nsValue)
        {
            XNamespace ns = nsValue; var result = WebLicenseSoapClient.ResponseBody(xml, 8192).Element(ns + "WebPlatformPublicIpDogrulaResponse")?.Element(ns + "WebPlatformPublicIpDogrulaResult");
            // Each of the three fields must appear exactly once, and the echoed nonce must equal
            // the one that was sent.
            if (result == null || new[] { "Nonce", "PublicIp", "IssuedAtUtc" }.Any(f => result.Elements(ns + f).Count() != 1) || result.Element(ns + "Nonce")?.Value != nonce) return null;
            // A timestamp without an offset is read as UTC. It is accepted only from two minutes
            // in the past up to fifteen seconds in the future, which allows for clock skew.
            if (!DateTimeOffset.TryParse(result.Element(ns + "IssuedAtUtc")?.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var issued) || issued < DateTimeOffset.UtcNow.AddMinutes(-2) || issued > DateTimeOffset.UtcNow.AddSeconds(15)) return null;
            if (!IPAddress.TryParse(result.Element(ns + "PublicIp")?.Value, out var ip) || !WebLoginNetwork.Public(ip)) return null; return WebLoginNetwork.Normalize(ip).ToString();
        }
        internal static void Map(WebApplication app)
        {
            app.MapGet(Route, (HttpContext context, WebPublicIpProof service) => { context.Response.Headers.CacheControl = "no-store"; return Results.Ok(service.Begin(context)); }).RequireRateLimiting("login");
            app.MapPost(Route, async (HttpContext context, WebPublicIpSubmission input, WebPublicIpProof service, CancellationToken ct) =>
            {
                context.Response.Headers.CacheControl = "no-store";
                try { return await service.Accept(context, input.Proof, ct) ? Results.Ok(new { ok = true }) : Results.Problem(statusCode: 400, detail: "Kullanıcı public IP'si doğrulanamadı."); }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException or XmlException) { if (ct.IsCancellationRequested) throw; return Results.Problem(statusCode: 503, detail: "Public IP doğrulama servisine ulaşılamadı."); }
            }).RequireRateLimiting("login");
        }
    }
}
