/*
 * Pure rules for bringing Panorama rows into the system. Line turns a raw row into a line with up
 * to six cascaded discount rates, and Amounts recomputes money totals from those rates.
 * WarehouseLines pairs depot movement rows into source and target depots. Packet builds the view,
 * object and filter for each listing mode, and Balance and InvoiceType map remote values to local
 * results.
 */
using System.Globalization;
using System.Linq;
using System.Collections.Generic;

namespace BrivoVel.Application;

/// <summary>Panorama aktarımının saf iş kuralları.</summary>
public static class PanoramaIncomingRules
{
    public static PanoramaIncomingLine WarehouseLine(PanoramaRow row)
    {
        // Warehouse lines reuse the invoice line parsing, then drop all discount rates and the
        // material name.
        var line=Line(row); return line with{Discounts=new decimal[6],MaterialName=""};
    }

    public static List<PanoramaWarehouseLine> WarehouseLines(IReadOnlyList<PanoramaRow> rows)
    {
        var lines=new List<PanoramaWarehouseLine>();
        foreach(var row in rows)
        {
            var source=WarehouseLine(row);
            // A row with Tur 0, Harekettip 5 and Stoktip 1 is not a line of its own: its depot
            // becomes the target depot of the line added just before it. If it comes first, it is
            // discarded.
            if(row.Number("Tur")==0&&row.Number("Harekettip")==5&&row.Number("Stoktip")==1)
            {
                if(lines.Count>0)lines[^1]=lines[^1] with{TargetDepot=source.Depot};
            }
            else lines.Add(new PanoramaWarehouseLine(source,""));
        }
        return lines;
    }

    /// <summary>ERP ile Panorama arasındaki fark; tolerans 5'tir.</summary>
    public static (decimal Balance,string Message) Balance(decimal erp,decimal panorama)
    {
        // The result is ERP minus Panorama. For example, 100 and 94 give 6, which is above 5 and
        // flagged; a gap of exactly 5 still counts as fine.
        var fark=erp-panorama;return(fark,Math.Abs(fark)>5m?"Fark Var(Sorunlu)":"Sorunsuz.");
    }

    public static bool InvoiceMode(int mode)=>mode is >=0 and <=3 or 5 or 6;
    /// <summary>
    /// Unknown remote types fall back to 1, the same value as remote type 1.
    /// </summary>
    public static int InvoiceType(int remoteType)=>remoteType switch
    {0=>8,1=>1,5=>9,6=>4,3=>6,2=>3,_=>1};

    public static (string View,string Object,string Filter) Packet(PanoramaQuery query,int distributor)
    {
        var (view,objectName)=query.Mode switch
        {
            0 or 1 or 2 or 3 or 5 or 6=>("VIEWFATURAGENERIC","clsFaturaGeneric"),
            4 or 16=>("VIEWTAHSILATGENERIC","clsTahsilatGeneric"),
            7=>("VIEWSIPARISGENERIC","clsSiparisGeneric"),
            9=>("VIEWIRSALIYEGENERIC","clsIrsaliyeGeneric"),
            10=>("VIEWDEPOHAREKETGENERIC","clsDepoHareketGeneric"),
            14=>("VIEWMUSTERIGENERIC","clsMusteriGeneric"),
            15=>("CUSTOMVIEW_ENT_BAKIYEBIRPA","CustomData"),
            _=>throw new ArgumentException("Panorama listeleme modu geçersiz.")};

        var filter=$" (LNGDISTKOD = {distributor}) ";
        // Mode 5 filters on BYTTUR 6 and mode 6 on BYTTUR 5. Mode 2 covers both 2 and 4.
        if(InvoiceMode(query.Mode))filter+=" AND BYTTUR IN("+query.Mode switch{0=>"0",1=>"1",2=>"2,4",3=>"3",5=>"6",6=>"5",_=>""}+") ";
        // Modes 7 and 9 replace the whole filter, so the distributor condition is dropped for
        // them.
        if(query.Mode==7)filter=" (BYTDURUM = 0) AND BYTTUR IN(0,1) ";
        if(query.Mode==9)filter=" BYTTUR IN(0) ";
        if(query.Mode==10)filter+=" AND BYTTUR <> 2 ";
        if(query.Mode is 4 or 16)filter+=" AND BYTDURUM=0 ";
        if(query.Mode==4)filter+=" AND BYTTIP IN(0,2,4,6,7,8,9,10,13,15) ";
        if(query.Mode is not 14 and not 15)
        {
            var start=query.Start.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
            var end=query.End.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
            // Dates use style 126 (ISO 8601). Mode 4 ends at midnight at the start of the end day,
            // while the other modes take the whole end day.
            filter+=$" AND TRHISLEMTARIHI>=CONVERT(DATETIME, '{start}T00:00:00.000', 126) AND TRHISLEMTARIHI<=CONVERT(DATETIME, '{end}T{(query.Mode==4?"00:00:00.000":"23:59:59.999")}', 126) ";
        }
        return (view,objectName,filter);
    }

