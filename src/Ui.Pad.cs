/// <summary>
/// Values follow declaration order (A = 0 … Right = 11), so reordering renumbers them.
/// </summary>
public enum SnesButton { A, B, X, Y, L, R, Start, Select, Up, Down, Left, Right }
// XBOX belongs to platform-input (underlying raw mappings), STYLE is window chrome.
public enum PadStyle { Xbox, Nintendo, PlayStation }
