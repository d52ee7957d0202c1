namespace Brarovia.Core.Media.Ffmpeg;

/// <summary>
/// How to render one output file with ffmpeg.
/// </summary>
/// <param name="OutputArgs">Args that produce the output file.</param>
/// <param name="Muxer">The ffmpeg <c>-f</c> muxer name, e.g. <c>matroska</c>.</param>
/// <param name="Extension">Output file extension, e.g. <c>mkv</c>.</param>
/// <param name="Suffix">Appended to the base filename before the extension, e.g. <c>.video</c>.</param>
/// <param name="PassOneArgs">If present, an analysis pass that must run before <paramref name="OutputArgs"/>.</param>
/// <param name="Note">Human-readable rationale for why this plan was chosen.</param>
public sealed record FfmpegPlan(
    IReadOnlyList<string> OutputArgs,
    string Muxer,
    string Extension,
    string Suffix,
    IReadOnlyList<string>? PassOneArgs = null,
    string? Note = null);
