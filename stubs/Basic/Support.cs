// Stand-in for the framework's Display.Basic FontFactory, Grid, CollapseHandler and Notifier.
using System;
using System.Drawing;
using System.Threading;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic {
	/// <summary>
	/// The fonts used for annotation text: one preferred face and a size scale in steps of 20%.
	/// </summary>
	public static class FontFactory {
		const float BaseSize = 8.25f;
		static Font preferredFont;

		public static string PreferredFontName {
			get { return "Arial"; }
		}

		/// <summary>
		/// The preferred size for a step on the size scale: 0 is the normal size, each step up
		/// or down is 20% larger or smaller.
		/// </summary>
		public static float GetPreferredFontSize(int step) {
			return (float)(BaseSize * Math.Pow(1.2, step));
		}

		public static Font PreferredFont {
			get {
				if (preferredFont == null) {
					preferredFont = Create(PreferredFontName, GetPreferredFontSize(0), FontStyle.Regular);
				}
				return preferredFont;
			}
		}

		public static Font Create(string name, float size, FontStyle style) {
			return new Font(name, size, style);
		}
	}

	/// <summary>
	/// A raster of Size.Width columns and Size.Height rows; CellWidth is the column width (mm)
	/// and CellSizeRatio the row height divided by the column width.
	/// </summary>
	public class Grid : IGrid {
		public Grid(int columns, int rows, float cellWidth, float cellSizeRatio) {
			Size = new Size(columns, rows);
			CellWidth = cellWidth;
			CellSizeRatio = cellSizeRatio;
		}

		public Grid(IGrid grid) {
			Size = grid.Size;
			CellWidth = grid.CellWidth;
			CellSizeRatio = grid.CellSizeRatio;
		}

		public Size Size { get; set; }
		public float CellWidth { get; set; }
		public float CellSizeRatio { get; set; }

		public override bool Equals(object obj) {
			IGrid g = obj as IGrid;
			return g != null && g.Size == Size && Compare.Equals(g.CellWidth, CellWidth) && Compare.Equals(g.CellSizeRatio, CellSizeRatio);
		}

		public override int GetHashCode() {
			return Size.GetHashCode();
		}

		public override string ToString() {
			return "Grid[" + Size.Width + "x" + Size.Height + ", cellWidth=" + CellWidth + ", ratio=" + CellSizeRatio + "]";
		}
	}

	/// <summary>
	/// Collapses a burst of requests into one delayed call: every Start restarts the period, and
	/// the callback runs once the period has passed without a further Start. When created on a
	/// thread with a synchronization context (a UI thread), the callback is posted back to it.
	/// </summary>
	public class CollapseHandler : IDisposable {
		readonly Action<object> callback;
		readonly SynchronizationContext context;
		readonly object sync = new object();
		Timer timer;
		bool disposed;

		public CollapseHandler(Action<object> callback) {
			if (callback == null) {
				throw new ArgumentNullException("callback");
			}
			this.callback = callback;
			context = SynchronizationContext.Current;
		}

		/// <summary>
		/// (Re)starts the period, in milliseconds; 0 or less calls back as soon as possible.
		/// </summary>
		public void Start(int period) {
			lock (sync) {
				if (disposed) {
					return;
				}
				if (timer == null) {
					timer = new Timer(Elapsed, null, Timeout.Infinite, Timeout.Infinite);
				}
				timer.Change(Math.Max(0, period), Timeout.Infinite);
			}
		}

		void Elapsed(object unused) {
			lock (sync) {
				if (disposed) {
					return;
				}
			}
			if (context != null) {
				context.Post(Run, null);
			} else {
				Run(null);
			}
		}

		void Run(object unused) {
			lock (sync) {
				if (disposed) {
					return;
				}
			}
			callback(this);
		}

		public void Dispose() {
			lock (sync) {
				disposed = true;
				if (timer != null) {
					timer.Dispose();
					timer = null;
				}
			}
		}
	}

	/// <summary>
	/// Switches shared by all change notifiers.
	/// </summary>
	public class Notifier {
		/// <summary>
		/// When set, delivered change callbacks are also written to the log.
		/// </summary>
		public static bool LogCallbacks { get; set; }
	}
}
