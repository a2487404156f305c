/*
 * Builds a SQL CASE expression that turns a movement row aliased h into a signed amount.
 */
using System.Data.Common;
using System.Text.Json;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
static class CashBalanceSql{
/// <summary>
/// The currency argument is inserted as SQL text. For example, currency 2, Borc 0, Alacak 100 and
/// Toplam 250 yield -250.
/// </summary>
internal static string TryAmount(string currency)=>"CASE WHEN h.Turu=85 OR h.KurFarkinaDonustu=1 THEN COALESCE(h.Toplam,0)\r\n WHEN "+currency+"<=1 THEN COALESCE(h.Borc,0)-COALESCE(h.Alacak,0)\r\n WHEN h.Borc>0 AND h.Alacak>0 THEN (h.Borc-h.Alacak)*CASE WHEN h.DovizKuru>0 THEN h.DovizKuru ELSE 1 END\r\n WHEN COALESCE(h.Toplam,0)<>0 THEN CASE WHEN COALESCE(h.Borc,0)-COALESCE(h.Alacak,0)>=0 THEN ABS(h.Toplam) ELSE -ABS(h.Toplam) END\r\n ELSE (COALESCE(h.Borc,0)-COALESCE(h.Alacak,0))*CASE WHEN h.DovizKuru>0 THEN h.DovizKuru ELSE 1 END END";}
