/// <summary>
/// Values follow declaration order (A = 0 … Right = 11), so reordering renumbers them.
/// </summary>
public enum SnesButton { A, B, X, Y, L, R, Start, Select, Up, Down, Left, Right }
// Whose button names the Controls window shows.
public enum PadStyle { Xbox, Nintendo, PlayStation }
