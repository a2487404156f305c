/*
 * Collects warnings and failures for the current request on `Activity.Current`, then appends one
 * JSON line per request to a daily file. The static `Record*` methods store data as custom
 * properties on the current Activity. `Write` reads those properties back later, so recording has
 * to happen on the same Activity before `Write` runs. `Write` also settles who made the request,
 * using either its arguments or `HttpContext.Items`. It serializes one entry and appends it while
 * holding a semaphore, so concurrent calls through this instance never interleave lines.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed class WebAppAudit
{
   private readonly IWebHostEnvironment environment;
   internal const string Source = "Web App";
   // Where Write appends (one file a day under App_Data/Logs) and the field that ties a line to the request log.
   internal const string FileName = "web-app-{yyyy-MM-dd}.jsonl", TraceId = "TraceId";
   private const string FailureKey = "Quantum.WebApp.Failure";
   private const string DocumentWarningsKey = "Quantum.WebApp.DocumentWarnings";
   private const string DispatchNumberWarningsKey = "Quantum.WebApp.DispatchNumberWarnings";
   /// <summary>
   /// Single-permit semaphore that serializes file appends, but only for callers sharing this
   /// `WebAppAudit` instance.
   /// </summary>
   private readonly SemaphoreSlim gate;

   public WebAppAudit(IWebHostEnvironment environment)
   {
      this.environment = environment;
      gate = new(1, 1);
   }

   /// <summary>
   /// Does nothing when there is no current Activity. The first warning creates the list and stores
   /// it on the Activity, and later calls add to that same list.
   /// </summary>
   internal static void RecordDocumentWarning(string? form, string message)
   {
      var activity = Activity.Current;
      if (activity is null)
         return;
      var warnings = activity.GetCustomProperty(DocumentWarningsKey) as List<object>;
      if (warnings is null)
         activity.SetCustomProperty(DocumentWarningsKey, warnings = []);
      warnings.Add(new { Form = form, Message = message });
   }

   /// <summary>
   /// A later failure replaces an earlier one. `Write` uses it only when no error is passed in.
   /// </summary>
   internal static void RecordFailure(Exception error) =>
      Activity.Current?.SetCustomProperty(FailureKey, error);

   internal static void RecordDispatchNumberWarning(string? company, int userId, int recordId, string number, string message)
   {
      var activity = Activity.Current;
      if (activity is null)
         return;
      var warnings = activity.GetCustomProperty(DispatchNumberWarningsKey) as List<DispatchNumberWarning>;
      if (warnings is null)
         activity.SetCustomProperty(DispatchNumberWarningsKey, warnings = []);
      warnings.Add(new(company, userId, recordId, number, message));
   }

   /// <summary>
   /// Examples: null or blank gives "Web App", "Admin" gives "Admin · Web App", and a name already
   /// ending in " · Web App" is returned unchanged.
   /// </summary>
   internal static string UserLabel(string? name) =>
      string.IsNullOrWhiteSpace(name) ? Source : name.EndsWith(" · Web App", StringComparison.Ordinal) ? name : $"{name} · Web App";

   internal async Task Write(HttpContext context, int status, TimeSpan elapsed, string? userId, string? userName,
      string? company, Exception? error = null)
   {
      var folder = Path.Combine(environment.ContentRootPath, "App_Data", "Logs");
      // An explicitly passed error takes precedence over the recorded failure.
      error ??= Activity.Current?.GetCustomProperty(FailureKey) as Exception;
      var dispatchWarnings = Activity.Current?.GetCustomProperty(DispatchNumberWarningsKey) as List<DispatchNumberWarning>;
      var documentWarnings = Activity.Current?.GetCustomProperty(DocumentWarningsKey) as List<object>;
      userId ??= Convert.ToString(context.Items["WebLoginUser"]);
      // For installation endpoints, identity stored in `Items` overrides the caller's arguments.
      // For all other paths, `Items` only fills in values that are still null.
      if (context.Request.Path.StartsWithSegments("/api/installation"))
      {
         if (context.Items.TryGetValue("WebLoginUser", out var authenticatedUserId))
            userId = Convert.ToString(authenticatedUserId);
         if (context.Items.TryGetValue("WebLoginUserName", out var authenticatedUserName))
            userName = Convert.ToString(authenticatedUserName);
         if (context.Items.TryGetValue("WebLoginCompany", out var authenticatedCompany))
            company = Convert.ToString(authenticatedCompany);
      }
      userName ??= Convert.ToString(context.Items["WebLoginUserName"]);
      company ??= Convert.ToString(context.Items["WebLoginCompany"]);
      var network = context.Items["WebLoginNetwork"] as WebLoginNetworkInfo;
      // Prefers the client IP from the web-login network info and falls back to the connection's
      // remote address.
      var clientIp = network?.ClientIp ?? context.Connection.RemoteIpAddress?.ToString();

      // The duration is rounded to whole milliseconds, so 12.6 ms becomes 13. A warning list that
      // was never created serializes as null.
      var entry = new
      {
         ClientIp = clientIp,
         ClientPublicIp = network?.ClientPublicIp,
         ServerPublicIp = network?.ServerPublicIp,
         Inside = network?.Inside,
         Timestamp = DateTimeOffset.UtcNow,
         Source,
         UserId = userId,
         UserName = userName,
         Company = company,
         Method = context.Request.Method,
         Path = context.Request.Path.Value,
         StatusCode = status,
         DurationMs = Math.Round(elapsed.TotalMilliseconds),
         TraceId = context.TraceIdentifier,
         ErrorType = error?.GetType().FullName,
         StackTrace = error?.StackTrace,
         SqlErrorNumber = (error as SqlException)?.Number,
         DispatchNumberWarnings = dispatchWarnings,
         DocumentWarnings = documentWarnings
      };
      await gate.WaitAsync();
      try
      {
         Directory.CreateDirectory(folder);
         // The file name takes the UTC date at the moment of appending. An entry written just
         // after midnight therefore lands in the new day's file, even if its `Timestamp` falls on
         // the previous day.
         await File.AppendAllTextAsync(Path.Combine(folder, $"web-app-{DateTime.UtcNow:yyyy-MM-dd}.jsonl"),
            JsonSerializer.Serialize(entry) + Environment.NewLine);
      }
      finally
      {
         // Released in `finally` so a failed append cannot block later writers forever.
         gate.Release();
      }
   }

   /// <summary>
   /// Keeps each dispatch-number warning's fields so they appear as named JSON properties.
   /// </summary>
   private sealed record DispatchNumberWarning(string? Company, int UserId, int RecordId, string Number, string Message);
}
