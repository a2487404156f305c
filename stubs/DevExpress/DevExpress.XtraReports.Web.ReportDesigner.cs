// Stand-in for DevExpress.XtraReports.Web.ReportDesigner (not served by any registry): the designer's service container.
using System;
using System.Collections.Concurrent;

namespace DevExpress.XtraReports.Web.ReportDesigner
{
    /// <summary>Which class serves a designer service; a service nobody registered is served by its own class.</summary>
    public static class DefaultReportDesignerContainer
    {
        static readonly ConcurrentDictionary<Type, Type> services = new ConcurrentDictionary<Type, Type>();
        public static void Register<TService, TImplementation>() where TImplementation : TService { services[typeof(TService)] = typeof(TImplementation); }
        public static TService Resolve<TService>() { return (TService)Activator.CreateInstance(services.TryGetValue(typeof(TService), out var type) ? type : typeof(TService)); }
    }
}
