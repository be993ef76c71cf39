// Stand-in for the framework's small utilities: UID generator, expiring cache (Trash), cache keys,
// a generic set, the fail exception, reference counting and the shared bulk-data ticket.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Zentevik.EvvaVex.Public.Exceptions {

	/// <summary>An operation of the framework failed.</summary>
	public class FailException : Exception {
		public FailException(string message) : base(message) {
		}
	}
}

namespace Zentevik.EvvaVex.Private.Interfaces.Utilities {

	public interface IReferenceCount {
		void Reference(string owner);
		void Dereference(string owner);
	}
}

namespace Zentevik.EvvaVex.Private.Interfaces.Applications.Services {

	/// <summary>A ticket for bulk data shared through the bulk-data service.</summary>
	public interface ISharedBulkDataTicket {
	}
}

namespace Zentevik.EvvaVex.Private.Base.Utilities {

	/// <summary>Creates unique DICOM UIDs under a root: root.ticks.counter (at most 64 characters).</summary>
	public static class DicomUIDGenerator {
		private static readonly object sync = new object();
		private static string root;
		private static long counter;
		private static long lastTicks;

		public static bool Initialized {
			get { lock (sync) { return root != null; } }
		}

		/// <summary>Sets the UID root; implementationRoot is the implementation class root (not used in the UIDs).</summary>
		public static void Init(string uidRoot, string implementationRoot) {
			if (string.IsNullOrEmpty(uidRoot)) {
				throw new ArgumentException("uidRoot may not be empty");
			}
			lock (sync) {
				root = uidRoot.TrimEnd('.');
			}
		}

		/// <summary>A new UID on every call.</summary>
		public static string DicomUID {
			get {
				lock (sync) {
					if (root == null) {
						throw new InvalidOperationException("DicomUIDGenerator not initialized");
					}
					long ticks = DateTime.UtcNow.Ticks;
					if (ticks <= lastTicks) {
						ticks = lastTicks;
					} else {
						lastTicks = ticks;
						counter = 0;
					}
					counter++;
					string uid = root + "." + ticks + "." + counter;
					if (uid.Length > 64) {
						throw new InvalidOperationException("UID root too long: " + root);
					}
					return uid;
				}
			}
		}
	}

	/// <summary>A process-wide cache whose entries expire after their lifetime (in minutes).</summary>
	public static class Trash {
		private static readonly Dictionary<string, KeyValuePair<object, DateTime>> entries =
			new Dictionary<string, KeyValuePair<object, DateTime>>();

		/// <summary>The value stored under key, or null when there is none or it has expired.</summary>
		public static object Get(string key) {
			lock (entries) {
				KeyValuePair<object, DateTime> entry;
				if (!entries.TryGetValue(key, out entry)) {
					return null;
				}
				if (DateTime.UtcNow >= entry.Value) {
					entries.Remove(key);
					return null;
				}
				return entry.Key;
			}
		}

		public static void Put(string key, object value, int lifetimeMinutes) {
			lock (entries) {
				entries[key] = new KeyValuePair<object, DateTime>(value, DateTime.UtcNow.AddMinutes(lifetimeMinutes));
			}
		}
	}

	/// <summary>A cache-key prefix unique to a type.</summary>
	public class Key {
		private readonly string text;

		public Key(Type type) {
			text = type.FullName + "#";
		}

		public override string ToString() {
			return text;
		}
	}
}

namespace Zentevik.EvvaVex.Private.Base.Utilities.Collections {

	public class GenericSet<T> {
		private readonly HashSet<T> items = new HashSet<T>();

		public bool Contains(T item) {
			return items.Contains(item);
		}

		/// <summary>Adds item; false when it was already there.</summary>
		public bool Add(T item) {
			return items.Add(item);
		}
	}
}
