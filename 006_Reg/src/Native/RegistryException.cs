/*
 * Turns a nonzero Win32 status into an exception whose message reads "what path: why.", keeping
 * the raw code and the path text for callers that branch on AccessDenied or NotFound rather than
 * on the message.
 */
using System.ComponentModel;

namespace Reg.Native;

public sealed class RegistryException : Exception
{
    public RegistryException(string message, int error, string? path) : base(message) { Error = error; Path = path; }

    public int Error { get; }
    public string? Path { get; }
    public bool AccessDenied => Error == NativeMethods.ErrorAccessDenied;
    /// <summary>
    /// Both codes count as missing, matching the shared "it does not exist" text in From.
    /// </summary>
    public bool NotFound => Error is NativeMethods.ErrorFileNotFound or NativeMethods.ErrorPathNotFound;

    public static RegistryException From(int error, string what, RegPath? path) {
        string why = error switch {
            NativeMethods.ErrorAccessDenied => "Windows denies access" + (Elevation.IsAdministrator ? "" : " (the program does not run as administrator)"),
            NativeMethods.ErrorFileNotFound or NativeMethods.ErrorPathNotFound => "it does not exist",
            NativeMethods.ErrorKeyDeleted => "the key was deleted in the meantime",
            NativeMethods.ErrorChildMustBeVolatile => "a key under a volatile key must be volatile too",
            NativeMethods.ErrorAlreadyExists => "a key of that name exists already",
            _ => new Win32Exception(error).Message.TrimEnd('.'),
        };
        return new RegistryException($"{what}{(path != null ? " " + path : "")}: {why}.", error, path?.ToString());
    }
}
