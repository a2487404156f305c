/*
 * Loads customer cards and their branches as map points, filtered by the caller's access scope,
 * and saves corrected coordinates with a version check. List, Location and Risk read through the
 * scoped SELECTs or ReadLocation; Read turns each result set into column-keyed dictionaries, and
 * Point converts them into CustomerMapPoint values. List, Save and Risk each open a serializable
 * transaction on the one shared connection, which must already be open. Save re-reads the row
 * under update locks and compares its version first. It then writes the coordinates and the audit
 * columns the table has, and logs the change before committing.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class CustomerMapStore
{
	/// <summary>
	/// Shared by every command; each command also sets Transaction, because SqlClient rejects
	/// commands on a connection with a pending local transaction unless they carry it.
	/// </summary>
	private readonly SqlConnection connection;

	private readonly string company;

	/// <summary>
	/// Command timeout, also passed on to the schema, writer, log and risk helpers.
	/// </summary>
	private readonly int timeout;

	/// <summary>
	/// Aliases are the keys Point reads; BranchId is the constant 0, which marks a card row. Point
	/// ignores YetkiKodu and BolumKodu, but they stay in the row that CardRecordValues.Version
	/// receives.
	/// </summary>
	private const string CardFields = "CAR.CariId Id,CAR.CariId CustomerId,0 BranchId,CAR.Kodu Code,CAR.Adi Name,CAR.Adres Address,CAR.Il City,CAR.Ilce District,CAR.KonumLatitude Latitude,CAR.KonumLongitude Longitude,CAR.Turu Type,CAR.Aktif Active,CAR.YetkiKodu,CAR.BolumKodu";

	/// <summary>
	/// Same aliases as CardFields so Point handles both shapes; BranchId repeats CariSubeId and
	/// Type is fixed at 0.
	/// </summary>
	private const string BranchFields = "s.CariSubeId Id,s.CariId CustomerId,s.CariSubeId BranchId,s.Kodu Code,s.Adi Name,s.Adres Address,s.Il City,s.Ilce District,s.KonumLatitude Latitude,s.KonumLongitude Longitude,0 Type,s.Aktif Active";

	public CustomerMapStore(SqlConnection connection, string company, int timeout)
	{
		this.connection = connection;
		this.company = company;
		this.timeout = timeout;
	}

	/// <summary>
	/// CustomerId, BranchId and Type use the indexer, so a missing key throws. A NULL value
	/// converts to 0. Text and Number tolerate missing keys.
	/// </summary>
	private static CustomerMapPoint Point(Dictionary<string, object> r)
	{
		int customerId = Convert.ToInt32(r["CustomerId"]);
		int branchId = Convert.ToInt32(r["BranchId"]);
		string code = Text("Code", ref r);
		string name = Text("Name", ref r);
		string address = Text("Address", ref r);
		string city = Text("City", ref r);
		string district = Text("District", ref r);
		decimal? latitude = Number("Latitude", ref r);
		decimal? longitude = Number("Longitude", ref r);
		int type = Convert.ToInt32(r["Type"]);
		// Anything that is not a bool, including NULL or a missing key, counts as active; only a
		// stored false is inactive.
		bool active = r.GetValueOrDefault("Active") is not bool b || b;
		// The version comes from the whole row; Save later compares it with the version the client
		// sends back.
		return new CustomerMapPoint(customerId, branchId, code, name, address, city, district, latitude, longitude, type, active, CardRecordValues.Version(r));
	}

	internal static string CardScope(SqlCommand q, CustomerAccess access)
	{
		string scope = MaterialService.Scope(q, access, "CAR");
		if (!access.Unrestricted && access.HiddenTypes.Count > 0)
		{
			IEnumerable<string> hiddenParameters = access.HiddenTypes.Select(delegate(short value, int index)
			{
				string parameterName = "@hidden" + index;
				q.Parameters.AddWithValue(parameterName, value);
				return parameterName;
			});
			scope = scope + " AND CAR.Turu NOT IN(" + string.Join(',', hiddenParameters) + ")";
		}
		return scope;
	}

	/// <summary>
	/// Reads every row into memory, mapping DBNull to null and keying by column alias. The reader
	/// is disposed in finally so the same command and connection can run the next query.
	/// </summary>
	private async Task<List<Dictionary<string, object>>> Read(SqlCommand q, CancellationToken ct)
	{
		List<Dictionary<string, object>> r = new List<Dictionary<string, object>>();
		SqlDataReader sqlDataReader = await q.ExecuteReaderAsync(ct);
		try
		{
			while (await sqlDataReader.ReadAsync(ct))
			{
				Dictionary<string, object> row = new Dictionary<string, object>();
				for (int i = 0; i < sqlDataReader.FieldCount; i++)
				{
					row[sqlDataReader.GetName(i)] = (sqlDataReader.IsDBNull(i) ? null : sqlDataReader.GetValue(i));
				}
				r.Add(row);
			}
			return r;
		}
		finally
		{
			if (sqlDataReader != null)
			{
				((IDisposable)sqlDataReader).Dispose();
			}
		}
	}

	/// <summary>
	/// customer 0 means all cards in scope; otherwise only that card and its branches.
	/// </summary>
	internal async Task<CustomerMapRow[]> List(CustomerAccess access, string search, int customer, CancellationToken ct)
	{
		// Serializable keeps range locks until commit, so the card and branch queries see the same
		// set of rows.
		DbTransaction dbTransaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
		SqlTransaction tx = (SqlTransaction)dbTransaction;
		try
		{
			SqlCommand q = new SqlCommand
			{
				Connection = connection,
				Transaction = tx,
				CommandTimeout = timeout
			};
			try
			{
				q.Parameters.AddWithValue("@company", company);
				q.Parameters.AddWithValue("@customer", customer);
				string scope = CardScope(q, access);
				// Fetches one row past the 20000 limit: if row 20001 comes back, the request fails
				// instead of returning a truncated map.
				q.CommandText = $"SELECT TOP(20001) {CardFields} FROM dbo.Cariler CAR WHERE CAR.SirketKodu=@company AND (@customer=0 OR CAR.CariId=@customer) AND ({scope}) ORDER BY CAR.Kodu,CAR.CariId";
				List<Dictionary<string, object>> cards = await Read(q, ct);
				if (cards.Count > 20000)
				{
					throw new CardRuleException("Harita 20.000 cari sınırını aşıyor; kısmi liste gösterilmedi.", 409);
				}
				List<CustomerMapPoint> points = cards.Select(Point).ToList();
				// Reuses the command, so @company, @customer and any @hidden parameters from
				// CardScope are still bound; joining Cariler as CAR applies the card scope to
				// branches too.
				q.CommandText = $"SELECT TOP(50001) {BranchFields} FROM dbo.CariSube s JOIN dbo.Cariler CAR ON CAR.CariId=s.CariId AND CAR.SirketKodu=s.SirketKodu WHERE s.SirketKodu=@company AND (@customer=0 OR CAR.CariId=@customer) AND ({scope}) ORDER BY s.Adi,s.Kodu,s.CariSubeId";
				List<Dictionary<string, object>> branches = await Read(q, ct);
				if (branches.Count > 50000)
				{
					throw new CardRuleException("Harita 50.000 şube sınırını aşıyor; kısmi liste gösterilmedi.", 409);
				}
				// Card points come first, then branch points, and the transaction commits before
				// the tree is built in memory.
				points.AddRange(branches.Select(Point));
				await tx.CommitAsync(ct);
				return CustomerMapRules.Tree(points, search);
			}
			finally
			{
				if (q != null)
				{
					((IDisposable)q).Dispose();
				}
			}
		}
		finally
		{
			if (tx != null)
			{
				((IDisposable)tx).Dispose();
			}
		}
	}

	/// <summary>
	/// branch 0 returns the card row itself; customer must be positive and branch non-negative.
	/// With a transaction, UPDLOCK,HOLDLOCK hold the rows until commit, so nothing can change them
	/// between Save's version check and its write.
	/// </summary>
	internal async Task<Dictionary<string, object>> ReadLocation(int customer, int branch, CustomerAccess access, SqlTransaction tx, CancellationToken ct)
	{
		if (customer <= 0 || branch < 0)
		{
			throw new ArgumentException("Geçerli cari/şube seçin.");
		}
		SqlCommand q = new SqlCommand
		{
			Connection = connection,
			Transaction = tx,
			CommandTimeout = timeout
		};
		try
		{
			q.Parameters.AddWithValue("@company", company);
			q.Parameters.AddWithValue("@customer", customer);
			string scope = CardScope(q, access);
			q.CommandText = $"SELECT {CardFields} FROM dbo.Cariler CAR {((tx == null) ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE CAR.SirketKodu=@company AND CAR.CariId=@customer AND ({scope})";
			List<Dictionary<string, object>> cards = await Read(q, ct);
			// An absent card and a card outside the access scope both produce the same
			// access-denied error; SingleOrDefault throws if more than one row matches.
			Dictionary<string, object> card = cards.SingleOrDefault() ?? throw new ErpAccessDeniedException();
			if (branch == 0)
			{
				return card;
			}
			// The branch query does not repeat the scope; access was settled by the card query
			// above, and the branch must belong to @customer.
			q.Parameters.AddWithValue("@branch", branch);
			q.CommandText = $"SELECT {BranchFields} FROM dbo.CariSube s {((tx == null) ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE s.SirketKodu=@company AND s.CariId=@customer AND s.CariSubeId=@branch";
			List<Dictionary<string, object>> branches = await Read(q, ct);
			return branches.SingleOrDefault() ?? throw new ErpAccessDeniedException();
		}
		finally
		{
			if (q != null)
			{
				((IDisposable)q).Dispose();
			}
		}
	}

	/// <summary>
	/// Runs without a transaction, so no locking hints are added.
	/// </summary>
	internal async Task<object> Location(int customer, int branch, CustomerAccess access, CancellationToken ct)
	{
		return Point(await ReadLocation(customer, branch, access, null, ct));
	}

	internal async Task Save(CustomerMapLocationSave input, CustomerAccess access, int user, string name, CancellationToken ct)
	{
		// Coordinates are checked before any transaction or lock is taken.
		CustomerMapRules.Coordinates(input.Latitude, input.Longitude);
		DbTransaction dbTransaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
		SqlTransaction tx = (SqlTransaction)dbTransaction;
		try
		{
			Dictionary<string, object> current = await ReadLocation(input.CustomerId, input.BranchId, access, tx, ct);
			// A version mismatch means the row changed since the client read it; the 409 asks the
			// client to reload.
			if (CardRecordValues.Version(current) != input.Version)
			{
				throw new CardRuleException("Konum veya adres başka bir işlemde değişti. Listeyi yenileyin.", 409);
			}
			string table = ((input.BranchId > 0) ? "CariSube" : "Cariler");
			List<Dictionary<string, object>> schema = await SqlRecordSchema.Read(connection, tx, table, timeout, ct);
			Dictionary<string, object> values = new Dictionary<string, object>
			{
				{ "KonumLatitude", input.Latitude },
				{ "KonumLongitude", input.Longitude }
			};
			// Audit values are added only when the table schema has a column of that name, so
			// tables without them still validate.
			foreach (KeyValuePair<string, object> kv in new Dictionary<string, object>
			{
				{ "DuzeltenKullaniciId", user },
				{
					"DuzeltenKullaniciAdiSoyadi",
					name + " · Web App"
				},
				{
					"DuzeltmeZamani",
					DateTime.Now
				}
			})
			{
				if (schema.Any((Dictionary<string, object> c) => Convert.ToString(c["name"]) == kv.Key))
				{
					values[kv.Key] = kv.Value;
				}
			}
			// insert: false validates the values as an update of an existing row.
			SqlRecordSchema.Validate(schema, values, insert: false);
			await SqlRecordWriter.Write(connection, tx, table, (input.BranchId > 0) ? "CariSubeId" : "CariId", (input.BranchId > 0) ? input.BranchId : input.CustomerId, values, timeout, ct);
			// The log entry shares the transaction; if anything throws before commit, disposing
			// the uncommitted transaction rolls back both the write and the log.
			await ErpBusinessLog.Write(connection, tx, timeout, company, user, name, 2, 21, input.CustomerId, "Cari harita konum düzeltme · Şube ID: " + input.BranchId, false, ct);
			await tx.CommitAsync(ct);
		}
		finally
		{
			if (tx != null)
			{
				((IDisposable)tx).Dispose();
			}
		}
	}

	/// <summary>
	/// ReadLocation with branch 0 acts as the access check and locks the card while the risk
	/// figures are read in the same transaction.
	/// </summary>
	internal async Task<Dictionary<string, decimal>> Risk(int customer, CustomerAccess access, CancellationToken ct)
	{
		DbTransaction dbTransaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
		SqlTransaction tx = (SqlTransaction)dbTransaction;
		Dictionary<string, decimal> risk;
		try
		{
			await ReadLocation(customer, 0, access, tx, ct);
			risk = await CustomerRiskReader.Read(connection, tx, company, customer, timeout, ct);
			await tx.CommitAsync(ct);
		}
		finally
		{
			if (tx != null)
			{
				((IDisposable)tx).Dispose();
			}
		}
		return risk;
	}

	/// <summary>
	/// A missing key or a NULL value becomes "".
	/// </summary>
	private static string Text(string key, ref Dictionary<string, object> values)
	{
		return Convert.ToString(values.GetValueOrDefault(key)) ?? "";
	}

	/// <summary>
	/// A missing key or NULL stays null, so an unset coordinate is not read as 0; other values go
	/// through Convert.ToDecimal.
	/// </summary>
	private static decimal? Number(string key, ref Dictionary<string, object> values)
	{
		object value = values.GetValueOrDefault(key);
		if (value == null)
		{
			return null;
		}
		return Convert.ToDecimal(value);
	}
}
