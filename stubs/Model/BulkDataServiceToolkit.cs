// Stand-in for the framework's shared bulk-data service (Public.Applications.ServiceToolkit): it
// places the bulk value of a data object attribute in native memory shared by every holder of a
// ticket for the same attribute, and frees it when the last holder releases it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Zentevik.EvvaVex.Private.Interfaces.Applications.Services;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager;

namespace Zentevik.EvvaVex.Public.Applications.ServiceToolkit {
	/// <summary>
	/// A ticket names one attribute of one data object. Access copies the bulk value into native
	/// memory (once per attribute, shared across tickets and toolkits) and returns its address;
	/// Release gives the ticket's hold up. Dispose releases every hold of this toolkit.
	/// </summary>
	public class BulkDataServiceToolkit : IDisposable {
		private static readonly Dictionary<Key, SharedBuffer> buffers = new Dictionary<Key, SharedBuffer>();

		private readonly List<Ticket> held = new List<Ticket>();
		private bool disposed;

		public BulkDataServiceToolkit(IRepositoryClient repositoryClient, object owner) {
			RepositoryClient = repositoryClient;
			Owner = owner;
		}

		public IRepositoryClient RepositoryClient { get; private set; }

		public object Owner { get; private set; }

		/// <summary>A ticket for the attribute's bulk value, or null when it has none.</summary>
		public ISharedBulkDataTicket CreateSharedBulkDataTicket(IDataObject dataObject, uint tag) {
			CheckNotDisposed();
			if (dataObject == null || !dataObject.HasAttribute(tag)) {
				return null;
			}
			IDataAttributeValue value = dataObject.GetAttributeValue(tag);
			if (!(value is IBulkData) && !(value is IBulkDataRandom)) {
				return null;
			}
			return new Ticket(new Key(dataObject, tag), value);
		}

		/// <summary>The address of the bulk bytes in native memory (IntPtr.Zero if unreadable).</summary>
		public IntPtr Access(ISharedBulkDataTicket ticket) {
			CheckNotDisposed();
			Ticket t = AsTicket(ticket);
			lock (buffers) {
				if (t.Buffer == null) {
					SharedBuffer buffer;
					if (!buffers.TryGetValue(t.Key, out buffer)) {
						byte[] bytes = ReadBytes(t.Value);
						if (bytes == null) {
							return IntPtr.Zero;
						}
						buffer = new SharedBuffer(bytes);
						buffers.Add(t.Key, buffer);
					}
					buffer.Holders++;
					t.Buffer = buffer;
					held.Add(t);
				}
				return t.Buffer.Address;
			}
		}

		/// <summary>Completes the shared copy; the copy is made whole by Access, so this only checks the ticket.</summary>
		public void Compose(ISharedBulkDataTicket ticket) {
			CheckNotDisposed();
			AsTicket(ticket);
		}

		/// <summary>Gives up the ticket's hold on the shared copy; the last holder frees it.</summary>
		public void Release(ISharedBulkDataTicket ticket) {
			Ticket t = AsTicket(ticket);
			lock (buffers) {
				ReleaseHold(t);
				held.Remove(t);
			}
		}

		public void Dispose() {
			lock (buffers) {
				foreach (Ticket t in held) {
					ReleaseHold(t);
				}
				held.Clear();
			}
			disposed = true;
		}

		private static void ReleaseHold(Ticket t) {
			if (t.Buffer == null) {
				return;
			}
			t.Buffer.Holders--;
			if (t.Buffer.Holders == 0) {
				buffers.Remove(t.Key);
				t.Buffer.Free();
			}
			t.Buffer = null;
		}

		private void CheckNotDisposed() {
			if (disposed) {
				throw new ObjectDisposedException("BulkDataServiceToolkit");
			}
		}

		private static Ticket AsTicket(ISharedBulkDataTicket ticket) {
			Ticket t = ticket as Ticket;
			if (t == null) {
				throw new ArgumentException("not a ticket of this service", "ticket");
			}
			return t;
		}

		/// <summary>The bytes of a bulk value held in memory, in a stream or behind sequential access.</summary>
		private static byte[] ReadBytes(IDataAttributeValue value) {
			IBulkDataRandom random = value as IBulkDataRandom;
			if (random != null) {
				long offset = 0, size = 0;
				Array plain = random.GetPlainMemoryBulk(ref offset, ref size);
				if (plain != null) {
					return CopyBytes(plain, offset, size);
				}
				IPrimitiveArray primitive = random.GetManagedMemoryBulk(out offset, out size);
				if (primitive != null) {
					Array array = primitive.ObtainArray();
					try {
						return CopyBytes(array, offset, size);
					} finally {
						primitive.ReleaseArray();
					}
				}
			}
			IBulkDataStreamAccess streamAccess = value as IBulkDataStreamAccess;
			if (streamAccess != null) {
				using (Stream stream = streamAccess.OpenStream())
				using (MemoryStream copy = new MemoryStream()) {
					stream.CopyTo(copy);
					return copy.ToArray();
				}
			}
			IBulkDataAccess access = value as IBulkDataAccess;
			if (access != null) {
				byte[] buffer = new byte[access.Size];
				long read = access.GetBulk(buffer.LongLength, ref buffer);
				if (read != buffer.LongLength) {
					Array.Resize(ref buffer, (int)Math.Max(0, read));
				}
				return buffer;
			}
			return null;
		}

		/// <summary>size bytes from byte offset of a primitive array (a size of 0 or less means up to its end).</summary>
		private static byte[] CopyBytes(Array array, long offset, long size) {
			if (array == null) {
				return null;
			}
			long total = Buffer.ByteLength(array);
			if (size <= 0 || offset + size > total) {
				size = total - offset;
			}
			byte[] bytes = new byte[Math.Max(0, size)];
			Buffer.BlockCopy(array, (int)offset, bytes, 0, bytes.Length);
			return bytes;
		}

		private struct Key : IEquatable<Key> {
			private readonly IDataObject dataObject;
			private readonly uint tag;

			public Key(IDataObject dataObject, uint tag) {
				this.dataObject = dataObject;
				this.tag = tag;
			}

			public bool Equals(Key other) {
				return ReferenceEquals(dataObject, other.dataObject) && tag == other.tag;
			}

			public override bool Equals(object obj) {
				return obj is Key && Equals((Key)obj);
			}

			public override int GetHashCode() {
				return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(dataObject) ^ (int)tag;
			}
		}

		private sealed class SharedBuffer {
			public SharedBuffer(byte[] bytes) {
				Size = bytes.LongLength;
				Address = Marshal.AllocHGlobal(new IntPtr(Math.Max(1, Size)));
				Marshal.Copy(bytes, 0, Address, bytes.Length);
			}

			public IntPtr Address { get; private set; }

			public long Size { get; private set; }

			public int Holders { get; set; }

			public void Free() {
				if (Address != IntPtr.Zero) {
					Marshal.FreeHGlobal(Address);
					Address = IntPtr.Zero;
				}
			}
		}

		private sealed class Ticket : ISharedBulkDataTicket {
			public Ticket(Key key, IDataAttributeValue value) {
				Key = key;
				Value = value;
			}

			public Key Key { get; private set; }

			public IDataAttributeValue Value { get; private set; }

			public SharedBuffer Buffer { get; set; }
		}
	}
}
