/*
 * Holds three separate string lists, each empty until callers fill them.
 */
namespace GcsX.Services;

public sealed class FlashCandidateSelection
{
    public List<string> Candidates { get; } = new();

    public List<string> UnknownFallback { get; } = new();

    public List<string> Skipped { get; } = new();
}
