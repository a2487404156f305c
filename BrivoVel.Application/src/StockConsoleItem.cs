using System;

namespace BrivoVel.Application
{
    /// <summary>
    /// مدل نمایش آیتم داخل گروه در کنسول موجودی
    /// </summary>
    public sealed record StockConsoleItem(
        int Id,                 // شناسه یکتای کالا
        string Code,             // کد کالا
        string Name,             // نام کالا
        string GroupCode,        // کد گروه
        string GroupName,        // نام گروه
        string Unit,             // واحد کالا
        decimal Quantity,        // موجودی کالا
        decimal Net,             // خالص
        decimal Gross,           // ناخالص
        DateTime LastSale,       // تاریخ آخرین فروش
        decimal InactiveDays,    // روزهای بدون فروش
        string Created,          // تاریخ ایجاد
        decimal? Days,           // روز تهاتر
        decimal? Daily           // فروش روزانه
    );
}
