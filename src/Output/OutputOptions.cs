namespace Brarovia.Core.Output;

/// <summary>Where results go and how they are named.</summary>
/// <param name="Folder">The output folder; null writes each result beside its source.</param>
/// <param name="NamePattern">The name of a result that carries a suffix: {name} is the source's name without its extension.</param>
public sealed record OutputOptions(string? Folder = null, string NamePattern = "{name}-{suffix}");
