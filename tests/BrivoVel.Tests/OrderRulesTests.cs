using BrivoVel.Application;
using Xunit;

namespace BrivoVel.Tests;

/// <summary>Order rules that need no database.</summary>
public class OrderRulesTests
{
    static OrderImportLine Line(string order, string status = "Yeni") =>
        new(new OrderImportRow(1, "0", order, "B1", "", "M-1", 1, 10, new decimal[6]), 1, "M-1", "Vida", "AD", 20, "", "E", 10, new decimal[6], "", status);

    // The import's continuous mode (OrderImportService preview): an order past LineLimit lines goes on in parts (Ex-A, Ex-A-2), a new order
    // starts again at part 1, and lines not new are left out.
    [Fact]
    public void Continuous_import_splits_an_order_at_the_line_limit_and_restarts_parts_for_the_next_order()
    {
        var groups = OrderImportRules.Groups("continuous", [Line("A"), Line("A"), Line("A", "Mevcut"), Line("A"), Line("C")], new OrderImportOptions(Description: "Aktarım", LineLimit: 2));
        Assert.Equal(new[] { ("Ex-A", 2, 1), ("Ex-A-2", 1, 2), ("Ex-C", 1, 1) }, groups.Select(g => (g.DocumentNumber, g.Lines.Length, g.Part)));
        Assert.Equal("B1 A Aktarım", groups[0].Description);
        Assert.Throws<ArgumentException>(() => OrderImportRules.Groups("continuous", [Line("A")], new OrderImportOptions(LineLimit: 501)));
    }

    // The order write (OrderSaveStore.Save, as OrderEditorService.SaveCore calls it) refuses an input that is both an update and a copy,
    // and one from another user/company scope, before it opens a transaction.
    [Fact]
    public async Task Order_save_refuses_an_update_that_is_also_a_copy_and_a_foreign_scope()
    {
        var context = new BrivoVel.Server.OrderWriteContext("01", 1, 7, "Ali", false, new BrivoVel.Server.CustomerAccess(true, [], [], []), [], []);
        var store = new BrivoVel.Server.OrderSaveStore(new Microsoft.Data.SqlClient.SqlConnection(), context, 30, () => { });
        OrderSaveInput Input(int id, int copy, string scope) => new(Guid.NewGuid(), scope, "sales", "S-1", DateTime.Today, DateTime.Today, 0, "MRK", 1, 0, "", "", "", "", "", null,
            [new OrderLineInput(5, "AD", 1, 1, 2, 10, 20, new decimal[6], MaterialVersion: new string('a', 64))], Id: id, Version: "v", CopyFromId: copy, CopyVersion: "c");
        var both = await Assert.ThrowsAsync<ArgumentException>(() => store.Save(Input(3, 4, context.Scope), default, () => Task.CompletedTask));
        Assert.Equal("Sipariş işlemi ve güncel kayıt sürümü gereklidir.", both.Message);
        await Assert.ThrowsAsync<BrivoVel.Server.ErpAccessDeniedException>(() => store.Save(Input(0, 0, "8:1"), default, () => Task.CompletedTask));
    }

    // OrderEditorService.BatchConversionInput: a batch draft is read into a sales document for the target it was made for, and refused for another.
    [Fact]
    public void A_batch_conversion_draft_is_taken_for_its_own_target_only()
    {
        var draft = System.Text.Json.JsonDocument.Parse("""{"scope":"s","header":{"Turu":8,"CariId":3,"Tarih":"2025-03-10T00:00:00","Vade":"2025-04-10T00:00:00"},"lines":[{"MalzemeId":7,"Brm":"ADET","Miktar":2,"BrmFiyati":50,"KdvOran":20}],"orderConversion":{"id":5,"version":"v","target":"invoice","lineIds":[1]}}""").RootElement;
        var input = BrivoVel.Server.OrderEditorService.BatchConversionInput(draft, "invoice");
        Assert.Equal(("sales", 8, 3, 2m, 5), (input.Document.Kind, input.Document.Type, input.Document.CustomerId, input.Document.Lines[0].Quantity, input.Source.Id));
        Assert.Equal("Sipariş hedefi uyuşmuyor.", Assert.Throws<ArgumentException>(() => BrivoVel.Server.OrderEditorService.BatchConversionInput(draft, "dispatch")).Message);
    }
}
