namespace Remote.Monitoring;

/// <summary>
/// A systemd service as reported by '<c>systemctl list-units --type=service</c>'.
/// </summary>
/// <remarks>
/// Properties are grouped by origin: fields from the list-units payload, then metadata from the individual detail payload.
/// </remarks>
public sealed record ServerService
{
	/// <summary>
	/// Unique full service name.
	/// </summary>
	public required string Name { get; init; } = "";

	/// <summary>
	/// Human-readable service description provided by systemd.
	/// </summary>
	public string Description { get; init; } = "";

	/// <summary>
	/// Whether systemd could load the unit definition: <c>loaded</c>, <c>not-found</c>, <c>error</c>, <c>bad-setting</c>, or similar.
	/// </summary>
	public string Load { get; init; } = "";

	/// <summary>
	/// High-level activity state: <c>active</c>, <c>inactive</c>, <c>failed</c>, <c>reloading</c>, <c>activating</c>, or similar.
	/// </summary>
	public string Active { get; init; } = "";

	/// <summary>
	/// Service-specific sub-state returned by systemd, such as <c>running</c>, <c>exited</c>, <c>dead</c>, or <c>failed</c>.
	/// </summary>
	public string Sub { get; init; } = "";

	/// <summary>
	/// Whether the unit is enabled to start automatically at system boot.
	/// </summary>
	public string AtBoot { get; init; } = "";

	/// <summary>
	/// The PID of the service process, if any.
	/// </summary>
	public int Process { get; init; }

	/// <summary>
	/// The amount of memory in bytes used by the service, if any.
	/// </summary>
	/// <remarks>
	/// This quantity is parsed from the detail payload and omitted when the detail payload is not included.
	/// </remarks>
	public long? Memory { get; init; }

	/// <summary>
	/// The time elapsed since the service entered its current <see cref="Active"/> state.
	/// </summary>
	/// <remarks>
	/// This quantity is parsed from the detail payload and omitted when the detail payload is not included.
	/// </remarks>
	public TimeSpan? Since { get; init; }

	/// <summary>
	/// The number of times the service unit has restarted since systemd most recently reloaded its configuration.
	/// </summary>
	/// <remarks>
	/// This quantity is parsed from the detail payload and omitted when the detail payload is not included.
	/// </remarks>
	public int Restarts { get; init; }

	/// <summary>
	/// <see cref="Name"/> without its '<c>.service</c>' suffix.
	/// </summary>
	public string Short => Name.EndsWith(".service", StringComparison.Ordinal) ? Name[..^8] : Name;

	/// <summary>
	/// Whether the service state indicates that it is actively starting, running, or shutting down.
	/// </summary>
	public bool Running => Active is "active" or "reloading" or "activating" or "deactivating";

	/// <summary>
	/// Whether the service state indicates that its last startup attempt failed.
	/// </summary>
	public bool Failed => Active == "failed";
}
