using System;
using System.Linq;

static internal partial class XInputPad
{
    // XINPUT_GAMEPAD_* mask of each PadCatalog.Names entry; the triggers have none.
    static readonly ushort[] Masks = { 0x1000, 0x2000, 0x4000, 0x8000, 0x0100, 0x0200, 0, 0, 0x0010, 0x0020, 0x0040, 0x0080,
        0x0001, 0x0002, 0x0004, 0x0008 };
    // Set once neither XInput library loads, as under Mono.
    static bool missing;

    /// <summary>The held buttons as PadCatalog indices, the triggers past 30 as L2 and R2, or
    /// null when no controller is at that index.</summary>
    internal static int[]? Read(int index, out short thumbLX, out short thumbLY)
    {
        thumbLX = thumbLY = 0;
        if ((Source is { } source ? source(index) : Native(index)) is not { } report) return null;
        thumbLX = report.ThumbLX;
        thumbLY = report.ThumbLY;
        var held = Enumerable.Range(0, Masks.Length).Where(i => (report.Buttons & Masks[i]) != 0).ToList();
        if (report.LeftTrigger > 30) held.Add(PadCatalog.Index("L2"));
        if (report.RightTrigger > 30) held.Add(PadCatalog.Index("R2"));
        return held.OrderBy(i => i).ToArray();
    }

    static Report? Native(int index)
    {
        if (missing) return null;
        try
        {
            State state;
            int result;
            if (modern != false)
            {
                try { result = GetState14(index, out state); modern = true; }
                catch (DllNotFoundException) when (modern is null) { modern = false; result = GetState910(index, out state); }
            }
            else result = GetState910(index, out state);
            // 0 is ERROR_SUCCESS; anything else means no controller there.
            return result != 0 ? null : new Report(state.Pad.Buttons, state.Pad.LeftTrigger, state.Pad.RightTrigger, state.Pad.ThumbLX, state.Pad.ThumbLY);
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { missing = true; return null; }
    }
}
