using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Quantum.OutgoingUblPort
{
    /// <summary>Builds the matbu document from SnapshotContext.Current.</summary>
    public sealed class MatbuPort
    {
        public MatbuBelge Build()
        {
            // With no snapshot set this throws. An empty document is never built in that case.
            var snapshot = SnapshotContext.Current ?? throw new InvalidOperationException("Belge verisi yok.");
            // An invoice snapshot carries its header in Belgeler, a dispatch in MalzemeFisleri.
            var header = snapshot.Rows("Belgeler").Concat(snapshot.Rows("DemirbasBelgeleri")).Concat(snapshot.Rows("MalzemeFisleri")).FirstOrDefault() ?? new JObject();
            // A snapshot without MalzemeFisleri rows uses the header itself, so IrsaliTarih falls
            // back to the header's Tarih.
            var dispatch = snapshot.Rows("MalzemeFisleri").FirstOrDefault() ?? header;
            // The customer is the Cariler row whose CariId matches the header's, otherwise the
            // first Cariler row. With no rows it is an empty object and CariAdi stays null.
            var customer = snapshot.Rows("Cariler").FirstOrDefault(c => Equals((int?)c["CariId"], (int?)header["CariId"])) ?? snapshot.Rows("Cariler").FirstOrDefault() ?? new JObject();
            // A header without Tarih dates the document today, and Vade and IrsaliTarih fall back
            // to this same date.
            DateTime date = (DateTime?)header["Tarih"] ?? DateTime.Today;
            return new MatbuBelge
            {
                No = (string)header["No"] ?? (string)header["BelgeNo"],
                Tarih = date,
                Vade = (DateTime?)header["Vade"] ?? date,
                IrsaliTarih = (DateTime?)dispatch["Tarih"] ?? date,
                CariAdi = (string)customer["Adi"],
                BelgeDetaylari = snapshot.Rows("BelgeDetaylari").Select(line => new BelgeDetay
                {
                    MalzemeAd = (string)snapshot.Rows("Malzemeler").FirstOrDefault(m => Equals((int?)m["MalzemeId"], (int?)line["MalzemeId"]))?["MalzemeAdi"] ?? (string)line["Aciklama"],
                    Miktar = (decimal?)line["Miktar"] ?? 0
                }).ToList()
            };
        }
    }
}
