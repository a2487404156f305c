namespace BrivoVel.Server {
	// Used to save personnel Document
    internal sealed record PersonnelDocumentSave(int PersonnelId, int Id, string Scope, string Version, string Name, string Description, string Content);
}
