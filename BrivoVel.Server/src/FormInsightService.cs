namespace BrivoVel.Server;

/// <summary>
/// Reads the supporting data a form asks for. The permission codes in selectionOnly are answered from the selected row;
/// when any of them is refused nothing is read. An account is read by its id, a log by the record id after the "|" of
/// its key, newest first, at most 20 rows.
/// </summary>
internal sealed class FormInsightService(FormInsightDatabase database, InsightPermissions permissions)
{
    internal async Task<Dictionary<string, object?>> Evaluate(int timeout, IReadOnlySet<int> selectionOnly, InsightRequest[] requests, CancellationToken ct)
    {
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (selectionOnly.Any(code => !permissions.Record(code))) return result;
        foreach (var request in requests)
        {
            if (request.Kind == "AccountingAccount" && Convert.ToInt32(request.Key) > 0)
                result[request.Kind] = (await SqlRowReader.Read(database.Connection, database.Transaction, "SELECT Id,Kodu,Adi FROM dbo.MuhasebeHesapPlani WHERE Id=@id", timeout, ct, ("@id", Convert.ToInt32(request.Key)))).SingleOrDefault();
            else if (request.Kind == "IntegrationLog" && await permissions.Log() && int.TryParse(Convert.ToString(request.Key)?.Split('|').Last(), out var id))
                result[request.Kind] = await SqlRowReader.Read(database.Connection, database.Transaction, "SELECT TOP(20) Tarih,Header,Details,KullaniciAdiSoyadi FROM dbo.Log WHERE KayitId=@id ORDER BY Tarih DESC", timeout, ct, ("@id", id));
        }
        return result;
    }
}
