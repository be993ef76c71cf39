// Stand-in for the framework's model base behaviour (Display.Model): resource, activation count,
// change notification with busy state and sync mode, delayed dispose and cloning; plus the
// aspect flags (Conditions, AspectArgs) a presentation model reports its changes with.
using System;
using System.Threading;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Codec;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Model {
	/// <summary>Receives the change notices of a model; args says what changed (may be null).</summary>
	public delegate void ModelChangeHandler(object sender, object args);

	/// <summary>
	/// Base of all display models. A model is active while Activate calls outnumber DeActivate
	/// calls. NotifyChange raises Changed right away in the Immediate sync mode; in any other mode
	/// the notices are kept and Flush raises them. A Dispose while the model is active is delayed
	/// until the last DeActivate.
	/// </summary>
	public abstract class AbstractModel : IDisposable {
		private object resource;
		private int activeCount;
		private bool isDisposed;
		private bool notifying;
		private bool hasPending;
		private object pendingArgs;

		/// <summary>The unique id of the model; derived from the resource codec when unset.</summary>
		protected string uid;

		/// <summary>Set while a Dispose waits for the model to become inactive.</summary>
		protected bool delayedDispose;

		protected AbstractModel() {
			State = NotifierState.Idle;
			SyncMode = NotifierSyncMode.Immediate;
		}

		/// <summary>Raised after every change notice.</summary>
		public event ModelChangeHandler Changed;

		/// <summary>The object the model is built from (usually a codec).</summary>
		public virtual object Resource {
			get { return resource; }
			set { resource = value; }
		}

		public virtual string UID {
			get {
				if (uid == null) {
					AbstractCodec codec = Resource as AbstractCodec;
					if (codec != null) {
						uid = codec.UID;
					}
				}
				return uid;
			}
			set { uid = value; }
		}

		public NotifierState State { get; set; }

		public NotifierSyncMode SyncMode { get; set; }

		public bool IsDisposed {
			get { return isDisposed; }
		}

		public virtual void Activate() {
			Interlocked.Increment(ref activeCount);
		}

		public virtual void DeActivate() {
			int count = Interlocked.Decrement(ref activeCount);
			if (count < 0) {
				Interlocked.Exchange(ref activeCount, 0);
				count = 0;
			}
			if (count == 0 && delayedDispose && !isDisposed) {
				// The subclass finishes its own DeActivate after this returns, so the pending
				// dispose runs afterwards and not inside this call.
				ThreadPool.QueueUserWorkItem(CompleteDelayedDispose);
			}
		}

		private void CompleteDelayedDispose(object unused) {
			if (!IsActive() && delayedDispose && !isDisposed) {
				Dispose(true);
			}
		}

		public bool IsActive() {
			return Volatile.Read(ref activeCount) > 0;
		}

		/// <summary>Announces a change; args tells listeners what changed.</summary>
		public void NotifyChange(object args) {
			if (isDisposed) {
				return;
			}
			if (SyncMode != NotifierSyncMode.Immediate) {
				lock (this) {
					pendingArgs = hasPending ? Merge(pendingArgs, args) : args;
					hasPending = true;
				}
				return;
			}
			Raise(args);
		}

		/// <summary>Two aspect sets merge into one; any other pair becomes a general notice (null).</summary>
		private static object Merge(object first, object second) {
			if (first is AspectArgs && second is AspectArgs) {
				AspectArgs merged = (AspectArgs)first;
				merged.Add(((AspectArgs)second).Conditions);
				return merged;
			}
			return null;
		}

		private void Raise(object args) {
			// A notice raised by a listener or by EndOfNotification while notices are being
			// delivered is covered by the one in progress and is dropped.
			if (notifying) {
				return;
			}
			notifying = true;
			try {
				ModelChangeHandler handler = Changed;
				if (handler != null) {
					handler(this, args);
				}
				EndOfNotification();
			} finally {
				notifying = false;
			}
		}

		/// <summary>Stores the value and announces the change when it differs.</summary>
		protected void SetField<T>(ref T field, T value) {
			if (!Equals(field, value)) {
				field = value;
				NotifyChange(null);
			}
		}

		/// <summary>Requests a repaint without a specific change.</summary>
		public void Touch() {
			NotifyChange(null);
		}

		/// <summary>Called after the listeners of a change notice have run.</summary>
		protected virtual void EndOfNotification() {
		}

		/// <summary>Raises the notices kept while the sync mode was not Immediate.</summary>
		public virtual void Flush() {
			object args;
			lock (this) {
				if (!hasPending) {
					return;
				}
				args = pendingArgs;
				hasPending = false;
				pendingArgs = null;
			}
			Raise(args);
		}

		public virtual object Clone() {
			AbstractModel clone = (AbstractModel)MemberwiseClone();
			clone.Changed = null;
			clone.activeCount = 0;
			clone.notifying = false;
			clone.hasPending = false;
			clone.pendingArgs = null;
			clone.delayedDispose = false;
			clone.isDisposed = false;
			return clone;
		}

		public virtual object DeepClone() {
			return Clone();
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) {
			if (isDisposed) {
				return;
			}
			if (disposing && IsActive()) {
				delayedDispose = true;
				return;
			}
			delayedDispose = false;
			isDisposed = true;
			Changed = null;
		}
	}

	/// <summary>The aspects of a presentation that a change can concern.</summary>
	[Flags]
	public enum Conditions {
		None = 0,
		Gfx = 1,
		Shutters = 2,
		Transformation = 4,
		Lut = 8,
		Filter = 16,
		Mixing = 32,
		Scene = 64,
		Blending = 128,
		/// <summary>The underlying data changed, so every aspect is concerned.</summary>
		AnyData = 256
	}

	/// <summary>The set of aspects a presentation change concerns.</summary>
	public struct AspectArgs {
		private Conditions conditions;

		public AspectArgs(Conditions conditions) {
			this.conditions = conditions;
		}

		public static AspectArgs Empty {
			get { return new AspectArgs(Conditions.None); }
		}

		public Conditions Conditions {
			get { return conditions; }
		}

		public bool IsEmpty {
			get { return conditions == Conditions.None; }
		}

		public void Add(Conditions condition) {
			conditions |= condition;
		}

		/// <summary>True when the aspect is concerned; AnyData concerns every aspect.</summary>
		public bool Contains(Conditions condition) {
			return (conditions & condition) != 0 || (conditions & Conditions.AnyData) != 0;
		}

		public void Clear() {
			conditions = Conditions.None;
		}

		public override string ToString() {
			return conditions.ToString();
		}
	}

	/// <summary>How far a consolidated contrast stretch is written back.</summary>
	public enum Propagate {
		/// <summary>Only the model keeps the values.</summary>
		Nothing,
		/// <summary>Written back to the resource, ignoring the modality rescale.</summary>
		Modify
	}
}
