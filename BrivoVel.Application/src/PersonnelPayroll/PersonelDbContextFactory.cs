using BrivoVel.Application.PersonnelPayrollModel;

namespace BrivoVel.Application.PersonnelPayroll
{
    /// <summary>
    /// Personel modülü için merkezi DbContext factory.
    /// </summary>
    internal static class PersonelDbContextFactory
    {
        /// <summary>
        /// Despite its name, this does not build a context. It returns PayrollScope.Current, so
        /// every caller gets whatever that scope currently provides.
        /// </summary>
        internal static Erp_EntitiyEntities Create() => PayrollScope.Current;
    }
}
