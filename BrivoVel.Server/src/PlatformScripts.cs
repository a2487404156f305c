/// <summary>
/// Immutable records holding platform access, company choice and ERP credentials with defaults.
/// </summary>
record PlatformLogin(string AccessKey);
record CompanySelection(int CompanyId);
record ErpLogin(string UserName, string Password, int CompanyId = 0, string Language = "tr");
