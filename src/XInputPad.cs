using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

static internal partial class XInputPad {
    // Snapshot of one XInput controller. Buttons are XINPUT_GAMEPAD_* masks, not
    // SNES indices. Triggers are the 0..255 LT/RT; Thumb* is the left stick's
    // signed X/Y.
    internal readonly record struct Report(ushort Buttons,
                                           byte LeftTrigger = 0, byte RightTrigger = 0,
                                           short ThumbLX = 0, short ThumbLY = 0);

    // The device-read surface, overridable: maps a controller index to a frame,
    // null meaning no controller there.
    internal static Func<int, Report?>? Source { get; set; }
    /// <summary>
    /// A lazy iterator: slots 0 to 3 are only read while the caller enumerates, and read again on
    /// every enumeration, so the result reflects the controllers present at that moment.
    /// </summary>
    public static IEnumerable<int> Connected() {
        for (int i = 0; i < 4; i++) {
            if (Read(i, out _, out _) is not null) yield return i;
        }
    }

    /// <summary>
    /// Field order and widths must match the native XINPUT_GAMEPAD layout. The right-stick fields
    /// stay so the struct size matches, even though Report drops them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct Gamepad {
        public ushort Buttons;        // XINPUT_GAMEPAD_* masks; LT/RT are NOT bits, they're triggers
        public byte LeftTrigger, RightTrigger;
        public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
    }
    [StructLayout(LayoutKind.Sequential)] struct State {
        public uint Packet;
        public Gamepad Pad;
    }

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]   static extern int GetState14 (int user, out State state);
    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")] static extern int GetState910(int user, out State state);
    // Nullable: which of the two XInput libraries is in use, unknown until chosen.
    static bool? modern;
}
