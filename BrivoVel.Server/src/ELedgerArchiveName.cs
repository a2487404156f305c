/*
 * Derives a display title and an XSLT template name from an archive entry's Kind code and its
 * approval flag.
 */
namespace BrivoVel.Server;

sealed record ELedgerArchiveName(string TaxNumber, string Period, string Part, string Kind, bool Approved, string Key)
{
	internal string Title
	{
		get
		{
			// Any Kind other than Y, K, DR or YB falls to the kebir berat titles.
			return Kind switch
			{
				"Y" => "Yevmiye Defteri",
				"K" => "Kebir Defteri",
				"DR" => "Defter Raporu",
				"YB" => Approved ? "GİB Onaylı Yevmiye Beratı" : "Onaysız Yevmiye Beratı",
				_ => Approved ? "GİB Onaylı Kebir Beratı" : "Onaysız Kebir Beratı"
			};
		}
	}

	internal string Template
	{
		get
		{
			return Kind switch
			{
				"Y" => "yevmiye.xslt",
				"K" => "kebir.xslt",
				"DR" => "defterraporu.xslt",
				_ => "berat.xslt"
			};
		}
	}
}
