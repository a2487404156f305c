/*
 * Immutable input records for incoming invoices: a single-invoice prepare request with per-line
 * material mappings, a batch request over id/version pairs, a material-creation request over
 * chosen lines, and a project-binding view with a derived Required flag. Each request carries the
 * invoice's Version string with its Id.
 */
namespace BrivoVel.Server
{
    using Application;

    using Contracts;

    using Microsoft.AspNetCore.DataProtection;
    using Microsoft.AspNetCore.Http.Features;
    using Microsoft.AspNetCore.RateLimiting;
    using Microsoft.SqlServer.TransactSql.ScriptDom;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Net.Mail;
    using System.Runtime.Loader;
    using System.Security.Claims;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Xml;
    using System.Text.Json;

    using Path = System.IO.Path;
    using File = System.IO.File;
    using FileAccess = System.IO.FileAccess;
    using FileShare = System.IO.FileShare;
    using StringWriter = System.IO.StringWriter;
    using StreamReader = System.IO.StreamReader;
    using BinaryReader = System.IO.BinaryReader;
    using XmlReaderSettings = System.Xml.XmlReaderSettings;
    using CookieSecurePolicy = Microsoft.AspNetCore.Http.CookieSecurePolicy;
    using SameSiteMode = Microsoft.AspNetCore.Http.SameSiteMode;
    using HttpOnlyPolicy = Microsoft.AspNetCore.CookiePolicy.HttpOnlyPolicy;

    internal sealed record class IncomingLineMapping(int MaterialId, int UnitSequence);

    /// <summary>
    /// Archive and Assets default to false when a caller omits them.
    /// </summary>
    internal sealed record class IncomingPrepareInput
    (
        int Id,
        string Version,
        int CustomerId,
        int Type,
        IncomingLineMapping[] Lines,
        bool Archive = false,
        bool Assets = false
    );

    internal sealed record class IncomingBatchItem(int Id, string Version);

    /// <summary>
    /// One Type and one set of flags cover every item in the batch. The two confirmation flags
    /// default to false.
    /// </summary>
    internal sealed record class IncomingBatchInput
    (
        IncomingBatchItem[] Items,
        int Type,
        bool Archive = false,
        bool AccountingConfirmed = false,
        bool WithholdingConfirmed = false
    );

    internal sealed record class IncomingMaterialCreateInput
    (
        int Id,
        string Version,
        int CustomerId,
        int Type,
        string Department,
        int[] LineIndexes
    );

    /// <summary>
    /// Invoice-specific projection（Projection）映射。
    /// 只描述发票与“终端 + 项目”主体的绑定维度、候选列表与当前选中值。
    /// </summary>
    internal sealed record class InvoiceLegacyPartyMapping
    (
        bool SupportsProject,
        int[] Projects,
        int? Selected,
        List<Dictionary<string, object>> Options
    )
    {
        /// <summary>
        /// Short-circuit evaluation means Projects is read only when SupportsProject is true.
        /// Example: SupportsProject true with Projects [3, 7] gives true. With a single project, or
        /// with SupportsProject false, it gives false.
        /// </summary>
        internal bool Required => SupportsProject && Projects.Length > 1;
    }
}
