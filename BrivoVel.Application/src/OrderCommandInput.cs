namespace BrivoVel.Application;

/// <summary>
///     Команда ввода позиции заказа.
/// </summary>
/// <param name="Values">Значения в формате движка (цена, %, размеры, кол-во).</param>
/// <param name="DiscountSlot">Номер скидки при вводе цены.</param>
/// <param name="Confirmed">Подтверждение связки скидка+%, если не сошлись.</param>
public sealed record OrderCommandInput(
    OrderDraft Draft,
    string Action,
    int LineIndex = 0,
    decimal[]? Values = null,
    decimal TargetPrice = 0m,
    int DiscountSlot = 0,
    bool TargetVatIncluded = false,
    bool Confirmed = false,
    int CustomerId = 0,
    DateTime Date = default);

/// <summary>
///     Команды расчёта строк (пересчёт всех сумм).
/// </summary>
/// <param name="Discounts">
///     Скидки для полного пересчёта строк.
///     <para>Элемент 0 — общая скидка. Элементы 1-4 — скидки от производителей.</para>
///     <para>Пустой массив или null — пересчитать без изменения скидок. Цена пересчитается.</para>
///     <para>Возможно null элемент в массиве — сказать системе взять скидку в справочнике.</para>
/// </param>
/// <param name="Mode">
///     Что именно пересчитать:
///     <list type="bullet">
///         <item><description>0 — цены (общие + ввод)</description></item>
///         <item><description>1 — ввод (только текущая строка)</description></item>
///     </list>
/// </param>
/// <param name="Summary">
///     Подготовить "Итого" перед отправкой:
///     <list type="bullet">
///         <item><description>false — строки и скидки, без доставки</description></item>
///         <item><description>true — строки, скидки, доставка, условия</description></item>
///     </list>
/// </param>
/// <param name="Payment">Способ оплаты (нал./безнал.)</param>
public sealed record OrderCondition(
    decimal?[] Discounts,
    int Mode,
    bool Summary = false,
    string? Payment = null);

/// <summary>Команда ввода/выбора лота из ответа <c>get-lot</c>.</summary>
/// <param name="Version">LX-версия присланного лота.</param>
/// <param name="LotId">Лот из <c>select-goodvalues</c>.</param>
/// <param name="Confirmed">Подтверждение сравнения с запланированным.</param>
public sealed record OrderLotInput(
    string Version,
    int LotId,
    decimal Quantity,
    decimal Pieces,
    decimal Width,
    decimal Length,
    decimal Height,
    bool FromPieces = false,
    bool Confirmed = false);
