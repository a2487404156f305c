/*
 * Connects cookie sign-in to seats held in WebLicenseSessionStore. SignIn needs a license decision
 * already placed in HttpContext.Items, acquires a seat under a fresh session id, then writes that
 * id, the license and its user limit into the cookie claims; if the cookie is not issued, the seat
 * is given back. Check reads those claims on later requests, asks the store whether the seat still
 * holds and leaves the result in Items for Reject, which answers 401 with a reason. The optional
 * IWebSessionAccess is consulted at admission, sign-in, each check and after an allowed check.
 */
using Microsoft.AspNetCore.Authentication; using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authentication.Cookies; using Microsoft.Extensions.Logging;
using BrivoVel.Application; using System.Globalization;
using System.Security.Claims;
namespace BrivoVel.Server;
internal sealed class WebLicenseSessions(WebLicenseSessionStore store,
 Microsoft.Extensions.Logging.ILogger<WebLicenseSessions> logger,IWebSessionAccess? access=null)
{internal const string LicenseClaim="webLicenseId",LimitClaim="webLicenseUserLimit",
 PackageClaim="webLicensePackage",SeatItem="webLicenseSeat";
 internal async Task Release(HttpContext context,CancellationToken ct){
  // Release does nothing unless the session, user and license claims are all present and parse.
  if(Guid.TryParse(context.User.FindFirstValue("webLicenseSession"),out Guid session) &&
      int.TryParse(context.User.FindFirstValue("erpUserId"),out int user) &&
      context.User.FindFirstValue(LicenseClaim) is {Length:>0} license)
   await store.Release(license,session,user,ct);
 }
 internal async Task<LicenseSeat> SignIn(HttpContext context,ErpIdentity user,
  int? company,CancellationToken ct){
  // This key matches WebLicenseSessionStore.DecisionItem.
  if(context.Items["webLicenseDecision"] is not ServerLicenseDecision decision)
   throw new InvalidOperationException("Doğrulanmış kullanıcı lisansı gerekli.");
  if(access is not null) await access.Admission(context,user.Id,company,ct);
  Guid session=Guid.NewGuid();
  LicenseSeat seat=await store.Acquire(decision.LicenseId,session,user.Id,company,
   decision.UserLimit,ct);
  // A denied seat returns without signing in, so the caller sees Used against Limit.
  if(!seat.Allowed) return seat;
  bool signedIn=false;
  try{
   ClaimsIdentity identity=new([new Claim(ClaimTypes.NameIdentifier,user.Id.ToString()),
    new Claim("erpUserId",user.Id.ToString()),
    new Claim(ClaimTypes.Name,user.DisplayName),new Claim(ClaimTypes.Role,"ErpUser"),
    new Claim("webLicenseSession",session.ToString("D")),new Claim(LicenseClaim,
    decision.LicenseId),new Claim(LimitClaim,decision.UserLimit.ToString(
    NumberFormatInfo.InvariantInfo))],CookieAuthenticationDefaults.AuthenticationScheme);
   if(decision.WebPackage is int package)
    identity.AddClaim(new Claim(PackageClaim,package.ToString(NumberFormatInfo.InvariantInfo)));
   if(access is not null) await access.SignedIn(context,identity,user.Id,company,session,ct);
   // The cookie lifetime equals the seat duration and does not slide, so it can end before a row
   // that touches kept alive.
   await context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme,new(identity),new(){
    ExpiresUtc=DateTimeOffset.UtcNow.AddMinutes(WebLicenseSessionStore.DurationMinutes),
    AllowRefresh=false});
   signedIn=true;return seat;
  }finally{
   // Cleanup uses its own five-second token so it still runs when ct was cancelled; if it fails,
   // the row lapses at ExpiresAt.
   if(!signedIn)
    using(CancellationTokenSource cleanup=new(TimeSpan.FromSeconds(5)))
     try{await store.Release(decision.LicenseId,session,user.Id,cleanup.Token);}
     catch(Exception)
     {logger.LogWarning("Web App failed login seat cleanup unavailable; session will expire.");}
  }
 }
 internal static async Task Reject(HttpContext context){
  LicenseSeat? seat=context.Items[SeatItem] as LicenseSeat;
  // A replaced session is not signed out, and a network reason, when set, overrides both other
  // reasons.
  bool replaced=seat?.Replaced==true;
  string? networkReason=context.Items["WebLoginReauthReason"] as string;
  if(!replaced) await context.SignOutAsync();
  context.Response.StatusCode=StatusCodes.Status401Unauthorized;
  await context.Response.WriteAsJsonAsync(new{
   reason=networkReason is not null?"network_access_changed":
    replaced?"session_replaced":"license_session_expired",
   message=networkReason??(replaced?
    "Oturumunuz başka bir yerde açıldı. Bu ekran kilitlendi. Devam etmek için yeniden giriş yapın."
    :"Kullanıcı oturumunuz sona erdi. Yeniden giriş yapın.")});
 }
 internal async Task<bool> Check(HttpContext context,CancellationToken ct){
  if(!Guid.TryParse(context.User.FindFirstValue("webLicenseSession"),out Guid session)||
      !int.TryParse(context.User.FindFirstValue("erpUserId"),out int user)||
      context.User.FindFirstValue(LicenseClaim) is not {Length:>0} license)
   return false;
  // A missing limit claim falls back to 1.
  int? company=int.TryParse(context.Session.GetString("CompanyId"),out int value)?value:null;
  if(access is not null&&!await access.Check(context,user,company,ct)) return false;
  int limit=int.TryParse(context.User.FindFirstValue(LimitClaim),out int parsed)?parsed:1;
  LicenseSeat seat=await store.Check(license,session,user,company,limit,ct);
  // Kept for Reject, which reads Replaced from it.
  context.Items[SeatItem]=seat;
  if(seat.Allowed&&access is not null) await access.Observe(context,session,user,company,ct);
  return seat.Allowed;
 }
}
internal sealed record LicenseSeat(bool Allowed,int Used,int Limit,bool Replaced=false);
