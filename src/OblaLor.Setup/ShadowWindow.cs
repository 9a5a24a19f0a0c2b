/*
 * The soft shadow around the borderless setup window: a layered, click-through popup owned by the
 * window, painted with a blurred dark edge outside the window's rounded bounds and moved with it.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OblaLor.Setup;

internal sealed class ShadowWindow : NativeWindow
{
    private const float Spread = 14, Drop = 4;
    private readonly float _scale;
    private Bitmap? _image;
    private bool _shown;

    public ShadowWindow(nint owner, float scale)
    {
        _scale = scale;
        // A popup that is layered, lets clicks through, never activates and stays off the taskbar.
        CreateHandle(new CreateParams { ClassName = "STATIC", Caption = "", Parent = owner, Style = unchecked((int)0x80000000), ExStyle = 0x80000 | 0x20 | 0x8000000 | 0x80 });
    }

    public void Place(Rectangle bounds, bool visible, float radius)
    {
        if (!visible || bounds.Width <= 0 || bounds.Height <= 0)
        {
            if (_shown) ShowWindow(Handle, 0);
            _shown = false;
            return;
        }
        var margin = (int)Math.Ceiling(Spread * _scale);
        var area = Rectangle.Inflate(bounds, margin, margin);
        area.Offset(0, (int)Math.Round(Drop * _scale));
        if (_image?.Size != area.Size)
        {
            _image?.Dispose();
            _image = Paint(area.Size, margin, radius);
        }
        Show(area.Location);
        if (!_shown) ShowWindow(Handle, 4);
        _shown = true;
    }

    /// <summary>Mono's WinForms can destroy only its controls' windows: there the shadow's goes with its owner's.</summary>
    public override void DestroyHandle()
    {
        if (Type.GetType("Mono.Runtime") is null) base.DestroyHandle();
        else ReleaseHandle();
    }

    /// <summary>Rings of faint black that add up to a blur, with the window's own area left clear.</summary>
    private Bitmap Paint(Size size, int margin, float radius)
    {
        var image = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(image);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The shadow lies Drop below the window, whose own area stays clear.
        var shadow = new RectangleF(margin, margin, size.Width - 2 * margin, size.Height - 2 * margin);
        using (var inside = SetupForm.RoundedRect(new RectangleF(shadow.X, shadow.Y - Drop * _scale, shadow.Width, shadow.Height), radius))
            graphics.SetClip(inside, CombineMode.Exclude);
        using var ring = new SolidBrush(Color.FromArgb(5, Color.Black));
        for (var step = margin; step > 0; step--)
        {
            using var path = SetupForm.RoundedRect(RectangleF.Inflate(shadow, step, step), radius + step);
            graphics.FillPath(ring, path);
        }
        return image;
    }

    private void Show(Point at)
    {
        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        var bitmap = _image!.GetHbitmap(Color.FromArgb(0));
        var previous = SelectObject(memory, bitmap);
        try
        {
            var size = _image.Size;
            var source = Point.Empty;
            var blend = new Blend { Operation = 0, Flags = 0, Alpha = 255, Format = 1 };
            UpdateLayeredWindow(Handle, screen, ref at, ref size, memory, ref source, 0, ref blend, 2);
        }
        finally
        {
            SelectObject(memory, previous);
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct Blend
    {
        public byte Operation, Flags, Alpha, Format;
    }

    [DllImport("user32.dll")]
    private static extern bool UpdateLayeredWindow(IntPtr window, IntPtr screen, ref Point at, ref Size size, IntPtr source, ref Point from, int key, ref Blend blend, int flags);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr window, IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr value);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr dc);
}
