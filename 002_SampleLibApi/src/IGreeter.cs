namespace SampleLib.Api;

/// <summary>Produces a greeting for the given name.</summary>
public interface IGreeter
{
    /// <summary>
    /// Implementations return the greeting text for the given name.
    /// </summary>
    string Greet(string who);
}
