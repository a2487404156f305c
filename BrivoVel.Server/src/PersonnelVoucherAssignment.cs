namespace BrivoVel.Server {
	// Used to list personnel vouchers for assignment
    internal sealed record PersonnelVoucherAssignment(string Scope,int Type, int Month, int Year, string Action, int[] PersonIds,int? WageType=null);
}
