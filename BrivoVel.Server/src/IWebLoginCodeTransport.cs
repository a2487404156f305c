/*
 * Declares one asynchronous contract for sending a login code to a recipient over a named channel.
 */
using System.Net.Sockets;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Claims;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
namespace BrivoVel.Server
{
    /// <summary>
    /// The plain Task returns nothing, so a failed send can only surface as a faulted task.
    /// </summary>
    internal interface IWebLoginCodeTransport { Task Send(int company, string channel, string recipient, string code, CancellationToken ct); }
}
