// Stand-in for the viewer application that hosts the library: a plain WinForms control with a
// grid of cells, wires attached per port and pin, input grab and a cursor stack. It renders
// nothing; tests and examples fill it with data views, matrices and models.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Zentevik.EvvaVex.Private.Interfaces.Viewing;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Display;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Forms;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.DataSelection;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.IPDC;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.Utilities;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;

namespace Zentevik.EvvaVex.Private.Viewing.Display.View.Host {
	/// <summary>
	/// The stand-in viewer. Cells are child controls laid out as Layout.Width columns by
	/// Layout.Height rows, numbered row by row from 0. Wires are attached to a port ("DEFAULT"
	/// for data views, "ProcessingPipeline", "#Role.Accessory", "#Role.Annotator", ...) and bound
	/// to pins such as "cell/2" or a cluster name; a wire with no pins applies everywhere.
	/// </summary>
	public class StandInViewer : Control, IViewer, IViewerInteraction, IAttachmentContainer, IInitialize, IViewerInteractionExt, IGammaCorrection {
		private class Attachment {
			public string Port;
			public object Wire;
			public string[] Pins;
		}

		private readonly List<StandInCell> cells = new List<StandInCell>();
		private readonly List<Attachment> attachments = new List<Attachment>();
		private readonly List<KeyValuePair<IInteractor, string>> cursors = new List<KeyValuePair<IInteractor, string>>();
		private Size layout;

		public StandInViewer() : this(new Size(1, 1)) {
		}

		public StandInViewer(Size layout) {
			Layout = layout;
		}

		/// <summary>Columns by rows; setting it recreates the cells.</summary>
		public Size Layout {
			get { return layout; }
			set {
				if (value.Width < 1 || value.Height < 1) {
					throw new ArgumentException("a layout needs at least one column and one row");
				}
				layout = value;
				foreach (StandInCell cell in cells) {
					Controls.Remove(cell);
					cell.Dispose();
				}
				cells.Clear();
				for (int i = 0; i < layout.Width * layout.Height; i++) {
					StandInCell cell = new StandInCell();
					cell.Name = "cell" + i;
					cells.Add(cell);
					Controls.Add(cell);
				}
				ArrangeCells();
			}
		}

		/// <summary>The cell with the index, or null.</summary>
		public StandInCell this[int cell] {
			get { return cell >= 0 && cell < cells.Count ? cells[cell] : null; }
		}

		public int SelectedCell { get; set; }

		public IDataObject ControlModel { get; set; }

		/// <summary>The display gamma correction the viewer's plugins draw with.</summary>
		public GammaCorrection GammaCorrection { get; set; }

		/// <summary>The interactor that grabbed the input, or null.</summary>
		public IInteractor InputGrabber { get; private set; }

		/// <summary>The cursor shown now (the last one pushed), or null.</summary>
		public string CursorName {
			get { return cursors.Count > 0 ? cursors[cursors.Count - 1].Value : null; }
		}

		/// <summary>How many times Flush was called.</summary>
		public int FlushCount { get; private set; }

		/// <summary>Attaches a wire to the port, bound to the pins (none: everywhere).</summary>
		public void Attach(string port, object wire, params string[] pins) {
			attachments.Add(new Attachment { Port = port, Wire = wire, Pins = pins ?? new string[0] });
		}

		public void GrabInput(IInteractor interactor) {
			InputGrabber = interactor;
		}

		public void UngrabInput(IInteractor interactor) {
			if (ReferenceEquals(InputGrabber, interactor)) {
				InputGrabber = null;
			}
		}

		public void PushCursor(IInteractor interactor, string cursor) {
			cursors.Add(new KeyValuePair<IInteractor, string>(interactor, cursor));
		}

		/// <summary>Removes the interactor's most recent push of the cursor.</summary>
		public void PopCursor(IInteractor interactor, string cursor) {
			for (int i = cursors.Count - 1; i >= 0; i--) {
				if (ReferenceEquals(cursors[i].Key, interactor) && cursors[i].Value == cursor) {
					cursors.RemoveAt(i);
					return;
				}
			}
		}

		public ICell GetCell(int cell) {
			return this[cell];
		}

		public IPoint CellToPoint(int cell, object imageIndex, object frameIndex) {
			return this[cell] == null ? null : new ViewerPoint();
		}

		public int GetCellIndex(Point point) {
			for (int i = 0; i < cells.Count; i++) {
				if (cells[i].Bounds.Contains(point)) {
					return i;
				}
			}
			return -1;
		}

		public object[] get_Wires(string port, string pin) {
			List<object> found = new List<object>();
			foreach (Attachment a in attachments) {
				if (a.Port == port && (pin == null || Array.IndexOf(a.Pins, pin) >= 0)) {
					found.Add(a.Wire);
				}
			}
			return found.ToArray();
		}

		public string[] GetPins(object wire, string port) {
			foreach (Attachment a in attachments) {
				if (a.Port == port && ReferenceEquals(a.Wire, wire)) {
					return (string[])a.Pins.Clone();
				}
			}
			return null;
		}

		public void Flush() {
			FlushCount++;
			Invalidate(true);
		}

