namespace BrivoVel.Server;

// Description: Define draft material option feature inputs with their detail rows.
internal sealed record MaterialOptionFeatureInput(
	int Id,
	string Title,
	string Category,
	MaterialOptionDetailInput[] Details,
	string Version,
	string Scope);

// Description: Define detail rows used by draft material option feature inputs.
internal sealed record MaterialOptionDetailInput(
	int Id,
	string Label,
	bool Default,
	string SalePrice,
	int? SaleCurrency,
	string PurchasePrice,
	int? PurchaseCurrency);

// Description: Pair a material option feature version with its scope.
internal sealed record MaterialOptionVersion(string Version, string Scope);
