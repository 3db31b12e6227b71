/*
 * Holds the absolute macOS library paths from which the partial class's IOKit and CoreFoundation
 * imports load their functions.
 */
using System.Runtime.Versioning;

namespace Welradex.Licensing;

[SupportedOSPlatform("macos")]
internal static partial class MacPlatform
{
    private const string IoKit = "/System/Library/Frameworks/IOKit.framework/IOKit";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string LibSystem = "/usr/lib/libSystem.B.dylib";
}
