// Stand-in for the framework's volume model (Display.Model.VolumeModel): the geometry and pixel
// format of a volume and the native pointers to its slices, appended as they are loaded.
using System;
using System.Collections.Generic;
using System.Drawing;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Model {
	/// <summary>
	/// A volume of Capacity slices of Size pixels. Origin is the volume centre, AxisX/AxisY/AxisZ
	/// the unit directions of columns, rows and slices and Extent the size in mm along them.
	/// Slices are added in order as native pixel pointers; each Add announces a change.
	/// </summary>
	public class VolumeModel : AbstractModel, IVolumeModel {
		private List<IntPtr> slices = new List<IntPtr>();
		private string frameOfReferenceUid;

		/// <summary>The number of slices the volume has when fully loaded.</summary>
		public int Capacity { get; set; }

		/// <summary>Columns and rows of a slice.</summary>
		public Size Size { get; set; }

		public Point3F Origin { get; set; }

		public Point3F AxisX { get; set; }

		public Point3F AxisY { get; set; }

		public Point3F AxisZ { get; set; }

		public Point3F Extent { get; set; }

		public int BitsAllocated { get; set; }

		public int BitsStored { get; set; }

		public int NrOfSamples { get; set; }

		public bool SignedPixels { get; set; }

		public SampleMode SampleMode { get; set; }

		public ImageType ImageType { get; set; }

		public virtual string FrameOfReferenceUid {
			get { return frameOfReferenceUid; }
			set {
				if (!string.Equals(frameOfReferenceUid, value, StringComparison.Ordinal)) {
					frameOfReferenceUid = value;
					NotifyChange(null);
				}
			}
		}

		/// <summary>The number of slices present.</summary>
		public int Count {
			get {
				lock (slices) {
					return slices.Count;
				}
			}
		}

		/// <summary>Appends the next slice.</summary>
		public void Add(IntPtr slice) {
			if (slice == IntPtr.Zero) {
				throw new ArgumentException("slice pointer is null");
			}
			lock (slices) {
				if (Capacity > 0 && slices.Count >= Capacity) {
					throw new InvalidOperationException("volume already holds " + Capacity + " slices");
				}
				slices.Add(slice);
			}
			NotifyChange(null);
		}

		public override object Clone() {
			VolumeModel clone = (VolumeModel)base.Clone();
			lock (slices) {
				clone.slices = new List<IntPtr>(slices);
			}
			return clone;
		}
	}
}
