namespace BrivoVel.Server;

/// <summary>
/// One grid layout, in the shape its browser component uses: columns that are
/// hidden, column widths, the columns in their own order, and the page size.
///
/// 'Known' is the set of columns the page's column picker offers, written beside
/// the layout so a stored layout whose stale columns are filtered back OUT does
/// not mistake a NEW column for a stale one. A new column the layout never knew
/// is shown; a column it knew and no longer has is dropped. Layouts saved before
/// this field existed omit it (null), and those keep the old filter.
/// </summary>
internal sealed record GridLayoutData(
    string[] Hidden,
    Dictionary<string, int> Widths,
    string[] Known,
    string[] Order,
    int PageSize = 50,
    // The sort the user last picked (a column id and its direction), so a chosen
    // sort survives a reload instead of snapping back to the command's own sort.
    // Null means no sort (the grid's own default order). Layouts saved before this
    // field omit it too.
    string Sort = null,
    bool Descending = false,
    // The grid's formatting rules - the data-driven conditional formatting a user
    // sets up, stored with this same layout save so a reload brings them back.
    // Null is the un-set state; layouts saved before rules omit it.
    GridFormatRule[] Rules = null,
    // Which columns the grid groups by, outer group first, each a column id the
    // page's columns offer. Null is the un-set state; an explicit empty array records
    // that the user emptied the grouping. Layouts saved before this field omit it.
    string[] GroupBy = null,
    // The aggregates the user placed on the aggregate band - a column id mapped to a
    // kind, so the strip reopens the way it was left. Null is the un-set state;
    // layouts saved before this field omit it.
    Dictionary<string, string> Aggregates = null,
    // The grid's session options - the aggregate strip open or closed, its tools bar
    // open or closed, banded rows, and the horizontal and vertical rules - so a reload
    // reopens the grid the way the user left it. Null is the un-set state; layouts
    // saved before these fields omit them.
    bool? AggregateStripOpen = null,
    bool? ToolsOpen = null,
    bool? BandedRows = null,
    bool? HorizontalLines = null,
    bool? VerticalLines = null);

/// <summary>
/// The shape the browser component sends to save a layout: the form and
/// grid that own the layout, its layout data, and an optional scope.
/// </summary>
internal sealed record GridLayoutSave(string Form, string Grid, GridLayoutData Layout, string Scope = null);
