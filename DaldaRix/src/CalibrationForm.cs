/*
 * Lets the user frame one region per deck over a screenshot, storing each as fractions of the
 * image (left, top, width, height) so the frames do not depend on window size. Mouse down either
 * starts a new frame or picks an existing one to redraw. Mouse move stretches the selection inside
 * the drawn image, and mouse up converts it to fractions. PaintCanvas recomputes `display` on
 * every paint, and the mouse handlers use the value from the last paint. Saving completes only
 * with exactly `count` frames, and puts them in Result.
 */
namespace DaldaRix;

using DaldaRix.Core;

internal sealed class CalibrationForm : Form
{
    private readonly Bitmap snapshot;
    private readonly int count;
    private readonly Panel canvas = new() { Dock = DockStyle.Fill };
    private readonly Label instruction = new() { AutoSize = true, MaximumSize = new Size(900, 0) };
    private readonly Button save = new() { Text = "Enregistrer les zones", AutoSize = true };
    private readonly List<double[]> regions = [];
    /// <summary>
    /// A non-null `start` means a drag is in progress. `replacing` is the index of the frame being
    /// redrawn. `display` is the image rectangle in canvas pixels.
    /// </summary>
    private Point? start; private int? replacing; private Rectangle selection, display;
    internal SavedCalibration? Result { get; private set; }
    internal CalibrationForm(Bitmap image, int decks)
    {
        snapshot = image; count = decks;
        Text = "Calibrer les platines · VELRERIX CONNECT";
        Size = new Size(1050, 740); MinimumSize = new Size(650, 450); BackColor = Color.FromArgb(12, 14, 22);
        ForeColor = Color.White; Font = new Font("Segoe UI", 11);
        StartPosition = FormStartPosition.CenterParent;
        var tools = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12) };
        tools.Controls.Add(instruction);
        var presets = new Button { Text = "Positions de départ", AutoSize = true };
        // Presets replace every frame drawn so far.
        presets.Click += (_, _) => { regions.Clear(); regions.AddRange(CalibrationAudit.Presets(count)); UpdateHint(); canvas.Invalidate(); };
        tools.Controls.Add(presets);
        var reset = new Button { Text = "Recommencer", AutoSize = true };
        reset.Click += (_, _) => { regions.Clear(); UpdateHint(); canvas.Invalidate(); };
        tools.Controls.Add(reset); tools.Controls.Add(save);
        save.Click += (_, _) =>
        {
            // Repeats the Enabled rule from UpdateHint.
            if (regions.Count != count) return;
            // The stored ratio is width over height, so a 1920x1080 snapshot gives about 1.778.
            Result = new SavedCalibration(regions.ToArray(), (double)snapshot.Width / snapshot.Height);
            DialogResult = DialogResult.OK; Close();
        };
        Controls.Add(canvas); Controls.Add(tools);
        canvas.Paint += PaintCanvas;
        canvas.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || !display.Contains(e.Location)) return;
            var x = (double)(e.X - display.X) / display.Width;
            var y = (double)(e.Y - display.Y) / display.Height;
            // Hit-testing uses fractions, and FindIndex returns the first match, so the
            // lower-numbered deck wins where frames overlap.
            var hit = regions.FindIndex(r => x >= r[0] && x <= r[0] + r[2] && y >= r[1] && y <= r[1] + r[3]);
            replacing = hit < 0 ? null : hit;
            // Once every deck is framed, a click outside all frames starts no drag.
            if (replacing is null && regions.Count >= count) return;
            start = e.Location; selection = new Rectangle(e.X, e.Y, 0, 0); canvas.Capture = true;
        };
        canvas.MouseMove += (_, e) =>
        {
            if (start is null) return;
            // Clamping keeps the selection on the drawn image, so its fractions stay between 0 and
            // 1.
            int x = Math.Clamp(e.X, display.Left, display.Right), y = Math.Clamp(e.Y, display.Top, display.Bottom);
            selection = Rectangle.FromLTRB(Math.Min(start.Value.X, x), Math.Min(start.Value.Y, y), Math.Max(start.Value.X, x), Math.Max(start.Value.Y, y));
            canvas.Invalidate();
        };
        canvas.MouseUp += (_, _) =>
        {
            if (start is null) return;
            start = null; canvas.Capture = false;
            // Drags smaller than 30x20 canvas pixels are discarded, and `replacing` is still
            // cleared, so an existing frame keeps its old size.
            if (selection.Width >= 30 && selection.Height >= 20)
            {
                // With `display` at (100,50) sized 800x450 and the selection at (300,140) sized
                // 200x90, this gives [0.25, 0.2, 0.25, 0.2].
                var r = new[] { (double)(selection.X - display.X) / display.Width, (double)(selection.Y - display.Y) / display.Height,
                    (double)selection.Width / display.Width, (double)selection.Height / display.Height };
                if (replacing is int j) regions[j] = r; else regions.Add(r);
                UpdateHint();
            }
            replacing = null; canvas.Invalidate();
        };
        canvas.Resize += (_, _) => canvas.Invalidate();
        UpdateHint();
    }
    private void UpdateHint()
    {
        save.Enabled = regions.Count == count;
        instruction.Text = regions.Count < count
            ? $"Encadrez la platine {regions.Count + 1} : titre complet, artiste et compteur. Positions de départ à confirmer."
            : "Cadres à confirmer : cliquez dans un cadre puis redessinez-le pour l’ajuster. Enregistrez puis cliquez Tester les zones avant le suivi.";
    }
    private void PaintCanvas(object? sender, PaintEventArgs e)
    {
        // The smaller ratio fits the whole image without distortion. For 1920x1080 in a 1000x700
        // canvas, scale is about 0.5208, the image is drawn 1000x562, and the offset is (0,68).
        var scale = Math.Min((double)canvas.Width / snapshot.Width, (double)canvas.Height / snapshot.Height);
        display = new Rectangle((int)((canvas.Width - snapshot.Width * scale) / 2), (int)((canvas.Height - snapshot.Height * scale) / 2),
            (int)(snapshot.Width * scale), (int)(snapshot.Height * scale));
        e.Graphics.DrawImage(snapshot, display);
        using var pen = new Pen(Color.FromArgb(156, 99, 255), 3);
        for (var deck = 0; deck < regions.Count; deck++)
        {
            var r = regions[deck];
            var frame = new Rectangle((int)(display.X + r[0] * display.Width), (int)(display.Y + r[1] * display.Height), (int)(r[2] * display.Width), (int)(r[3] * display.Height));
            e.Graphics.DrawRectangle(pen, frame);
            e.Graphics.DrawString($"Platine {deck + 1}", Font, Brushes.White, frame.Location);
        }
        // The in-progress selection is already in canvas pixels, so it is drawn without
        // conversion.
        if (start is not null) e.Graphics.DrawRectangle(pen, selection);
    }
}
