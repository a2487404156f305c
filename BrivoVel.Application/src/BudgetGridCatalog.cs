/*
 * Parses stored group definitions and supplies grid column layouts for the budget screens.
 * BudgetGroupRules.Parse accepts only one fixed SELECT shape, in which '+' stands for a quote and
 * '!' for a comma. It turns the condition into a BudgetGroupPredicate that holds either a BETWEEN
 * range or an IN list. BudgetGridCatalog.For maps each of four mode keys to its column set, and
 * BudgetMode.Columns reads it through the mode's Key.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrivoVel.Application;

public sealed record BudgetColumn(string Key, string Label, string Kind = "text", bool Visible = true);
public sealed record BudgetField(string Key,string Label,string Kind="text",bool Required=false,string[]? Options=null);
public sealed record BudgetMode(string Key,string Program,string Table,string Id,string Company,string Form,string Title,BudgetField[] Fields)
{
    /// <summary>
    /// Computed on every access, so each read builds a new array, and it throws ArgumentException
    /// when Key is not one of the catalog's modes.
    /// </summary>
    public BudgetColumn[] Columns=>BudgetGridCatalog.For(Key);
}
/// <summary>
/// When Range is true, From and To hold the bounds and Values is empty. Otherwise Values holds the
/// list and From and To stay empty.
/// </summary>
public sealed record BudgetGroupPredicate(string Field,bool Range,string[] Values,string From="",string To="");
public static class BudgetGroupRules
{
    /// <summary>
    /// The whole statement must match literally, up to the column name, apart from case and
    /// whitespace. Group 1 captures one of the four column names and group 2 the condition. The
    /// lazy capture leaves out trailing whitespace and an optional semicolon.
    /// </summary>
    static readonly Regex Parser=new("^\\s*SELECT\\s+MalzemeId\\s+FROM\\s+Malzemeler\\s+WHERE\\s+SirketKodu\\s*=\\s*'XXX'\\s+AND\\s+(Kodu|Kategorikodu|AltKategorikodu|GrupKodu)\\s+(.+?)\\s*;?\\s*$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    /// <summary>
    /// Inside each quoted bound, a doubled quote counts as one literal quote, so a bound can
    /// contain quotes.
    /// </summary>
    static readonly Regex Range=new("^BETWEEN\\s+'((?:''|[^'])*)'\\s+AND\\s+'((?:''|[^'])*)'$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    /// <summary>
    /// The greedy capture takes everything between the first '(' and the final ')', and the loop
    /// below tokenizes it.
    /// </summary>
    static readonly Regex List=new("^IN\\s*\\((.*)\\)$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    public static BudgetGroupPredicate Parse(string encoded)
    {
        // The substitution runs before matching, so the encoded text "IN (+A+!+B+)" becomes "IN
        // ('A','B')".
        var source=encoded.Replace('+','\'').Replace('!',',');var match=Parser.Match(source);
        if(!match.Success)throw new ArgumentException("Dinamik grubun kayıtlı SQL tanımı standart ERP tanımlama biçiminde değil; güvenli aktarımı doğrulanmalıdır.");
        // The regex alternation guarantees exactly one case-insensitive hit, so Single returns the
        // canonical spelling of the column name.
        var field=new[]{"Kodu","Kategorikodu","AltKategorikodu","GrupKodu"}.Single(f=>f.Equals(match.Groups[1].Value,StringComparison.OrdinalIgnoreCase));
        var condition=match.Groups[2].Value;var range=Range.Match(condition);
        // A range is checked first. "BETWEEN 'A''1' AND 'B'" gives From "A'1" and To "B".
        if(range.Success)return new BudgetGroupPredicate(field,true,Array.Empty<string>(),range.Groups[1].Value.Replace("''","'"),range.Groups[2].Value.Replace("''","'"));
        var list=List.Match(condition);if(!list.Success)throw new ArgumentException("Dinamik grup koşulu desteklenen ERP liste/aralık tanımı değil.");
        var values=new List<string>();var rest=list.Groups[1].Value.Trim();
        // Each pass consumes one quoted item and then needs either the end or a comma followed by
        // another item. "'A', 'B''C'" yields A and B'C, while a trailing comma or an unquoted item
        // throws. An empty "IN ()" leaves rest empty and yields no values.
        while(rest.Length>0){var item=Regex.Match(rest,"^'((?:''|[^'])*)'");if(!item.Success)throw new ArgumentException("Dinamik grup kod listesi geçersiz.");values.Add(item.Groups[1].Value.Replace("''","'"));rest=rest[item.Length..].TrimStart();if(rest.Length==0)break;if(!rest.StartsWith(','))throw new ArgumentException("Dinamik grup kod listesi geçersiz.");rest=rest[1..].TrimStart();if(rest.Length==0)throw new ArgumentException("Dinamik grup kod listesi geçersiz.");}
        return new BudgetGroupPredicate(field,false,values.ToArray());
    }
}

public static class BudgetGridCatalog
{
    /// <summary>
    /// Each call builds fresh arrays. Columns created with Visible false, the ID keys and TAKIPTE,
    /// are still part of the set but marked hidden. Any key other than the four listed throws
    /// ArgumentException.
    /// </summary>
    public static BudgetColumn[] For(string mode)=>mode switch{
        "targets" => new[]{
            new BudgetColumn("TARIH_BAS","Başlangıç Tarih","date"),
            new BudgetColumn("TARIH_BIT","Bitiş Tarihi","date"),
            new BudgetColumn("ADI","Hedef Adı"),
            new BudgetColumn("HEDEF_TUR","Hedef Türü"),
            new BudgetColumn("ANA_HEDEF","Ana Hedef","boolean"),
            new BudgetColumn("LISTE_DISI","Liste Dışı","boolean"),
            new BudgetColumn("HEDEF_TOP","Hedef Toplamı","decimal"),
            new BudgetColumn("URUN_GRUP","Grup"),
            new BudgetColumn("EkleyenKullaniciAdiSoyadi","Ekleyen Kullanıcı"),
            new BudgetColumn("EklemeZamani","Ekleme Zamanı","date"),
            new BudgetColumn("DuzeltenKullaniciAdiSoyadi","Düzelten Kullanıcı"),
            new BudgetColumn("DuzeltmeZamani","Düzeltme Zamanı","date"),
            new BudgetColumn("TAKIPTE","Takipte","boolean",false),
            new BudgetColumn("ID","ID",Visible:false)
        },
        "services" => new[]{
            new BudgetColumn("Kodu","Kodu"),
            new BudgetColumn("Adi","Adı"),
            new BudgetColumn("Aktif","Aktif","boolean"),
            new BudgetColumn("HarcamaHedefi","Harcama Hedefi","decimal"),
            new BudgetColumn("AlinanHizmetTutari","Alınan Hizmet Mal Tutarı","decimal"),
            new BudgetColumn("VerilenHizmetTutari","Verilen Hizmet Mal Tutarı","decimal"),
            new BudgetColumn("SerbestBorc","Serbest Borç","decimal"),
            new BudgetColumn("HizmetBakiye","Hizmet Bakiye","decimal"),
            new BudgetColumn("SerbestAlacak","Serbest Alacak","decimal"),
            new BudgetColumn("Baslangic","Başlangıç Tarih","date"),
            new BudgetColumn("Bitis","Bitiş Tarihi","date"),
            new BudgetColumn("Aciklama","Açıklama"),
            new BudgetColumn("EklemeTarihi","Ekleme Tarihi","date"),
            new BudgetColumn("Ekleyen","Ekleyen Kullanıcı"),
            new BudgetColumn("Duzenleyen","Düzelten Kullanıcı"),
            new BudgetColumn("DuzenlemeTarihi","Düzenleme Tarihi","date"),
            new BudgetColumn("SerbestBakiye","Serbest Bakiye","decimal"),
            new BudgetColumn("ToplamBakiye","Toplam Bakiye","decimal"),
            new BudgetColumn("Id","ID",Visible:false)
        },
        "forecasts" => new[]{
            new BudgetColumn("Tarih","Tarih","date"),
            new BudgetColumn("Turu","Turu"),
            new BudgetColumn("TuruYazi","Türü"),
            new BudgetColumn("Odeme","Ödeme Hedefi","decimal"),
            new BudgetColumn("Tahsilat","Tahsilat Hedefi","decimal"),
            new BudgetColumn("Onaylandi","Onaylandı","boolean"),
            new BudgetColumn("Onaylayan","Onaylayan"),
            new BudgetColumn("OnayTarihi","Onay Tarihi","date"),
            new BudgetColumn("Aciklama","Açıklama"),
            new BudgetColumn("Id","ID",Visible:false)
        },
        "groups" => new[]{
            new BudgetColumn("grupadi","Grup Adı"),
            new BudgetColumn("kriter","Kriter"),
            new BudgetColumn("gruptur","Grup Türü"),
            new BudgetColumn("tanimlamatur","Tanımlama Türü"),
            new BudgetColumn("deger1","Değerler / Başlangıç"),
            new BudgetColumn("deger2","Bitiş"),
            new BudgetColumn("Id","ID",Visible:false)
        },
        _ => throw new ArgumentException("Bütçe modu geçersiz.")
    };
}
