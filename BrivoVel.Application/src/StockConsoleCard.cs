using System;

namespace BrivoVel.Application
{
    /// <summary>
    /// مدل نمایش کارت کالا در داشبورد
    /// </summary>
    public sealed record StockConsoleCard(
        int Id,              // شناسه یکتا
        string Code,          // کد کالا
        string Name,          // نام کالا
        string GroupCode,     // کد گروه
        string GroupName,     // نام گروه
        string Unit,          // واحد کالا
        DateTime? Created,    // تاریخ ایجاد کالا
        decimal Sale,         // فروش
        decimal Purchase     // خرید
    );
}
