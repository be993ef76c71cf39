// Stand-in for the framework's byte stream interfaces (IByteInputStream, IByteOutputStream) and the
// converters that present a System.IO.Stream through them, as used by the DICOM streamer.
using System;
using System.IO;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO {

	/// <summary>A source of bytes read in order.</summary>
	public interface IByteInputStream {
		/// <summary>Reads up to count bytes into buffer at offset; returns how many, 0 at the end.</summary>
		int Read(byte[] buffer, int offset, int count);
	}

	/// <summary>A sink of bytes written in order.</summary>
	public interface IByteOutputStream {
		void Write(byte[] buffer, int offset, int count);
		void Flush();
	}
}

namespace Zentevik.EvvaVex.Private.Base.Utilities.IO {

	/// <summary>Reads an IByteInputStream from a Stream (the Stream is not closed).</summary>
	public class StreamToByteInputStreamConverter : IByteInputStream {
		private readonly Stream stream;

		public StreamToByteInputStreamConverter(Stream stream) {
			if (stream == null) {
				throw new ArgumentNullException("stream");
			}
			this.stream = stream;
		}

		public int Read(byte[] buffer, int offset, int count) {
			return stream.Read(buffer, offset, count);
		}
	}

	/// <summary>Writes an IByteOutputStream into a Stream (the Stream is not closed).</summary>
	public class StreamToByteOutputStreamConverter : IByteOutputStream {
		private readonly Stream stream;

		public StreamToByteOutputStreamConverter(Stream stream) {
			if (stream == null) {
				throw new ArgumentNullException("stream");
			}
			this.stream = stream;
		}

		public void Write(byte[] buffer, int offset, int count) {
			stream.Write(buffer, offset, count);
		}

		public void Flush() {
			stream.Flush();
		}
	}
}
