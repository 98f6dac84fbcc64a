/*
 * Shows a modal, fixed-border message dialog with a wrapped heading and body, an optional hidden
 * details box or a read-only line with a copy button, and either Yes and No or a single OK. The No
 * or OK button is the accept button, the cancel button and the first focus, so Enter and Esc take
 * the safe answer. FitToWorkingArea sets the width to at most 570 logical pixels and caps the
 * height to the work area. It runs on load, after a DPI change and on each details toggle, with
 * AutoScroll covering content that still overflows. The static methods create, show and dispose
 * each dialog.
 */
using System.Runtime.InteropServices;

namespace GarvaDex;

internal sealed class SetupDialog : Form {
    private readonly TableLayoutPanel root;
    private readonly Label headingLabel, bodyLabel;
    private readonly Font bodyFont, headingFont;
    private readonly TextBox? detailText;
    private readonly Button? detailsToggle;
    private readonly Button safeButton;
    private bool detailsExpanded;

    /// <summary>
    /// Each static entry point passes at most one of details and copyText, which both use row 2 and
    /// footer column 0.
    /// </summary>
    private SetupDialog(string title, string heading, string body, bool confirm, string? details, string? copyText = null) {
        bodyFont = new Font("Segoe UI", 10F);
        headingFont = new Font("Segoe UI", 13F, FontStyle.Bold);
        Text = title;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = bodyFont;
        BackColor = SystemColors.Window;
        ForeColor = SystemColors.WindowText;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        ShowIcon = false;
        MaximizeBox = MinimizeBox = false;
        // Only a starting size; FitToWorkingArea replaces it on Load.
        ClientSize = new Size(570, 230);

        root = new TableLayoutPanel {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(24, 20, 24, 20),
            Margin = Padding.Empty
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int i = 0; i < 4; i++) root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The 522-pixel cap is 570 less the 48 pixels of side padding; height 0 leaves the height
        // unbounded so text wraps, and mnemonics are off so an ampersand shows as typed.
        headingLabel = new Label {
            AutoSize = true, MaximumSize = new Size(522, 0), Text = heading,
            Font = headingFont, ForeColor = SystemColors.WindowText, Margin = Padding.Empty, UseMnemonic = false
        };
        bodyLabel = new Label {
            AutoSize = true, MaximumSize = new Size(522, 0), Text = body,
            ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(70, 74, 78),
            Margin = new Padding(0, 12, 0, 0),
            UseMnemonic = false
        };
        root.Controls.Add(headingLabel, 0, 0);
        root.Controls.Add(bodyLabel, 0, 1);

        // Columns hold a left-hand button, a stretching spacer and the right-hand button group.
        TableLayoutPanel footer = new() {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, ColumnCount = 3,
            RowCount = 1, Margin = new Padding(0, 24, 0, 0), Padding = Padding.Empty
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        if (!string.IsNullOrWhiteSpace(details)) {
            detailText = new TextBox {
                Text = details, Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both,
                Dock = DockStyle.Fill, Height = 140, Margin = new Padding(0, 14, 0, 0), Visible = false,
                BackColor = SystemColors.Window, ForeColor = SystemColors.WindowText
            };
            root.Controls.Add(detailText, 0, 2);
            // DialogResult.None keeps the dialog open when the toggle or copy button is clicked.
            detailsToggle = MakeButton(Localization.Get("DialogDetails"), DialogResult.None, 115);
            detailsToggle.Click += (_, _) => ToggleDetails();
            footer.Controls.Add(detailsToggle, 0, 0);
        }
        if (copyText != null) {
            TextBox line = new() {
                Text = copyText, ReadOnly = true, Dock = DockStyle.Fill, Margin = new Padding(0, 14, 0, 0),
                BackColor = SystemColors.Window, ForeColor = SystemColors.WindowText
            };
            root.Controls.Add(line, 0, 2);
            Button copy = MakeButton(Localization.Get("ActivationCopyLine"), DialogResult.None, 115);
            copy.Click += (_, _) => {
                try {
                    // Copies so the text outlives the process, trying up to 5 times 50 ms apart; a
                    // failure opens a nested notice owned by this dialog.
                    Clipboard.SetDataObject(line.Text, true, 5, 50);
                    copy.Text = Localization.Get("ActivationCopied");
                } catch (ExternalException) {
                    Notice(this, title, heading, Localization.Get("ActivationCopyFailed"));
                }
            };
            footer.Controls.Add(copy, 0, 0);
        }
        FlowLayoutPanel buttons = new() {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight, Anchor = AnchorStyles.Right, Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        if (confirm) {
            Button yes = MakeButton(Localization.Get("DialogYes"), DialogResult.Yes, 120);
            yes.Margin = new Padding(0, 0, 8, 0);
            buttons.Controls.Add(yes);
        }
        safeButton = MakeButton(Localization.Get(confirm ? "DialogNo" : "OK"), confirm ? DialogResult.No : DialogResult.OK, 108);
        buttons.Controls.Add(safeButton);
        footer.Controls.Add(buttons, 2, 0);
        root.Controls.Add(footer, 0, 3);
        Controls.Add(root);
        AcceptButton = safeButton;
        CancelButton = safeButton;
        AutoScroll = true;

        Load += (_, _) => FitToWorkingArea();
        MainWindowSize.SubscribeDpiChanged(this, () => BeginInvoke(() => FitToWorkingArea()));
        Shown += (_, _) => safeButton.Focus();
    }

    internal static Button MakeButton(string text, DialogResult result, int width) => new() {
        Text = text,
        DialogResult = result,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        MinimumSize = new Size(width, 34),
        Padding = new Padding(10, 0, 10, 0),
        UseVisualStyleBackColor = true,
        Margin = Padding.Empty
    };

    private void FitToWorkingArea() {
        Rectangle work = MainWindowSize.AvailableArea(Screen.FromControl(this).WorkingArea, MainWindowSize.DeviceDpi(this));
        // Frame is the border and caption size, subtracted so the whole window, not just its
        // client area, fits the work area.
        Size frame = Size - ClientSize;
        int width = Math.Max(1, Math.Min(MainWindowSize.LogicalToDeviceUnits(this, 570), work.Width - frame.Width));
        int maximumHeight = Math.Max(1, work.Height - frame.Height);
        // Leaves room for a vertical scrollbar so wrapped text stays visible if AutoScroll adds
        // one; at 96 DPI, with 48 pixels of padding and a 17-pixel scrollbar, 570 leaves 505.
        int contentWidth = Math.Max(1, width - root.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
        bodyLabel.MaximumSize = headingLabel.MaximumSize = new Size(contentWidth, 0);
        // Layout must run with the new label widths before the preferred height is measured.
        root.PerformLayout();
        Size preferred = root.GetPreferredSize(new Size(width, 0));
        ClientSize = new Size(width, Math.Min(preferred.Height, maximumHeight));
        // Math.Max keeps the clamp's upper bound at or past its lower one, so a window wider or
        // taller than the area is pinned to the area's left or top edge.
        Location = new Point(Math.Clamp(Left, work.Left, Math.Max(work.Left, work.Right - Width)),
            Math.Clamp(Top, work.Top, Math.Max(work.Top, work.Bottom - Height)));
    }

    private void ToggleDetails() {
        if (detailText is null || detailsToggle is null) return;
        detailsExpanded = !detailsExpanded;
        detailText.Visible = detailsExpanded;
        detailsToggle.Text = Localization.Get(detailsExpanded ? "DialogHideDetails" : "DialogDetails");
        FitToWorkingArea();
    }

    internal static bool Confirm(IWin32Window? owner, string title, string heading, string body) {
        using SetupDialog dialog = new(title, heading, body, true, null);
        // Esc, No or closing the window all return false.
        return dialog.ShowDialog(owner) == DialogResult.Yes;
    }
    internal static void Notice(IWin32Window? owner, string title, string heading, string body, string? details = null) {
        using SetupDialog dialog = new(title, heading, body, false, details);
        if (owner is null) {
            // Without an owner, CenterParent has nothing to center on, so the screen is used.
            dialog.StartPosition = FormStartPosition.CenterScreen;
            dialog.ShowDialog();
        } else
            dialog.ShowDialog(owner);
    }
    internal static void CopyableNotice(IWin32Window? owner, string title, string heading, string body, string line) {
        using SetupDialog dialog = new(title, heading, body, false, null, line);
        dialog.ShowDialog(owner);
    }
    protected override void Dispose(bool disposing) {
        base.Dispose(disposing);
        // The fonts are owned by the dialog and released only on explicit disposal.
        if (disposing) { headingFont.Dispose(); bodyFont.Dispose(); }
    }
}
