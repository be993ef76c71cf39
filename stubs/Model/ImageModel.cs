// Stand-in for the framework's image model (Display.Model.ImageModel): an image as a pixmap plus
// its plane in patient space, frame of reference and cell geometry.
using System;
using System.Drawing;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Display;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Pixmap;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Model {
	/// <summary>
	/// The pixel attributes come from the pixmap (a PersistentPixMap). The cell width and ratio
	/// may be overridden by setting them; the cell height is the width times the pixmap's ratio.
	/// Without an explicit ImageType it follows the samples: one sample MONO2, several RGB, or
	/// RGB_banded for SampleMode.pixel (the mode a pixmap gives band-interleaved data).
	/// </summary>
	public class ImageModel : AbstractModel, IImageModel, IGrid, IFrameOfReference {
		protected IPixMap pixmap;

		private IImagePlane imagePlane;
		private string frameOfReferenceUid;
		private float? cellWidth;
		private float? cellSizeRatio;
		private ImageType? imageType;

		public ImageModel() {
		}

		/// <summary>Sets the pixmap the model shows.</summary>
		public void Init(IPixMap aPixMap) {
			pixmap = aPixMap;
		}

		protected virtual IPixMap PixMap {
			get { return pixmap; }
		}

		private PersistentPixMap PixMapAttributes {
			get { return PixMap as PersistentPixMap; }
		}

		public void Access() {
			IAccess access = PixMap as IAccess;
			if (access != null) {
				access.Access();
			}
		}

		public void DeAccess() {
			IAccess access = PixMap as IAccess;
			if (access != null) {
				access.DeAccess();
			}
		}

		public Array Pixels {
			get {
				PersistentPixMap pm = PixMapAttributes;
				return pm == null ? null : pm.Pixels;
			}
		}

		public Size Size {
			get {
				PersistentPixMap pm = PixMapAttributes;
				return pm == null ? Size.Empty : pm.Size;
			}
		}

		public int BitsAllocated {
			get {
				PersistentPixMap pm = PixMapAttributes;
				return pm == null ? 0 : pm.BitsAllocated;
			}
		}

		public int BitsStored {
			get {
				PersistentPixMap pm = PixMapAttributes;
				return pm == null ? 0 : pm.BitsStored;
			}
		}

		public int NrOfSamples {
			get {
				PersistentPixMap pm = PixMapAttributes;
				return pm == null ? 0 : pm.NrOfSamples;
			}
		}

		public ImageType ImageType {
			get {
				if (imageType.HasValue) {
					return imageType.Value;
				}
				PersistentPixMap pm = PixMapAttributes;
				if (pm == null || pm.NrOfSamples <= 1) {
					return ImageType.MONO2;
				}
				return pm.SampleMode == SampleMode.pixel ? ImageType.RGB_banded : ImageType.RGB;
			}
			set { imageType = value; }
		}

		/// <summary>Column spacing in mm; 0 when unknown.</summary>
		public float CellWidth {
			get {
				if (cellWidth.HasValue) {
					return cellWidth.Value;
				}
				PersistentPixMap pm = PixMapAttributes;
				return pm == null ? 0f : pm.CellWidth;
			}
			set {
				cellWidth = value;
				NotifyChange(null);
			}
		}

		/// <summary>Row spacing in mm: the cell width times the pixel ratio.</summary>
		public float CellHeight {
			get { return CellWidth * StoredCellSizeRatio; }
		}

		/// <summary>Row spacing over column spacing.</summary>
		public virtual float CellSizeRatio {
			get { return StoredCellSizeRatio; }
			set {
				cellSizeRatio = value;
				NotifyChange(null);
			}
		}

		private float StoredCellSizeRatio {
			get {
				if (cellSizeRatio.HasValue) {
					return cellSizeRatio.Value;
				}
				PersistentPixMap pm = PixMapAttributes;
				return pm == null ? 1f : pm.CellSizeRatio;
			}
		}

		/// <summary>Where the image lies in patient space, or null.</summary>
		public virtual IImagePlane ImagePlane {
			get { return imagePlane; }
			set { imagePlane = value; }
		}

		public virtual string FrameOfReferenceUid {
			get { return frameOfReferenceUid; }
			set {
				if (!string.Equals(frameOfReferenceUid, value, StringComparison.Ordinal)) {
					frameOfReferenceUid = value;
					NotifyChange(null);
				}
			}
		}

		/// <summary>Lets go of the pixels held by the pixmap.</summary>
		protected override void Dispose(bool disposing) {
			base.Dispose(disposing);
			if (IsDisposed && disposing) {
				IDisposable disposable = pixmap as IDisposable;
				if (disposable != null) {
					disposable.Dispose();
				}
			}
		}
	}
}
