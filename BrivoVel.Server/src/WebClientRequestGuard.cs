/*
 * Rejects POST requests under /api unless the `X-Quantum-Client` header equals "local-web",
 * replying with 403 and a JSON error. It returns true only when it has written that response, so
 * the caller must then stop processing. Other methods and paths pass with false.
 */
using Microsoft.AspNetCore.Http;

namespace BrivoVel.Server;

internal static class WebClientRequestGuard
{
   internal static async Task<bool> RejectInvalid(HttpContext context)
   {
      if (context.Request.Method != HttpMethods.Post ||
         !context.Request.Path.StartsWithSegments("/api") ||
         context.Request.Headers["X-Quantum-Client"] == "local-web")
      {
         return false;
      }

      context.Response.StatusCode = StatusCodes.Status403Forbidden;
      await context.Response.WriteAsJsonAsync(new
      {
         code = "client_header_required",
         message = "İstek doğrulanamadı. Sayfayı yenileyip işlemi yeniden deneyin."
      });
      return true;
   }
}
