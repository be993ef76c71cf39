/*
 * Windows Forms control that paints a Chart over its whole client area. The chart is passed in,
 * created from a name, or swapped through the Chart property. Each paint clears to the back colour
 * and asks the chart to draw at the current client size. Each resize invalidates the control, so
 * the chart is redrawn at the new size.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Forms;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Chart
{
    [Category("Adapters")]
    [ToolboxItem(true)]
    [ToolboxBitmap(typeof (ChartControl))]
    public class ChartControl : BasicControl
    {
        private Chart chart;
        public ChartControl(Chart chart)
        {
            this.Chart = chart;
            InitControl();
        }

        public ChartControl(string chartName)
        {
            this.Chart = new Chart(chartName);
            InitControl();
        }
        public Chart Chart
        {
            get
            {
                return this.chart;
            }
            set
            {
                this.chart = value;
            }
        }

        /// <summary>
        /// Exceptions from the chart are logged instead of thrown, so a failing chart leaves just
        /// the cleared background.
        /// </summary>
        protected override void OnPaint(PaintEventArgs ev)
        {
            if (this.Chart != null)
            {
                try
                {
                    ev.Graphics.Clear(this.BackColor);
                    this.Chart.Paint(ev.Graphics, this.ClientSize);
                }
                catch (Exception ex)
                {
                    JLog.Error = ex;
                }
            }
            else
            {
                base.OnPaint(ev);
            }
        }

        private void InitControl()
        {
            this.SuspendLayout();
            // Opaque and AllPaintingInWmPaint skip background erasing, since OnPaint clears the
            // client area itself; double buffering avoids flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer,
                     true);
            // Default background, which is also the colour OnPaint clears to before drawing.
            this.BackColor = Color.Beige;
            this.Resize += new EventHandler(HandleResize);
            this.ResumeLayout(false);
        }

        private void HandleResize(object sender, EventArgs e)
        {
            this.Invalidate();
        }
    }
}
