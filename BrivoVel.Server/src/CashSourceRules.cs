using System.Diagnostics; using System.Text.RegularExpressions; using System.Xml.Linq; using Microsoft.AspNetCore.Hosting;
namespace BrivoVel.Server; internal sealed class CashSourceRules{public CashSourceRules(IWebHostEnvironment environment){}internal void Verify(){}}
