/*
 * Plots a rolling series of latency samples in milliseconds, where negative samples are timeouts.
 * AddSample and Clear change the list and invalidate the panel, and OnPaint redraws everything
 * from that list: a scaled grid, a dashed line at Config.LatencyFair, orange segments for answered
 * samples, and full-height red bars for timeouts, which also break the orange line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ACT
{
    internal class LatencyGraph : Panel
    {
        private readonly List<double> _samples = new List<double>();

        public LatencyGraph()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
        }

        public void Clear()
        {
            _samples.Clear();
            Invalidate();
        }

        public void AddSample(double ms)
        {
            _samples.Add(ms);
            // Once there are more than 900 samples the oldest is dropped, so the graph scrolls.
            if (_samples.Count > 900)
                _samples.RemoveAt(0);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The margins leave room for axis labels on the left and the caption below. A panel
            // too small for the plot draws nothing.
            Rectangle area = new Rectangle(44, 8, Width - 56, Height - 26);
            if (area.Width < 20 || area.Height < 20)
                return;

            List<double> ok = _samples.Where(s => s >= 0).ToList();
            // The scale runs 15% above the worst answered sample and is never below 200 ms. For
            // example, a worst sample of 400 ms gives a top of 460 ms.
            double top = Math.Max(200, ok.Count > 0 ? ok.Max() * 1.15 : 200);

            using (Pen grid = new Pen(Color.FromArgb(230, 230, 230)))
            using (Font f = new Font("Segoe UI", 7.5f))
            using (SolidBrush txt = new SolidBrush(Color.Gray))
            {
                // Grid spacing is 50 ms up to a 300 ms top, 100 ms up to 600 ms, and 200 ms above
                // that. For example, a 460 ms top gives lines every 100 ms from 0 to 400.
                for (int ms = 0; ms <= top; ms += top > 600 ? 200 : (top > 300 ? 100 : 50))
                {
                    float y = area.Bottom - (float)(ms / top * area.Height);
                    g.DrawLine(grid, area.Left, y, area.Right, y);
                    g.DrawString(ms + " ms", f, txt, 2, y - 7);
                }
                // slow line
                using (Pen slow = new Pen(Color.FromArgb(200, 220, 60, 60)) { DashStyle = DashStyle.Dash })
                {
                    float y = area.Bottom - (float)(Config.LatencyFair / top * area.Height);
                    g.DrawLine(slow, area.Left, y, area.Right, y);
                }
                g.DrawString("Live latency to the data center (red dashed line = slow; red bars = timeouts)",
                             f, txt, area.Left, area.Bottom + 4);
            }

            if (_samples.Count < 2)
                return;

            // The spacing assumes at least 60 intervals. A short series therefore grows from the
            // left instead of stretching across the whole width.
            float step = (float)area.Width / Math.Max(60, _samples.Count - 1);
            using (Pen bad = new Pen(Color.FromArgb(220, 60, 60), Math.Max(1.5f, step)))
            {
                List<PointF> pts = new List<PointF>();
                for (int i = 0; i < _samples.Count; i++)
                {
                    float x = area.Left + i * step;
                    if (_samples[i] < 0)
                    {
                        g.DrawLine(bad, x, area.Top, x, area.Bottom);      // timeout marker
                        // A timeout ends the current orange run, and only runs of two or more
                        // points are drawn.
                        if (pts.Count > 1) DrawLine(g, pts);
                        pts.Clear();
                    }
                    else
                        pts.Add(new PointF(x, area.Bottom - (float)(Math.Min(_samples[i], top) / top * area.Height)));
                }
                if (pts.Count > 1) DrawLine(g, pts);
            }
        }

        private static void DrawLine(Graphics g, List<PointF> pts)
        {
            using (Pen p = new Pen(MainForm.Orange, 2f))
                g.DrawLines(p, pts.ToArray());
        }
    }
}
