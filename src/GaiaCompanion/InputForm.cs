using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GaiaCompanion;

/// <summary>Waits for the next key, or controller button, to bind. Esc cancels, Backspace or
/// Delete clears, and the form closes itself after ten seconds.</summary>
internal sealed class CaptureForm : Form
{
    private readonly bool pad;
    private readonly bool hotkey;
    private readonly int player;
    private readonly PadStyle style;
    private readonly System.Windows.Forms.Timer poll = new() { Interval = 16 };
    // What each pad already held when polling began, so a button held while the form opens isn't
    // taken as the answer. One per player.
    private readonly HashSet<int>[] ignore = [ [], [], [], [] ];
    // The buttons each pad holds in the current pass; they join a newly pressed button as a chord.
    private readonly HashSet<int>[] chord = [ [], [], [], [] ];
    private readonly Label hint;
    private readonly System.Diagnostics.Stopwatch opened = new();
    private int shownSeconds = -1;

    internal string? Binding { get; private set; }

    internal CaptureForm(string title, bool pad, bool hotkey, int player, PadStyle style, Font font)
    {
        this.pad = pad;
        this.hotkey = hotkey;
        this.player = player;
        this.style = style;
        Text = "Change binding";
        Font = font;
        BackColor = ColorTranslator.FromHtml("#1B2B37");
        ForeColor = ColorTranslator.FromHtml("#F2EBDD");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        KeyPreview = true;
        AutoScaleMode = AutoScaleMode.None;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // Sizes follow the font because AutoScaleMode is None. A font height of 16 gives 24 px of
        // padding and a label width of 416 px.
        var padding = font.Height;
        var layout = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            Padding = new Padding(padding * 3 / 2),
            WrapContents = false
        };
        layout.Controls.Add(new Label { Text = title, AutoSize = true, Font = new Font(font.FontFamily, font.Size * 1.4f, FontStyle.Bold), ForeColor = ColorTranslator.FromHtml("#D7B46A"), UseMnemonic = false });
        layout.Controls.Add(new Label
        {
            Text = pad ? "Press a controller button (hold LT first for an LT + button chord)…" : hotkey ? "Press a key, with Shift, Ctrl or Alt if you like…" : "Press a key…",
            AutoSize = true,
            MaximumSize = new Size(padding * 26, 0),
            UseMnemonic = false,
            Margin = new Padding(0, padding / 2, 0, 0)
        });
        hint = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(padding * 26, 0),
            ForeColor = ColorTranslator.FromHtml("#A7B5BD"),
            UseMnemonic = false,
            Margin = new Padding(0, padding / 2, 0, 0)
        };
        layout.Controls.Add(hint);
        var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, padding, 0, 0) };
        buttons.Controls.Add(InputForm.MakeButton("Cancel", () => DialogResult = DialogResult.Cancel, false, font));
        // Clear answers Abort, the same as Backspace or Delete, and Cancel answers Cancel.
        buttons.Controls.Add(InputForm.MakeButton("Clear", () => DialogResult = DialogResult.Abort, false, font));
        // Cancel and Clear stay clickable but are off the Tab order: pressing the key being
        // typed would otherwise press whichever of them it follows.
        foreach (Control button in buttons.Controls)
        {
            button.TabStop = false;
        }
        layout.Controls.Add(buttons);
        Controls.Add(layout);

        poll.Tick += (_, _) => Poll();
        Shown += (_, _) =>
        {
            // Register what is already held on every pad.
            for (var p = 0; p < 4; p++)
            {
                // A pad that reads null counts as holding nothing.
                foreach (var held in XInputPad.Read(p, out _, out _) ?? [])
                {
                    ignore[p].Add(held);
                }
            }

            // The countdown starts here rather than in the constructor, so the ten seconds run
            // from when the dialog is visible.
            opened.Restart();
            poll.Start();
        };
        // Stops polling once the dialog is gone, so a later tick can't set a result on a closed
        // form.
        FormClosed += (_, _) => poll.Stop();
        UpdateHint();
    }

    private void UpdateHint()
    {
        // Whole seconds are truncated, so 3.7 s elapsed shows 7. Math.Max keeps the text from
        // going below 0.
        var remaining = Math.Max(0, 10 - (int)opened.Elapsed.TotalSeconds);
        shownSeconds = remaining;
        hint.Text = $"{(pad ? "Keyboard: " : "")}Esc cancels · Backspace or Delete clears{(pad ? "" : " · a controller's B cancels")} · closes in {remaining} s";
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) =>
        HandleKey(ref msg) || base.ProcessCmdKey(ref msg, keyData);

    protected override void WndProc(ref Message m)
    {
        // Keys reach the key-up path through WndProc so Print Screen, whose release never
        // comes in a key-down of its own, ends the wait like any other key.
        // 0x0101 is WM_KEYUP, 0x0105 is WM_SYSKEYUP.
        if (m.Msg is 0x0101 or 0x0105 && HandleKeyUp(ref m))
        {
            return;
        }

        base.WndProc(ref m);
    }

    private bool HandleKey(ref Message msg)
    {
        // 0x0100 is WM_KEYDOWN, 0x0104 is WM_SYSKEYDOWN.
        if (msg.Msg is not (0x0100 or 0x0104))
        {
            return false;
        }

        // For WM_KEYDOWN, wParam holds the virtual-key code and lParam the key's flags; bits 16–23
        // are the scan code and bit 24 is the extended-key flag, which are read below.
        var key = (int)msg.WParam.ToInt64();
        var flags = msg.LParam.ToInt64();

        // Esc and Backspace/Delete are tested before the pad check, so the keyboard can still
        // cancel or clear a controller capture.
        if (key == (int)Keys.Escape)
        {
            DialogResult = DialogResult.Cancel;
            return true;
        }

        if (key is (int)Keys.Back or (int)Keys.Delete)
        {
            DialogResult = DialogResult.Abort;
            return true;
        }

        if (pad)
        {
            // A controller button is awaited; other keys do nothing.
            return true;
        }

        // For example, an lParam whose bits 16–23 hold 0x1D and whose bit 24 is set gives scan
        // 0x1D with extended true.
        var info = KeyCatalog.FromScan((int)((flags >> 16) & 0xFF), (flags >> 24 & 1) != 0, key);
        if (info is null)
        {
            hint.Text = "That key is not one the game can read. Try another.";
            return true;
        }

        if (!hotkey)
        {
            Finish(info.Name);
            return true;
        }

        // Modifier keys wait: a second key joins them as a chord, or releasing them binds the
        // modifier alone.
        if (key is (int)Keys.ShiftKey or (int)Keys.ControlKey or (int)Keys.Menu or
            (int)Keys.LShiftKey or (int)Keys.RShiftKey or (int)Keys.LControlKey or
            (int)Keys.RControlKey or (int)Keys.LMenu or (int)Keys.RMenu)
        {
            // The form stays open here. A later non-modifier key-down finishes as a chord, or the
            // key-up path binds this name alone.
            pendingModifier = info.Name;
            return true;
        }

        if (info.Hotkey is null)
        {
            hint.Text = $"{info.Label} cannot be a shortcut key (config.ini reserves it). Pick another.";
            return true;
        }

        // ModifierKeys is read at the second key's key-down, so Ctrl held and then F5 gives shift
        // false, control true and alt false.
        var modifiers = ModifierKeys;
        Finish(Chord.Make(info,
            modifiers.HasFlag(Keys.Shift),
            modifiers.HasFlag(Keys.Control),
            modifiers.HasFlag(Keys.Alt)));
        return true;
    }

    private bool HandleKeyUp(ref Message m)
    {
        var key = (int)m.WParam.ToInt64();
        if (!pad && key == (int)Keys.PrintScreen)
        {
            // Print Screen arrives only as a release, so the release ends the wait. A key
            // held together with it joins as a modifier, the same as any other hotkey.
            var info = KeyCatalog.ByName("PrintScreen")!;
            var modifiers = ModifierKeys;
            Finish(hotkey
                ? Chord.Make(info, modifiers.HasFlag(Keys.Shift), modifiers.HasFlag(Keys.Control), modifiers.HasFlag(Keys.Alt))
                : info.Name);
            return true;
        }

        // Any key-up while a modifier is pending binds the modifier alone. A chord would already
        // have closed the form at its key-down.
        if (hotkey && pendingModifier is not null)
        {
            var base_ = KeyCatalog.ByName(pendingModifier)!;
            pendingModifier = null;
            Finish(base_.Hotkey!);
            return true;
        }

        return false;
    }

    private string? pendingModifier;

    private void Poll()
    {
        // The timeout is tested before the hint, so the form closes as Cancel instead of redrawing
        // at zero.
        if (opened.Elapsed.TotalSeconds >= 10)
        {
            DialogResult = DialogResult.Cancel;
            return;
        }

        // This recomputes the same figure as UpdateHint, so the label is rewritten only when the
        // whole-second count changes, not on every 16 ms tick.
        if (10 - (int)opened.Elapsed.TotalSeconds != shownSeconds)
        {
            UpdateHint();
        }

        var trigger = PadCatalog.Index("L2"); // the left trigger
        // Every pad is polled; the first to answer wins.
        for (var p = 0; p < 4; p++)
        {
            var buttons = XInputPad.Read(p, out _, out _) ?? [];

            // A button held at opening counts again once it has been released.
            ignore[p].IntersectWith(buttons);
            // Only buttons pressed since the form opened count.
            var current = buttons.Where(b => !ignore[p].Contains(b)).ToHashSet();
            if (!pad)
            {
                // A controller's B cancels a keyboard capture.
                if (current.Contains(PadCatalog.Index("B")))
                {
                    DialogResult = DialogResult.Cancel;
                    return;
                }
            }
            else
            {
                // The chord is what the pad holds in this pass.
                chord[p].UnionWith(current);
                chord[p].IntersectWith(current);

                // A newly pressed button other than LT answers at once, together with whatever
                // else is held. LT pressed and released alone answers with just "L2".
                var lead = current.Where(b => b != trigger && !previous[p].Contains(b)).DefaultIfEmpty(-1).First();
                if (lead >= 0)
                {
                    // The other held buttons come in ascending index order with the lead last.
                    // Holding 5 and 2 and then pressing 7 gives Names[2]+Names[5]+Names[7].
                    Finish(string.Join('+', chord[p].Where(b => b != lead).OrderBy(b => b).Select(b => PadCatalog.Names[b]).Append(PadCatalog.Names[lead])));
                    return;
                }

                // This is true only when the last pass held exactly LT and this pass holds
                // nothing, meaning LT was released with no other button.
                if (previous[p].SetEquals([ trigger ]) && current.Count == 0)
                {
                    Finish("L2");
                    return;
                }

                // This is updated only when no answer was given, so a button held across passes is
                // never taken as new again.
                previous[p] = current;
            }
        }
    }

    // The set of buttons seen in the last pass, so a chord button held across passes isn't
    // taken for the next one.
    private readonly HashSet<int>[] previous = [ [], [], [], [] ];

    private void Finish(string binding)
    {
        Binding = binding;
        DialogResult = DialogResult.OK;
    }
}

