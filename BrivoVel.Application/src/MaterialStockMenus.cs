/*
 * Maps a stock-report menu code to a fixed report setup: title, filter form, source mode number,
 * report kind, and the row and data column lists. Classic list reports carry no columns. The
 * stock, totals and deposit kinds get their columns either from the entry itself or from the Stock
 * and Deposit helpers.
 */
using System;
namespace BrivoVel.Application;
public sealed record MaterialStockMode(string Code,string Title,string Form,int SourceMode,string Kind,string[] Rows,string[] Data);
public static class MaterialStockMenus {
  /// <summary>
  /// Each call builds a new record; codes not listed here, such as 1-3-4, throw ArgumentException
  /// rather than CardRuleException.
  /// </summary>
  public static MaterialStockMode Mode(string code)=>code switch{
    "1-3-1"=>new(code,"Malzeme Listeleri","FormFiltre",100,"classic",[],[]),
    "1-3-2"=>new(code,"Malzeme Stok Durum Raporu","FormFiltre",2,"classic",[],[]),
    "1-3-3"=>new(code,"Kategorilere Göre Stok Raporu","FormFiltre",3,"classic",[],[]),
    "1-3-5"=>Stock(code,"Malzeme Stok Durum Raporu Pivot Liste",1,["Malzeme Kodu","Malzeme Adi","Brm"]),
    "1-3-6"=>Stock(code,"Kategori Malzeme Stok Durum Raporu Pivot Liste",2,["Kategori Adı","Malzeme Adi","Brm"]),
    "1-3-7"=>Stock(code,"Malzeme Kategori AltKategori Stok Durum Raporu Pivot Liste",2,["Kategori Adı","Malzeme Adi","Brm"]),
    "1-3-11"=>Stock(code,"Malzeme Stok Durum Raporu Liste Açılış Devirli",6,[]),
    "1-3-12"=>Stock(code,"Malzeme Stok Durum Raporu Pivot Liste Açılış Devirli",7,["Malzeme Kodu","Malzeme Adi","Brm"]),
    "1-3-10"=>new MaterialStockMode(code,"Malzeme Toplamları Raporu","FormRaporFiltreYeniKategoriTarih",1,"totals",["Kodu","MalzemeAdı","Brm1"],["ToplamGirisMiktar","ToplamCikisMiktar","ToplamAlisMiktar","ToplamSatisMiktar"]),
    "1-3-13"=>new MaterialStockMode(code,"Malzeme Toplamları Açılış Kapanış Stoklu Rapor","FormRaporFiltreYeniKategoriTarih",2,"totals",["KategoriAdi","AltKategoriAdi","Kodu","MalzemeAdı"],["DevirStok","SayimEksigi","SayimFazlasi","UretimMiktari","SarfEdilen","Fire","IadeGelen","IadeGiden","SatisMiktari","AlisMiktari","SonStok"]),
    "1-3-8"=>Deposit(code,16,"Depozito Raporu Cari Hesap-Malzeme Detaylı",[
      "CariKodu","CariAdi","MalzemeAdi"]),
    "1-3-9"=>Deposit(code,17,"Depozito Raporu Cari Hesap Toplam",[
      "CariKodu","CariAdi"]),
    _=>throw new ArgumentException("Malzeme raporu modu aktarılmamış veya geçersiz.")};
  /// <summary>
  /// Source modes 6 and above (only 1-3-11 and 1-3-12) get the carry-over quantity columns starting
  /// with Devir Miktarı; modes 1 and 2 get the cost columns instead.
  /// </summary>
  static MaterialStockMode Stock(string code,string title,int mode,string[] rows)=>new(code,title,"FormRaporFiltreStokYeni",mode,"stock",rows,mode>=6?["Devir Miktarı","Satis Miktarı","Iade Miktarı","Alim Miktarı","Alım Iade Miktarı","Stok Miktarı","Rezerve Miktarı","Rezerve Sonu Miktar","Emanet Miktar"]:["Stok Miktarı","Stok Brm Maliyet","Stok Toplam Maliyet (Net)","Stok Toplam Maliyet (Net) Usd","Stok Toplam Maliyet (Net) Eur","Rezerve Miktarı","Rezerve Sonu Miktar","Emanet Miktar"]);
  /// <summary>
  /// Unlike Stock, this helper takes the mode number before the title; every deposit report shares
  /// the same four data columns.
  /// </summary>
  static MaterialStockMode Deposit(string code,int mode,string title,string[] rows)=>new(code,title,"FormRaporFiltreYeni",mode,"deposit",rows,["Giden","Gelen","Miktar","Tutar"]);
}
