/*
 * Records one disk's space figures and derives how full it is.
 */
namespace Remote.Monitoring;

/// <summary>
/// Full ignores Size: Used 30 with Free 90 gives 0.25, and a nonpositive total gives 0.
/// </summary>
public sealed record ServerDisk(string Device, string Mount, long Size, long Used, long Free)
{
    /// <summary>
    /// 0.0..1.0
    /// </summary>
    public double Full => Used + Free <= 0 ? 0 : Used / (double)(Used + Free);
}
