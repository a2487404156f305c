/*
 * Helpers for the partial order import service. They merge user edits into draft import rows and
 * check that invoice row and selection ids point at parsed rows. They close a group of resolved
 * invoice rows, recording whether a matching document already exists in the open transaction. They
 * also read Excel import settings and cells by A1 address, and write the pool-transfer audit
 * entry.
 */
using System.Globalization; using System.Text.RegularExpressions; using BrivoVel.Application; using Microsoft.Data.SqlClient; namespace BrivoVel.Server; internal sealed partial class OrderImportService
{static readonly CultureInfo Inv=CultureInfo.InvariantCulture;
static OrderImportRow Apply(string mode,OrderImportRow row,OrderImportEdit edit)
{decimal Num(string? text,decimal previous){if(text==null)return previous;if(text=="")return 0;if(text.Length>100||!decimal.TryParse(text,NumberStyles.Float,Inv,out var value))throw new ArgumentException(row.Row+". taslak satırında geçerli bir ondalık değer girin.");return value;}
// The discount count must be 8 for "pano", 3 for "continuous" and 6 for any other mode. Positions
// past the row's old discounts fall back to zero; with 3 old values and 6 null edits, positions 3
// to 5 become 0.
decimal[]?discounts=row.Discounts;if(edit.Discounts!=null){if(edit.Discounts.Length!=(mode=="pano"?8:mode=="continuous"?3:6))throw new ArgumentException("Taslak iskonto alanları modla eşleşmiyor.");discounts=[.. edit.Discounts.Select((v,i)=>Num(v,i<row.Discounts.Length?row.Discounts[i]:0m))];}
return row with {Quantity=Num(edit.Quantity,row.Quantity),Price=Num(edit.Price,row.Price),Discounts=discounts,Order=edit.Order??row.Order,Branch=edit.Branch??row.Branch,SourceDate=edit.SourceDate??row.SourceDate};}
static bool IsUnknownRow(List<FileInvoiceRow> parsed,int id)=>!parsed.Any(r=>r.Row==id);
static bool IsInvalidSelection(List<FileInvoiceRow> parsed,FileInvoiceSelection? x)=>x is null||x.SerialIds?.Length>10000||x.SerialIds?.Any(id=>id<=0)==true||!parsed.Any(r=>r.Row==x.Row);
async Task FlushInvoiceGroup(List<FileInvoiceResolved> current,List<FileInvoiceGroup> groups,List<object> proof,string mode,FileInvoiceCommand input,SqlConnection c,SqlTransaction t,bool last,CancellationToken ct)
{if(current.Count==0)return;var resolved=current[^1];var source=resolved.Source;var number=mode=="vp"&&input.Options.NewNumber?"":source.Number;var customer=resolved.Customer==null?0:Int(resolved.Customer,"CariId");
// The last resolved row supplies the group's header data. The match rule depends on mode and
// options, and HOLDLOCK keeps the checked range locked until the transaction ends.
var existing=await Read(c,t,"SELECT BelgeId FROM dbo.Belgeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BelgeNo=@document AND "+(mode=="vp"?"Turu=8 AND Tarih=@date":input.Options.DuplicateDocument?"Turu=@type":last?"Turu=@type AND Tarih=@date AND No=@number":"Turu=@type AND CariId=@customer"),ct,new (string,object)[]{("@company",menu.SirketNo),("@document",source.DocumentNumber),("@date",source.Date),("@type",input.Options.Type),("@number",number),("@customer",customer)});
// Clearing `current` lets the caller keep filling the same list for the next group.
proof.Add(existing);groups.Add(new FileInvoiceGroup(current.ToArray(),number,source.DocumentNumber,source.Date,source.DueDate,customer,resolved.BranchId,resolved.SalespersonId,existing.Count>0));current.Clear();}
static string ExcelSetting(Dictionary<string,string> settings,string mode,string key,string fallback){var value=settings.GetValueOrDefault("Siparisparam"+OrderImportRules.ExcelMode(mode)+"/"+key);return string.IsNullOrEmpty(value)?fallback:value;}
/// <summary>
/// Letters are read in base 26, so "AB12" gives column 28 and zero-based row 11. Cells outside the
/// grid read as "".
/// </summary>
static string Cell(string[][] rows,string address){var match=Regex.Match(address.Trim(),"^([A-Za-z]+)([1-9][0-9]*)$");if(!match.Success)throw new ArgumentException("Mağaza/sipariş/tarih hücrelerini A1 biçiminde girin.");var column=0;foreach(var ch in match.Groups[1].Value.ToUpperInvariant())column=checked(column*26+ch-'A'+1);var row=int.Parse(match.Groups[2].Value)-1;return row>=rows.Length||column>rows[row].Length?"":rows[row][column-1];}
static string ColumnText(string[][] rows,int[] cols,int r,int n)=>cols[n]>=rows[r].Length?"":rows[r][cols[n]];
static decimal ColumnNumber(string[][] rows,int[] cols,int r,int n)=>OrderImportRules.Number(ColumnText(rows,cols,r,n));
Task AuditPool(SqlConnection c,SqlTransaction tx,OrderWriteContext context,ImportPoolSelection selection,int id,CancellationToken ct)=>Audit(c,tx,context,id,"Havuz sipariş aktarımı","Havuz "+selection.Id,ct,false);}
