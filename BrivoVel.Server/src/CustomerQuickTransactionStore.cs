// ===== DOSYA: Server/CustomerQuickTransactionStore.cs =====
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>Hızlı Yeni İşlem özetini SIRKET ve yetkili bölüm filtreleriyle üretir.</summary>
sealed class CustomerQuickTransactionStore
{
    readonly SqlConnection connection; readonly string company;readonly int timeout;
    public CustomerQuickTransactionStore(SqlConnection connection,string company,int timeout){this.connection=connection;this.company=company;this.timeout=timeout;}

    /// <summary>
    /// Loads one card's quick summary inside a repeatable-read transaction, so the card row and the
    /// totals computed after it are read under the same locks; the transaction is committed only at
    /// the end.
    /// </summary>
    internal async Task<object>Load(int id,CustomerAccess access,bool hidden,bool hideAmounts,CancellationToken ct)
    {
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead,ct);
        var rows=await SqlRowReader.Read(connection,tx,"SELECT CariId,Kodu,Adi,Turu,YetkiKodu,BolumKodu FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",
            timeout,ct,("@id",id),("@company",company));
        // A missing card, or one of another company, is reported as access denied rather than not
        // found.
        var customer=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
        string textOf(string key)=>Convert.ToString(customer[key])??"";
        // For restricted users an empty authorization or department code on the card passes; a
        // non-empty one must be in the user's lists, and the card type must not be hidden.
        if(!access.Unrestricted&&((textOf("YetkiKodu")!=""&&!access.Codes.Contains(textOf("YetkiKodu")))||(textOf("BolumKodu")!=""&&!access.Departments.Contains(textOf("BolumKodu")))||access.HiddenTypes.Contains(Convert.ToInt16(customer["Turu"]??0))))throw new ErpAccessDeniedException();
        if(Convert.ToInt16(customer["Turu"]??0)==90)
            throw new CardRuleException("Arşivdeki cari hesap yeni işlemde kullanılamaz.");
        await using var q=new SqlCommand{Connection=connection,Transaction=tx,CommandTimeout=timeout};q.Parameters.AddWithValue("@id",id);q.Parameters.AddWithValue("@company",company);
        string scope=CustomerFinancialReader.DepartmentScope(q,access.Unrestricted?null:access.Departments);if(!hidden)scope+=" AND (h.GizliBelge IS NULL OR h.GizliBelge=0)";
        var totals=new Dictionary<string,decimal>();decimal? balance=null;
        // When amounts are hidden, `totals` stays empty and `balance` stays null.
        if(!hideAmounts)
        {
            // Sums `amount` per `h.Turu` and adds it to the label given by `types`; unmapped types
            // are dropped, and types sharing a label accumulate, e.g. 71 → 100 and 72 → 50 give
            // "bank-in" 150.
            async Task addTotals(string table,string condition,string amount,Dictionary<int,string>types)
            {
                q.CommandText=$"SELECT h.Turu,COALESCE(SUM(COALESCE(h.[{amount}],0)),0) FROM dbo.[{table}] h WHERE h.CariId=@id AND h.SirketKodu=@company {scope} AND ({condition}) GROUP BY h.Turu";
                await using var reader=await q.ExecuteReaderAsync(ct);
                while(await reader.ReadAsync(ct))
                    if(types.TryGetValue(Convert.ToInt32(reader.GetValue(0)),out var type))
                        totals[type]=totals.GetValueOrDefault(type)+Convert.ToDecimal(reader.GetValue(1));
            }
            await addTotals("Belgeler","h.Durumu=0 AND h.Turu IN(1,4,8,9)","Net",new(){[8]="sales",[1]="purchases",[9]="service-sales",[4]="service-purchases"});
            // Only dispatch slips without a linked invoice (`FaturaId` null or ≤ 0) are summed.
            await addTotals("MalzemeFisleri","h.Durumu=0 AND h.Turu IN(11,18) AND (h.FaturaId IS NULL OR h.FaturaId<=0)","Net",new(){[18]="dispatch-sales",[11]="dispatch-purchases"});
            await addTotals("CariHareketleri","h.GirisCikisKodu<>0 AND h.Turu IN(1,10,2,11,71,72,73,74,61,62)","Tutar",new(){[1]="cash-in",[10]="cash-out",[2]="card-in",[11]="card-out",[71]="bank-in",[72]="bank-in",[73]="bank-out",[74]="bank-out",[61]="cheque-in",[62]="cheque-out"});
            q.CommandText="SELECT COALESCE(SUM(COALESCE(h.Borc,0)-COALESCE(h.Alacak,0)),0) FROM dbo.CariHareketleri h WHERE h.CariId=@id AND h.SirketKodu=@company "+scope;
            var result=await q.ExecuteScalarAsync(ct);
            // Debit minus credit over the same scope; a result whose magnitude is under half a
            // cent, such as 0.004 or −0.003, is shown as 0.
            balance=Convert.ToDecimal(result);if(Math.Abs(balance.Value)<0.005m)balance=0;
        }
        // First cash card in currency type 1 by lowest ID; when there is none, `cash` is returned
        // as 0.
        q.CommandText="SELECT TOP(1) ID FROM dbo.KasaKartlari WHERE SirketKodu=@company AND DovizTuru=1 ORDER BY ID";
        var cash=await q.ExecuteScalarAsync(ct);await tx.CommitAsync(ct);
        return new{card=new{id,code=textOf("Kodu"),name=textOf("Adi")},totals,balance,cash=cash is null or DBNull?0:Convert.ToInt32(cash),hideAmounts,includeArchived=false};
    }
}
