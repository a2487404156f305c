/*
 * Holds the inputs of an inventory accounting projection: a data snapshot, the company, a transfer
 * filter, a hidden-document mode, a fixed clock and a cost delegate. The constructor copies the
 * filter's dates and the caller's cost method, material status, warehouses and categories into
 * Input and Choices fields, so code reading those fields sees the caller's selection. Read-only
 * properties expose the filter's ranges, voucher types and balance status. Static helpers relate
 * account codes by delimiter characters and build a row predicate for hidden documents.
 */
namespace BrivoVel.Application;

using System.Data;

public sealed partial class AccountingInventoryProjection
{
    private readonly Snapshot data;
    private readonly string company;
    private readonly bool actual;
    private readonly int hidden;
    private readonly DateTime now;
    private readonly AccountingTransferFilter selection;
    private readonly CancellationToken cancellation;
    private readonly Func<int,DateTime,string,string,bool,decimal> fifo;
    /// <summary>
    /// Throws OperationCanceledException once the token is cancelled; the default token never is.
    /// </summary>
    private void Cancel() => cancellation.ThrowIfCancellationRequested();

    private DateTime ReportGelenTarihbas => selection.From;

    private DateTime ReportGelenTarihbit => selection.To;

    private string ReportGelenMuhasebeKodBaslangic => selection.CodeFrom;

    private string ReportGelenMuhasebeKodBitis => selection.CodeTo;

    /// <summary>
    /// The filter carries no special or group codes, so these always yield empty arrays.
    /// </summary>
    private string[] ReportGelenMuhasebeOzelKodlari => [];

    private string[] ReportGelenMuhasebeHesapGrupKodlari => [];

    /// <summary>
    /// A null project or cost-center list becomes an empty array, so callers need no null check.
    /// </summary>
    private int[] ReportGelenProjeIdleri => selection.Projects ?? [];

    private int[] ReportGelenMasrafMerkeziIdleri => selection.CostCenters ?? [];

    // Every accounting voucher type is eligible unless the selection names some.
    private int[] ReportGelenMuhasebeFisTurleri
    {
        get
        {
            var selected = selection.VoucherTypes;
            // An empty array counts as no selection, the same as null.
            return selected is { Length:>0 } ? selection.VoucherTypes : [.. AccountingVoucherRules.Types.Keys];
        }
    }

    private bool GelenMuhasebeGrupKaydirmayapilsin => selection.Indent;

    private int ReportGelenBorcAlacakDurumStatusu => selection.BalanceStatus;

    // Counts the ".,- ()*_" characters in the account code to find its group level.
    private static int AccountLevel(string code) => code.Count(c => ".,- ()*_".Contains(c));

    // A child is another code whose trimmed text extends the parent at an accounting delimiter.
    private static bool SourceContains(string parent,string child)
    {
        // A blank parent or child never matches, even when both are blank.
        if (string.IsNullOrWhiteSpace(parent) || string.IsNullOrWhiteSpace(child)) return false;
        parent = parent.Trim(); child = child.Trim();
        // Example: parent "120" contains "120.01" because child[3] is '.', but not "1201" because
        // '1' is no delimiter. Equal trimmed codes also count.
        return child == parent || (child.Length > parent.Length && child.StartsWith(parent, StringComparison.Ordinal) && ".,- ()*_".Contains(child[parent.Length]));
    }
    /// <summary>
    /// Same test as SourceContains, but a code is never its own child.
    /// </summary>
    private static bool SourceChild(string parent,string child) => !string.IsNullOrWhiteSpace(parent) && !string.IsNullOrWhiteSpace(child) && parent.Trim() != child.Trim() && SourceContains(parent, child);

    private static DataTable PeriodTable()
    {
        var table = new DataTable();
        foreach (var (name, type) in new (string, Type)[]
        {
            ("HesapKodu", typeof(string)), ("HesapAdi", typeof(string)), ("Borc", typeof(decimal)), ("Alacak", typeof(decimal)),
            ("BorcBakiye", typeof(decimal)), ("AlacakBakiye", typeof(decimal)), ("NetBakiye", typeof(decimal)), ("OzelKod", typeof(string)),
            ("GrupKod", typeof(string)), ("GrupAdi", typeof(string)), ("Seviye", typeof(int)), ("GrupHesap", typeof(bool)),
            ("BorcToplam", typeof(decimal)), ("AlacakToplam", typeof(decimal)), ("BorcBakiyeToplam", typeof(decimal)), ("AlacakBakiyeToplam", typeof(decimal)),
            ("NetBakiyeToplam", typeof(decimal)), ("MasrafMerkezleri", typeof(string)), ("Projeler", typeof(string)), ("AdiIngilizce", typeof(string)),
            ("GizliBelge", typeof(bool))
        })
            table.Columns.Add(name, type);
        // Returns a table with these 21 typed columns and no rows.
        return table;
    }

    private readonly Choices checkedComboBoxEditAmbar = new();
    private readonly Choices checkedComboBoxEditKategori = new();
    private readonly Input dateEdit2 = new();
    private readonly Input dateEditBaslangic = new();
    private readonly Input dateEditBitis = new();
    private readonly Input comboBoxEditMaliyetYontemi = new();
    private readonly Input comboBoxEditMalzemedurumu = new();

    public AccountingInventoryProjection(
        Snapshot data,
        string company,
        AccountingTransferFilter filter,
        bool actual,
        string[] warehouses,
        string[] categories,
        int costMethod = 0,
        int materialStatus = 0,
        Func<int,DateTime,string,string,bool,decimal>? fifo = null,
        DateTime? now = null,
        CancellationToken cancellation = default)
    {
        this.data = data;
        this.company = company;
        this.actual = actual;
        hidden = filter.Hidden;
        selection = filter;
        // A null clock falls back to the local time once, so every later use sees the same
        // instant.
        this.now = now ?? DateTime.Now;
        this.fifo = fifo ?? SourceFifo;
        this.cancellation = cancellation;
        // Both end-date inputs get the filter's end date with the time of day stripped.
        dateEdit2.DateTime = dateEditBitis.DateTime = filter.To.Date;
        dateEditBaslangic.DateTime = filter.From.Date;
        comboBoxEditMaliyetYontemi.SelectedIndex = costMethod;
        comboBoxEditMalzemedurumu.SelectedIndex = materialStatus;
        checkedComboBoxEditAmbar.Items = warehouses.Select(v => new Choice(v)).ToList();
        checkedComboBoxEditKategori.Items = categories.Select(v => new Choice(v)).ToList();
    }

    private void BelgeDetayGizliBelgeSeciminiAl(out int kind,out bool isActual) { kind = hidden; isActual = actual; }
    /// <summary>
    /// Kind 0 keeps every row. Kind 1 drops only rows marked hidden, keeping false and null. Any
    /// other kind keeps hidden rows, plus unmarked (null) rows when actual is set.
    /// </summary>
    private static Func<BelgeDetaylari,bool> BelgeDetayGizliBelgeKosulu(int kind,bool actual) => kind switch
    {
        0 => _=>true,
        1 => d=>d.GizliBelge != true,
        _ => d=>d.GizliBelge == true || (actual && d.GizliBelge == null)
    };

    /// <summary>
    /// Forwards to the delegate given to the constructor, or to SourceFifo when none was given.
    /// </summary>
    private decimal Fifo(int id,DateTime end,string w,string d,bool p)=>fifo(id,end,w,d,p);
}
