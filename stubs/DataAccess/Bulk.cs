// Stand-in for the framework's bulk-data interfaces and classes (pixel data and other large
// binary values) and the memory manager's primitive array.
using System;
using System.IO;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;

namespace Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager {

	/// <summary>A reference-counted managed array.</summary>
	public interface IPrimitiveArray {
		/// <summary>Adds a reference and returns the array.</summary>
		Array ObtainArray();
		/// <summary>Drops a reference taken with ObtainArray.</summary>
		void ReleaseArray();
		/// <summary>Size of the array in bytes.</summary>
		long Size { get; }
	}
}

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk {

	/// <summary>A bulk value. It does not derive from IBulkDataAccess: stream bulks implement only this one.</summary>
	public interface IBulkData {
		void Init(long length);
		void Init(byte[] bulk);
		long Size { get; }
	}

	/// <summary>Sequential access from the start of the bulk.</summary>
	public interface IBulkDataAccess {
		long Size { get; }
		long GetBulk(long max, ref byte[] buffer);
	}

	/// <summary>Random access to any segment of the bulk.</summary>
	public interface IBulkDataRandomAccess {
		bool IsFixed { get; }
		long GetBulkSegment(long offset, long length, ref byte[] buffer, long bufferOffset);
	}
}

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk {

	public interface IBulkDataMemory {
		byte[] BulkDataByReference { get; }
	}

	/// <summary>Bulk held in (managed or plain) memory at an offset inside a larger array.</summary>
	public interface IBulkDataRandom {
		IPrimitiveArray GetManagedMemoryBulk(out long offset, out long size);
		Array GetPlainMemoryBulk(ref long offset, ref long size);
	}

	/// <summary>Bulk that can only be read as a stream (for example left in its file).</summary>
	public interface IBulkDataStreamAccess : IBulkData {
		/// <summary>A new readable stream positioned at the start of the bulk.</summary>
		Stream OpenStream();
	}
}

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Bulk {

	/// <summary>Managed IPrimitiveArray: counts ObtainArray/ReleaseArray references.</summary>
	public class PrimitiveArray : IPrimitiveArray {
		private readonly Array array;
		private int references;

		public PrimitiveArray(Array array) {
			if (array == null) {
				throw new ArgumentNullException("array");
			}
			this.array = array;
		}

		public Array ObtainArray() {
			lock (this) {
				references++;
			}
			return array;
		}

		public void ReleaseArray() {
			lock (this) {
				if (references > 0) {
					references--;
				}
			}
		}

		public long Size {
			get { return Buffer.ByteLength(array); }
		}
	}

	/// <summary>
	/// Random-access bulk over a segment [offset, offset+size) of the bytes of a primitive array.
	/// </summary>
	public class BulkDataRandom : IDataAttributeValue, IBulkData, IBulkDataRandom, IBulkDataRandomAccess {
		private IPrimitiveArray array;
		private long offset;
		private long size;

		public void Init(long offset, long size, IPrimitiveArray array) {
			if (array == null) {
				throw new ArgumentNullException("array");
			}
			if (offset < 0 || size < 0 || offset + size > array.Size) {
				throw new ArgumentOutOfRangeException("offset", "segment outside the array");
			}
			this.array = array;
			this.offset = offset;
			this.size = size;
		}

		public void Init(long length) {
			Init(0, length, new PrimitiveArray(new byte[length]));
		}

		public void Init(byte[] bulk) {
			Init(0, bulk.LongLength, new PrimitiveArray(bulk));
		}

		public long Size {
			get { return size; }
		}

		public IPrimitiveArray GetManagedMemoryBulk(out long offset, out long size) {
			offset = this.offset;
			size = this.size;
			return array;
		}

		public Array GetPlainMemoryBulk(ref long offset, ref long size) {
			offset = this.offset;
			size = this.size;
			if (array == null) {
				return null;
			}
			Array result = array.ObtainArray();
			array.ReleaseArray();
			return result;
		}

		public bool IsFixed {
			get { return true; }
		}

		public long GetBulkSegment(long offset, long length, ref byte[] buffer, long bufferOffset) {
			if (array == null) {
				throw new FailException("BulkDataRandom not initialized");
			}
			if (offset < 0 || length < 0) {
				throw new FailException("Illegal argument (negative size)");
			}
			long count = Math.Max(0, Math.Min(length, size - offset));
			if (count > 0) {
				Array source = array.ObtainArray();
				try {
					Buffer.BlockCopy(source, (int)(this.offset + offset), buffer, (int)bufferOffset, (int)count);
				} finally {
					array.ReleaseArray();
				}
			}
			return count;
		}

		public void InitFrom(IDataAttributeValue dataAttributeValue) {
			BulkDataRandom other = dataAttributeValue as BulkDataRandom;
			if (other == null) {
				throw new NotSupportedException("BulkDataRandom can only be initialized from a BulkDataRandom");
			}
			this.array = other.array;
			this.offset = other.offset;
			this.size = other.size;
		}

		public int NrOfElements {
			get { return 1; }
		}

		public CompareResult Compare(IDataAttributeValue compareValue) {
			BulkDataRandom other = compareValue as BulkDataRandom;
			if (other == null || array == null || other.array == null) {
				return CompareResult.CouldNotBeCompared;
			}
			if (ReferenceEquals(array, other.array) && offset == other.offset && size == other.size) {
				return CompareResult.EQUALS;
			}
			if (size != other.size) {
				return CompareResult.NOT_EQUALS;
			}
			byte[] a = new byte[size];
			byte[] b = new byte[size];
			GetBulkSegment(0, size, ref a, 0);
			other.GetBulkSegment(0, size, ref b, 0);
			return Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.CompareUtil.Compare(a, b);
		}
	}

	/// <summary>
	/// A window [offset, offset+size) onto a bulk. Segment offsets are positions in the whole bulk;
	/// the window's bytes are read once and reused, other segments are read through.
	/// </summary>
	public class BulkDataWindow : IBulkDataRandomAccess {
		private IBulkData bulk;
		private long windowOffset;
		private long windowSize;
		private byte[] window;

		public void Init(long offset, long size, IBulkData bulk) {
			if (bulk == null) {
				throw new ArgumentNullException("bulk");
			}
			this.bulk = bulk;
			this.windowOffset = offset;
			this.windowSize = size;
			this.window = null;
		}

		public bool IsFixed {
			get { return true; }
		}

		public long GetBulkSegment(long offset, long length, ref byte[] buffer, long bufferOffset) {
			if (bulk == null) {
				throw new FailException("BulkDataWindow not initialized");
			}
			if (offset < 0 || length < 0) {
				throw new FailException("Illegal argument (negative size)");
			}
			if (offset >= windowOffset && offset + length <= windowOffset + windowSize) {
				if (window == null) {
					window = new byte[windowSize];
					long read = Read(windowOffset, windowSize, window, 0);
					if (read < windowSize) {
						Array.Resize(ref window, (int)read);
						windowSize = read;
					}
				}
				long count = Math.Max(0, Math.Min(length, windowSize - (offset - windowOffset)));
				Array.Copy(window, offset - windowOffset, buffer, bufferOffset, count);
				return count;
			}
			return Read(offset, length, buffer, bufferOffset);
		}

		private long Read(long offset, long length, byte[] buffer, long bufferOffset) {
			if (bulk is IBulkDataRandomAccess) {
				return ((IBulkDataRandomAccess)bulk).GetBulkSegment(offset, length, ref buffer, bufferOffset);
			}
			if (bulk is IBulkDataStreamAccess) {
				using (Stream stream = ((IBulkDataStreamAccess)bulk).OpenStream()) {
					if (stream.CanSeek) {
						stream.Seek(offset, SeekOrigin.Begin);
					} else {
						byte[] skip = new byte[64 * 1024];
						long toSkip = offset;
						while (toSkip > 0) {
							int n = stream.Read(skip, 0, (int)Math.Min(skip.Length, toSkip));
							if (n <= 0) {
								return 0;
							}
							toSkip -= n;
						}
					}
					long total = 0;
					while (total < length) {
						int n = stream.Read(buffer, (int)(bufferOffset + total), (int)Math.Min(int.MaxValue, length - total));
						if (n <= 0) {
							break;
						}
						total += n;
					}
					return total;
				}
			}
			if (bulk is IBulkDataAccess) {
				IBulkDataAccess access = (IBulkDataAccess)bulk;
				long end = Math.Min(offset + length, access.Size);
				if (end <= offset) {
					return 0;
				}
				byte[] all = new byte[access.Size];
				access.GetBulk(all.LongLength, ref all);
				Array.Copy(all, offset, buffer, bufferOffset, end - offset);
				return end - offset;
			}
			throw new FailException("bulk supports no known access: " + bulk.GetType().Name);
		}
	}
}
