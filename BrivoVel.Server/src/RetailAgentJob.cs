/*
 * Positional parameters fix what the job asks for, while settable properties track its state,
 * claim, progress and result; CreatedUtc can be set only at initialization.
 */
using System;

namespace BrivoVel.Server;

internal sealed record RetailAgentJob(
	Guid Id,
	RetailAgentScope Scope,
	string Program,
	string Kind,
	string Machine,
	string Printer,
	string Directory,
	RetailAgentFile[] Files,
	int MaterialId = 0,
	int QueueId = 0,
	string QueueVersion = "",
	string RequestKey = "",
	bool MarkQueue = false,
	string RequestFingerprint = "",
	string SourceVersion = "",
	int Variant = 0,
	bool ChangedOnly = false,
	string ReservationResource = "")
{
	public string State { get; set; } = "queued";
	public string Claim { get; set; } = "";
	public int Done { get; set; }
	public string Outcome { get; set; } = "";
	public string ResultPath { get; set; } = "";
	/// <summary>
	/// A folder job counts as one unit however many files it lists; any other kind counts each
	/// entry in Files.
	/// </summary>
	public int Total => Kind == "folder" ? 1 : Files.Length;
	public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
	public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
}
