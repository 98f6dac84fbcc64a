/*
 * Sizes the resizable main window in device pixels from a 96-DPI logical size, keeps it inside the
 * screen's work area, and stores the logical size per user in the registry as a two-string
 * multi-string value. Read returns the stored size or null. Choose scales that size, or the
 * default, to the current DPI and clamps it. ToLogical converts a measured size back before Save.
 * The DPI helpers let the same code run where the Forms runtime lacks per-monitor DPI members,
 * falling back to 96-DPI behavior.
 */
using Microsoft.Win32;
using System.Runtime.CompilerServices;

namespace GarvaDex;

/// <summary>The complete session size of the user-resizable main window.</summary>
internal static class MainWindowSize {
    private const string ProductKey = "Software\\DORBELIA\\GRAPHINGS STD";
    private const string SizeValue = "MainWindowSize96Dpi";

    internal static readonly Size DefaultSize = new(1180, 620);

    /// <summary>
    /// Insets each side by 12 logical pixels, but never by more than half the dimension less one,
    /// so a tiny area keeps a positive size: at 144 DPI the margin is 18, turning 1920x1040 into
    /// 1884x1004, while a 20-pixel-wide area shrinks only by 9 per side, to 2.
    /// </summary>
    internal static Rectangle AvailableArea(Rectangle workingArea, int dpi) {
        int margin = Scale(12, dpi);
        return Rectangle.Inflate(workingArea, -Math.Min(margin, (workingArea.Width - 1) / 2),
            -Math.Min(margin, (workingArea.Height - 1) / 2));
    }

    /// <summary>The smaller of the 900x480 DPI default and the work area never exceeds that area.</summary>
    internal static Size MinimumSize(Size available, int dpi) => new(
        Math.Min(available.Width, Scale(900, dpi)),
        Math.Min(available.Height, Scale(480, dpi)));

    /// <summary>
    /// Preferred is read as 96-DPI units and scaled, and the clamp cannot throw because MinimumSize
    /// never exceeds available. At 120 DPI with no preference, 1180x620 becomes 1475x775, and a
    /// 1400x900 area with a 1125x600 minimum yields 1400x775.
    /// </summary>
    internal static Size Choose(Size available, int dpi, Size? preferred) {
        Size minimum = MinimumSize(available, dpi),
            size = preferred is { } value ? new(Scale(value.Width, dpi), Scale(value.Height, dpi))
                : new(Scale(DefaultSize.Width, dpi), Scale(DefaultSize.Height, dpi));
        return new(Math.Clamp(size.Width, minimum.Width, available.Width),
            Math.Clamp(size.Height, minimum.Height, available.Height));
    }

    /// <summary>
    /// Inverts Scale with rounding, so 1475 at 120 DPI gives back 1180; a round trip can drift by a
    /// pixel.
    /// </summary>
    internal static Size ToLogical(Size pixels, int dpi) => new(
        (int)Math.Round(pixels.Width * 96.0 / dpi), (int)Math.Round(pixels.Height * 96.0 / dpi));

    private static int Scale(int value, int dpi) => (int)Math.Round(value * (dpi / 96.0));

    /// <summary>
    /// The control's DPI. Mono's Windows Forms lacks Control.DeviceDpi, so there it is 96.
    /// </summary>
    internal static int DeviceDpi(Control control) {
        try { return RuntimeDeviceDpi(control); }
        catch (Exception ex) when (ex is MissingMethodException or TypeLoadException) { return 96; }
    }

    /// <summary>Control.LogicalToDeviceUnits, or the value unchanged at Mono's 96 DPI.</summary>
    internal static int LogicalToDeviceUnits(Control control, int value) {
        try { return RuntimeLogicalToDeviceUnits(control, value); }
        catch (Exception ex) when (ex is MissingMethodException or TypeLoadException) { return value; }
    }

    /// <summary>Subscribes Form.DpiChanged; where the runtime lacks it, nothing is subscribed.</summary>
    internal static void SubscribeDpiChanged(Form form, Action handler) {
        try { RuntimeSubscribeDpiChanged(form, handler); }
        catch (Exception ex) when (ex is MissingMethodException or TypeLoadException) { }
    }

    // Each runtime member is named only in its own non-inlined method, which fails as it is
    // compiled where the member is missing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RuntimeDeviceDpi(Control control) => control.DeviceDpi;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RuntimeLogicalToDeviceUnits(Control control, int value) => control.LogicalToDeviceUnits(value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RuntimeSubscribeDpiChanged(Form form, Action handler) => form.DpiChanged += (_, _) => handler();

    internal static Size? Read() {
        try {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(ProductKey);
            // Anything but exactly two integers in 1..20000 counts as no stored size, including a
            // missing key or value.
            if (key?.GetValue(SizeValue) is not string[] { Length: 2 } values
                || !int.TryParse(values[0], out int width) || width <= 0 || width > 20000
                || !int.TryParse(values[1], out int height) || height <= 0 || height > 20000)
                return null;
            return new(width, height);
        }
        catch (Exception ex) when (ex is IOException or System.Security.SecurityException or UnauthorizedAccessException) {
            return null;
        }
    }

    internal static void Save(Size size) {
        try {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(ProductKey);
            key.SetValue(SizeValue, new[] { size.Width.ToString(), size.Height.ToString() }, RegistryValueKind.MultiString);
        }
        catch (Exception ex) when (ex is IOException or System.Security.SecurityException or UnauthorizedAccessException) {
        }
    }
}
