// Stand-in for the framework's Display.Basic.Interfaces: image plane, grid, activation and the
// marker interfaces of pixmaps and view geometries, plus the notifier state enumerations.
using System.Drawing;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces {
	/// <summary>
	/// A planar raster placed in patient space: Origin is the centre of the first pixel, AxisX
	/// and AxisY the row and column directions, CellWidth/CellHeight the pixel spacing in mm.
	/// </summary>
	public interface IImagePlane {
		Point3F Origin { get; }
		Point3F AxisX { get; }
		Point3F AxisY { get; }
		Size Size { get; }
		float Thickness { get; }
		float CellWidth { get; }
		float CellHeight { get; }
	}

	/// <summary>
	/// A raster of Size cells; CellSizeRatio is cell height divided by CellWidth.
	/// </summary>
	public interface IGrid {
		Size Size { get; }
		float CellWidth { get; set; }
		float CellSizeRatio { get; set; }
	}

	public interface IActivate {
		bool IsActive();
		void Activate();
		void DeActivate();
	}

	/// <summary>
	/// Marker for pixel containers.
	/// </summary>
	public interface IPixMap {
	}

	/// <summary>
	/// Marker for 3D view geometries (frame, cone, ribbon).
	/// </summary>
	public interface IViewGeometry {
	}

	/// <summary>
	/// Whether a notifier is processing changes. UPDATING and IDLE are other names for Busy
	/// and Idle.
	/// </summary>
	public enum NotifierState {
		Idle,
		IDLE = Idle,
		Busy,
		UPDATING = Busy
	}

	/// <summary>
	/// When a notifier delivers change notifications.
	/// </summary>
	public enum NotifierSyncMode {
		Immediate
	}
}
