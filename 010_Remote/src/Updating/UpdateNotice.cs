namespace Remote.Updating;

/// <summary>A message about an update, to tell whoever is using the application what is happening.</summary>
/// <param name="Step">Which step of the update this is about.</param>
/// <param name="Version">The version the message is about, where one is known.</param>
/// <param name="Message">Text that is safe to show to a person.</param>
public sealed record UpdateNotice(UpdateStep Step, string? Version, string Message);
