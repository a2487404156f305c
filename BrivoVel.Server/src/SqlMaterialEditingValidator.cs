/*
 * Checks and completes a pending material card edit against the stored row. Rules read a merged
 * view in which pending changes win over stored values. They cover access scope, department, type
 * transitions, HKS unit and kind pairing, class and deposit links, company-required code fields
 * and withholding ratios. Most lookups run on the caller's connection and transaction with
 * HOLDLOCK, while the company flag lookup uses its own system connection outside that transaction.
 * A broken rule throws CardRuleException or ErpAccessDeniedException, and some rules also write
 * derived VAT and withholding values back into changes.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data;

namespace BrivoVel.Server;

internal sealed class SqlMaterialEditingValidator
{
	private FormMenu _menu;

	private ErpDatabaseSettings _settings;

	public SqlMaterialEditingValidator(FormMenu menu, ErpDatabaseSettings settings)
	{
		_menu = menu;
		_settings = settings;
	}

	internal async Task Validate(SqlConnection c, SqlTransaction t, Dictionary<string, object?> row, Dictionary<string, object?> changes, CustomerAccess access, CancellationToken ct)
	{
		// A key present in changes wins even when its value is null, so an explicit null hides the
		// stored value.
		object? Value(string key)
		{
			return (changes.TryGetValue(key, out var s) ? s : row.GetValueOrDefault(key));
		}
		string Text(string key)
		{
			return Convert.ToString(Value(key)) ?? "";
		}
		// Scope is checked on merged values, so an edit cannot move a card outside the user's
		// authority codes or departments.
		if (!MaterialCardRules.InScope(access.Unrestricted, access.Codes, access.Departments, Text("YetkiKodu"), Text("BolumKodu")))
		{
			throw new ErpAccessDeniedException();
		}
		// Only enforced when the department itself is being edited.
		if (changes.ContainsKey("BolumKodu") && string.IsNullOrWhiteSpace(Text("BolumKodu")))
		{
			throw new CardRuleException("Şb/Bölüm seçimi zorunludur.");
		}
		if (changes.ContainsKey("Turu"))
		{
			// A null type becomes -1 and fails the range check. The stored type also blocks moving
			// a service card to a non-service type.
			int type = Convert.ToInt32(Value("Turu") ?? ((object)(-1)));
			if (type < 0 || type >= MaterialCatalog.Types.Length || (MaterialPresentation.IsService(Convert.ToInt32(row["Turu"] ?? ((object)0))) && !MaterialPresentation.IsService(type)))
			{
				throw new CardRuleException("Kart modu için uygun ERP malzeme türünü seçin.");
			}
			// HOLDLOCK keeps the matched key range locked for the transaction, so no child card
			// pointing at this class can be added between this check and the save.
			if (MaterialCardEditing.RequiresChildTypeCheck(Convert.ToInt32(row["MalzemeId"]), type) && (await SqlRowReader.Read(c, t, "SELECT TOP(1) MalzemeId FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeSinifId=@id", _settings.CommandTimeoutSeconds, ct, ("@company", _menu.SirketNo), ("@id", row["MalzemeId"]))).Count > 0)
			{
				throw new CardRuleException("Alt kartları bulunan malzeme sınıfının türü değiştirilemez.");
			}
		}
		if (changes.ContainsKey("TasinmazTipi") && Convert.ToInt32(Value("TasinmazTipi") ?? ((object)0)) > 0)
		{
			// Single throws when no TasinmazTipi row has this Id. The rate fills Kdv and AlisKdv
			// only where the edit did not set them itself.
			object vatRate = (await SqlRowReader.Read(c, t, "SELECT KdvOrani FROM dbo.TasinmazTipi WITH(HOLDLOCK) WHERE Id=@id", _settings.CommandTimeoutSeconds, ct, ("@id", Value("TasinmazTipi")))).Single()["KdvOrani"];
			if (vatRate != null)
			{
				string[] vatFields = new string[2] { "Kdv", "AlisKdv" };
				foreach (string field in vatFields)
				{
					if (!changes.ContainsKey(field))
					{
						changes[field] = Convert.ToDecimal(vatRate);
					}
				}
			}
		}
		// Runs when either HKS field changes and a unit is chosen. Exactly one row must link that
		// unit to the chosen kind's product.
		if ((changes.ContainsKey("HksUrunCinsId") || changes.ContainsKey("HksUrunMiktarBrm1Id")) && Convert.ToInt32(Value("HksUrunMiktarBrm1Id") ?? ((object)0)) > 0 && (await SqlRowReader.Read(c, t, "SELECT u.HksId FROM dbo.HksUrunMiktarBirimleri u WITH(HOLDLOCK) JOIN dbo.HksUrunCinsleri k WITH(HOLDLOCK) ON k.UrunId=u.UrunId WHERE u.HksId=@unit AND k.HksId=@kind", _settings.CommandTimeoutSeconds, ct, ("@unit", Convert.ToInt32(Value("HksUrunMiktarBrm1Id"))), ("@kind", Value("HksUrunCinsId")))).Count != 1)
		{
			throw new CardRuleException("HKS miktar birimi seçilen ürün cinsine ait olmalı.");
		}
		string[] linkFields = new string[2] { "MalzemeSinifId", "DepozitoBaglantiId" };
		foreach (string field in linkFields)
		{
			// A type change re-checks existing links, because the expected linked type depends on
			// Turu.
			if (changes.ContainsKey(field) || changes.ContainsKey("Turu"))
			{
				if (Convert.ToInt32(Value(field) ?? ((object)0)) <= 0)
				{
					continue;
				}
				int id = Convert.ToInt32(Value(field));
				int cardId = Convert.ToInt32(row["MalzemeId"]);
				// The card's own Id is seeded so that a class chain leading back to it counts as a
				// cycle. Walks longer than 1000 cards are rejected the same way.
				HashSet<int> visited = new HashSet<int> { cardId };
				// For example, a deposit link must point to type 7, while a class link must point
				// to type 6 for a service card and 5 otherwise.
				int expectedType = ((!(field == "DepozitoBaglantiId")) ? (MaterialPresentation.IsService(Convert.ToInt32(Value("Turu") ?? ((object)0))) ? 6 : 5) : 7);
				bool first = true;
				while (id > 0)
				{
					if (!visited.Add(id) || visited.Count > 1000)
					{
						throw new CardRuleException("Malzeme sınıfı/bağlantısı döngü oluşturamaz.");
					}
					using SqlCommand sqlCommand = new SqlCommand
					{
						Connection = c,
						Transaction = t,
						CommandTimeout = _settings.CommandTimeoutSeconds
					};
					// The access filter makes cards the user cannot reach read as missing.
					string scopeFilter = MaterialService.Scope(sqlCommand, access, "m");
					sqlCommand.Parameters.AddWithValue("@company", _menu.SirketNo);
					sqlCommand.Parameters.AddWithValue("@id", id);
					sqlCommand.CommandText = "SELECT m.Turu,m.Aktif,m.MalzemeSinifId FROM dbo.Malzemeler m WITH(HOLDLOCK) WHERE m.MalzemeId=@id AND m.SirketKodu=@company AND " + scopeFilter;
					List<Dictionary<string, object?>> rows = await MaterialService.Read(sqlCommand, ct);
					Dictionary<string, object?> linked = rows.SingleOrDefault();
					// Type and active state are checked only on the directly linked card. Higher
					// ancestors need only exist and be accessible.
					if (linked == null || (first && (Convert.ToInt32(linked["Turu"] ?? ((object)(-1))) != expectedType || !(linked["Aktif"] is bool && (bool)linked["Aktif"]!))))
					{
						throw new CardRuleException("Uygun türde, aktif ve erişilebilir malzeme seçin.");
					}
					first = false;
					// Deposit links are checked one hop deep, with no chain walk.
					if (field == "DepozitoBaglantiId")
					{
						break;
					}
					// A null or zero parent class ends the walk.
					id = Convert.ToInt32(linked["MalzemeSinifId"] ?? ((object)0));
				}
			}
		}
		Dictionary<string, string> required = new Dictionary<string, string>
		{
			["MalzemeKategoriZorunlu"] = "Kategorikodu",
			["MalzemeAltKategoriZorunlu"] = "AltKategorikodu",
			["MalzemeGrubuZorunlu"] = "GrupKodu",
			["MalzemeKod1Zorunlu"] = "Ozelkod1",
			["MalzemeKod2Zorunlu"] = "Ozelkod2",
			["MalzemeKod3Zorunlu"] = "Ozelkod3",
			["MalzemeOdemeKoduZorunlu"] = "OdemeKodu"
		};
		using (SqlConnection sqlConnection = _menu.SistemBaglantisiOlustur())
		{
			await sqlConnection.OpenAsync(ct);
			// Only flags that exist as columns of dbo.Sirketler are queried, so a missing column
			// simply disables its rule.
			List<Dictionary<string, object?>> columnRows = await SqlRowReader.Read(sqlConnection, null, "SELECT name FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.Sirketler')", _settings.CommandTimeoutSeconds, ct);
			HashSet<string> columns = columnRows.Select((Dictionary<string, object?> x) => Convert.ToString(x["name"])).ToHashSet<string>();
			string[] flags = required.Keys.Where(columns.Contains).ToArray();
			if (flags.Length != 0)
			{
				// Column names come from the fixed key list filtered by sys.columns. Single throws
				// if the active company row is absent.
				Dictionary<string, object?> flagValues = (await SqlRowReader.Read(sqlConnection, null, "SELECT " + string.Join(',', flags.Select((string k) => "[" + k + "]")) + " FROM dbo.Sirketler WHERE ID=@id", _settings.CommandTimeoutSeconds, ct, ("@id", _menu.AktifSirket.Id))).Single();
				foreach (string flag in flags)
				{
					// Uses merged values, so an unchanged but blank field still fails once its
					// flag is true.
					if (flagValues[flag] is bool && (bool)flagValues[flag]! && string.IsNullOrWhiteSpace(Text(required[flag])))
					{
						throw new CardRuleException(required[flag] + " şirket ayarlarına göre zorunludur.");
					}
				}
			}
		}
		object? withholding = changes.GetValueOrDefault("TevfikatVar");
		// Only an explicit false in changes clears the code and zeroes all four ratio fields.
		if (withholding is bool && !(bool)withholding)
		{
			changes["TevkifatKodu"] = "";
			string[] ratioFields = new string[4] { "TevfikatAlisPay", "TevfikatAlisPayda", "TevfikatSatisPay", "TevfikatSatisPayda" };
			foreach (string key in ratioFields)
			{
				changes[key] = decimal.Zero;
			}
		}
		else
		{
			// A nonblank code forces the flag on and copies its Pay and Payda into any purchase or
			// sales ratio the edit left unset. Single throws for an unknown code.
			if (changes.TryGetValue("TevkifatKodu", out var code) && !string.IsNullOrWhiteSpace(Convert.ToString(code)))
			{
				Dictionary<string, object?> config = (await SqlRowReader.Read(c, t, "SELECT Pay,Payda FROM dbo.TevkifatKodlari WITH(HOLDLOCK) WHERE Kodu=@code", _settings.CommandTimeoutSeconds, ct, ("@code", code))).Single();
				changes["TevfikatVar"] = true;
				string[] prefixes = new string[2] { "TevfikatAlis", "TevfikatSatis" };
				foreach (string prefix in prefixes)
				{
					string[] suffixes = new string[2] { "Pay", "Payda" };
					foreach (string suffix in suffixes)
					{
						if (!changes.ContainsKey(prefix + suffix))
						{
							changes[prefix + suffix] = config[suffix];
						}
					}
				}
			}
			object? hasWithholding = Value("TevfikatVar");
			if (hasWithholding is bool && (bool)hasWithholding)
			{
				string[] sides = new string[2] { "TevfikatAlis", "TevfikatSatis" };
				foreach (string side in sides)
				{
					// Missing numerators or denominators are passed as 0 to ValidateWithholding.
					decimal pay = Convert.ToDecimal(Value(side + "Pay") ?? ((object)0));
					decimal den = Convert.ToDecimal(Value(side + "Payda") ?? ((object)0));
					MaterialCardEditing.ValidateWithholding(pay, den);
				}
			}
		}
	}
}
