/*
 * Shows a fixed-size, always-on-top dialog with a spinning arc above a status label. A timer
 * advances the arc angle and triggers repaints that OnPaint draws, UpdateStatus changes the title
 * and label from any thread, and closing stops the timer.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Outils_Excel___Zalteno.WPF_UserForms
{
public class LoadingForm : Form
{
    private Label labelStatus;
    private Timer animationTimer;
    private int angle = 0;

    public LoadingForm()
    {
        InitializeComponents();
    }

    private void InitializeComponents()
    {
        this.StartPosition = FormStartPosition.CenterScreen;
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.ControlBox = false;
        this.TopMost = true;
        this.Text = "";
        this.Width = 420;
        this.Height = 180;
        this.BackColor = Color.White;
        // Double buffering avoids flicker from the repaint on every timer tick.
        this.DoubleBuffered = true;

        labelStatus = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 50,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 10f, FontStyle.Regular),
            Text = "OCR en cours de vos documents..."
        };
        this.Controls.Add(labelStatus);

        animationTimer = new Timer();
        animationTimer.Interval = 50;
        animationTimer.Tick += (s, e) =>
        {
            // At 10 degrees per 50 ms tick, one full turn takes 36 ticks (1.8 s), and the modulo
            // keeps angle between 0 and 350.
            angle = (angle + 10) % 360;
            this.Invalidate(); // Redraw the form
        };
        animationTimer.Start();
    }

    public void UpdateStatus(string title, string message)
    {
        // From another thread, both updates are marshalled to the UI thread, and each Invoke
        // blocks until it runs.
        if (this.IsHandleCreated && this.InvokeRequired)
        {
            this.Invoke(new Action(() => this.Text = title)); // Update Title
            this.Invoke(new Action(() => labelStatus.Text = message)); // Update Text
        }
        else
        {
            this.Text = title;
            labelStatus.Text = message;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        int diameter = 40;
        int x = (ClientSize.Width - diameter) / 2;
        // The arc is raised 20 px so it stays clear of the 50 px label docked at the bottom.
        int y = (ClientSize.Height - diameter) / 2 - 20;

        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

        using (Pen pen = new Pen(Color.FromArgb(0, 38, 118), 5))
        {
            // The arc sweeps 270 degrees from angle, so the 90-degree gap rotates as angle
            // advances.
            e.Graphics.DrawArc(pen, x, y, diameter, diameter, angle, 270);
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        animationTimer?.Stop();
        base.OnFormClosing(e);
    }
}
}