    public static PanoramaIncomingLine Line(PanoramaRow source)
    {
        var discounts=Enumerable.Range(1,6).Select(i=>source.Number("Iskyuzde"+i)).ToArray();
        var gross=(source.Number("Birimfiyat")*source.Number("Miktar"));
        // The rates are cascaded: each one applies to what the earlier ones left. Rates 10 and 10
        // on 1000 give 810, not 800.
        for(var i=0;i<4;i++)gross-=gross/100m*discounts[i];
        if(discounts[3]==0m&&source.Number("Isktutar4")>0m&&gross!=0m)
        {
            // If rate 4 is zero, its amount is turned into a rate of the current net. For example,
            // 50 on 1000 gives 5%, which leaves 950.
            var computed=source.Number("Isktutar4")/(gross/100m);
            if(computed>0m)
            {
                discounts[3]=computed;gross-=gross/100m*discounts[3];
            }
        }
        for(var i=4;i<6;i++)gross-=gross/100m*discounts[i];
        var seven=source.Number("Iskyuzde7");
        if(source.Number("Isktutar7")>0m&&seven==0m)
        {
            if(gross==0m)throw new CardRuleException("Yedinci iskonto oranı sıfır net tutardan hesaplanamaz.",409,null);
            // The eighth rate is derived the same way but never taken off the net, because nothing
            // after it uses the net.
            seven=source.Number("Isktutar7")/gross*100m;
        }
        gross-=gross/100m*seven;
        var eight=source.Number("Iskyuzde8");
        if(source.Number("Isktutar8")>0m&&eight==0m)
        {
            if(gross==0m)throw new CardRuleException("Sekizinci iskonto oranı sıfır net tutardan hesaplanamaz.",409,null);
            eight=source.Number("Isktutar8")/gross*100m;
        }
        void PlaceExtra(decimal value)
        {
            if(value==0m)return;
            // The eighth rate is placed first, then the seventh, each into the highest empty slot
            // from 6 down to 3. A value that finds no empty slot is lost.
            for(var i=5;i>=2;i--)if(discounts[i]==0m){discounts[i]=value;return;}
        }
        PlaceExtra(eight);PlaceExtra(seven);
        // If the key is missing or null, the value defaults to 1.
        var conversion=source.GetValueOrDefault("Cevrim")==null?1m:source.Number("Cevrim");
        var sequence=source.GetValueOrDefault("Birimsira")==null?1:(int)source.Number("Birimsira");
        return new(source.Text("Urunkod"),source.Text("UrunAdi"),source.Text("Urunbirim"),sequence,
            conversion,source.Number("Miktar"),source.Number("Birimfiyat"),source.Number("Detaykdvoran"),
            discounts,source.Text("DepoKod"),(int)source.Number("Vadegunu"),
        source.GetValueOrDefault("Vadegunu")==null?"":((int)source.Number("Vadegunu")).ToString(CultureInfo.InvariantCulture));
    }

    public static PanoramaRow Amounts(PanoramaIncomingLine line)
    {
        var gross=line.Quantity*line.Price;
        var amounts=new decimal[6];
        var result=new PanoramaRow{{"Brut",gross}};
        for(var i=0;i<6;i++)
        {
            var basis=gross;
            for(var j=0;j<i;j++)basis-=amounts[j];
            // Each amount is taken on what is left after the earlier amounts. After the first, a
            // basis of zero or less yields 0. For example, 1000 with 10 and 5 gives 100 and 45, a
            // net of 855, and with 18 VAT a total of 1008.9.
            amounts[i]=i==0||basis>0m?basis/100m*line.Discounts[i]:0m;
            result["Isk"+(i+1)]=line.Discounts[i];result["Isk"+(i+1)+"Tutar"]=amounts[i];
        }
        var total=amounts[0]+amounts[1]+amounts[2]+amounts[3]+amounts[4]+amounts[5];
        var net=gross-total;
        var vat=net/100m*line.Vat;
        result["IskTutari"]=total;result["Net"]=net;result["Kdv"]=vat;
        result["GenelTutar"]=vat+net;
        return result;
    }
}
