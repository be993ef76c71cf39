// Stand-in for the framework's volume interfaces (Public/Private.Interfaces.Viewing.Volume) and a
// plain in-memory volume for the viewer to hand in: pinned slices added one by one, with load
// progress reported as they arrive.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Volume;
using Zentevik.EvvaVex.Public.Viewing.Foundation.Types.Geometric;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;
using IPoint = Zentevik.EvvaVex.Public.Interfaces.Viewing.IPDC.IPoint;

namespace Zentevik.EvvaVex.Public.Interfaces.Viewing.Volume {
	/// <summary>Voxel counts and placement of a volume.</summary>
	public interface IVolumeGeometry {
		Size3i NumberOfVoxels { get; }

		Brick3d Brick { get; }
	}

	/// <summary>The set of volumes sharing a frame of reference.</summary>
	public interface IVolumeSet {
		string FrameOfReference { get; }
	}

	/// <summary>A volume built from images.</summary>
	public interface IVolume {
		string Uid { get; }

		IVolumeGeometry Geometry { get; }

		/// <summary>One entry per brick the volume is stored in.</summary>
		ICollection BrickInfo { get; }

		int BitsAllocated { get; }

		int BitsStored { get; }

		int SamplesPerPixel { get; }

		bool SignedPixels { get; }

		IVolumeSet VolumeSet { get; }

		/// <summary>The images (frames) the volume was built from.</summary>
		IDataObject[] OriginalImages { get; }
	}

	/// <summary>A data view that shows volumes.</summary>
	public interface IVolumeDataView {
		IDataObject PresentationState(IPoint point);

		IVolume[] Volumes(IPoint point);
	}
}

namespace Zentevik.EvvaVex.Private.Interfaces.Viewing.Volume {
	using Zentevik.EvvaVex.Public.Interfaces.Viewing.Volume;

	/// <summary>Marks a volume that is composed elsewhere and not loaded slice by slice.</summary>
	public interface IVolumePartialCompose {
	}

	/// <summary>A volume that loads gradually.</summary>
	public interface IVolumePartialLoad {
		/// <summary>Loaded part in percent (0..100).</summary>
		double LoadProgress { get; }

		event EventHandler LoadProgressChanged;
	}

	/// <summary>A volume whose slices can be read one by one.</summary>
	public interface ISlicedVolume {
		/// <summary>The slice, or null when it is not in memory yet.</summary>
		IVolumeSlice this[int index] { get; }
	}

	/// <summary>One slice of a volume.</summary>
	public interface IVolumeSlice {
		/// <summary>Native pointer to the slice's pixels, row by row.</summary>
		IntPtr Pixels { get; }
	}

	/// <summary>
	/// A volume held in memory. Slices are added in order (each pinned until Dispose) and every
	/// AddSlice raises LoadProgressChanged with the progress grown to count / slices * 100.
	/// </summary>
	public class MemoryVolume : IVolume, IVolumePartialLoad, ISlicedVolume, IDisposable {
		private readonly List<Slice> slices = new List<Slice>();
		private readonly VoxelGeometry geometry;
		private readonly SetInfo volumeSet;
		private readonly IDataObject[] originalImages;

		public MemoryVolume(string uid, Size3i numberOfVoxels, Brick3d brick, int bitsAllocated, int bitsStored,
			int samplesPerPixel, bool signedPixels, string frameOfReference, IDataObject[] originalImages) {
			if (numberOfVoxels.X <= 0 || numberOfVoxels.Y <= 0 || numberOfVoxels.Z <= 0) {
				throw new ArgumentException("volume must have voxels along every axis");
			}
			Uid = uid;
			geometry = new VoxelGeometry(numberOfVoxels, brick);
			BitsAllocated = bitsAllocated;
			BitsStored = bitsStored;
			SamplesPerPixel = samplesPerPixel;
			SignedPixels = signedPixels;
			volumeSet = new SetInfo(frameOfReference);
			this.originalImages = originalImages ?? new IDataObject[0];
		}

		public event EventHandler LoadProgressChanged;

		public string Uid { get; private set; }

		public IVolumeGeometry Geometry {
			get { return geometry; }
		}

		/// <summary>A memory volume is one brick.</summary>
		public ICollection BrickInfo {
			get { return new object[] { geometry.Brick }; }
		}

		public int BitsAllocated { get; private set; }

		public int BitsStored { get; private set; }

		public int SamplesPerPixel { get; private set; }

		public bool SignedPixels { get; private set; }

		public IVolumeSet VolumeSet {
			get { return volumeSet; }
		}

		public IDataObject[] OriginalImages {
			get { return originalImages; }
		}

		public double LoadProgress {
			get {
				lock (slices) {
					return 100.0 * slices.Count / geometry.NumberOfVoxels.Z;
				}
			}
		}

		public IVolumeSlice this[int index] {
			get {
				lock (slices) {
					return index >= 0 && index < slices.Count ? slices[index] : null;
				}
			}
		}

		/// <summary>
		/// Adds the next slice: columns × rows × samples pixels, byte[] up to 8 allocated bits,
		/// else ushort[].
		/// </summary>
		public void AddSlice(Array pixels) {
			if (pixels == null) {
				throw new ArgumentNullException("pixels");
			}
			long expected = (long)geometry.NumberOfVoxels.X * geometry.NumberOfVoxels.Y * SamplesPerPixel;
			if (pixels.LongLength != expected) {
				throw new ArgumentException("slice has " + pixels.LongLength + " pixels, expected " + expected);
			}
			Type expectedType = BitsAllocated <= 8 ? typeof(byte[]) : typeof(ushort[]);
			if (pixels.GetType() != expectedType) {
				throw new ArgumentException("slice must be " + expectedType.Name);
			}
			lock (slices) {
				if (slices.Count >= geometry.NumberOfVoxels.Z) {
					throw new InvalidOperationException("volume is complete");
				}
				slices.Add(new Slice(pixels));
			}
			EventHandler handler = LoadProgressChanged;
			if (handler != null) {
				handler(this, EventArgs.Empty);
			}
		}

		public void Dispose() {
			lock (slices) {
				foreach (Slice slice in slices) {
					slice.Release();
				}
				slices.Clear();
			}
		}

		private sealed class Slice : IVolumeSlice {
			private GCHandle handle;

			public Slice(Array pixels) {
				handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
			}

			public IntPtr Pixels {
				get { return handle.IsAllocated ? handle.AddrOfPinnedObject() : IntPtr.Zero; }
			}

			public void Release() {
				if (handle.IsAllocated) {
					handle.Free();
				}
			}
		}

		private sealed class VoxelGeometry : IVolumeGeometry {
			public VoxelGeometry(Size3i numberOfVoxels, Brick3d brick) {
				NumberOfVoxels = numberOfVoxels;
				Brick = brick;
			}

			public Size3i NumberOfVoxels { get; private set; }

			public Brick3d Brick { get; private set; }
		}

		private sealed class SetInfo : IVolumeSet {
			public SetInfo(string frameOfReference) {
				FrameOfReference = frameOfReference;
			}

			public string FrameOfReference { get; private set; }
		}
	}
}
