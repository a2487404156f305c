/*
 * Declares two plain property holders with no behavior: one carries two boolean options, the other
 * carries four DataTables, five decimal totals and one count.
 */
using System.Data;

namespace BrivoVel.Application.TransactionSummary;

public class OnMuhasebeIslemOzetiSecenekler
{
    /// <summary>
    /// Both flags default to false unless set.
    /// </summary>
    public bool DevirDahil { get; set; }
    public bool CariBelgelerDahil { get; set; }
}

public class OnMuhasebeIslemOzetiSonuc
{
    /// <summary>
    /// No table here has an initializer, so each stays null until assigned.
    /// </summary>
    public DataTable FisTuruOzet { get; set; }
    public DataTable ModulOzet { get; set; }
    public DataTable Detay { get; set; }
    public DataTable DovizOzet { get; set; }
    public decimal NakitGiren { get; set; }
    public decimal NakitCikan { get; set; }
    public decimal NakitNet { get; set; }
    public decimal TumGiren { get; set; }
    public decimal TumCikan { get; set; }
    public int BelgeSayisi { get; set; }
}
