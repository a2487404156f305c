using System.Collections.Generic;

namespace BrivoVel.Server {
	// Used to save and recalculate personnel voucher
    internal sealed record PersonnelVoucherCalculation(string Scope,int PersonId, int Month, int Year,Dictionary<string,string> Values);
}
