using System;
using System.Collections.Generic;

namespace Quantum.OutgoingUblPort
{
    /// <summary>The printed (matbu) e-document the designer lists fields of and previews.</summary>
    public sealed class MatbuBelge
    {
        public string No { get; set; }
        public DateTime Tarih { get; set; }
        public DateTime Vade { get; set; }
        public DateTime IrsaliTarih { get; set; }
        public string CariAdi { get; set; }
        public List<BelgeDetay> BelgeDetaylari { get; set; } = new List<BelgeDetay>();
    }
}
