using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

// Lightweight "still working" window, so a slow launch reads as alive
// rather than frozen. It has one accent bar that creeps toward each stage
// boundary as the work completes and eases toward the next. The application
// icon sits at top left, with the current step beside it.
internal sealed class Splash : Form
{
    private static readonly Color Back = Color.FromArgb(24, 24, 27);
    private static readonly Color Accent = Color.FromArgb(158, 0, 93);
    private static readonly Color Track = Color.FromArgb(50, 50, 56);
    private static readonly Color Muted = Color.FromArgb(161, 161, 170);

    // Fixed layout.
    private static readonly Rectangle TrackRect = new Rectangle(16, 80, 328, 4);
    private static readonly Rectangle TextRect = new Rectangle(60, 16, 284, 52);

    private float shown;
    private float target;
    private float cap = 12f;
    private int drawnWidth = -1;
    private string status = "Preparing your setup...";
    private Icon logo;
    private readonly Timer ticker = new Timer();

    public Splash()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(360, 100);
        ShowInTaskbar = true;
        TopMost = false;
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        Location = new Point(wa.Right - Width - 16, wa.Bottom - Height - 16);

        BackColor = Back;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        DoubleBuffered = true;
        Text = "TallyPlug";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        // If extraction fails, the icon is simply not drawn.
        if (Icon != null) logo = Icon;

        ticker.Interval = 250;
        ticker.Tick += delegate { Advance(); };
        ticker.Start();
    }

    protected override CreateParams CreateParams
    {
        // 0x02000000 is WS_EX_COMPOSITED, which paints the window bottom-up off-screen and keeps
        // repeated bar redraws from flickering.
        get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x02000000; return cp; }
    }

    protected override void WndProc(ref Message m)
    {
        // 0x84 is WM_NCHITTEST; answering 2 (HTCAPTION) makes the whole borderless window
        // draggable as if it were a title bar.
        if (m.Msg == 0x84) { m.Result = (IntPtr)2; return; }
        base.WndProc(ref m);
    }

    // Bar motion: while no real progress information has arrived, the fill
    // creeps toward a trickle ceiling so the screen never freezes; once
    // progress is reported the ceiling lifts and the target leads.
    private void Advance()
    {
        // Target closes 4% of its gap to the ceiling per tick, so it approaches the ceiling but
        // never reaches it. From 0 with a ceiling of 12, the first tick gives 0.48.
        if (target < cap) target += (cap - target) * 0.04f;
        // Holding below 100 keeps a full bar from appearing before the window closes.
        if (target > 99f) target = 99f;
        // Shown eases 40% of the way to target and never moves backward. From 0.48 it gains 0.192
        // on the first tick.
        if (target > shown) shown += (target - shown) * 0.4f;
        // At 0.192% of 328 px the width truncates to 0, so nothing is repainted until a whole
        // pixel changes.
        int width = (int)(TrackRect.Width * shown / 100f);
        if (width != drawnWidth) { drawnWidth = width; Invalidate(TrackRect); }
    }

    public void SetStatus(string text, int pct)
    {
        // A negative percentage updates only the text and leaves the bar alone.
        if (pct >= 0)
        {
            // Reported progress can raise the bar but never lower it. Raising the ceiling too
            // keeps the creep from stalling below a reported value.
            if (pct > target) target = pct;
            if (pct > cap) cap = pct;
        }
        if (text != status) { status = text; Invalidate(TextRect); }
    }

    // A stage boundary: the bar coasts to its floor percentage, and its
    // ceiling lifts so the (unknown) remainder of the stage gets movement.
    public void SetStage(int floor, int ceiling)
    {
        if (floor > target) target = floor;
        cap = Math.Max(cap, ceiling);
        // The ceiling must never sit below target, or the trickle step would have nothing to move
        // toward.
        if (cap < target) cap = target;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(Back);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        using (Pen border = new Pen(Color.FromArgb(63, 63, 70)))
            g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);

        if (logo != null) g.DrawIcon(logo, new Rectangle(16, 18, 32, 32));

        using (Font f = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point))
        using (Brush brush = new SolidBrush(Muted))
            g.DrawString(status, f, brush, new RectangleF(TextRect.X, TextRect.Y, TextRect.Width, TextRect.Height));

        using (Brush trackBrush = new SolidBrush(Track)) g.FillRectangle(trackBrush, TrackRect);
        int width = (int)(TrackRect.Width * shown / 100f);
        if (width > 0)
            using (Brush barBrush = new SolidBrush(Accent))
                g.FillRectangle(barBrush, TrackRect.X, TrackRect.Y, width, TrackRect.Height);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) ticker.Dispose();
        base.Dispose(disposing);
    }
}
