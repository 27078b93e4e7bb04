namespace GcsX.Services;

/// <summary>One documented ESC: the pulse-width range it honours.</summary>
/// <param name="Name">Display name.</param>
/// <param name="MinUs">Minimum pulse width in µs — zero throttle.</param>
/// <param name="MaxUs">Maximum pulse width in µs — full throttle.</param>
public sealed record EscModel(string Name, int MinUs, int MaxUs);
