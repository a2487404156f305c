/*
 * Builds a reconciliation table that sets each customer's pre-accounting balance from
 * ParityReportCompute.ComputeCustomerControl beside the debit and credit totals of the ledger
 * account named by its MuhasebeKodu. The two date editors give an inclusive range, and each
 * computed row is filtered, matched to the chart of accounts and written as one twelve-column row.
 * The shared data object is disposed when the method returns or throws, so it cannot be used
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BrivoVel.Application;

public sealed partial class AccountingInventoryProjection
{
	public DataTable CustomerControl()
	{
		try
		{
			DateTime tarihbas = dateEditBaslangic.DateTime.Date;
			// Moves the end date to 23:59:59 plus 99 ms of that day so that movements on the last
			// day fall inside the range.
			DateTime tarihbit = dateEditBitis.DateTime.Date.AddHours(23.0).AddMinutes(59.0)
				.AddSeconds(59.0)
				.AddMilliseconds(99.0);
			AccountingInventoryReportPayload reportPayload = ParityReportCompute.ComputeCustomerControl(data, company, tarihbas, tarihbit);
			DataTable dataTable = new DataTable();
			dataTable.Columns.Add("Cari Kodu");
			dataTable.Columns.Add("Cari Adı");
			dataTable.Columns.Add("Muhasebe Kodu");
			dataTable.Columns.Add("Muhasebe Adı");
			dataTable.Columns.Add("On Muhasebe Bakiye", Type.GetType("System.Decimal"));
			dataTable.Columns.Add("Genel Muhasebe Bakiye", Type.GetType("System.Decimal"));
			dataTable.Columns.Add("Fark", Type.GetType("System.Decimal"));
			dataTable.Columns.Add("On Muhasebe Gizli", Type.GetType("System.Decimal"));
			dataTable.Columns.Add("On Muhasebe Borç", Type.GetType("System.Decimal"));
			dataTable.Columns.Add("On Muhasebe Alacak", Type.GetType("System.Decimal"));
			dataTable.Columns.Add("Genel Muhasebe Borç", Type.GetType("System.Decimal"));
			dataTable.Columns.Add("Genel Muhasebe Alacak", Type.GetType("System.Decimal"));
			foreach (AccountingLineDto kalem in reportPayload.Rows)
			{
				Cancel();
				// Customers with no movements in the range get no row.
				if (kalem.HareketSayisi <= 0)
				{
					continue;
				}
				// With no matching account, the code and name stay empty and id 0 is passed when
				// fetching movements.
				MuhasebeHesapPlani hesapPlani = data.MuhasebeHesapPlani.FirstOrDefault((MuhasebeHesapPlani h) => h.Kod == kalem.Cari.MuhasebeKodu);
				string hesapKodu = "";
				string hesapAdi = "";
				if (hesapPlani != null)
				{
					hesapKodu = hesapPlani.Kod;
					hesapAdi = hesapPlani.Adi;
				}
				IEnumerable<MuhasebeFisDetaylari> source = data.AccountMovements(hesapPlani == null ? 0 : hesapPlani.Id).Where((MuhasebeFisDetaylari s) => true);
				decimal bakiye = kalem.BakiyeGizliOlmayan.GetValueOrDefault();
				decimal bakiyeGizli = kalem.BakiyeGizli.GetValueOrDefault();
				decimal toplamBorc = kalem.ToplamBorc.GetValueOrDefault();
				decimal toplamAlacak = kalem.ToplamAlacak.GetValueOrDefault();
				decimal genelBorc = source.Sum((MuhasebeFisDetaylari s) => s.Borc).GetValueOrDefault();
				decimal genelAlacak = source.Sum((MuhasebeFisDetaylari s) => s.Alacak).GetValueOrDefault();
				// The ledger balance is debit minus credit: debit 800 and credit 200 give 600, and
				// a pre-accounting balance of 500 then gives a difference of -100.
				decimal genelBakiye = genelBorc - genelAlacak;
				DataRow dataRow = dataTable.NewRow();
				// Values are set by index, so they must follow the order in which the columns were
				// added above.
				dataRow[0] = kalem.Cari.Kodu;
				dataRow[1] = kalem.Cari.Adi;
				dataRow[2] = hesapKodu;
				dataRow[3] = hesapAdi;
				dataRow[4] = bakiye;
				dataRow[5] = genelBakiye;
				dataRow[6] = bakiye - genelBakiye;
				dataRow[7] = bakiyeGizli;
				dataRow[8] = toplamBorc;
				dataRow[9] = toplamAlacak;
				dataRow[10] = genelBorc;
				dataRow[11] = genelAlacak;
				dataTable.Rows.Add(dataRow);
			}
			return dataTable;
		}
		finally
		{
			if (data != null)
			{
				((IDisposable)data).Dispose();
			}
		}
	}
}
