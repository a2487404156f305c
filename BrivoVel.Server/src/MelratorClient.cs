/*
 * Talks to the MELRATOR SOAP service through IntegrationSoapClient in a fixed order. Login stores
 * a session code in token, Transfer sends one MelratorBatch per call with that code as loginId,
 * and Complete ends the run with TransferComplete. Each reply is JSON text inside the SOAP result
 * element. Login reads its own reply, while Transfer and Complete share Validate, and rejections
 * become CardRuleException with an HTTP-style status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class MelratorClient
{
    private static readonly XNamespace Ns = IntegrationSoapClient.Ns;

    private readonly IntegrationSoapClient soap;
    private readonly string address;
    private readonly string user;
    private readonly string password;
    /// <summary>
    /// Session code, set only by Login; Transfer and Complete send it as it is, so Login has to
    /// succeed before either is called.
    /// </summary>
    private string token;

    public MelratorClient(IntegrationSoapClient soap, string address, string user, string password)
    {
        this.soap = soap;
        this.address = address;
        this.user = user;
        this.password = password;
        token = "";
    }

    internal async Task Login(CancellationToken ct)
    {
        var form = new[] {
            new XElement(Ns + "ac_user", user),
            new XElement(Ns + "ac_pass", password),
        };
        XElement result = await soap.Call(address, "Login", ct, form);
        try
        {
            using var doc = JsonDocument.Parse(result.Value);
            var root = doc.RootElement;
            var successful = root.TryGetProperty("Successful", out var value)
                && value.ValueKind == JsonValueKind.True;
            // Fails with 422 when Successful is not the literal true or Code is absent or blank.
            // This is not a JsonException, so it passes the catch below, which turns only
            // unparseable replies into 502.
            if (!successful || !root.TryGetProperty("Code", out var code)
                || String.IsNullOrWhiteSpace(code.GetString()))
            {
                throw new CardRuleException(
                    "Açılım MELRATOR kullanıcı doğrulaması başarısız.", 422);
            }
            token = code.GetString()!;
        }
        catch (JsonException)
        {
            throw new CardRuleException("Açılım MELRATOR login yanıtı okunamadı.", 502);
        }
    }

    /// MELRATOR payload'u: kök şema listesi altında kayıt kapları.
    internal static XElement Payload(MelratorBatch batch)
    {
        return new XElement(
            Ns + batch.ListName,
            batch.Rows.Select(row => new XElement(
                Ns + batch.ItemType,
                MelratorPayloadSchema.Fields[batch.ItemType].Select(field =>
                {
                    // Values are looked up by schema field name, so element order follows the
                    // schema array and row keys outside the schema are dropped. A missing key and
                    // a null value are treated alike.
                    var value = row.GetValueOrDefault(field.Name);
                    if (value is null)
                    {
                        value = field.Kind switch
                        {
                            "decimal" => (object)0m,
                            "date" => DateTime.MinValue,
                            _ => null,
                        };
                    }
                    // A text field with no value yields null, which LINQ to XML skips, so that
                    // element is left out. Example: a StokTanim_VM row holding only STOK_KODU
                    // gives STOK_KODU plus five decimal elements set to 0, with no STOK_ISIM or
                    // BIRIM_1-3.
                    return value is null ? null : new XElement(Ns + field.Name, value);
                }))));
    }

    internal async Task<bool?> Transfer(MelratorBatch batch, CancellationToken ct)
    {
        var form = new[] {
            new XElement(Ns + "ac_user", user),
            new XElement(Ns + "loginId", token),
            Payload(batch),
        };
        XElement outcome = await soap.Call(address, batch.Operation, ct, form);
        return Validate(outcome.Value);
    }

    internal async Task<bool?> Complete(CancellationToken ct)
    {
        var form = new[] {
            new XElement(Ns + "ac_user", user),
            new XElement(Ns + "loginId", token),
        };
        XElement result = await soap.Call(address, "TransferComplete", ct, form);
        return Validate(result.Value);
    }

    /// <summary>
    /// Returns true when Successful is the JSON literal true and throws 502 when it is false. Any
    /// other shape returns null: a non-object root, a missing or non-boolean Successful, or text
    /// that is not JSON.
    /// </summary>
    private static bool? Validate(string result)
    {
        try
        {
            using var doc = JsonDocument.Parse(result);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("Successful", out var value))
            {
                if (value.ValueKind == JsonValueKind.True)
                {
                    return true;
                }
                if (value.ValueKind == JsonValueKind.False)
                {
                    throw new CardRuleException(
                        "Açılım MELRATOR aktarım adımını reddetti. Sağlayıcıdaki sonuçları kontrol edin.",
                        502);
                }
            }
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
