#region Using Directives

using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Forms;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;

#endregion

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Chart
{
    /// <summary>
    /// An abstract plugin that handles a chart drawn onto a display client.
    /// </summary>
    public class AbstractChartPlugin : AbstractGfxPlugin
    {
        #region Private Members

        private Chart chart;

        #endregion Private Members

        #region Public Properties

        /// <summary>
        /// Gets or sets the chart.
        /// </summary>
        /// <value>The chart.</value>
        public Chart Chart
        {
            get => chart;
            set => chart = value;
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Prints this chart into the specified event argument bounds.
        /// </summary>
        /// <param name="ev">The event.</param>
        /// <param name="background">The background.</param>
        public override void Print(RenderEventArgs ev, System.Drawing.Color background)
        {
            // Without a chart this plugin draws nothing in the print pass.
            if (Chart != null)
            {
                try
                {
                    // The control's client size is the canvas, so the chart's fractional areas
                    // scale with the control.
                    Chart.Paint(ev.Graphics, ClientSize);
                }
                catch (System.Exception error)
                {
                    // A failing chart is logged and swallowed, so the rest of the print pass still
                    // runs and nothing is drawn for this chart.
                    JLog.Error = error;
                }
            }
        }

        #endregion Public Methods
    }
}