/// <summary>A list of the choices for one setting, with the one there now picked: arrows then
/// Enter, a double-click, or Use.</summary>
internal sealed class PickForm : Form
{
    private readonly ListBox list = new();
    private readonly List<(string Id, string Label)> items;

    internal string? Value { get; private set; }

    internal PickForm(string title, List<(string Id, string Label)> items, string current, Font font)
    {
        this.items = items;
        Text = $"Pick · {title}";
        Font = font;
        BackColor = ColorTranslator.FromHtml("#1B2B37");
        ForeColor = ColorTranslator.FromHtml("#F2EBDD");
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.None;
        var padding = font.Height;
        ClientSize = new Size(padding * 24, padding * 26);

        list.Dock = DockStyle.Fill;
        list.BackColor = ColorTranslator.FromHtml("#101A23");
        list.ForeColor = ForeColor;
        list.BorderStyle = BorderStyle.None;
        list.IntegralHeight = false;
        list.AccessibleName = title;
        // Labels go in items order and nothing else is added, so a list index is also an index
        // into items.
        foreach (var (_, label) in items)
        {
            list.Items.Add(label);
        }

        // The match ignores case. A current value matching no Id selects the first entry.
        list.SelectedIndex = Math.Max(0, items.FindIndex(i => i.Id.Equals(current, StringComparison.OrdinalIgnoreCase)));
        list.DoubleClick += (_, _) => Choose();
        list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // This keeps the Enter from going on as a key press once the choice is made.
                e.SuppressKeyPress = true;
                Choose();
            }
        };

        // RightToLeft puts Cancel, which is added first, at the right with Use to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, padding / 2, 0, 0) };
        var cancel = InputForm.MakeButton("Cancel", () => DialogResult = DialogResult.Cancel, false, font);
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(InputForm.MakeButton("Use", Choose, true, font));
        CancelButton = cancel;

        var layout = new Panel { Dock = DockStyle.Fill, Padding = new Padding(padding) };
        // The list goes in before the bottom-docked buttons, so the buttons claim the bottom edge
        // first and the Fill list takes what is left.
        layout.Controls.Add(list);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
    }

    private void Choose()
    {
        // With nothing selected, Use, Enter and double-click do nothing and the form stays open.
        if (list.SelectedIndex < 0)
        {
            return;
        }

        Value = items[list.SelectedIndex].Id;
        DialogResult = DialogResult.OK;
    }
}

