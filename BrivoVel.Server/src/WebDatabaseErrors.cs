/*
 * Flags API requests that fail because database tables or columns are missing. As an observer it
 * subscribes to SqlClient's command-error diagnostic events and marks the current `HttpContext`
 * through `Items`. The `Invoke` middleware then adds an update-required header to error responses.
 * It also turns an uncaught missing-schema `SqlException` into a 503 JSON reply. `Start` must be
 * called before any marking happens, and `Dispose` removes every subscription.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed class WebDatabaseErrors(IHttpContextAccessor accessor) : IObserver<DiagnosticListener>,
   IObserver<KeyValuePair<string, object?>>, IDisposable
{
   private const string Item = "Web App:MissingSchema";
   internal const string Message = "Veritabanı güncelleme çalıştırınız.";
   /// <summary>
   /// Guarded by a lock because new listeners can arrive while `Dispose` is clearing the list.
   /// </summary>
   private readonly List<IDisposable> subscriptions = [];
   private IDisposable? listeners;

   internal void Start() => listeners = DiagnosticListener.AllListeners.Subscribe(this);

   public void OnNext(DiagnosticListener listener)
   {
      if (listener.Name is not "SqlClientDiagnosticListener")
         return;
      lock (subscriptions)
         subscriptions.Add(listener.Subscribe(this, name => name is "Microsoft.Data.SqlClient.WriteCommandError"));
   }

   public void OnNext(KeyValuePair<string, object?> value)
   {
      // Reads the payload's `Exception` property by reflection. Payloads without it, or holding
      // another exception type, are ignored.
      var error = value.Value?.GetType().GetProperty("Exception")?.GetValue(value.Value) as SqlException;
      if (error is not null && MissingSchema(error))
      {
         var context = accessor.HttpContext;
         // Outside a request there is no context, so the error goes unmarked.
         if (context is not null)
            context.Items[Item] = true;
      }
   }

   /// <summary>
   /// SQL Server error 207 means invalid column name and 208 means invalid object name. One such
   /// error anywhere in the collection is enough.
   /// </summary>
   internal static bool MissingSchema(SqlException sql) =>
      sql.Errors.Cast<SqlError>().Any(x => x.Number is 207 or 208);

   public void OnCompleted()
   {
   }

   public void OnError(Exception error)
   {
   }

   public void Dispose()
   {
      listeners?.Dispose();
      lock (subscriptions)
      {
         foreach (var item in subscriptions)
            item.Dispose();
         subscriptions.Clear();
      }
   }

   internal static async Task Invoke(HttpContext context, RequestDelegate next)
   {
      if (!context.Request.Path.StartsWithSegments("/api"))
      {
         await next(context);
         return;
      }
      context.Response.OnStarting(() =>
      {
         // Only error statuses get the header. For example, 500 or 404 gets it, while 401, 403 and
         // 429 do not.
         if (context.Items.ContainsKey(Item) && context.Response.StatusCode is >= 400 and not (StatusCodes.Status401Unauthorized or StatusCodes.Status403Forbidden or 429))
            context.Response.Headers["X-Quantum-Database-Update"] = "required";
         return Task.CompletedTask;
      });
      try
      {
         await next(context);
      }
      catch (SqlException ex) when (MissingSchema(ex) && !context.Response.HasStarted)
      {
         // The filter applies only while headers are unsent, otherwise the exception propagates.
         // Setting the mark here also makes the `OnStarting` callback add the header to this 503.
         context.Items[Item] = true;
         context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
         await context.Response.WriteAsJsonAsync(new
         {
            code = "database_update_required",
            message = Message,
            errorTr = Message
         });
      }
   }
}
