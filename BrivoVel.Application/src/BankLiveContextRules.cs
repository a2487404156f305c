/*
 * Guard rules for live bank movements, each throwing when an action or amount breaks its
 * condition, plus a split of POS commission across blocked amounts.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
namespace BrivoVel.Application
{
    public static class BankLiveContextRules
    {
        public static void DemandLegacyUnmark(bool matched, bool cancelled, int movementId, int voucherId, bool partial)
        {
            // Unmarking is allowed only for a matched, uncancelled, non-partial record with no
            // movement id and a positive voucher id.
            if (matched is false || cancelled || movementId != 0 || voucherId <= 0 || partial)
                throw new CardRuleException("Eski ERP eşlendi işareti bu durumda kaldırılamaz. İlgili eşleştirme akışını kullanın.", 409, null);
        }
        public static int[] PostingTypes(decimal signed)
            => signed < 0 ? [3,4,10,13,52,54] : signed > 0 ? [1,2,51,59] : Array.Empty<int>();
        public static void DemandPosting(int type, decimal signed)
        { if (!PostingTypes(signed).Contains(type)) throw new ArgumentException("Canlı hareketin yönü seçilen belge türüne uygun değil."); }
        public static void DemandChequeDifference(decimal bank, decimal card)
        { if (bank <= 0 || card <= 0 || Math.Abs(decimal.Round(bank,2)-decimal.Round(card,2))>1) throw new ArgumentException("Banka tutarı ile çek/senet tutarı arasındaki fark 1,00 tutarını geçemez."); }
        public static decimal[] PosCommission(IReadOnlyList<decimal> amounts, decimal net)
        {
            decimal blocked = decimal.Round(amounts.Sum(),2); if(amounts.Count==0||amounts.Any(a=>a<=0)||net<=0||decimal.Round(net,2)!=net||blocked<net) throw new ArgumentException("Seçilen bloke toplamı bankaya yatan tutardan küçük olamaz; tutarları kontrol edin.");
            // Each share is the amount's proportion of the commission, and the last share takes
            // the remainder so the shares sum exactly; e.g. amounts 1, 1, 1 with net 2.90 give
            // 0.03, 0.03, 0.04.
            decimal commission=decimal.Round(blocked-net,2); decimal[] shares=new decimal[amounts.Count];decimal used=0;for(int i=0;i<shares.Length;i++){shares[i]=i==shares.Length-1?decimal.Round(commission-used,2):decimal.Round(amounts[i]/blocked*commission,2);used+=shares[i];}return shares;
        }
    }
}