/// <summary>The conflict panel's modal: swap the bindings, or let this one win and unbind
/// the other. Replace takes the button from the other binding; Swap gives the other
/// binding back the old one's button.</summary>
internal sealed class ConflictForm : Form
{
    internal ConflictForm(string message, bool canSwap, Font font)
    {
        Text = "Already in use";
        Font = font;
        BackColor = ColorTranslator.FromHtml("#1B2B37");
        ForeColor = ColorTranslator.FromHtml("#F2EBDD");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.None;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var padding = font.Height;
        var layout = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            Padding = new Padding(padding * 3 / 2),
            WrapContents = false
        };
        layout.Controls.Add(new Label { Text = message, AutoSize = true, MaximumSize = new Size(padding * 30, 0), UseMnemonic = false });
        layout.Controls.Add(new Label { Text = (canSwap ? "Swap gives the other binding your old key. " : "") + "Replace takes it away from the other binding.", AutoSize = true, MaximumSize = new Size(padding * 30, 0), ForeColor = ColorTranslator.FromHtml("#A7B5BD"), UseMnemonic = false, Margin = new Padding(0, padding / 2, 0, 0) });
        var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, padding, 0, 0) };
        Button? swap = null;
        if (canSwap)
        {
            // Swap answers Yes, Replace No and Cancel Cancel. The caller reads which one from
            // DialogResult.
            buttons.Controls.Add(swap = InputForm.MakeButton("Swap", () => DialogResult = DialogResult.Yes, true, font));
        }

        var replace = InputForm.MakeButton("Replace", () => DialogResult = DialogResult.No, !canSwap, font);
        buttons.Controls.Add(replace);
        var cancel = InputForm.MakeButton("Cancel", () => DialogResult = DialogResult.Cancel, false, font);
        buttons.Controls.Add(cancel);
        CancelButton = cancel;
        // Enter takes Swap when it is offered, otherwise Replace. This matches which button is
        // passed true above.
        AcceptButton = swap ?? replace;
        layout.Controls.Add(buttons);
        Controls.Add(layout);
    }
}
