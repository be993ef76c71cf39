// Stand-in for the viewer's public interaction interfaces (Public.Interfaces.Viewing.IPDC).
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Viewing.IPDC {
	/// <summary>A viewer (a control that shows cells); used to find the viewer in a control tree.</summary>
	public interface IViewer {
	}

	/// <summary>A position in the data a viewer shows (which cell, which image); opaque to callers.</summary>
	public interface IPoint {
	}

	/// <summary>One cell of a viewer.</summary>
	public interface ICell {
		/// <summary>
		/// The 2D transform from the cluster's image pixels to the cell's view pixels, as the six
		/// elements m11, m12, m21, m22, dx, dy (the order of System.Drawing.Drawing2D.Matrix.Elements).
		/// </summary>
		float[] GetTransformationMatrix(string pin);
	}

	/// <summary>A cell seen as the area the clusters of its pins are rendered into.</summary>
	public interface IViewArea {
		/// <summary>The names of the clusters shown, bottom first.</summary>
		string[] Clusters { get; }

		/// <summary>The image-to-view matrix of the cluster.</summary>
		Matrix2D GetMatrix(string pin);

		/// <summary>The projection plane of the cluster (3D data), or null.</summary>
		IImagePlane GetProjectionPlane(string pin);

		IPresentationModel GetPresentationModel(string pin);

		IImageModel GetImageModel(string pin);
	}

	/// <summary>Something the viewer initialises with its control model.</summary>
	public interface IInitialize {
		/// <summary>The viewer's control model (persisted viewer settings).</summary>
		IDataObject ControlModel { get; set; }
	}

	/// <summary>Reacts to UI events: bids for an event, then acts on it.</summary>
	public interface IInteractor {
		/// <summary>How eager the interactor is to act on the event (0 = not at all).</summary>
		uint Solicit(object sender, EventInfo eventInfo, EventArgs args, Keys modifiers);

		/// <summary>Acts on the event; true when it consumed the event.</summary>
		bool Action(object sender, EventInfo eventInfo, EventArgs args, Keys modifiers);
	}

	/// <summary>The viewer as interactors and tools see it.</summary>
	public interface IViewerInteraction {
		/// <summary>Sends all input to the interactor until it ungrabs.</summary>
		void GrabInput(IInteractor interactor);

		void UngrabInput(IInteractor interactor);

		/// <summary>Shows the named cursor (a short resource name) for the interactor.</summary>
		void PushCursor(IInteractor interactor, string cursor);

		void PopCursor(IInteractor interactor, string cursor);

		/// <summary>The cell with the zero-based index, or null.</summary>
		ICell GetCell(int cell);

		/// <summary>
		/// The data position shown in the cell; null for the image and frame index selects what
		/// the cell currently shows. Null when the cell does not exist.
		/// </summary>
		IPoint CellToPoint(int cell, object imageIndex, object frameIndex);

		int SelectedCell { get; }

		/// <summary>The index of the cell under the point (viewer coordinates), or -1.</summary>
		int GetCellIndex(Point point);
	}
}
