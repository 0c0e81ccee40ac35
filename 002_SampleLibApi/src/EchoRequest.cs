namespace SampleLib.Api;

/// <summary>Immutable request carrying a text and a number.</summary>
public sealed record EchoRequest(string Text, int Number);
