namespace BrivoVel.Server;


/// <summary>
/// MRP work request (zoom + work one entry).
/// </summary>
/// <param name="Scope">Context scope discriminator.</param>
/// <param name="Id">Entity id of the opened entry.</param>
/// <param name="Version">Concurrency version (base-64) carried from the zoom.</param>
/// <param name="Exploded">True when the tree explosion was requested for this work.</param>
/// <param name="Undo">True when the tree updates were handled through undo before this call.</param>
/// <param name="Lines">Tree lines handed to the master update (path/treeId/quantity).</param>
/// <param name="CurrentDate">True to order/ask the master update in the current date.</param>
/// <param name="Urgent">True when the master update is urgent.</param>
/// <param name="TimeKind">Master-update time kind (TimeKind enum int).</param>
/// <param name="Quality">True when the Quality cascade was accepted.</param>
/// <param name="QualityId">Quality control id stamped onto created orders.</param>
/// <param name="SerialLot">True when the serial/lot window closed with numbers.</param>
/// <param name="Description">Description of the mrp (carried into finished-good orders).</param>
/// <param name="DependencyVersion">Version of the MrpDependency being worked (base-64).</param>
/// <param name="ControlQuantity">True when the quantity warning was accepted.</param>
internal sealed record MrpWork(
	string Scope,
	int Id,
	string Version,
	bool Exploded = false,
	bool Undo = false,
	MrpWorkLine[]? Lines = null,
	bool CurrentDate = false,
	bool Urgent = false,
	int TimeKind = 1,
	bool Quality = false,
	int QualityId = 0,
	bool SerialLot = false,
	string Description = "",
	string? DependencyVersion = null,
	bool ControlQuantity = true);


/// <summary>
/// One tree line handed to the master update during MRP work.
/// </summary>
/// <param name="Path">Tree path (dotted component path).</param>
/// <param name="TreeId">Tree id (0 for component lines).</param>
/// <param name="Quantity">Worked quantity.</param>
internal sealed record MrpWorkLine(
	string Path,
	int TreeId,
	decimal Quantity);
