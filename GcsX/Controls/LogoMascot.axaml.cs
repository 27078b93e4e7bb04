namespace GcsX.Controls;

/// <summary>
/// Four banner kinds, ordered from good outcome to failure.
/// </summary>
public enum BannerType { Success, Info, Warning, Error }

/// <summary>What the foreground mascot does, picked in connection settings.</summary>
public enum MascotMotion { None, Float, Bounce, Spin, Sway, Walk, Run, Wave, Nod, Jump }
