namespace BrivoVel.Server
{
    using System;


    /// <summary>
    /// Параметры для формирования отчета "Тестовые платежные поручения"
    /// </summary>
    /// <param name="From">Дата с</param>
    /// <param name="To">Дата по</param>
    /// <param name="Type">Тип дат (1 - выписки, 0 - документов)</param>
    /// <param name="DocumentDate">Дата договора</param>
    internal sealed record ElectronicTestInput(DateOnly From, DateOnly To, int Type = 1, bool DocumentDate = false);


    /// <summary>
    /// Параметры для формирования отчета "Тестовые платежные поручения"
    /// </summary>
    /// <param name="Tax">Тестовый ИНН</param>
    internal sealed record ElectronicTaxpayerInput(string Tax);
}
