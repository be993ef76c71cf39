// Stand-in for the framework's codec base (Display.Codec.AbstractCodec) and its interface ICodec.
// It keeps the resource, the sticky Ok / per-operation OpOk state with a SaveOk/RestoreOk stack,
// and the virtual image members that a concrete codec such as DICOMCodec overrides.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Display;

namespace Zentevik.EvvaVex.Private.Interfaces.Viewing.Display {
	public interface ICodec {
		bool Ok { get; set; }
		Size Size { get; set; }
		int SamplesPerPixel { get; set; }
		int BitsAllocated { get; set; }
		int BitsStored { get; set; }
		bool BandInterleaved { get; set; }
		double[] Spacing { get; set; }
		double PixelAspectRatio { get; set; }
		Array GetPixels(int frame);
	}
}

namespace Zentevik.EvvaVex.Private.Viewing.Display.Codec {
	public abstract class AbstractCodec : ICodec {
		protected object resource;
		private bool ok = true;
		private bool opOk = true;
		private readonly Stack<bool> savedOk = new Stack<bool>();

		public virtual void Init(object source) {
			resource = source;
		}
		/// <summary>False once any operation failed, until set true again.</summary>
		public virtual bool Ok {
			get { return ok; }
			set { ok = value; }
		}
		/// <summary>The result of the last operation; false also clears Ok.</summary>
		public virtual bool OpOk {
			get { return opOk; }
			set {
				opOk = value;
				if (!value) {
					ok = false;
				}
			}
		}
		public void SaveOk() {
			lock (savedOk) {
				savedOk.Push(ok);
			}
			ok = true;
		}
		public void RestoreOk() {
			lock (savedOk) {
				if (savedOk.Count > 0) {
					ok = savedOk.Pop();
				}
			}
		}
		public abstract Array GetPixels(int frame);
		public virtual Array Pixels {
			get { return GetPixels(-1); }
			set { throw new NotSupportedException(); }
		}
		public virtual int BitsAllocated { get; set; }
		public virtual int BitsStored { get; set; }
		public virtual int HighBit { get; set; }
		public virtual int SamplesPerPixel { get; set; }
		public virtual Size Size { get; set; }
		public virtual double PixelAspectRatio { get; set; }
		public virtual bool BandInterleaved { get; set; }
		public virtual double[] Spacing { get; set; }
		public virtual string UID {
			get { return null; }
		}
		public abstract void WriteDicomStream(int frame, Stream output);
		public abstract void WriteDicomStream(Stream output);
		public abstract void WriteJpegStream(int frame, Stream output);
		public abstract void WriteJpegStream(int frame, Stream output, long compressionRatio);
		public abstract void WritePngStream(int frame, Stream output);
		public abstract void WriteTiffStream(int frame, Stream output);
		public abstract void WriteGifStream(int frame, Stream output);
		public abstract void WriteBmpStream(int frame, Stream output);
	}
}
