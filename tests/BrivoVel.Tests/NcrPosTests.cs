using System.Text;
using BrivoVel.Application;
using BrivoVel.Server;
using Xunit;

namespace BrivoVel.Tests;

/// <summary>The NCR POS log reading that needs no database.</summary>
public class NcrPosTests
{
    // NcrPosService.List runs Check (NcrPosStore.Validate) and then NcrPosStore.Parse over the CON*.log files the agent read:
    // only the chosen types inside the dates stay, numbered from 1, with their NCR key.
    [Fact]
    public void The_read_logs_keep_the_chosen_type_and_dates_and_options_outside_them_are_refused()
    {
        static string Head(string type, string date) => "H" + "00001" + "001" + "000123" + "00000007" + type + " " + date + "0003" + "0000000012000" + "00000000";
        var body = "S".PadRight(8) + "8690000000001  2000".PadRight(47) + "0";
        var item = ("E" + "0000000012000" + "0" + "000002").PadRight(49) + "M-1".PadRight(20);
        var log = string.Join("\r\n", Head("01", "240305103000"), body, item, Head("02", "240305110000"), body, item, Head("01", "240306090000"), body, item);
        var options = new NcrOptions("s", 7, "v", new DateTime(2024, 3, 5), new DateTime(2024, 3, 5), ["01"]);
        NcrPosStore.Validate(options);
        Assert.Equal("Aktarılacak NCR belge türlerini seçin.", Assert.Throws<ArgumentException>(() => NcrPosStore.Validate(options with { Types = ["03"] })).Message);
        var job = new RetailAgentJob(Guid.NewGuid(), new RetailAgentScope(1, 1, "01"), "10-2-3", "ncr-read", "PC", "", "", [new RetailAgentFile("CON40305.log", Encoding.ASCII.GetBytes(log))]);
        var movements = new NcrPosStore(null!, null!, 30).Parse(job, new() { ["LogEncoding"] = "" }, options);
        var movement = Assert.Single(movements);
        Assert.Equal((1, "P7117123", new DateTime(2024, 3, 5, 10, 30, 0), 120m, "M-1", 20m), (movement.Index, movement.Key(7), movement.Date, movement.Total, movement.Lines.Single().Code, movement.Lines.Single().Vat));
    }

    // An E row holds the line total in cents, so a quantity of 2 for 120.00 is a unit price of 60.
    [Fact]
    public void An_item_row_with_two_pieces_keeps_its_line_total()
    {
        var log = string.Join("\r\n", "H" + "00001" + "001" + "000123" + "00000007" + "01" + " " + "240305103000" + "0003" + "0000000012000" + "00000000",
            "S".PadRight(8) + "8690000000001  2000".PadRight(47) + "0", ("E" + "0000000012000" + "0" + "000002").PadRight(49) + "M-1".PadRight(20));
        var line = Assert.Single(Assert.Single(NcrPosRules.Parse(log, new DateTime(2024, 3, 5))).Lines);
        Assert.Equal((2m, 60m, 120m, 120m), (line.Quantity, line.Price, line.Total, NcrPosRules.Amounts(line).Total));
    }

    // RetailAgentQueue.Poll: a job whose check refuses it leaves the queue as failed, so the machine's next job is handed out.
    [Fact]
    public async Task A_refused_job_does_not_hold_back_the_next_job_of_the_machine()
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            var queue = new RetailAgentQueue(root); var scope = new RetailAgentScope(1, 1, "01"); var poll = new RetailAgentPoll("PC", []);
            RetailAgentJob Job(int minute) => new(Guid.NewGuid(), scope, "10-2-3", "ncr-read", "PC", "", "", [new RetailAgentFile("CON40305.log", [])]) { CreatedUtc = new DateTime(2024, 3, 5, 10, minute, 0, DateTimeKind.Utc) };
            var first = await queue.Enqueue(Job(0), default); var second = await queue.Enqueue(Job(1), default);
            await Assert.ThrowsAsync<CardRuleException>(() => queue.Poll(scope, poll, _ => throw new CardRuleException("Kasa log yolu değişti.", 409), default));
            Assert.Equal(second.Id, (await queue.Poll(scope, poll, _ => Task.CompletedTask, default)).Id);
            Assert.Equal(("attention", "failed"), ((await queue.Get(scope, first.Id, default)).State, (await queue.Get(scope, first.Id, default)).Outcome));
        }
        finally { Directory.Delete(root, true); }
    }
}
