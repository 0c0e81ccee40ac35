/*
 * Keeps one shared list of greeters, kept in the order they were added; adding and reading both
 * lock that list.
 */
using System.Collections.Generic;

namespace SampleLib.Api;

/// <summary>
/// Thread-safe registry of greeters.
/// </summary>
public static class Greeters
{
    private static readonly List<IGreeter> _all = new();

    public static void Register(IGreeter greeter) { lock (_all) { _all.Add(greeter); } }
    /// <summary>
    /// Returns a copied array, so callers can loop over it while other threads keep registering.
    /// </summary>
    public static IReadOnlyList<IGreeter> All { get { lock (_all) { return _all.ToArray(); } } }
}
