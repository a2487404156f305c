/*
 * Runs a second login step for a web app, driven by the caller's network and a per-user policy.
 * Demand resolves the network and refuses outside access when the policy blocks it. When the
 * caller is not confirmed inside and has an email or mobile, Begin issues a four-digit code tied
 * to a random session binding. SendSms can move an email challenge to SMS, and Verify consumes the
 * code and returns what sign-in needs. Results pass between calls through HttpContext.Items, and
 * SignedIn turns them into claims that Check compares on later requests.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.DataProtection;

namespace BrivoVel.Server;

internal sealed class WebLoginSecurity(WebLoginSecurityStore store, IWebLoginNetwork networks, IWebLoginCodeTransport transport, ErpIdentityService identities, SqlCompanyCatalog companies, Microsoft.AspNetCore.DataProtection.IDataProtectionProvider protection) : IWebSessionAccess
{
    /// <summary>
    /// The purpose string scopes the protector, so challenge state protected under any other
    /// purpose cannot be unprotected here.
    /// </summary>
    private readonly Microsoft.AspNetCore.DataProtection.IDataProtector protector = protection.CreateProtector("Web App login challenge v1");
    /// <summary>
    /// This session key holds the random hex binding. The store only receives its hash, so a
    /// challenge can be found or consumed only from the session that holds the raw value.
    /// </summary>
    private const string BindingKey = "Web App login binding";
    internal const string HttpName = "login-security";

    /// <summary>
    /// An unknown network (Inside null) counts as outside. A user needs a code only if SkipCode is
    /// not true and an email or mobile exists. Example: Inside false, SkipCode null, Email set
    /// gives true.
    /// </summary>
    internal static bool NeedsCode(WebLoginUser user, WebLoginNetworkInfo network) => network.Inside != true && user.SkipCode != true && (!string.IsNullOrWhiteSpace(user.Email) || !string.IsNullOrWhiteSpace(user.Mobile));

    internal async Task<WebLoginNetworkInfo> Demand(Microsoft.AspNetCore.Http.HttpContext context, int user, int? company, CancellationToken ct)
    {
        // The resolved network and user are kept in Items for later auditing, SignedIn and
        // Admission.
        var network = await networks.Resolve(context, ct);
        context.Items["WebLoginNetwork"] = network;
        context.Items["WebLoginUser"] = user;
        var policy = await store.User(user, ct);
        if (policy.BlockOutside && network.Inside != true)
        {
            await store.Audit(user, company, network, "outside_denied", ct: ct);
            // The message depends on whether the inside check failed (null) or answered false.
            var reason = network.Inside == null ? "Şirket içi ağ doğrulanamadı. Şirket dışından erişiminiz kapalı." : "Şirket dışından erişiminiz kapalı.";
            throw new BrivoVel.Application.CardRuleException(reason, 403, null);
        }
        return network;
    }

    /// <summary>
    /// Returns null when no code is needed, so the caller can sign in at once. Otherwise it returns
    /// an anonymous challenge description for the client.
    /// </summary>
    internal async Task<object?> Begin(Microsoft.AspNetCore.Http.HttpContext context, ErpIdentity user, int requestedCompany, string language, CancellationToken ct)
    {
        context.Items["WebLoginUserName"] = user.DisplayName;
        // Clearing the binding first means no earlier challenge from this session can still be
        // matched by binding hash.
        context.Session.Remove(BindingKey);
        // A requested company of zero or less is passed on as no company.
        var network = await Demand(context, user.Id, requestedCompany <= 0 ? null : requestedCompany, ct);
        var policy = await store.User(user.Id, ct);
        if (!NeedsCode(policy, network))
        {
            return null;
        }
        var full = await identities.FindAsync(user.Id, ct) ?? throw new ErpAccessDeniedException();
        var companyRows = await companies.ListAsync(ct);
        CompanyChoice? selected = null;
        // The requested company sorts first, then the user's default company. The first company
        // the identity may use is chosen.
        foreach (var company in companyRows.OrderByDescending(c => c.Id == requestedCompany).ThenByDescending(c => c.Code == full.DefaultCompanyCode))
        {
            // When a company was requested, no other company is considered, so an unusable request
            // ends in access denied.
            if (requestedCompany > 0 && company.Id != requestedCompany) continue;
            if (await identities.CanUseCompanyAsync(user, company.Code, ct))
            {
                selected = company;
                break;
            }
        }
        if (selected is null) throw new ErpAccessDeniedException();
        context.Items["WebLoginCompany"] = selected.Id;
        // Email wins when present. Otherwise SMS is used, and NeedsCode has already ensured a
        // mobile exists.
        var channel = !string.IsNullOrWhiteSpace(policy.Email) ? "email" : "sms";
        var recipient = channel == "email" ? policy.Email : policy.Mobile;
        // 32 random bytes become a 64-character hex binding.
        var binding = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        context.Session.SetString(BindingKey, binding);
        var id = Guid.NewGuid();
        // The range is 0 to 9999 padded to four digits, so 7 becomes "0007".
        var code = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4", System.Globalization.CultureInfo.InvariantCulture);
        // This snapshot of network and policy values is compared again in SendSms and Verify.
        var pending = new WebLoginPending(user.Id, selected.Id, requestedCompany, language, policy.Stamp, network.ClientIp, network.ServerPublicIp, policy.Email, policy.Mobile, network.ClientPublicIp, channel);
        // Only hashes are stored: one of the binding, and one of the challenge id, code and
        // binding. The plain code is never written to the store.
        await store.Create(id, user.Id, selected.Id, WebLoginSecurityStore.Hash(binding), WebLoginSecurityStore.Hash(id.ToString("N") + code + binding), protector.Protect(JsonSerializer.Serialize(pending)), ct);
        var deliveryFailed = false;
        try
        {
            await transport.Send(selected.Id, channel, recipient, code, ct);
            await store.Ready(id, true, ct);
            await store.Audit(user.Id, selected.Id, network, "code_sent_" + channel, ct: ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested && channel == "email" && !string.IsNullOrWhiteSpace(policy.Mobile))
        {
            deliveryFailed = true;
            await store.Audit(user.Id, selected.Id, network, "code_delivery_failed", ct: ct);
        }
        catch
        {
            // A fresh five-second token lets Ready(false) and the audit run even after the request
            // token is cancelled. The original error is then rethrown.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await store.Ready(id, false, cleanup.Token);
            await store.Audit(user.Id, selected.Id, network, "code_delivery_failed", ct: cleanup.Token);
            throw;
        }
        // The expiry and resend delays are fixed values reported to the client, and the
        // destination is masked.
        return new { ok = true, challengeId = id, channel, destination = Mask(channel, recipient!), expiresInSeconds = 300, deliveryFailed, smsAvailable = channel == "email" && !string.IsNullOrWhiteSpace(policy.Mobile), resendAfterSeconds = 20 };
    }

    internal async Task<object> SendSms(Microsoft.AspNetCore.Http.HttpContext context, WebLoginSmsInput input, CancellationToken ct)
    {
        // Without the binding set by Begin, no SMS can be requested.
        var binding = context.Session.GetString(BindingKey) ?? throw new BrivoVel.Application.CardRuleException("Yeniden giriş yapın.", 400, null);
        var bindingHash = WebLoginSecurityStore.Hash(binding);
        var challenge = await store.Pending(input.ChallengeId, bindingHash, ct) ?? throw new BrivoVel.Application.CardRuleException("Giriş doğrulaması geçersiz veya süresi dolmuş. Yeniden giriş yapın.", 400, null);
        var pending = JsonSerializer.Deserialize<WebLoginPending>(protector.Unprotect(challenge.State))!;
        context.Items["WebLoginUser"] = pending.UserId;
        context.Items["WebLoginCompany"] = pending.CompanyId;
        var network = await Demand(context, pending.UserId, pending.CompanyId, ct);
        var policy = await store.User(pending.UserId, ct);
        // Any change in client or server IP, policy stamp, email or mobile since Begin rejects the
        // request with 409.
        if (network.ClientIp != pending.ClientIp || network.ClientPublicIp != pending.ClientPublicIp || network.ServerPublicIp != pending.ServerIp || policy.Stamp != pending.Stamp || policy.Email != pending.Email || policy.Mobile != pending.Mobile)
            throw new BrivoVel.Application.CardRuleException("Giriş bilgileri veya ağ değişti. Yeniden giriş yapın.", 409, null);
        // SMS is offered only for challenges that began on email while a mobile still exists.
        if (pending.Channel != "email" || string.IsNullOrWhiteSpace(policy.Mobile))
            throw new BrivoVel.Application.CardRuleException("Bu giriş için SMS seçeneği kullanılamıyor.", 409, null);
        var code = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4", System.Globalization.CultureInfo.InvariantCulture);
        // Drawing again until the code differs from the current one means the emailed code stops
        // matching once the hash is replaced.
        while (CryptographicOperations.FixedTimeEquals(challenge.CodeHash, WebLoginSecurityStore.Hash(input.ChallengeId.ToString("N") + code + binding)))
            code = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4", System.Globalization.CultureInfo.InvariantCulture);
        var next = protector.Protect(JsonSerializer.Serialize(pending with { Channel = "sms" }));
        var replacement = WebLoginSecurityStore.Hash(input.ChallengeId.ToString("N") + code + binding);
        // The old protected state is passed together with its replacement. A false result is
        // turned into 409, whose message names a 20-second wait, a used code or an SMS already
        // requested.
        var reserved = await store.ReserveSms(input.ChallengeId, bindingHash, challenge.State, next, replacement, ct);
        if (!reserved) throw new BrivoVel.Application.CardRuleException("SMS için 20 saniye bekleyin. Kod kullanılmış veya SMS zaten istenmiş olabilir.", 409, null);
        try
        {
            await transport.Send(pending.CompanyId, "sms", policy.Mobile!, code, ct);
            await store.Ready(input.ChallengeId, true, ct);
            await store.Audit(pending.UserId, pending.CompanyId, network, "code_sent_sms", ct: ct);
        }
        catch
        {
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await store.Ready(input.ChallengeId, false, cleanup.Token);
            await store.Audit(pending.UserId, pending.CompanyId, network, "code_delivery_failed", ct: cleanup.Token);
            throw;
        }
        return new { channel = "sms", destination = Mask("sms", policy.Mobile!) };
    }

    internal static string Mask(string channel, string value)
    {
        if (channel == "sms") return "••••••" + new string(value.Where(char.IsAsciiDigit).ToArray()).TakeLast(4).Aggregate("", (a, b) => a + b);
        var at = value.IndexOf('@');
        return at <= 0 ? "E-posta adresiniz" : value[..1] + "•••" + value[at..];
    }

    internal async Task<(ErpIdentity user, int requestedCompany, string language)> Verify(Microsoft.AspNetCore.Http.HttpContext context, WebLoginCodeInput input, CancellationToken ct)
    {
        var binding = context.Session.GetString(BindingKey);
        // The format is checked before any store access, so malformed input never counts against
        // the challenge.
        if (binding is null || input.Code is not { Length: 4 } || input.Code.Any(c => !char.IsAsciiDigit(c)))
            throw new BrivoVel.Application.CardRuleException("Dört haneli giriş kodunu girin.", 400, null);
        // The target is looked up only so that a rejected code can be audited against the right
        // user, company and network.
        var target = await store.Target(input.ChallengeId, WebLoginSecurityStore.Hash(binding), ct);
        if (target is not null)
        {
            context.Items["WebLoginUser"] = target.Value.Item1;
            context.Items["WebLoginCompany"] = target.Value.Item2;
            context.Items["WebLoginNetwork"] = await networks.Resolve(context, ct);
        }
        // The submitted code is hashed the same way Begin hashed it. A null result means
        // rejection, which the message describes as wrong, expired or over the attempt limit.
        var state = await store.Consume(input.ChallengeId, WebLoginSecurityStore.Hash(binding), WebLoginSecurityStore.Hash(input.ChallengeId.ToString("N") + input.Code + binding), ct);
        if (state is null)
        {
            if (target is not null) await store.Audit(target.Value.Item1, target.Value.Item2, (WebLoginNetworkInfo)context.Items["WebLoginNetwork"]!, "code_rejected", ct: ct);
            throw new BrivoVel.Application.CardRuleException("Kod hatalı, süresi dolmuş veya deneme sınırına ulaşılmış. Gerekirse yeniden kullanıcı girişi yapın.", 400, null);
        }
        // The binding is dropped after a successful consume, so this session cannot verify the
        // challenge again.
        context.Session.Remove(BindingKey);
        WebLoginPending pending;
        // State that cannot be unprotected becomes a 400 instead of an unhandled error.
        try { pending = JsonSerializer.Deserialize<WebLoginPending>(protector.Unprotect(state))!; }
        catch (CryptographicException) { throw new BrivoVel.Application.CardRuleException("Giriş doğrulaması geçersiz. Yeniden giriş yapın.", 400, null); }
        var user = await identities.FindAsync(pending.UserId, ct) ?? throw new ErpAccessDeniedException();
        var network = await Demand(context, user.Id, pending.CompanyId, ct);
        var policy = await store.User(user.Id, ct);
        if (network.ClientIp != pending.ClientIp || network.ClientPublicIp != pending.ClientPublicIp || network.ServerPublicIp != pending.ServerIp || policy.Stamp != pending.Stamp || policy.Email != pending.Email || policy.Mobile != pending.Mobile) throw new BrivoVel.Application.CardRuleException("Giriş bilgileri veya ağ değişti. Yeniden giriş yapın.", 409, null);
        await store.Audit(user.Id, pending.CompanyId, network, "code_verified", ct: ct);
        // SignedIn and Admission read this flag later in the same request.
        context.Items["WebLoginVerified"] = true;
        return (user, pending.RequestedCompany, pending.Language);
    }

    /// <summary>
    /// Used for existing sessions. A Demand refusal becomes false, and its message is kept as the
    /// reason to sign in again.
    /// </summary>
    internal async Task<bool> Check(Microsoft.AspNetCore.Http.HttpContext context, int user, int? company, CancellationToken ct)
    {
        WebLoginNetworkInfo network;
        try { network = await Demand(context, user, company, ct); }
        catch (BrivoVel.Application.CardRuleException ex)
        {
            context.Items["WebLoginReauthReason"] = ex.Message;
            return false;
        }
        var policy = await store.User(user, ct);
        // Since && binds tighter than ||, the session is valid when no code is needed now, or when
        // its claims show verification and the same client IP and public IP. A null public IP
        // compares as an empty string.
        var valid = !NeedsCode(policy, network) || context.User.FindFirst("webLoginVerified")?.Value == "true" &&
            context.User.FindFirst("webLoginIp")?.Value == network.ClientIp &&
            (context.User.FindFirst("webLoginPublicIp")?.Value ?? "") == (network.ClientPublicIp ?? "");
        if (!valid)
            context.Items["WebLoginReauthReason"] = "Bağlantı ağınız veya giriş güvenliği ayarlarınız değişti. Giriş koduyla yeniden doğrulama gerekiyor.";
        return valid;
    }

    internal async Task Admission(Microsoft.AspNetCore.Http.HttpContext context, int user, int? company, CancellationToken ct)
    {
        // The network from earlier in this request is captured before Demand overwrites the Items
        // entry.
        var previous = context.Items["WebLoginNetwork"] as WebLoginNetworkInfo;
        var network = await Demand(context, user, company, ct);
        var policy = await store.User(user, ct);
        // When a code is needed, the request must already be verified in this request and keep the
        // same client and public IP it had before.
        if (NeedsCode(policy, network) && (context.Items["WebLoginVerified"] is not true || previous?.ClientIp != network.ClientIp || previous?.ClientPublicIp != network.ClientPublicIp))
            throw new BrivoVel.Application.CardRuleException("Giriş erişimi veya ağ değişti. Yeniden giriş yapın.", 409, null);
    }

    Task IWebSessionAccess.Admission(Microsoft.AspNetCore.Http.HttpContext context, int user, int? company, CancellationToken ct) => Admission(context, user, company, ct);
    Task<bool> IWebSessionAccess.Check(Microsoft.AspNetCore.Http.HttpContext context, int user, int? company, CancellationToken ct) => Check(context, user, company, ct);
    async Task IWebSessionAccess.SignedIn(Microsoft.AspNetCore.Http.HttpContext context, ClaimsIdentity identity, int user, int? company, Guid session, CancellationToken ct)
    {
        // Demand must have run earlier in this request. Otherwise there is no network to record.
        var network = context.Items["WebLoginNetwork"] as WebLoginNetworkInfo ?? throw new InvalidOperationException("Giriş ağı doğrulanmadı.");
        // These claims are what Check compares against later requests.
        identity.AddClaim(new Claim("webLoginIp", network.ClientIp));
        identity.AddClaim(new Claim("webLoginVerified", context.Items["WebLoginVerified"] is true ? "true" : "false"));
        identity.AddClaim(new Claim("webLoginPublicIp", network.ClientPublicIp ?? ""));
        await store.Audit(user, company, network, "signed_in", session, ct);
    }
    System.Threading.Tasks.Task IWebSessionAccess.Observe(Microsoft.AspNetCore.Http.HttpContext context, Guid session, int user, int? company, CancellationToken ct)
    {
        // Nothing is recorded when no network was resolved in this request.
        if (context.Items["WebLoginNetwork"] is not WebLoginNetworkInfo network) return System.Threading.Tasks.Task.CompletedTask;
        return store.Observe(session, user, company, network, ct);
    }
}
/// <summary>
/// The ToString override keeps email, mobile and stamp out of any string form of the policy.
/// </summary>
internal sealed record WebLoginUser(bool BlockOutside, bool? SkipCode, string? Email, string? Mobile, string Stamp)
{
    public override string ToString() => "Web App login policy (private fields hidden)";
}
/// <summary>
/// Holds the protected state and code hash that SendSms reads and replaces.
/// </summary>
internal sealed record WebLoginChallengeState(string State, byte[] CodeHash);
