/*
 * Four immutable records carry the Mrp inputs and rows: MrpContext holds the caller's company,
 * user identity, scope, customer access and permission flags; MrpQuery holds filter and period
 * parameters; MrpLine holds a material quantity with unit, sequence, factor and description;
 * MrpMonth holds one material's quantity for a month, with an id and a version. Each record takes
 * its values through its constructor and exposes them as init-only properties, which can be set
 * only in object initializers or with-expressions. Each record's Deconstruct method returns the
 * values in the same order as its constructor parameters. Records compare equal when their
 * property values are equal, and none of these constructors validates its input.
 */
using System;

#nullable disable

namespace BrivoVel.Server;

/// <summary>
/// Nullable checks are disabled above, so null reference values such as Company or UserName raise
/// no warnings and callers must test for null themselves.
/// </summary>
internal sealed record MrpContext
{
    /// <summary>
    /// Only the first five arguments are required. Omitted ones default to Admin and CanHidden
    /// false, CanPrices and ColorRows true, and empty strings for Login and Department.
    /// </summary>
    public MrpContext(string Company, int UserId, string UserName, string Scope, CustomerAccess Access, bool Admin = false, string Login = "", string Department = "", bool CanPrices = true, bool CanHidden = false, bool ColorRows = true)
    {
        this.Company = Company;
        this.UserId = UserId;
        this.UserName = UserName;
        this.Scope = Scope;
        this.Access = Access;
        this.Admin = Admin;
        this.Login = Login;
        this.Department = Department;
        this.CanPrices = CanPrices;
        this.CanHidden = CanHidden;
        this.ColorRows = ColorRows;
    }

    public string Company { get; init; }
    public int UserId { get; init; }
    public string UserName { get; init; }
    public string Scope { get; init; }
    public CustomerAccess Access { get; init; }
    public bool Admin { get; init; }
    public string Login { get; init; }
    public string Department { get; init; }
    public bool CanPrices { get; init; }
    public bool CanHidden { get; init; }
    public bool ColorRows { get; init; }

    /// <summary>
    /// Positional deconstruction such as var (company, userId, ...) = context needs all eleven
    /// variables or discards, in constructor order.
    /// </summary>
    public void Deconstruct(out string Company, out int UserId, out string UserName, out string Scope, out CustomerAccess Access, out bool Admin, out string Login, out string Department, out bool CanPrices, out bool CanHidden, out bool ColorRows)
    {
        Company = this.Company;
        UserId = this.UserId;
        UserName = this.UserName;
        Scope = this.Scope;
        Access = this.Access;
        Admin = this.Admin;
        Login = this.Login;
        Department = this.Department;
        CanPrices = this.CanPrices;
        CanHidden = this.CanHidden;
        ColorRows = this.ColorRows;
    }
}

internal sealed record MrpQuery
{
    /// <summary>
    /// Every parameter is optional. new MrpQuery() gives Year 0, Category "##ALL##", SalesDays and
    /// OrderDays 30, an empty Status, Suggest false and MaterialId 0, and leaves Warehouses, From
    /// and To null, so consumers must treat null as unset.
    /// </summary>
    public MrpQuery(int Year = 0, int[] Warehouses = null, string Category = "##ALL##", DateTime? From = null, DateTime? To = null, int SalesDays = 30, int OrderDays = 30, string Status = "", bool Suggest = false, int MaterialId = 0)
    {
        this.Year = Year;
        this.Warehouses = Warehouses;
        this.Category = Category;
        this.From = From;
        this.To = To;
        this.SalesDays = SalesDays;
        this.OrderDays = OrderDays;
        this.Status = Status;
        this.Suggest = Suggest;
        this.MaterialId = MaterialId;
    }

    public int Year { get; init; }
    /// <summary>
    /// Record equality compares this array by reference, so two queries holding equal warehouse ids
    /// in separate arrays are unequal. Init-only fixes the reference, but the elements can still be
    /// changed.
    /// </summary>
    public int[] Warehouses { get; init; }
    public string Category { get; init; }
    public DateTime? From { get; init; }
    public DateTime? To { get; init; }
    public int SalesDays { get; init; }
    public int OrderDays { get; init; }
    public string Status { get; init; }
    public bool Suggest { get; init; }
    public int MaterialId { get; init; }

    public void Deconstruct(out int Year, out int[] Warehouses, out string Category, out DateTime? From, out DateTime? To, out int SalesDays, out int OrderDays, out string Status, out bool Suggest, out int MaterialId)
    {
        Year = this.Year;
        Warehouses = this.Warehouses;
        Category = this.Category;
        From = this.From;
        To = this.To;
        SalesDays = this.SalesDays;
        OrderDays = this.OrderDays;
        Status = this.Status;
        Suggest = this.Suggest;
        MaterialId = this.MaterialId;
    }
}

internal sealed record MrpLine
{
    /// <summary>
    /// Sequence and Factor default to 1, and Unit and Description default to empty strings.
    /// </summary>
    public MrpLine(int MaterialId, decimal Quantity, string Unit = "", int Sequence = 1, decimal Factor = 1, string Description = "")
    {
        this.MaterialId = MaterialId;
        this.Quantity = Quantity;
        this.Unit = Unit;
        this.Sequence = Sequence;
        this.Factor = Factor;
        this.Description = Description;
    }

    public int MaterialId { get; init; }
    public decimal Quantity { get; init; }
    public string Unit { get; init; }
    public int Sequence { get; init; }
    public decimal Factor { get; init; }
    public string Description { get; init; }

    public void Deconstruct(out int MaterialId, out decimal Quantity, out string Unit, out int Sequence, out decimal Factor, out string Description)
    {
        MaterialId = this.MaterialId;
        Quantity = this.Quantity;
        Unit = this.Unit;
        Sequence = this.Sequence;
        Factor = this.Factor;
        Description = this.Description;
    }
}

internal sealed record MrpMonth
{
    /// <summary>
    /// Version defaults to null while Unit defaults to an empty string, so the two need different
    /// emptiness checks. Id defaults to 0.
    /// </summary>
    public MrpMonth(int MaterialId, int Month, decimal Quantity, int Id = 0, string Version = null, string Unit = "")
    {
        this.MaterialId = MaterialId;
        this.Month = Month;
        this.Quantity = Quantity;
        this.Id = Id;
        this.Version = Version;
        this.Unit = Unit;
    }

    public int MaterialId { get; init; }
    public int Month { get; init; }
    public decimal Quantity { get; init; }
    public int Id { get; init; }
    public string Version { get; init; }
    public string Unit { get; init; }

    public void Deconstruct(out int MaterialId, out int Month, out decimal Quantity, out int Id, out string Version, out string Unit)
    {
        MaterialId = this.MaterialId;
        Month = this.Month;
        Quantity = this.Quantity;
        Id = this.Id;
        Version = this.Version;
        Unit = this.Unit;
    }
}
