/*
 * Checks and normalizes requests that edit a dashboard catalog, and computes revision hashes for
 * them. The records carry one command: Action picks which optional fields matter, and Validate
 * checks that payload through the Name, RelativePath and Xml helpers. Every failure is thrown as
 * an ArgumentException with a user-facing message. Revision turns any value into a SHA-256 hex
 * string, and Blank builds a minimal dashboard XML with only a title.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using BrivoVel.Shared;

namespace BrivoVel.Application;

public sealed record DashboardShortcutInput(int UserId, string Name, string Group = "", int Size = 0, int Background = -1, int Foreground = -16777216, string? Image = null);
public sealed record DashboardTvInput(int UserId, string Name, bool Default = false);

public sealed record DashboardCatalogChange(string Action, string Scope, string Revision, int Id = 0, bool Folder = false,
	int? FolderId = null, string? Name = null, string? Version = null, string? Xml = null,
	DashboardImportFile[]? Files = null, DashboardShortcutInput? Shortcut = null, DashboardTvInput? Tv = null);

public sealed record DashboardRuntimeOpen(string Scope, bool Editable = false, int? FolderId = null, string? Name = null);

public static class DashboardCatalogEditing
{
	/// <summary>
	/// The value is serialized to UTF-8 JSON and hashed, giving 64 uppercase hex characters, so two
	/// values with identical JSON get identical revisions.
	/// </summary>
	public static string Revision(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));

	public static string Name(string? value)
	{
		var input = (value ?? "").Trim();
		// Trimming happens before the checks, so an all-space name is rejected as empty, and an
		// embedded tab or newline is rejected as a control character.
		if(input.Length == 0 || input.Length > 4000 || input.Any(char.IsControl)) throw new ArgumentException("Dashboard/klasör adı boş veya geçersiz.");
		return input;
	}

	public static string RelativePath(string? value)
	{
		if(string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Dashboard dosya yolu boş olamaz.");
		var parts = value.Replace('\\', '/').Split('/');
		// Empty segments reject leading, trailing and doubled separators, and a colon rejects
		// drive-style paths. For example "a/b\c.xml" splits into a, b and c.xml and is returned as
		// "a\b\c.xml".
		if(parts.Length > 50 || parts.Any(part => part.Length == 0 || part is "." or ".." || part.Contains(':') || part.Any(char.IsControl))) throw new ArgumentException("Dashboard dosya yolu geçersiz.");
		return string.Join('\\', parts);
	}

	public static byte[] Xml(string value) => DashboardXmlPolicy.Normalize(System.Text.Encoding.UTF8.GetBytes(value));
	public static string Blank(string title) => new XDocument(new XElement("Dashboard", new XElement("Title", new XAttribute("Text", title)))).ToString();

	public static void Validate(DashboardCatalogChange input)
	{
		if(input.Action is not ("folder" or "rename" or "delete" or "import" or "move" or "copy" or "import-tree" or "shortcut" or "shortcut-delete" or "tv" or "tv-delete"))
			throw new ArgumentException("Dashboard komutu geçersiz.");
		// A null FolderId is allowed, but zero or a negative value is rejected.
		if(input.Id < 0 || input.FolderId is <= 0 || string.IsNullOrWhiteSpace(input.Scope) || string.IsNullOrWhiteSpace(input.Revision))
			throw new ArgumentException("Dashboard kapsamı/sürümü geçersiz. Kataloğu yenileyin.");
		if(input.Action is "folder" or "rename") Name(input.Name);
		// A null Xml is checked as an empty string, so it must pass the same normalization as any
		// other input.
		if(input.Action == "import") { Name(input.Name); Xml(input.Xml ?? ""); }
		if(input.Action == "import-tree")
		{
			if(input.Files is null || input.Files.Length is <= 0 or > 100) throw new ArgumentException("Tek aktarımda 1–100 XML seçin.");
			long total = 0;
			// Paths are compared after normalization and without regard to case, so "A/x.xml" and
			// "a\X.XML" count as duplicates.
			var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach(var file in input.Files)
			{
				if(file is null) throw new ArgumentException("XML dosya bilgisi eksik.");
				var path = RelativePath(file.Path);
				if(!path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || !names.Add(path)) throw new ArgumentException("XML dosya adları geçersiz veya tekrar ediyor.");
				total += System.Text.Encoding.UTF8.GetByteCount(file.Xml);
				// The UTF-8 total adds up across files and is checked before each file is parsed,
				// so parsing stops at the first file that goes past the limit.
				if(total > 20_000_000) throw new ArgumentException("Toplam XML boyutu 20 MB sınırını aşıyor.");
				Xml(file.Xml);
			}
		}
		if(input.Action == "shortcut")
		{
			var s = input.Shortcut ?? throw new ArgumentException("Favori bilgisi eksik.");
			Name(s.Name);
			// The user must be -1 or positive, the size must be 0 to 2, and the group may be empty
			// but not null.
			if(s.UserId == 0 || s.UserId < -1 || s.Size is < 0 or > 2 || s.Group is null || s.Group.Length > 4000) throw new ArgumentException("Favori kullanıcı/grup/boyut seçimi geçersiz.");
			if(s.Image is not null)
			{
				byte[] picture;
				try { picture = Convert.FromBase64String(s.Image); }
				catch(FormatException) { throw new ArgumentException("Favori resmi geçersiz."); }
				// The length check comes first, so the byte comparisons never read past a short
				// buffer. An image passes if its first eight bytes match the fixed sequence, or if
				// its first two bytes are 255 and 216.
				if(picture.Length > 500000 || picture.Length < 8 || (!picture.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) && (picture[0] != 255 || picture[1] != 216))) throw new ArgumentException("Favori resmi PNG/JPEG ve en fazla 500 KB olmalıdır.");
			}
		}
		if(input.Action == "tv")
		{
			var tv = input.Tv ?? throw new ArgumentException("TV panel bilgisi eksik.");
			Name(tv.Name);
			// Delete, move and copy actions get only the shared checks above.
			if(tv.UserId == 0 || tv.UserId < -1) throw new ArgumentException("TV kullanıcısı seçin.");
		}
	}
}
