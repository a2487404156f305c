/*
 * Defines the lookup table of personnel reference fields and builds DevExpress XtraReports layout
 * XML for three personnel report forms. PersonnelReferences.All pairs each personnel column with
 * its source table, key column and a SQL label expression. PersonnelReportTemplate.Bytes turns a
 * report name into a complete layout document, one label/value row per field, returned as UTF-8
 * bytes.
 */
using System.Net.Http.Headers;
using System.Buffers.Binary;
using System.Net.Mail;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using ExcelDataReader;
using BrivoVel.Contracts;
using ImageMagick;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.SqlClient;
using System.IO.Compression;
using System.Text;
namespace BrivoVel.Server;
/// <summary>
/// Label is raw SQL expression text, not a column name: for example "MeslekKodu + N' - ' +
/// MeslekAdi" joins the code and name with a Unicode literal separator.
/// </summary>
internal sealed record PersonnelReference(string Field, string Table, string Id, string Label, bool Global = false);
internal static class PersonnelReferences
{
/// <summary>
/// Seven entries; the key column varies per table (Id, KanunId, IsyeriId, Kodu), so it is stored
/// rather than assumed.
/// </summary>
internal static readonly PersonnelReference[] All = [
new("MeslekId", "PersonelBMeslekKodlari", "Id", "MeslekKodu + N' - ' + MeslekAdi"),
new("SigortaId", "PersonelSigortaKodlari", "Id", "SigortaKodu + N' - ' + SigortaYazi", true),
new("SSKGrupId", "PersonelSSKGrupKodlari", "Id", "SSKGrupKodu + N' - ' + SSKGrupYazi", true),
new("KanunId", "PersonelKanunTanimlari", "KanunId", "KanunKodu + N' - ' + KanunAdi", true),
new("VardiyaId", "PersonelVardiya", "Id", "Aciklama"),
new("IsyeriId", "PersonelIsYerleri", "IsyeriId", "KisaAd"),
new("DepartmanKodu", "PersonelDepertman", "Kodu", "Kodu + N' - ' + Adi")];
}
internal static class PersonnelReportTemplate
{
internal static byte[] Bytes(string report)
{
// Only the two exact names are matched; any other string, including an unknown one, gets the exit
// form title.
var title = report == "XtraReportPersonnelCardWeb" ? "Personel Kart Bilgisi" :
report == "XtraReportPersonnelEntryWeb" ? "Personel İşe Giriş Formu" :
"Personel İşten Çıkış Formu";
(string name, string label)[] fields = [("Kodu", "Personel Kodu"), ("Adi", "Adı"), ("Soyad", "Soyadı"), ("TckNo", "TC Kimlik No"), ("DogumTarihi", "Doğum Tarihi"), ("Cinsiyet", "Cinsiyet"), ("Unvan", "Unvan"), ("DepartmanKodu", "Departman"), ("GorevKodu", "Görev"), ("IseBaslangicTarihi", "İşe Başlangıç Tarihi"), ("AyrilmaTarihi", "İşten Ayrılma Tarihi"), ("Adres", "Adres"), ("CepTelNo", "Cep Telefonu"), ("EmailAdres", "E-posta"), ("SskSicilNo", "SSK Sicil No"), ("VergiKimlikNo", "Vergi Kimlik No"), ("Maasi", "Ücret"), ("NetBrutYazi", "Net / Brüt"), ("UcretNeviYazi", "Ücret Nevi"), ("MaasAciklama", "Ücret Açıklaması"), ("Aciklama", "Açıklama")];
// Refs 1 to 5 are taken by the report, bands and title in the final XML, so control refs start at
// 10; item numbers the Controls children from 1.
var controls = new System.Text.StringBuilder(); int refId = 10, item = 1; int top = 0;
foreach (var (name, label) in fields)
{
// Any field whose name contains "Tarihi" is shown as a date, Maasi with two decimals and grouping,
// and every other field unformatted.
var format = name.Contains("Tarihi") ? "{0:dd.MM.yyyy}" : name == "Maasi" ? "{0:N2}" : "";
controls.Append($"<Item{item++} Ref=\"{refId++}\" ControlType=\"DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1\" Name=\"label{name}\" Text=\"{System.Security.SecurityElement.Escape(label)}\" Font=\"Arial, 9pt\" LocationFloat=\"0, {top}\" SizeF=\"180, 27\" />");
// item has already been incremented, so item-1 closes the tag just opened. For Kodu, the label is
// Item1 Ref 10 and the value is Item2 Ref 11, both at top 0.
controls.Append($"<Item{item++} Ref=\"{refId++}\" ControlType=\"DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1\" Name=\"value{name}\" Font=\"Arial, 9pt\" LocationFloat=\"185, {top}\" SizeF=\"440, 27\" TextFormatString=\"{format}\"><ExpressionBindings><Item1 EventName=\"BeforePrint\" PropertyName=\"Text\" Expression=\"[{name}]\" /></ExpressionBindings></Item{item-1}>");
// Each row is 30 high with 27-high labels; after 21 fields top is 630, which becomes the Detail
// band height.
top += 30;
}
return System.Text.Encoding.UTF8.GetBytes($"<XtraReportsLayoutSerializer SerializerVersion=\"24.1.6.0\" Ref=\"1\" ControlType=\"DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1\" Name=\"{report}\" Dpi=\"100\" PageWidth=\"827\" PageHeight=\"1169\" PaperKind=\"A4\" Margins=\"75, 75, 60, 60\" Version=\"24.1\">\r\n <Bands><Item1 Ref=\"2\" ControlType=\"DevExpress.XtraReports.UI.ReportHeaderBand, DevExpress.XtraReports.v24.1\" Name=\"Header\" HeightF=\"55\"><Controls><Item1 Ref=\"3\" ControlType=\"DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1\" Name=\"Title\" Text=\"{title}\" Font=\"Arial, 16pt, style=Bold\" SizeF=\"650, 35\" /></Controls></Item1><Item2 Ref=\"4\" ControlType=\"DevExpress.XtraReports.UI.DetailBand, DevExpress.XtraReports.v24.1\" Name=\"Detail\" HeightF=\"{top}\"><Controls>{controls}</Controls></Item2><Item3 Ref=\"5\" ControlType=\"DevExpress.XtraReports.UI.BottomMarginBand, DevExpress.XtraReports.v24.1\" Name=\"BottomMargin\" HeightF=\"60\" /></Bands>\r\n</XtraReportsLayoutSerializer>");
}
}