		protected override void OnResize(EventArgs e) {
			base.OnResize(e);
			ArrangeCells();
		}

		private void ArrangeCells() {
			if (layout.Width < 1 || layout.Height < 1) {
				return;
			}
			int w = ClientSize.Width / layout.Width;
			int h = ClientSize.Height / layout.Height;
			for (int i = 0; i < cells.Count; i++) {
				cells[i].Bounds = new Rectangle((i % layout.Width) * w, (i / layout.Width) * h, w, h);
			}
		}
	}

	/// <summary>
	/// A cell of the stand-in viewer. Each cluster (pin) has an image-to-view matrix (identity
	/// unless set), and optionally a projection plane and the models it shows. The first cluster
	/// set is the bottom one; a null pin means the bottom cluster.
	/// </summary>
	public class StandInCell : Control, ICell, ICellExt, IViewArea, IContrastStretch {
		private class Cluster {
			public string Name;
			public float[] Matrix = { 1, 0, 0, 1, 0, 0 };
			public IImagePlane Plane;
			public IPresentationModel Presentation;
			public IImageModel Image;
		}

		private readonly List<Cluster> clusters = new List<Cluster>();

		/// <summary>Sets what the cluster shows; the matrix is m11, m12, m21, m22, dx, dy (null: identity).</summary>
		public void SetCluster(string name, float[] matrix, IImagePlane plane, IPresentationModel presentation, IImageModel image) {
			Cluster c = clusters.Find(x => x.Name == name);
			if (c == null) {
				c = new Cluster { Name = name };
				clusters.Add(c);
			}
			if (matrix != null) {
				if (matrix.Length != 6) {
					throw new ArgumentException("a 2D matrix has six elements");
				}
				c.Matrix = (float[])matrix.Clone();
			}
			c.Plane = plane;
			c.Presentation = presentation;
			c.Image = image;
		}

		/// <summary>How many times Flush was called.</summary>
		public int FlushCount { get; private set; }

		// Per pin name (a null pin is ""): the stretch values set for it, and the ignoreModality flag of the last stretch applied to it.
		private readonly Dictionary<string, float[]> contrastStretchValues = new Dictionary<string, float[]>();
		private readonly Dictionary<string, bool> appliedContrastStretches = new Dictionary<string, bool>();

		/// <summary>Sets the contrast stretch {contrast, brightness} the cell reports for the pin.</summary>
		public void SetContrastStretchValues(string pin, float[] values) {
			contrastStretchValues[pin ?? ""] = values;
		}

		/// <summary>The ignoreModality flag of the last stretch applied to the pin, or null if none was.</summary>
		public bool? GetAppliedContrastStretch(string pin) {
			bool ignoreModality;
			return appliedContrastStretches.TryGetValue(pin ?? "", out ignoreModality) ? ignoreModality : (bool?)null;
		}

		/// <summary>Records the request: the stand-in computes no stretch.</summary>
		public void ApplyContrastStretch(string pin, bool ignoreModality) {
			appliedContrastStretches[pin ?? ""] = ignoreModality;
		}

		/// <summary>The values set for the pin, or null for a pin that has none.</summary>
		public float[] GetContrastStretchValues(string pin) {
			float[] values;
			return contrastStretchValues.TryGetValue(pin ?? "", out values) ? values : null;
		}

		public string[] Clusters {
			get { return clusters.ConvertAll(c => c.Name).ToArray(); }
		}

		public float[] GetTransformationMatrix(string pin) {
			Cluster c = Find(pin);
			return c == null ? new float[] { 1, 0, 0, 1, 0, 0 } : (float[])c.Matrix.Clone();
		}

		public Matrix2D GetMatrix(string pin) {
			return new Matrix2D(GetTransformationMatrix(pin));
		}

		public IImagePlane GetProjectionPlane(string pin) {
			Cluster c = Find(pin);
			return c == null ? null : c.Plane;
		}

		public IPresentationModel GetPresentationModel(string pin) {
			Cluster c = Find(pin);
			return c == null ? null : c.Presentation;
		}

		public IImageModel GetImageModel(string pin) {
			Cluster c = Find(pin);
			return c == null ? null : c.Image;
		}

		public void Flush() {
			FlushCount++;
			Invalidate(true);
		}

		private Cluster Find(string pin) {
			if (pin == null) {
				return clusters.Count > 0 ? clusters[0] : null;
			}
			return clusters.Find(x => x.Name == pin);
		}
	}

	/// <summary>A position in the stand-in viewer; its data views show the same in every cell.</summary>
	public class ViewerPoint : IPoint {
	}

	/// <summary>A data view that shows one image with its presentation state in every cell.</summary>
	public class StandInDataView : IDataView {
		private readonly IDataObject image;
		private readonly IDataObject presentationState;

		public StandInDataView(IDataObject image, IDataObject presentationState) {
			this.image = image;
			this.presentationState = presentationState;
		}

		public IDataObject PresentationState(IPoint point) {
			return presentationState;
		}

		public IDataObject ImageFrame(IPoint point) {
			return image;
		}
	}
}
