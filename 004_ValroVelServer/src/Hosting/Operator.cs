/*
 * Declares a yes/no consent callback for a directory and argument list.
 */
using ValroVel.Server.Configuration;
using ValroVel.Server.Support;
using Welradex.Settings;

namespace ValroVel.Server.Hosting;

internal delegate bool AgreementConsent(string directory, List<string> arguments, out string? how);
