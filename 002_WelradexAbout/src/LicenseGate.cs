using System;

namespace Welradex.About;
using Welradex.Licensing;

/// <summary>
/// Decides whether the question of a license ever gets asked at all, and the one thing every
/// product shares: remember that it was asked, so it is asked once.
/// </summary>
public static class LicenseGate
{
    /// <summary>
    /// When <paramref name="inForce"/> already holds, notes it and goes on; otherwise, unless the
    /// question was put already, puts it now (<paramref name="ask"/>). Answers whether to go on.
    /// The note is written whenever it passes, so a question answered yes is asked once.
    /// </summary>
    public static bool Pass(string directory, string product, Func<bool> inForce, Func<bool> ask)
    {
        // A license already in force is written down too, so the question stays settled if the
        // license later lapses.
        if (inForce())
        {
            LicenseRecord.Note(directory, product);
            return true;
        }
        // Once the question has been put, any product passes without asking again, whatever was
        // answered.
        if (LicenseRecord.Seen(directory))
            return true;
        // A no is not written down, so the question comes back on the next run.
        if (!ask())
            return false;

        LicenseRecord.Note(directory, product);
        return true;
    }
}
