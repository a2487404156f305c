/*
 * Declares two immutable records for saving a material package: a scope and ID, a version string,
 * and the rows of materials with their quantities.
 */
using ExcelDataReader;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System.Threading.RateLimiting;
using BrivoVel.Server;
using BrivoVel.Application;
using BrivoVel.Contracts;
using System.Buffers;
using System.Buffers.Text;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpLogging;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.StaticFiles;
using System.IO.Compression;
using System.Net.Http.Headers;
using Microsoft.Extensions.FileProviders;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Channels;
using System.Runtime.Serialization.Json;
#nullable disable
#pragma warning disable CA1416
namespace BrivoVel.Server;
/// <summary>
/// Quantity is kept as a string, so nothing here parses or validates it.
/// </summary>
internal sealed record MaterialPackageRow(int MaterialId,string Quantity,string Unit);
/// <summary>
/// Rows is an array that the record holds as given.
/// </summary>
internal sealed record MaterialPackageSave(string Scope,int Id,string Version,MaterialPackageRow[] Rows);
