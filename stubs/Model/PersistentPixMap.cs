// Stand-in for the framework's codec-backed pixmap (Display.Pixmap.PersistentPixMap): pixel
// attributes read once from a codec, pixels read on first access and kept while accessed (and
// afterwards too when caching is on).
using System;
using System.Drawing;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Display;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Pixmap {
	/// <summary>
	/// The attributes (size, samples, bits, sample mode, cell size) come from InitializeAttributes
	/// on first use; the pixels from ReadPixels. Access reads the pixels if they are not held and
	/// keeps them until the last DeAccess; then they are dropped unless CacheEnabled is on and
	/// they are not shared with their provider (HasSharedPixels).
	/// </summary>
	public class PersistentPixMap : IPixMap, IAccess, IDisposable {
		private readonly object sync = new object();
		private readonly ICodec codec;
		private bool initialized;
		private Array pixels;
		private int accessCount;
		private Size size;
		private int nrOfSamples = 1;
		private int bitsAllocated;
		private int bitsStored;
		private SampleMode sampleMode = SampleMode.none;
		private float cellWidth;
		private float cellSizeRatio = 1f;

		public PersistentPixMap(ICodec codec) {
			this.codec = codec;
			CacheEnabled = true;
		}

		public ICodec Codec {
			get { return codec; }
		}

		/// <summary>Keep the pixels after the last DeAccess.</summary>
		public bool CacheEnabled { get; set; }

		/// <summary>Reads the attributes, once.</summary>
		public void Initialize() {
			lock (sync) {
				if (initialized) {
					return;
				}
				// Set first: InitializeAttributes reads the attributes it has just written.
				initialized = true;
				InitializeAttributes();
			}
		}

		/// <summary>Reads size, samples, bits, sample mode and cell size from the codec.</summary>
		protected virtual void InitializeAttributes() {
			if (codec == null) {
				return;
			}
			Size = codec.Size;
			NrOfSamples = codec.SamplesPerPixel;
			BitsAllocated = codec.BitsAllocated;
			BitsStored = codec.BitsStored;
			if (NrOfSamples <= 1) {
				SampleMode = SampleMode.none;
			} else {
				SampleMode = codec.BandInterleaved ? SampleMode.pixel : SampleMode.band;
			}
			double[] spacing = codec.Spacing;
			if (spacing != null && spacing.Length == 2 && spacing[0] > 0 && spacing[1] > 0) {
				CellWidth = (float)spacing[1];
				CellSizeRatio = (float)(spacing[0] / spacing[1]);
			} else {
				CellWidth = 0f;
				double ratio = codec.PixelAspectRatio;
				CellSizeRatio = ratio > 0 ? (float)ratio : 1f;
			}
		}

		/// <summary>Reads the pixels of the image (frame 0) from the codec.</summary>
		protected virtual Array ReadPixels() {
			return codec == null ? null : codec.GetPixels(0);
		}

		/// <summary>True when the pixels belong to their provider and must be let go at the last DeAccess.</summary>
		protected virtual bool HasSharedPixels() {
			return false;
		}

		/// <summary>The pixels; read when not held. Setting null drops them so they are read again.</summary>
		public Array Pixels {
			get {
				Initialize();
				lock (sync) {
					Array result = pixels;
					if (result == null) {
						result = ReadPixels();
						if (accessCount > 0 || (CacheEnabled && !HasSharedPixels())) {
							pixels = result;
						}
					}
					return result;
				}
			}
			set {
				lock (sync) {
					pixels = value;
				}
			}
		}

		public Size Size {
			get {
				Initialize();
				return size;
			}
			set { size = value; }
		}

		public int NrOfSamples {
			get {
				Initialize();
				return nrOfSamples;
			}
			set { nrOfSamples = value; }
		}

		public int BitsAllocated {
			get {
				Initialize();
				return bitsAllocated;
			}
			set { bitsAllocated = value; }
		}

		public int BitsStored {
			get {
				Initialize();
				return bitsStored;
			}
			set { bitsStored = value; }
		}

		public SampleMode SampleMode {
			get {
				Initialize();
				return sampleMode;
			}
			set { sampleMode = value; }
		}

		/// <summary>Column spacing in mm; 0 when unknown.</summary>
		public float CellWidth {
			get {
				Initialize();
				return cellWidth;
			}
			set { cellWidth = value; }
		}

		/// <summary>Row spacing over column spacing.</summary>
		public float CellSizeRatio {
			get {
				Initialize();
				return cellSizeRatio;
			}
			set { cellSizeRatio = value; }
		}

		public int AccessCount {
			get { return accessCount; }
		}

		public virtual void Access() {
			Initialize();
			lock (sync) {
				accessCount++;
				if (pixels == null) {
					pixels = ReadPixels();
				}
			}
		}

		public virtual void DeAccess() {
			lock (sync) {
				if (accessCount == 0) {
					return;
				}
				accessCount--;
				if (accessCount == 0 && (!CacheEnabled || HasSharedPixels())) {
					pixels = null;
				}
			}
		}

		public bool IsAccessed() {
			return accessCount > 0;
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) {
			lock (sync) {
				pixels = null;
			}
		}
	}
}
