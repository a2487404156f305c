using System;

namespace BrivoVel.Application;

/// <summary>
/// Çek/senet işlem bordrosunun hedef durum ve önceki/sonraki hareket
/// kurallarını temsil eden saf çekirdek.
/// </summary>
public static class ChequeMovementStateRules
{
    /// <summary>
    /// Kayıtlı bir sonraki durum varsa o kullanılır; yoksa alt türe ve işleme
    /// göre sabit sonraki durum döner.
    /// </summary>
    public static int Expected(int type, int operation, bool collateral, int? storedNext)
    {
        // A stored next status always wins, even for sub-types 1/11 and 2/12 whose status is
        // otherwise fixed.
        if (storedNext.HasValue)
            return storedNext.Value;

        // Sub-types 1/11 and 2/12 ignore the operation. For the rest, operations outside 1-8 yield
        // 0 here instead of throwing, unlike NextStatus.
        return type switch
        {
            1 or 11 => 0,
            2 or 12 => 1,
            _ => operation switch
            {
                1 or 4 => 8,
                2 => 9,
                3 => collateral && type <= 10 ? 2 : 3,
                5 => 4,
                6 or 7 => 0,
                8 => 7,
                _ => 0
            }
        };
    }

    /// <summary>
    /// Diğer hareket daha geç tarihliyse ya da aynı tarihte daha büyük numaralıysa true;
    /// tarihlerden biri yoksa yalnız numara karşılaştırılır.
    /// </summary>
    public static bool Later(int id, DateTime? date, int otherId, DateTime? otherDate)
    {
        // If either date is missing, only the numbers are compared, so a dated and an undated
        // movement are ordered by number alone.
        if (date is null || otherDate is null)
            return otherId > id;

        // Equal dates are tie-broken by number; the same number and date give false.
        return otherDate > date ||
               (otherDate == date && otherId > id);
    }
}
