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
}
