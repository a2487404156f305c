/*
 * Works out one fixed unit cost for a material as of a given day, using one of seven method
 * indices from the request. The request is checked first. Movements are then cut off at the end of
 * that day. For the last-entry and average methods they are also filtered to the requested
 * warehouses and sorted newest first. The FIFO methods pass the date-cut list to a separate
 * calculator. Column maps the target index to a price column name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace BrivoVel.Application;
public sealed record MaterialFixedCostRequest(DateOnly Date, string[] Warehouses, string[] Categories, int Method = 0, int Target = 0, string Status = "active", string Code = "");
public static class MaterialFixedCostRules
{
 public static readonly string[] Methods=new[]{"Son Alış Yoksa Son Giriş Fiyatlı","Net Alışların Ortalaması","Net Fifo Maliyet","Brüt Tanımlı Satış Fiyatlı Stok","Brüt Tanımlı Alış Fiyatlı Stok","Net Fifo Maliyet +Fifo Bulunmazsa Son Alış,Devir veya Ü.Giriş","Son Alış Yoksa,Ü.Giriş,Devir , Son Giriş, Son Giriş(Ambar Bağımsız)"};
 /// <summary>
 /// Any failed check throws the same ArgumentException. Warehouse and category arrays may be empty
 /// but not null, and each entry is limited to 500 characters.
 /// </summary>
 public static void Validate(MaterialFixedCostRequest r){if(r.Date.Year<1753||r.Date==DateOnly.MaxValue||r.Method<0||r.Method>6||r.Target<0||r.Target>2||r.Status is not("active"or"inactive"or"all")||r.Code==null||r.Code.Length>500||r.Warehouses==null||r.Categories==null||r.Warehouses.Length>10000||r.Categories.Length>10000||r.Warehouses.Concat(r.Categories).Any(x=>x==null||x.Length>500))throw new ArgumentException("Maliyet atama filtreleri geçersiz.");}
 /// <summary>
 /// Returns the day at 23:59:59.099, which is the inclusive cutoff for movements.
 /// </summary>
 public static DateTime End(DateOnly date)=>date.ToDateTime(new TimeOnly(23,59,59)).AddMilliseconds(99);
 public static string Column(int target)=>target switch{0=>"FiyatM1",1=>"FiyatM2",2=>"FiyatM3",_=>throw new ArgumentException("Maliyet alanı geçersiz.")};
 public static decimal Calculate(MaterialFixedCostRequest r,IEnumerable<MaterialCostMovement> movements,decimal? sales,decimal? purchase)
 {
  Validate(r);var m=movements.Where(x=>x.Date<=End(r.Date)).ToArray();var selected=m.Where(x=>r.Warehouses.Contains(x.Warehouse)).OrderByDescending(x=>x.Date).ThenByDescending(x=>x.Id).ToArray();
  // Takes the newest selected movement of the type and divides its cost by its quantity, treating
  // a quantity of 0 as 1. For example, a cost of 50 with quantity 0 gives 50. A missing movement
  // or a null quantity gives 0.
  decimal intType(int type){var x=selected.FirstOrDefault(x=>x.Type==type);var q=x?.Quantity;return q==null?0:MaterialMovementCalculations.Cost(x)/(q==0?1:q.Value);}
  // Tries types 1, 26 and 90 in that order, and the first non-zero unit cost wins.
  decimal lastEntry(){foreach(var t in new[]{1,26,90}){var v=intType(t);if(v!=0)return v;}return 0;}
  if(r.Method is 0 or 6)return lastEntry();
  // Averages the incoming movements only. A zero quantity counts as 1 and a null quantity as 0, so
  // quantities 2 and 0 with costs 10 and 4 give 14/3.
  if(r.Method==1){var s=selected.Where(x=>x.Direction==1).ToArray();var q=s.Sum(x=>x.Quantity==0?1:x.Quantity??0);return q==0?0:s.Sum(MaterialMovementCalculations.Cost)/q;}
  if(r.Method==3)return sales??0;if(r.Method==4)return purchase??0;
  // Receives every date-cut movement, not only the warehouse-filtered ones. A warehouse is named
  // only when exactly one was requested. The cutoff here omits End's extra milliseconds.
  decimal fifo=MaterialMovementCalculations.Calculate(m,r.Date.ToDateTime(new TimeOnly(23,59,59)),r.Warehouses.Length==1?r.Warehouses[0]:null).Fifo;
  // Method 5 falls back to the last entry when FIFO is zero or negative, while method 2 returns
  // FIFO unchanged.
  return r.Method==5&&fifo<=0?lastEntry():fifo;
 }
}
