/*
 * Opens a material card inside the caller's transaction t and returns the new MalzemeId. The
 * record is first written with a temporary unique code, then its Kodu is rewritten to "EfatOto_"
 * plus the id, then a Log row is written. All writes share c and t, so commit or rollback is the
 * caller's job.
 */
namespace BrivoVel.Server;

internal static class ErpMaterialCardCreator
{
    internal static async System.Threading.Tasks.Task<int> Create(
        Microsoft.Data.SqlClient.SqlConnection c,
        Microsoft.Data.SqlClient.SqlTransaction t,
        string company,
        string department,
        string customerCode,
        BrivoVel.Application.IncomingInvoiceLine line,
        int type,
        string origin,
        string user,
        int userId,
        int timeout,
        System.Threading.CancellationToken ct)
    {
        // Maps the e-invoice unit codes C62, BX and KGM to ERP unit names; other units pass
        // through and null becomes "".
        var unit=line.Unit switch
        {
            "C62"=>"Adet",
            "BX"=>"Koli",
            "KGM"=>"Kg",
            _=>line.Unit
        }??string.Empty;
        // Checks run before any database write.
        if(unit.Length>50||string.IsNullOrWhiteSpace(line.Name))
            throw new System.ArgumentException(
                "Malzeme adı zorunludur; birim adı en fazla 50 karakter olabilir.");
        var now=System.DateTime.Now;
        // The flag is 1 for "Kg" in any case, such as after mapping KGM, and is passed to the unit
        // defaults below.
        var kilogram=unit.Equals(
                "Kg",
                System.StringComparison.OrdinalIgnoreCase)
            ?1m
            :0m;
        var values=new System.Collections.Generic.Dictionary<string, object?>{
            ["SirketKodu"]=company,
            ["BolumKodu"]=department,
            ["Kodu"]="EFOTO_"+System.Guid.NewGuid().ToString("N"),
            ["Adi"]=line.Name.Length>499
                ?line.Name[..499]:line.Name,
            ["Turu"]=type==4
                ?4:0,
            ["Aktif"]=true,
            ["DisProgramFiziksel"]="",
            ["StokDurmaGunSayisi"]=0,
            ["Kategorikodu"]="",
            ["AltKategorikodu"]="",
            ["GrupKodu"]="",
            ["Ozelkod1"]="EFATURAOTO",
            ["Ozelkod2"]=customerCode,
            ["Ozelkod3"]=origin,
            ["Kdv"]=line.Vat,
            ["AlisKdv"]=line.Vat,
            ["EklemeZamani"]=now,
            ["EkleyenKullaniciId"]=userId,
            ["EkleyenKullaniciAdiSoyadi"]=user
        };
        // Unit defaults overwrite any earlier entry with the same key.
        foreach(var(key,value)in
            BrivoVel.Application.ErpMaterialUnitDefaults.Values(
                unit,
                kilogram))
            values[key]=value;
        // Key value 0 is passed and the returned value is used as the new MalzemeId.
        var id=await SqlRecordWriter.Write(
            c,
            t,
            "Malzemeler",
            "MalzemeId",
            0,
            values,
            timeout,
            ct);
        // Writes Kodu against the new id; for id 1523 this gives "EfatOto_1523".
        await SqlRecordWriter.Write(
            c,
            t,
            "Malzemeler",
            "MalzemeId",
            id,
            new System.Collections.Generic.Dictionary<string, object?>{
                ["Kodu"]="EfatOto_"+id
            },
            timeout,
            ct);
        // The log row has the same time, user and company as the card, with KayitId pointing to
        // it.
        await SqlRecordWriter.Write(
            c,
            t,
            "Log",
            "ID",
            0,
            new System.Collections.Generic.Dictionary<string, object?>{
                ["Tarih"]=now,
                ["Header"]=
                    "Web App · Gelen e-faturadan malzeme kartı açtı",
                ["Details"]="Web App · Malzeme: EfatOto_"+id,
                ["KullaniciId"]=userId,
                ["KullaniciAdiSoyadi"]=user,
                ["SirketKodu"]=company,
                ["ModuleNo"]=1,
                ["ProgramNo"]=1,
                ["KayitId"]=id,
                ["Ekleme"]=true,
                ["Degistirme"]=false,
                ["Silme"]=false
            },
            timeout,
            ct);
        return id;
    }
}
