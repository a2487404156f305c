/*
 * Accumulates the still-open share of order lines into totals for net amount, net weight, gross
 * weight and volume. For each measure it also counts the lines that lack data. Each Add call
 * handles one line on its own, and the getters expose the running sums.
 */
namespace BrivoVel.Application;

public sealed class PendingOrderMeasures
{
    public decimal Net{get;private set;}
    public decimal NetKg{get;private set;}
    public decimal GrossKg{get;private set;}
    public decimal VolumeM3{get;private set;}
    public int Lines{get;private set;}
    public int MissingNet{get;private set;}
    public int MissingNetKg{get;private set;}
    public int MissingGrossKg{get;private set;}
    public int MissingVolume{get;private set;}

    public void Add(decimal main,decimal realized,decimal? net,decimal? netKg,decimal? grossKg,decimal? volume,decimal? height,decimal? width,decimal? length,string unit,decimal? factor)
    {
        var remaining=main-realized;
        // Fully realized lines and lines with zero main quantity are skipped and are not counted
        // in Lines.
        if(main<=0 || remaining<=0)
            return;

        Lines++;
        // Net is prorated: with main 10, realized 4 and net 500, the line adds 300. A zero or
        // negative net still counts as present.
        if(net.HasValue)
            Net+=net.Value/main*remaining;
        else
            MissingNet++;

        // Net and gross kg are per-unit values multiplied by the remaining quantity, and they must
        // be positive to count.
        if(netKg.HasValue && netKg>0)
            NetKg+=remaining*netKg.Value;
        else
            MissingNetKg++;

        if(grossKg.HasValue && grossKg>0)
            GrossKg+=remaining*grossKg.Value;
        else
            MissingGrossKg++;

        // Volume is known when given directly, or when it can be derived from positive dimensions,
        // a positive factor and a CM, MM or MT unit. Absent values go to LoadingOrders.Volume as
        // 0.
        var hasVolume = volume.HasValue && volume>0;
        var canCalculateVolume = height.HasValue && height>0 &&
            width.HasValue && width>0 &&
            length.HasValue && length>0 &&
            factor.HasValue && factor>0 &&
            (unit == "CM" || unit == "MM" || unit == "MT");
        if(hasVolume || canCalculateVolume)
            VolumeM3+=LoadingOrders.Volume(remaining,volume.GetValueOrDefault(),height.GetValueOrDefault(),width.GetValueOrDefault(),length.GetValueOrDefault(),unit,factor.GetValueOrDefault());
        else
            MissingVolume++;
    }
}
