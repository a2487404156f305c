/*
 * Filters work orders by produced versus planned quantity, checks a start, stop, complete or auto
 * command against the current preparation and production flags, and turns two timestamps into
 * elapsed minutes. A rejected command throws ArgumentException with a message for the user. The
 * members are stateless and share no data.
 */
using System;

namespace BrivoVel.Application;

/** Üretim paneli listeleme, defter akışı ve süre kuralıdır. */
public static class ProductionPanelRules
{
    /** İş emri durum filtresi. */
    public static bool MatchesOrder(int mode, decimal? produced, decimal planned) => mode switch
    {
        0 => !produced.HasValue || produced < planned,
        1 => produced >= planned,
        2 => true,
        _ => throw new ArgumentException("İş emri filtresi geçersiz.")
    };

    /** Hazırlık ve üretim geçişlerini doğrular. */
    public static void DemandTransition(string action, bool preparing,
        bool producing, bool completed, bool serial, int machine, int personnel)
    {
        if (action is "prepare-start" or "production-start")
        {
            // The completed flag blocks a restart only for serial records, so a completed
            // non-serial record may start again.
            if (serial && completed)
                throw new ArgumentException("Üretimi tamamlanmış seri/lot yeniden başlatılamaz.");
            // When several guards fail, the first one listed here sets the message the user sees.
            if (producing) throw new ArgumentException("Önce üretimi durdurun.");
            if (preparing) throw new ArgumentException("Önce üretim hazırlığını durdurun.");
            // Only production-start on a serial record needs both ids above zero, so prepare-start
            // with machine 0 passes.
            if (action == "production-start" && serial && (machine <= 0 || personnel <= 0))
                throw new ArgumentException("Makine ve personel seçimi yapın.");
        }
        else if (action == "prepare-stop")
        {
            // Each stop command checks only its own running flag, so prepare-stop while only
            // production runs throws.
            if (!preparing) throw new ArgumentException("Hazırlık çalışıyor durumda olmalı.");
        }
        else if (action == "production-stop")
        {
            if (!producing) throw new ArgumentException("Üretim çalışıyor durumda olmalı.");
        }
        else if (action is "complete" or "auto")
        {
            // Complete and auto need both activities stopped, but unlike the start commands they
            // skip the serial and completed check.
            if (producing) throw new ArgumentException("Önce üretimi durdurun.");
            if (preparing) throw new ArgumentException("Önce üretim hazırlığını durdurun.");
        }
        else throw new ArgumentException("Üretim komutu geçersiz.");
    }

    /** Dakikayı iki zamanın farkından üretir. */
    public static decimal Minutes(DateTime start, DateTime end)
        => Convert.ToDecimal((end - start).TotalMinutes);

    /** Makine durdurma nedenleri. */
    public static readonly string[] StopReasons =
    {
        "Geçici Durdurma.", "Makine Arızası.", "Makine Değişimi.", "Makine Tamamlandı."
    };
}
