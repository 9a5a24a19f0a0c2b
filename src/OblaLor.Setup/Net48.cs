/*
 * The members of newer .NET that the setup's files use and that .NET Framework 4.8 and Mono
 * don't have, each doing what the newer member does.
 */
using System.Drawing.Text;
using System.Reflection;
using System.Runtime.InteropServices;

namespace OblaLor.Setup;

internal static class MathF
{
    public const float PI = (float)Math.PI;
    public static float Abs(float x) => Math.Abs(x);
    public static float Max(float x, float y) => Math.Max(x, y);
    public static float Min(float x, float y) => Math.Min(x, y);
    public static float Sqrt(float x) => (float)Math.Sqrt(x);
    public static float Exp(float x) => (float)Math.Exp(x);
    public static float Cos(float x) => (float)Math.Cos(x);
    public static float Sin(float x) => (float)Math.Sin(x);
    public static float Ceiling(float x) => (float)Math.Ceiling(x);
}

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class Net48
{
    extension(Array)
    {
        public static void Fill<T>(T[] array, T value)
        {
            for (var i = 0; i < array.Length; i++) array[i] = value;
        }
    }

    extension(System.Numerics.BitOperations)
    {
        public static int PopCount(uint value)
        {
            var count = 0;
            for (; value != 0; value &= value - 1) count++;
            return count;
        }
    }

    extension(SizeF)
    {
        public static SizeF operator *(SizeF size, float factor) => new(size.Width * factor, size.Height * factor);
    }

    extension(TimeSpan)
    {
        public static TimeSpan operator *(TimeSpan span, int factor) => TimeSpan.FromTicks(span.Ticks * factor);
    }

    extension(Environment)
    {
        /// <summary>This program's exe: under Mono the process is the mono binary, so it is the entry assembly's file.</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(Application)
    {
        /// <summary>The font of controls that set none: .NET Framework keeps it in Control, Mono in its theme.</summary>
        public static void SetDefaultFont(Font font)
        {
            const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic;
            if (typeof(Control).GetField("defaultFont", any | BindingFlags.Static) is { } field) { field.SetValue(null, font); return; }
            var theme = typeof(Control).Assembly.GetType("System.Windows.Forms.ThemeEngine")?.GetProperty("Current", any | BindingFlags.Static)?.GetValue(null);
            theme?.GetType().GetField("default_font", any | BindingFlags.Instance)?.SetValue(theme, font);
        }
    }

    /// <summary>The control's DPI, where the runtime has <c>Control.DeviceDpi</c> (Mono's WinForms doesn't, and works at 96).</summary>
    public static int Dpi(Control control) => DeviceDpi(control);

    private static readonly Func<Control, int> DeviceDpi =
        typeof(Control).GetProperty("DeviceDpi")?.GetGetMethod() is { } getter
            ? (Func<Control, int>)Delegate.CreateDelegate(typeof(Func<Control, int>), getter)
            : _ => 96;

    /// <summary>
    /// Under Mono, libgdiplus doesn't tell Pango about a font added to a private collection, so the
    /// new family has no metrics until its font map is told the collection's fonts changed.
    /// </summary>
    public static void FontsAdded(PrivateFontCollection collection)
    {
        if (Type.GetType("Mono.Runtime") is null) return;
        var native = (IntPtr)typeof(FontCollection).GetField("_nativeFontCollection", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(collection);
        // libgdiplus's GpFontCollection: its font set, its fontconfig and then its Pango font map.
        pango_fc_font_map_config_changed(Marshal.ReadIntPtr(native, 2 * IntPtr.Size));
    }

    [DllImport("libpangoft2-1.0.so.0")]
    private static extern void pango_fc_font_map_config_changed(IntPtr map);
}
