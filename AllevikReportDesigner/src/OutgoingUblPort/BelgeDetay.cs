namespace Quantum.OutgoingUblPort
{
    /// <summary>One line of the printed (matbu) e-document.</summary>
    public sealed class BelgeDetay
    {
        public string MalzemeAd { get; set; }
        public decimal Miktar { get; set; }
    }
}
