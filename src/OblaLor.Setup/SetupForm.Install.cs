/*
 * Part of the setup window, covering the drawing helpers, the text helpers and the install and
 * uninstall flow. The drawing helpers paint a soft shadow, a focus ring and SVG glyphs, and the
 * text helpers measure and draw text from the font's own tables. For the flow, ApplySnapshot loads
 * what is on the machine into the controls, CurrentRequest turns the controls into an
 * InstallRequest, and RefreshPlan retitles the page from it. Install and Uninstall then run the
 * work off the UI thread and switch pages by outcome. They share _running, _cancelRequested and
 * the _closing token with the rest of the form.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
using OblaLor.Setup.Core;
using Svg;
using static System.FormattableString;

namespace OblaLor.Setup;

internal sealed partial class SetupForm : Form
{
    /// <summary>
    /// The white fill covers the whole face area as well, so the face has to be painted after this.
    /// Only a band 1.5 × scale wide of FocusRing stays visible, from 0.5 × scale to 2 × scale
    /// outside the face.
    /// </summary>
    private static void DrawFocusRing(Graphics graphics, RectangleF face, float radius, float scale)
    {
        // A clear ring just outside the collar, with a slim gap so it reads as a
        // ring rather than a second outline glued to it.
        FillRounded(graphics, RectangleF.Inflate(face, 2 * scale, 2 * scale), radius + 2 * scale, FocusRing, null, 0);
        FillRounded(graphics, RectangleF.Inflate(face, 0.5f * scale, 0.5f * scale), radius + 0.5f * scale, Color.White, null, 0);
    }

    /// <summary>
    /// Signed distance from a pixel to a rounded rectangle spanning 0..width and 0..height, turned
    /// into antialiased coverage. For a 20 × 20 square with radius 4, the point (20, 10) gives dx =
    /// 4 and outside = 0, so coverage is 0.5. The point (10, 10) is deep inside and clamps to 1,
    /// and (20.5, 10) gives 0.
    /// </summary>
    private static float Coverage(float x, float y, float width, float height, float radius)
    {
        var dx = MathF.Abs(x - width / 2) - (width / 2 - radius);
        var dy = MathF.Abs(y - height / 2) - (height / 2 - radius);
        var outside = MathF.Sqrt(MathF.Max(dx, 0) * MathF.Max(dx, 0) + MathF.Max(dy, 0) * MathF.Max(dy, 0))
              + MathF.Min(MathF.Max(dx, dy), 0) - radius;
        // Coverage ramps linearly over one pixel centred on the edge, which gives the
        // antialiasing.
        return Math.Clamp(0.5f - outside, 0, 1);
    }

    /// <summary>
    /// Builds an alpha-only bitmap of a rounded square with one or more stacked shadows. The square
    /// is `side` wide and is inset by `margin` on every side, so callers draw the bitmap offset by
    /// -margin.
    /// </summary>
    private static (Bitmap image, int margin) ShadowBitmap(float side, float radius, params (float Drop, float Spread, float Strength)[] shadows)
    {
        // The margin has to hold the widest blur plus the largest vertical drop, or the shadow
        // would be clipped at the bitmap edge.
        var margin = (int)Math.Ceiling(shadows.Max(shadow => Border * shadow.Spread + Math.Abs(shadow.Drop)));
        var size = (int)Math.Ceiling(side) + 2 * margin;
        var alpha = new float[size * size];
        // alpha holds how much light gets through. Each shadow multiplies it like a stacked
        // translucent layer, so two full shadows of strength 0.3 leave 0.49 and end as opacity
        // 0.51, which is byte 130.
        Array.Fill(alpha, 1);
        foreach (var shadow in shadows)
        {
            var casting = new float[size * size];
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                    casting[y * size + x] = Coverage(x + 0.5f - margin, y + 0.5f - margin - shadow.Drop, side, side, radius);
            var blurred = GaussianBlur(casting, size, shadow.Spread / 2);
            for (var i = 0; i < alpha.Length; i++)
                alpha[i] *= 1 - shadow.Strength * blurred[i];
        }
        var pixels = new byte[size * size * 4];
        for (var i = 0; i < alpha.Length; i++)
            pixels[i * 4 + 3] = (byte)Math.Round((1 - alpha[i]) * 255);   // black, so the colour channels stay zero

        var image = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
        var data = image.LockBits(new Rectangle(0, 0, size, size), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        // Rows are copied one at a time because the bitmap's Stride can differ from size × 4.
        for (var row = 0; row < size; row++)
            Marshal.Copy(pixels, row * size * 4, data.Scan0 + row * data.Stride, size * 4);
        image.UnlockBits(data);
        return (image, margin);
    }

    /// <summary>
    /// A separable Gaussian blur over a square buffer, done horizontally and then vertically.
    /// Samples beyond the edge are skipped but the full weight total still divides, so the border
    /// fades as if the outside were zero. When sigma ≤ 0 the same array comes back unblurred.
    /// </summary>
    private static float[] GaussianBlur(float[] source, int size, float sigma)
    {
        if (sigma <= 0) return source;
        // The kernel reaches 3 sigma, so sigma 2 gives radius 6 and 13 weights.
        var radius = (int)Math.Ceiling(3 * sigma);
        var weight = new float[2 * radius + 1];
        for (var i = -radius; i <= radius; i++) weight[i + radius] = MathF.Exp(-(i * i) / (2 * sigma * sigma));
        var total = weight.Sum();
        var horizontal = new float[source.Length];
        var result = new float[source.Length];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var sum = 0f;
                for (var i = Math.Max(-radius, -x); i <= Math.Min(radius, size - 1 - x); i++) sum += weight[i + radius] * source[y * size + x + i];
                horizontal[y * size + x] = sum / total;
            }
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var sum = 0f;
                for (var i = Math.Max(-radius, -y); i <= Math.Min(radius, size - 1 - y); i++) sum += weight[i + radius] * horizontal[(y + i) * size + x];
                result[y * size + x] = sum / total;
            }
        return result;
    }

    // Text is measured from the font's own advances and kerning, and drawn in runs split at
    // kerning pairs, each placed where those metrics put it.
    private static StringFormat TypographicFormat()
    {
        var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        // The flags go on a copy. MeasureTrailingSpaces keeps trailing spaces in measurements, and
        // NoWrap keeps each drawn run on a single line.
        format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
        return format;
    }

    private static Graphics MeasuringGraphics()
    {
        // The caller owns the returned Graphics and has to dispose it.
        var graphics = Graphics.FromHwnd(IntPtr.Zero);   // all the margins are measured at the same DPI the page is drawn at
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        return graphics;
    }

    /// <summary>
    /// Sums advances plus the kerning of each adjacent pair in font units, then converts to pixels.
    /// For example, 10240 units at 12 pt, 96 dpi and 2048 units per em gives 10240 × 12 × 96 / 72 /
    /// 2048 = 80 px. Wrap relies on this, so it has to agree with what DrawLine places.
    /// </summary>
    private static float Measure(string text, Font font)
    {
        // The font's own advances and kerning, scaled to the screen's DPI.
        var tables = AppFonts.TablesFor(font.FontFamily);
        var units = 0f;
        for (var i = 0; i < text.Length; i++)
            units += tables.Advance(text[i]) + (i > 0 ? tables.Kern(text[i - 1], text[i]) : 0);
        return units * font.SizeInPoints * Measurer.DpiX / 72 / tables.UnitsPerEm;
    }

    /// <summary>
    /// Centres the font's ascent plus descent inside lineHeight, then draws the text in runs. A new
    /// run starts at every kerned pair, at the pen position the tables give. Within a run, glyphs
    /// follow DrawString's own spacing.
    /// </summary>
    private static void DrawLine(Graphics graphics, string text, Font font, Color color, float x, float lineTop, float lineHeight, int dpi)
    {
        var family = font.FontFamily;
        var lineSpace = font.SizeInPoints * dpi / 72 * (family.GetCellAscent(font.Style) + family.GetCellDescent(font.Style)) / family.GetEmHeight(font.Style);
        var top = lineTop + (lineHeight - lineSpace) / 2;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        using var brush = new SolidBrush(color);

        var fontTables = AppFonts.TablesFor(family);
        // Converts font units to pixels at the given dpi. This has to match Measurer.DpiX, which
        // Measure uses, or wrapped lines will not fit the width they were measured for.
        var unit = font.SizeInPoints * dpi / 72 / fontTables.UnitsPerEm;
        var pen = 0f;
        var segmentStart = 0;
        var segmentPen = 0f;
        for (var i = 0; i < text.Length; i++)
        {
            // The first character never has a kern, so the text is never split in front of it and
            // no empty run is drawn there.
            var kern = i > 0 ? fontTables.Kern(text[i - 1], text[i]) : 0;
            if (kern != 0)
            {
                // A kerning pair starts a new string at its kerned position.
                graphics.DrawString(text[segmentStart..i], font, brush, x + segmentPen * unit, top, Typographic);
                pen += kern;
                segmentStart = i;
                segmentPen = pen;
            }
            pen += fontTables.Advance(text[i]);
        }
        // The last run is always drawn. For an empty string this draws nothing visible.
        graphics.DrawString(text[segmentStart..], font, brush, x + segmentPen * unit, top, Typographic);
    }

    /// <summary>
    /// Greedy word wrap that keeps each '\n' as a hard break. A word wider than the width still
    /// goes on a line of its own, because a break happens only when the line already has text. An
    /// empty paragraph yields an empty line.
    /// </summary>
    private static List<string> Wrap(string text, Font font, float width)
    {
        var result = new List<string>();
        foreach (var paragraph in text.Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' '))
            {
                var joined = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && Measure(joined, font) > width)
                {
                    result.Add(line);
                    line = word;
                }
                else line = joined;
            }
            result.Add(line);
        }
        return result;
    }

    private static SvgDocument OpenSvg(string resource)
    {
        // A missing embedded resource throws instead of returning null, and the message names the
        // resource.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
                           ?? throw new InvalidOperationException(resource + " is missing from the setup program.");
        return SvgDocument.Open<SvgDocument>(stream);
    }

    private static Icon OpenIcon(string resource)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
                           ?? throw new InvalidOperationException(resource + " is missing from the setup program.");
        return new Icon(stream);
    }

    /// <summary>
    /// Overrides the document's viewBox and pixel size, so just that region of the SVG is scaled to
    /// width × height.
    /// </summary>
    private static Bitmap RenderSvg(string resource, RectangleF viewBox, int width, int height)
    {
        var document = OpenSvg(resource);
        document.ViewBox = new SvgViewBox(viewBox.X, viewBox.Y, viewBox.Width, viewBox.Height);
        document.Width = new SvgUnit(SvgUnitType.Pixel, width);
        document.Height = new SvgUnit(SvgUnitType.Pixel, height);
        return document.Draw(width, height);
    }

    private static Bitmap RenderGlyph(string path, PointF offset, string fill, int pixels, int frame = 20)
    {
        // Invariant formatting keeps decimal points in the offset and frame. Under a comma-decimal
        // culture, 1.5 would otherwise print as "1,5" and break the SVG.
        var svg = Invariant($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{frame}\" height=\"{frame}\" viewBox=\"0 0 {frame} {frame}\"><path transform=\"translate({offset.X} {offset.Y})\" fill=\"{fill}\" fill-rule=\"evenodd\" d=\"{path}\"/></svg>");
        return SvgDocument.FromSvg<SvgDocument>(svg).Draw(pixels, pixels);
    }

    private static bool AnimationsOn()
    {
        // Starts as true, so if the call leaves the value unset, animations count as on.
        var enabled = true;
        SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, ref enabled, 0);
        return enabled;
    }

    private void BuildProgress()
    {
        // Close raises the normal close path, so the form's closing handling still runs.
        _close.Click += (_, _) => Close();
        Controls.Add(_status);
        Controls.Add(_step);
        Controls.AddRange(_lines);
        Controls.Add(_ring);
        Controls.Add(_log);
        Controls.Add(_close);
    }

    private void ApplySnapshot()
    {
        // Every app starts ticked. An app's channel list shows its earlier channel only when that
        // differs from the updater channel, and otherwise shows its first entry.
        _snapshot = _load();
        _updater.SelectedItem = _snapshot.UpdaterChannel;
        foreach (var choice in Catalog.Apps)
        {
            _chosen[choice.App].Checked = true;
            // a channel chosen earlier for an app is offered again
            if (_snapshot.AppChannels.TryGetValue(choice.App, out var channel) && channel != _snapshot.UpdaterChannel)
                _apps[choice.App].SelectedItem = channel;
            else
                _apps[choice.App].SelectedIndex = 0;
        }
        RefreshPlan();
    }

    private InstallRequest CurrentRequest()
    {
        // The first entry of an app's list maps to an empty string, which is what the request gets
        // when the app follows the updater channel.
        var apps = _apps.ToDictionary(pair => pair.Key, pair => pair.Value.SelectedIndex > 0 ? pair.Value.SelectedItem as string ?? "" : "");
        // Collects the apps whose box is cleared, not the ticked ones.
        var off = _chosen.Where(pair => !pair.Value.Checked).Select(pair => pair.Key).ToArray();
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Falls back to "stable" when no updater channel is selected. The Base values carry the
        // loaded snapshot so the plan can compare against it.
        return new InstallRequest(_updater.SelectedItem ?? "stable", apps, Product.UpdaterDirectory, local, Catalog.MachineArch(),
            off, Installed: _snapshot?.Installed, Bundle: _snapshot?.Bundle, SavedUpdaterChannel: _snapshot?.UpdaterChannel,
            SavedAppChannels: _snapshot?.AppChannels, InsideInstaller: _insideMsi);
    }

    private void RefreshPlan()
    {
        // Does nothing until the snapshot is loaded and every app's checkbox exists, and never on
        // the uninstall page.
        if (_snapshot == null || _chosen.Count != Catalog.Apps.Length || _mode == SetupMode.Uninstall) return;
        var request = CurrentRequest();
        var settled = NothingToDo(request);

        if (_mode == SetupMode.Modify)
        {
            _heading.Text = "Repair OblaLor";
            _subtitle.Text = "Reinstalls OblaLor, the Office add-ins and Doc Sync over what’s there.";
            _install.Text = _showChannels ? "Apply changes" : "Repair";
            // In repair mode with the channels shown, "Apply changes" is disabled until something
            // differs from what is installed.
            _install.Enabled = !_showChannels || !settled;
            _repair.Visible = _showChannels && _page == Page.Picker;   // only where the choices are showing
            _details.Visible = _page == Page.Picker;
            _channelHeading.Visible = _showChannels && _page == Page.Picker;
            _channelNote.Visible = _showChannels && _page == Page.Picker;
            _install.Invalidate();
            PerformLayout();
            return;
        }

        // The "already installed" wording appears only when nothing is left to do and at least one
        // app is on the machine. A settled plan with nothing installed keeps the normal heading
        // and still offers Close.
        var installed = settled && _snapshot.Installed.Count > 0;
        _heading.Text = installed ? "OblaLor is already installed" : Heading;
        _subtitle.Text = installed ? "You’re all set. OblaLor will update automatically and keep your matters in sync." : Subtitle;
        _install.Text = settled ? "Close" : "Install";
        _install.Enabled = true;
        // The button text changed, so it is repainted and the page is laid out again to fit the
        // new text.
        _install.Invalidate();
        PerformLayout();
    }

    private bool NothingToDo(InstallRequest request)
    {
        // Nothing is left to do only when every app stays as it is, no download is needed
        // and the Office add-ins don't need restoring.
        return Catalog.Apps.All(app => InstallPlan.Decide(request, app) == AppAction.None)
               && (_remote == null || !_remote.HasWork(request))
               && !InstallPlan.AddInsNeedRestore(request, Host());
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        var wasTopMost = TopMost;
        // Briefly making the window topmost brings it in front of other windows, and then the
        // previous setting is restored.
        TopMost = true; Activate(); TopMost = wasTopMost;
        PlaceShadow();
        // The animated border runs only when the system has client-area animations turned on.
        if (AnimationsOn())
        {
            _borderTimer.Tick += (_, _) => InvalidateBorder();
            _borderClock.Start();
            _borderTimer.Start();
        }
        // The lock is claimed only in Modify or Uninstall mode, because the condition stops before
        // the call otherwise. A failed claim shows the blocker for another setup already running.
        if (_page == Page.Checking)
            RunChecks();
        else if (_mode is SetupMode.Modify or SetupMode.Uninstall && !_preflight.ClaimSetupLock())
            ShowBlocker(new CheckResult(Blocker.Busy, 0, 0));
    }

    // Only the four bands along the edges are repainted on each tick, not the whole window.
    private void InvalidateBorder()
    {
        // Each band is Px(8) + 1 pixels. The top and bottom bands span the full width, and the
        // side bands fit between them, so the corners are not invalidated twice.
        var band = Px(8) + 1;
        var area = ClientSize;
        Invalidate(new Rectangle(0, 0, area.Width, band));
        Invalidate(new Rectangle(0, area.Height - band, area.Width, band));
        Invalidate(new Rectangle(0, band, band, area.Height - 2 * band));
        Invalidate(new Rectangle(area.Width - band, band, band, area.Height - 2 * band));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _borderTimer.Dispose();
            _revealTimer.Dispose();
            // The shadow window's handle is destroyed explicitly, along with the timers and the
            // closing token source.
            _shadow?.DestroyHandle();
            _closing.Dispose();
        }
        base.Dispose(disposing);
    }

    private async Task Install()
    {
        // After a failed run the snapshot is reloaded, so the next plan starts from what is on the
        // machine now.
        if (_page == Page.Failed) _snapshot = _load();   // next go might clear whatever stopped it the time before
        var request = CurrentRequest() with { Repair = _repairing };
        var logFile = Path.Combine(Product.UpdaterDirectory, "logs", "setup.log");

        // With nothing to do, setup hides the entries and closes. Result stays unset when the
        // manifest's architecture differs from the machine's.
        if (NothingToDo(request))
        {
            _logFile = logFile;
            InstallPlan.HideVelopackEntries(request, Host());
            if (_snapshot?.Manifest?.Arch is { } wanted && wanted != Catalog.MachineArch()) Log("This installer is the wrong architecture, so it won't stay on this computer");
            else Result = 0;
            Close(); return;
        }

        // True only when the Off list has as many entries as there are apps. That run uses the
        // planned progress lines instead of the installing page.
        var removeEverything = request.Off?.Count == Catalog.Apps.Length;
        if (removeEverything) ShowProgress(logFile, InstallPlan.ProgressLines(request));
        else ShowInstalling(logFile);

        _running = true;
        try
        {
            // Downloads and the MSI install happen before _run, and they are skipped when
            // everything is being removed.
            if (_remote != null && !removeEverything) await PrepareRemote(_remote, request);
            await Task.Run(() => _run(request, Host()));
            _running = false;

            // Removing everything also removes the product itself, so that comes last. When running
            // inside an MSI it is left to happen on exit instead.
            if (removeEverything)
            {
                if (_insideMsi) RemoveProductOnExit = true;
                else await Task.Run(() => Host().RemoveProduct());
                Result = 0;
                ShowResult("OblaLor for Windows was removed", "Each selected app was removed.");
                return;
            }

            await FinishRemote(undone: false);
            ShowInstalled();
        }
        catch (InstallFailedException ex) when (ex.Leftovers.Count > 0)
        {
            _running = false;
            await FinishRemote(undone: false);
            ShowRollbackIncomplete();
        }
        catch (InstallFailedException ex) when (ex.Cancelled)
        {
            _running = false;
            await FinishRemote(undone: true);
            Close();
        }
        catch (InstallFailedException)
        {
            _running = false;
            await FinishRemote(undone: true);
            ShowInstallFailure();
        }
        catch (DownloadException failure)
        {
            _running = false;
            Log(failure.Message);
            await FinishRemote(undone: true);
            ShowDownloadFailure(failure);
        }
        catch (OperationCanceledException)
        {
            _running = false;
            Log("Setup was cancelled");
            await FinishRemote(undone: true);
            Close();
        }
        catch (Exception ex)
        {
            _running = false;
            Log(ex.Message);
            await FinishRemote(undone: true);
            if (removeEverything) ShowResult("Couldn't finish", "The details are below.", failed: true);
            else ShowInstallFailure();
        }
    }

    private async Task PrepareRemote(RemoteSetup remote, InstallRequest request)
    {
        // Linked to _closing, so closing the form also cancels the download. _downloadCancel
        // exposes it to the rest of the form and is cleared in finally.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        _downloadCancel = cancel;
        try
        {
            if (!remote.HasWork(request)) return;
            _statusLine.Reset("Getting ready…");
            var packages = await remote.Resolve(remote.Wanted(request), cancel.Token);
            // Downloads fill the first half of the bar, and the MSI install and placement fill the
            // second half.
            _bar.Span(0, 0.5f);

            // Progress for the same file is passed on at most every 100 ms.
            var shown = Stopwatch.StartNew();
            RemoteFile? showing = null;
            await Task.Run(() => remote.Download(packages, Log, (file, done, total) =>
            {
                // Runs on the worker thread. A new file or a finished file always gets through, so
                // an update 30 ms after the last one for the same unfinished file is dropped.
                if (file == showing && done < total && shown.ElapsedMilliseconds < 100) return;
                showing = file; shown.Restart();
                if (IsDisposed || !IsHandleCreated) return;
                // BeginInvoke moves the update onto the UI thread and is skipped once the form is
                // gone.
                BeginInvoke(() => ShowDownloadProgress(file, done, total));
            }, cancel.Token));

            // A cancel that arrives after the download has completed still stops here, before
            // anything is installed.
            if (_cancelRequested) throw new OperationCanceledException();

            _bar.Span(0.5f, 1f);
            _statusLine.Show("Setting up OblaLor…");
            // Cancel is disabled while the MSI runs and comes back only if no cancel was requested
            // meanwhile.
            _cancel.Enabled = false;
            await Task.Run(() =>
            {
                remote.InstallMsi(request, Log);
                remote.Place(request.Arch, Log);
            });
            _cancel.Enabled = !_cancelRequested;
        }
        finally
        {
            _downloadCancel = null;
        }
    }

    private void ShowDownloadProgress(RemoteFile file, long done, long total)
    {
        // Progress can still arrive after the page has moved on.
        if (_page != Page.Installing) return;
        // Progress is scaled to thousandths, so 5 MB of 20 MB sets 250 of 1000. Math.Max keeps a
        // zero total from dividing by zero.
        _bar.SetSteps((int)(1000L * done / Math.Max(total, 1)), 1000);
        _statusLine.Show($"Downloading {file.Wanted.Display}…");
    }

    // Rolls the remote setup back when undone, and otherwise clears the downloaded payloads.
    private async Task FinishRemote(bool undone)
    {
        // Copied into a local so the background lambda sees the same instance.
        var remote = _remote;
        if (remote == null) return;
        try { await Task.Run(() => { if (undone) remote.Undo(Log); else remote.ClearPayloads(Log); }); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or COMException)
        {
            Log("Couldn't tidy up after the install: " + ex.Message);
        }
    }

    // -------------------------------------------------------------------- uninstall ---

    private async Task Uninstall()
    {
        // The log goes to the temp folder.
        ShowUninstalling(Path.Combine(Path.GetTempPath(), "OblaLor-uninstall.log"));
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _running = true;
        try
        {
            var installed = Product.Installed();
            // The run object is kept across retries, so Try again carries on from the first step
            // that isn't done. Blocking apps are looked up only on a fresh start.
            _uninstall ??= new UninstallRun(Product.UpdaterDirectory, local, installed);
            if (_blocking.Count == 0 && !_uninstall.Started) _blocking = RunningApps.Blocking(installed.Keys);
            if (_uninstall.Started) Log("Carrying on from " + _uninstall.Steps.First(step => step.State != StepState.Done).Display);

            if (_blocking.Count > 0)
            {
                var apps = RunningApps.Programs(_blocking);
                Log("Quitting " + RunningApps.Sentence(apps));
                var blocking = _blocking;
                // Gives the blocking programs 30 seconds to quit. Any that remain are kept in
                // _blocking, so the retry button offers to quit them again.
                await Task.Run(() => RunningApps.Quit(blocking, TimeSpan.FromSeconds(30)));
                var still = RunningApps.Blocking(blocking);
                if (still.Count > 0)
                {
                    _blocking = still; _running = false;
                    Log(RunningApps.Sentence(RunningApps.Programs(still)) + " didn't quit");
                    ShowUninstallFailure();
                    return;
                }
                _blocking = [];
            }

            // A cancel requested while apps were quitting stops before any step runs.
            if (_cancelRequested) throw new OperationCanceledException();

            var run = _uninstall;
            await Task.Run(() => run.Run(Host(), removeProduct: true));
            _running = false;
            // An unfinished run without an exception falls through to the failure page below.
            if (run.Finished) { ShowUninstalled(); return; }
        }
        catch (OperationCanceledException)
        {
            _running = false;
            Log("Uninstall was cancelled");
            Close();
            return;
        }
        catch (Exception ex)
        {
            _running = false;
            Log(ex.Message);
        }
        ShowUninstallFailure();
    }

    private void ShowUninstallFailure()
    {
        // Only failed steps count. Apps belonging to those steps are checked again for running
        // processes.
        var stuck = _uninstall?.Steps.Where(step => step.State == StepState.Failed).ToList() ?? [];
        if (stuck.Count > 0) _blocking = RunningApps.Blocking(stuck.Where(step => step.App != null).Select(step => step.App!.App));
        var names = stuck.Count == 0 ? "OblaLor" : RunningApps.Sentence(stuck.Select(step => step.Display).ToList());
        var message = RunningApps.BlockedMessage(names, _blocking);
        if (_blocking.Count == 0)
        {
            // When nothing is running, the first problem recorded on a failed step becomes the
            // message.
            var reason = stuck.SelectMany(step => step.Problems).FirstOrDefault();
            if (reason != null) message = $"{names} couldn't be removed: {reason}. Try again to carry on from there.";
        }
        ShowResult("OblaLor couldn’t be uninstalled", message, failed: true);
        _close.Visible = false;
        _cancel.Text = "Close";
        // The retry button's wording depends on whether programs still have to be quitted.
        _install.Text = _blocking.Count > 0 ? "Quit and retry" : "Try again";
        _cancel.Visible = true; _install.Visible = true; PerformLayout();   // the layout that hid them runs when a page changes, and this isn't one
        _install.Focus();
    }

    // --------------------------------------------------------------------- pages ---

    private void ShowProgress(string logFile, IReadOnlyList<InstallPlan.ProgressLine>? lines = null)
    {
        _logFile = logFile;
        HideScreens();
        _page = Page.Progress;
        // Labels beyond the planned lines are hidden. The single step label shows only when there
        // is no plan.
        _planned = lines?.ToArray() ?? [];
        for (var i = 0; i < _lines.Length; i++)
        {
            _lines[i].Text = "";
            _lines[i].Visible = i < _planned.Length;
        }
        _status.Visible = true;
        _step.Visible = _planned.Length == 0;
        ShowLines(0);
        // The ring's total is at least 1, so an empty plan does not divide by zero.
        _ring.SetProgress(0, Math.Max(_planned.Length, 1));
        _ring.Visible = true; _log.Visible = false;
        _close.Visible = false;
        PerformLayout();
    }
}
