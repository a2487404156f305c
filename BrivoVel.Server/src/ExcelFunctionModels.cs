/*
 * Declares three nested immutable records: a change holds a scope, an id, an optional version and
 * a draft, and the draft holds query text, flags and an array of parameters. Record equality on a
 * draft compares Parameters by array reference, not by element contents.
 */
using System.Buffers;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using ExcelDataReader;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Contracts;

namespace BrivoVel.Server {
    /// <summary>
    /// YardimAciklamasi is optional and defaults to null. The nullable flags can be left unset,
    /// which is distinct from false.
    /// </summary>
    internal sealed record ExcelFunctionParameter(
        string Name,
        string Caption,
        string Type,
        string Deger,
        bool? Zorunlu,
        bool? SqlIcParametre,
        string? YardimAciklamasi = null
    );

    internal sealed record ExcelFunctionDraft(
        string Adi,
        string? Aciklama,
        string Sorgu,
        string Sorgu2,
        string Sorgu3,
        string VeriTipi,
        bool? DataMember,
        bool? ListelemeFonksiyonu,
        ExcelFunctionParameter[] Parameters
    );

    /// <summary>
    /// Version is nullable, so a change can be built without one.
    /// </summary>
    internal sealed record ExcelFunctionChange(
        string Scope,
        int Id,
        string? Version,
        ExcelFunctionDraft Draft
    );

}
