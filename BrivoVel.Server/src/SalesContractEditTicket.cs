/*
 * Creates and checks server-encrypted tickets that bind a scope, a parent contract and a contract
 * id. Any mismatch or unreadable ticket is reported as access denied.
 */
using Microsoft.AspNetCore.DataProtection;

namespace BrivoVel.Server;

// Sözleşme kartına varış biletini üretir/doğrular.
internal sealed class SalesContractEditTicket(IDataProtectionProvider protection)
{
	// Bileti ayrı bir amaçla sunucuda şifreler.
	private IDataProtector Protector => protection.CreateProtector("Allevik.SalesContract.LinkedCard.v1");

	/// <summary>
	/// Scope "x", parent 5 and id 12 give "x|5|12", and `Demand` requires an exact match on this
	/// text.
	/// </summary>
	private static string Payload(string scope, int parent, int id) => scope + "|" + parent + "|" + id;
	internal string Create(string scope, int parent, int id)
	{
		if (parent <= 0 || id <= 0) throw new ArgumentException("Bağlı sözleşme kimliği geçersiz.");
		return Protector.Protect(Payload(scope, parent, id));
	}
	internal void Demand(string ticket, string scope, int parent, int id)
	{
		// Empty tickets and tickets over 4096 characters are rejected before any decryption is
		// attempted.
		if (string.IsNullOrEmpty(ticket) || ticket.Length > 4096) throw new ErpAccessDeniedException();
		// Tampered tickets, or tickets made under another protector purpose, fail to decrypt; that
		// error is turned into the same denial.
		try { if (Protector.Unprotect(ticket) != Payload(scope, parent, id)) throw new ErpAccessDeniedException(); }
		catch (System.Security.Cryptography.CryptographicException) { throw new ErpAccessDeniedException(); }
	}
}
