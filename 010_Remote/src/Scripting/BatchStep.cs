using Remote.Files;
using Remote.Sessions;

namespace Remote.Scripting;

/// <summary>One step of a batch — a session to run the script in, and the script.</summary>
public sealed record BatchStep(Guid Session, string Script);
