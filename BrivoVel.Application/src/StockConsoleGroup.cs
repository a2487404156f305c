namespace BrivoVel.Application
{
    /// <summary>
    /// مدل نمایش آیتم گروه کالا در کنسول موجودی
    /// </summary>
    public sealed record StockConsoleGroup(
        string Id,              // کد گروه
        string Name,            // نام گروه
        decimal Net,            // خالص تجمیعی
        decimal Gross,          // ناخالص تجمیعی
        decimal? Days,          // روز تهاتر
        int Products,           // تعداد کالا در گروه
        decimal? Share          // سهم گروه
    );
}
