/// <summary>
/// Pairs a soundtrack on/off flag with the pack's directory path.
/// </summary>
public sealed record SoundtrackActivationState(
    bool Enabled,
    string PackDirectory);
