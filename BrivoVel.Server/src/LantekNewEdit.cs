/*
 * Carries one edit request: a version, header and line fields as raw JSON elements, and options
 * that default to off or manual.
 */
using Microsoft.Data.SqlClient;using Microsoft.AspNetCore.Http;using System.Data.Common;using System.Text.Json;
namespace BrivoVel.Server;
internal sealed record LantekNewEdit(string Version,Dictionary<string,JsonElement>Header,Dictionary<string,JsonElement>[]Lines,
    bool AllowMissingCustomer=false,bool AllowLowWithholding=false,string?Html=null,string NumberMode="manual",int NumberId=0,bool AllowLinkedRequest=false);
