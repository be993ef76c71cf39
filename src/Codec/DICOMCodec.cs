/*
 * Wraps a DICOM data object, built lazily from the resource given to Init, behind typed accessors
 * for image, overlay and presentation attributes. Reads that miss a tag locally fall back to a
 * parent codec, unless recursion is disabled or the tag is in group 0x0028 of an image, and they
 * report failure through OpOk and Ok rather than through exceptions. Pixel data is cut from bulk
 * attributes per frame, repacked and converted to byte or ushort arrays, which also feed the
 * bitmap encoders. Stream-backed bulk reads share one static window under a static lock. Objects
 * are written out as XML or DICOM.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Zentevik.EvvaVex.Private.Base.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory;
using Zentevik.EvvaVex.Private.Viewing.Display.Codec;
using Zentevik.EvvaVex.Public.Applications.DataAccess.ImageInformationModel;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.InformationModels.Dicom;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager;
using static Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec {

	/// <summary>
	/// Each instance owns at most one data object and one cached parent codec. The recursion
	/// counter and composing flag belong to the instance, so nested codecs built for parents and
	/// sequence items do their own lookups.
	/// </summary>
	public class DICOMCodec : AbstractCodec {

		/// <summary>
		/// Broker context used when none is given; the factory methods below substitute it for a
		/// null context.
		/// </summary>
		public static readonly string DEFAULT_BROKER_CONTEXT = "DICOM";
		/// <summary>
		/// Sentinel stored in parentCodec when the object has no parent, so the parent lookup runs
		/// once and later reads see the sentinel and return null instead of asking again.
		/// </summary>
		private static readonly DICOMCodec NULL_CODEC = new DICOMCodec();
		/// <summary>
		/// The bulk object the shared window was last built for; it is compared by reference to
		/// decide whether the window must be rebuilt.
		/// </summary>
		private static IBulkDataStreamAccess bulkDataStream = null;
		/// <summary>
		/// Window over bulkDataStream, reused across calls and across codec instances while the
		/// same bulk object keeps arriving.
		/// </summary>
		private static BulkDataWindow bulkDataStreamProxy = null;
		/// <summary>
		/// Guards both static fields above; it is separate from the per-instance lock, so codecs
		/// working on different objects wait for each other only during stream-backed reads.
		/// </summary>
		private static readonly object bulkDataStreamLock = new object();

		/// <summary>
		/// Built on first access through the DataObject getter; ConvertToHierarchicalDataObject and
		/// the Compose methods replace it.
		/// </summary>
		private IDataObject dataObject;
		/// <summary>
		/// Cached parent codec, or NULL_CODEC once it is known that there is no parent.
		/// </summary>
		private DICOMCodec parentCodec;
		/// <summary>
		/// A counter rather than a flag: each DisableRecursion adds one and each EnableRecursion
		/// takes one away, so nested disabled sections compose and parent lookups stay off until
		/// the outermost one ends.
		/// </summary>
		private int recursionLock;
		/// <summary>
		/// Copied onto the DICOM reader's import context before each read.
		/// </summary>
		private bool importContext;
		/// <summary>
		/// True while the DataObject getter is composing; it lets reentrant reads on the same
		/// thread return the partly built field.
		/// </summary>
		private bool composing;
		private string brokerContext = DEFAULT_BROKER_CONTEXT;
		
		/// <summary>
		/// Reads DataObject, which composes it if needed, and asks DICOMCodecUtils for its parent;
		/// null when there is no object or no parent.
		/// </summary>
		public virtual IDataObject ParentDataObject {
			get {
				IDataObject retVal= null;
				IDataObject obj = this.DataObject;
				if (obj != null) {
					retVal = DICOMCodecUtils.GetParent(obj);
				}
				return retVal;
			}
		}
		/// <summary>
		/// Parent used for a tag missing here. Returns null while recursion is disabled, and also
		/// for any tag in group 0x0028 when this object is of kind Image, so an image does not
		/// inherit the bit depth, size, frame count, rescale or LUT tags this class reads from that
		/// group. Example: tag 0x00280100 has group 0x0028, so an Image looks only at itself, while
		/// tag 0x00100010 may come from the parent.
		/// </summary>
		protected DICOMCodec GetParentCodec(uint tag) {
			if (this.recursionLock > 0) {
				return null;
			}
			if ( Tag.GetGroup(tag) == 0x0028U &&
				 this.DataObject.IsKindOfType("Image") ) {
				return null;
			}
			return ParentCodec;
		}
		/// <summary>
		/// Built once through NewInstance, so subclasses get parents of their own type.
		/// </summary>
		protected DICOMCodec ParentCodec {
			get {
				if (this.recursionLock > 0) {
					return null;
				}
				if (this.parentCodec == null) {
					IDataObject parentObject = ParentDataObject;
					if (parentObject != null) {
						parentCodec = NewInstance(parentObject); 
					} else {
						parentCodec = NULL_CODEC;
					}
				}
				// Ok is reset on each access, so a failure left on the parent by an earlier read
				// does not show through the next one.
				if ( ! ReferenceEquals( parentCodec, NULL_CODEC) ) {
					parentCodec.Ok = true;
					return parentCodec;
				}
				return null;
			}
		}
		/// <summary>
		/// The data object is built lazily from whatever was passed to Init. The outer check skips
		/// the lock once it is set and no compose is running. The Compose methods read DataObject,
		/// HasPixelData and Dictionary themselves; the lock is reentrant, so those reads come back
		/// into this getter on the same thread. The composing flag makes such a reentrant call return the current
		/// field, which may still be null, instead of composing again without end.
		/// </summary>
		public virtual IDataObject DataObject {
			get {
				if (this.dataObject != null && !this.composing) {
					return dataObject;
				}
				lock (this) {
					if (this.dataObject == null) {
						if (this.composing) {
							return this.dataObject;
						}
						try {
							composing = true;
							if (this.resource != null) {
								if (resource is IDataObject) {
									ComposeDataObject((IDataObject)this.resource);
								} else if (resource is Uri) {
									ComposeDataObject((Uri)this.resource);
								} else if (resource is string) {
									ComposeDataObject((string)this.resource);
								} else if (resource is object[]) {
									ComposeDataObject((object[])this.resource);
								} else if (resource is DICOMCodec) {
									// The delegate's object is returned without being stored here,
									// so each later read takes the lock and asks the other codec
									// again.
									return ((DICOMCodec)this.resource).DataObject;
								} else if (resource is Stream) {
									ComposeDataObject((Stream)this.resource);
								} else {
									throw new ArgumentException(Utils.Id(resource));
								}
							} else {
								// No resource: an empty object in this codec's broker context, as
								// for a codec made with the parameterless constructor.
								this.dataObject = CreateDataObject(null, BrokerContext);
							}
						} catch (Exception e) {
							JLog.Error = e;
							this.dataObject = CreateDataObject(null, BrokerContext);
							throw;
						} finally {
							this.composing = false;
						}
					}
					return this.dataObject;
				}
			}
		}
		public DICOMCodec() {}
		/// <summary>
		/// Nothing is read here; the source handed to Init is composed on the first DataObject
		/// access.
		/// </summary>
		public DICOMCodec(object source) {
			Init(source);
		}
		/// <summary>
		/// Factory hook used for parent codecs and for the items built in the reference setters; a
		/// subclass overrides it so those nested codecs share its type.
		/// </summary>
		protected internal virtual DICOMCodec NewInstance(object obj) {
			return new DICOMCodec(obj);
		}
		// INIT
		const int STREAM_BUFFER_SIZE = 2 * 1024 * 1024;
		/// <summary>
		/// XML files are tried with three readers in turn, and each result is kept only if it looks
		/// usable: the persistent reader needs a non-empty ROID, the hierarchical reader needs at
		/// least one child, and the plain reader is the last resort whose errors propagate. Any
		/// other path is read as DICOM, gets the URI text as its ROID, and a FOREIGN object with
		/// pixel data is retyped as Image.
		/// </summary>
		private void ComposeDataObject(Uri anURL) {
			if (anURL == null) throw new ArgumentException("url may not be null");
			JLog.Info = "Read: " + anURL.ToString();
			if (anURL.AbsolutePath.EndsWith(".xml")) {
				// LocalPath leaves out anything after a '#', so the fragment is appended to
				// rebuild a file name that contains one.
				Stream inStream = File.OpenRead(anURL.LocalPath + anURL.Fragment);
				try {
					this.dataObject = StreamerUtil.ReadPersistentDataObjectFromXMLStream( inStream, this.Dictionary);
					// Reading DataObject here is reentrant: composing is set, so the getter
					// returns the field just assigned. A non-persistent result fails the cast and
					// lands in the catch, which moves on to the next reader.
					if ( string.IsNullOrEmpty(((IPersistentDataObject)this.DataObject).ROID) ) {
						this.dataObject = null;
					}
				} catch {
					this.dataObject = null;
				}
				inStream.Close();
				if (this.dataObject == null) {
					try {
						this.dataObject = StreamerUtil.ReadHierarchicalDataObjectFromXMLFile(anURL.LocalPath + anURL.Fragment, this.Dictionary);
						// A hierarchical read with no children counts as a miss, and the flat
						// reader gets its turn.
						if ( DICOMCodecUtils.GetNumberOfChildren(this.dataObject) == 0) {
							this.dataObject = null;
						}
					} catch {
						this.dataObject = null;
					}
				}
				if (this.dataObject == null) {
					dataObject = StreamerUtil.ReadDataObjectFromXMLFile(anURL.LocalPath + anURL.Fragment, this.Dictionary);
				}
			} else {
				// urlStream is constructed, and closed again at once, but the read below goes
				// through the local path.
				URLRandomAccessByteInputStream urlStream = new URLRandomAccessByteInputStream(anURL);
				urlStream.Close();
				
				// ReadDICOMStream(string) splits this path at the last directory separator into
				// home directory and file name.
				string path = anURL.LocalPath;
				dataObject = ReadDICOMStream(path);
				DICOMCodecUtils.SetROID(dataObject, anURL.ToString());
				// HasPixelData goes through the getter, which during composing returns the object
				// just read rather than composing again.
				if (dataObject.Type == "FOREIGN" && this.HasPixelData()) {
					DICOMCodecUtils.SetObjectType(dataObject, "Image");
				}
			}
		}

		/// <summary>
		/// Read failures are logged and rethrown as IOException with the original as inner
		/// exception; the ROID becomes whatever the stream's ToString returns.
		/// </summary>
		private void ComposeDataObject(Stream aStream) {
			try {
				dataObject = ReadDICOMStream(aStream); 
			} catch (Exception e) {
				JLog.Error = e;
				throw new IOException("cannot read " + aStream, e);
			}
			DICOMCodecUtils.SetROID(dataObject, aStream.ToString());
			if (dataObject.Type == "FOREIGN" && this.HasPixelData()) {
				DICOMCodecUtils.SetObjectType(dataObject, "Image");
			}
		}

		/// <summary>
		/// Relative names are made absolute against the current directory before becoming a file
		/// URI, and any failure, including one inside the URI path, comes back as IOException.
		/// </summary>
		private void ComposeDataObject(string filename) {
			try {
				this.ComposeDataObject(new Uri(Path.GetFullPath(filename)));
			} catch (Exception e) {
				JLog.Error = e;
				throw new IOException("cannot read " + filename, e);
			}
		}
		/// <summary>
		/// Persistent images opened in a mode without full access are loaded first, and load errors
		/// are only logged. When the object carries a RefObjectROID, that string is composed as a
		/// file name and the referenced file replaces the given object; if that fails, the given
		/// object is kept. A null object ends in ArgumentException.
		/// </summary>
		private void ComposeDataObject(IDataObject aDataObject) {
			if (aDataObject is IViewMode) {
				if (DICOMCodecUtils.IsPersistent(aDataObject) &&
					IsImage((IDataObject)aDataObject) &&
					!((IViewMode)aDataObject).ModeFullAccess) {
					try {
						((IPersistentDataObject)aDataObject).Load();
					} catch (Exception e) {
						JLog.Error = e;
					}
				}
			}
			if (aDataObject is IRefObjectROID) {
				string refValue = ((IRefObjectROID)aDataObject).RefObjectROID;
				if (refValue != null) {
					try {
						this.ComposeDataObject(refValue);
					} catch (Exception e) {
						JLog.Error = e;
						this.dataObject = aDataObject;
					}
				} else {
					this.dataObject = aDataObject;
				}
			} else {
				this.dataObject = aDataObject;
			}
			if (this.dataObject == null) {
				throw new ArgumentException("dataObject may not be null");
			}
		}
		/// <summary>
		/// Each non-null source is turned into a data object through its own temporary codec, so
		/// files are read and references followed as for a single source. Null entries are skipped,
		/// and a Stream or any other unsupported type throws. The results are unioned into one
		/// blank object, from the last source to the first.
		/// </summary>
		private void ComposeDataObject(object[] sources) {
			if (sources==null) {
				throw new ArgumentException("sources may not be null");
			}
			int nrSources = sources.Length;
			IDataObject[] dataObjects = new IDataObject[nrSources];
			for (int i = 0; i < nrSources; i++) {
				object source = sources[i];
				if (source != null) {
					if (source is IDataObject) {
						DICOMCodec aCodec = new DICOMCodec((IDataObject)source);
						dataObjects[i] = aCodec.DataObject;
					} else if (source is Uri) {
						DICOMCodec aCodec = new DICOMCodec((Uri)source);
						dataObjects[i] = aCodec.DataObject;
					} else if (source is string) {
						DICOMCodec aCodec = new DICOMCodec((string)source);
						dataObjects[i] = aCodec.DataObject;
					} else if (source is DICOMCodec) {
						dataObjects[i] = ((DICOMCodec)source).DataObject;
					} else {
						throw new ArgumentException(Utils.Id(source));
					}
				}
			}
			dataObject = CreateDataObject(null, BrokerContext);
			string type = null;
			// Walking backwards means the type that survives is the one from the lowest-index
			// source that has a type. Example: types [Image, null, PS] set PS at index 2, skip
			// index 1, then set Image at index 0, so the result is Image.
			for (int i = dataObjects.Length - 1; i >= 0; i--) {
				if (dataObjects[i]!=null) {
					if (dataObjects[i].Type != null) {
						type = dataObjects[i].Type;
					}
					this.ShareFrom(dataObjects[i]);
				}
			}
			if (type != null) {
				DICOMCodecUtils.SetObjectType(dataObject, type);
			}
		}
		// internal
		public virtual void CopyFrom(IDataObject obj) {
			// When the source is hierarchical and this object is flat, this object is converted
			// first so the copy has somewhere to put nested items. A null source changes nothing.
			lock (this) {
				if (obj != null) { 
					if ( ! DICOMCodecUtils.IsHierarchical(this.DataObject) &&
						 DICOMCodecUtils.IsHierarchical(obj) ) {
						ConvertToHierarchicalDataObject();
					}
					DICOMCodecUtils.Copy(DataObject, obj);
				}
			}
		}
		/// <summary>
		/// Copies only those listed tags that the source has; a tag that fails is logged and
		/// skipped, so the rest still copy. tags must be non-null whenever obj is.
		/// </summary>
		public virtual void ShareFrom(IDataObject obj, uint[] tags) {
			lock (this) {
				if (obj != null) {
					int    nrOfTags = tags.Length;
					for (int i = 0; i < nrOfTags; i++) {
						try {
							uint tag = tags[i];
							IDataAttribute attr = obj.GetAttribute(tag);
							if (attr != null) {
								this.AddAttribute(attr);
							}
						} catch (Exception e) {
							JLog.Error = e;
						}
					}
				}
			}
		}
		/// <summary>
		/// Merges all attributes of obj into the current data object through DICOMCodecUtils.Union,
		/// under the instance lock.
		/// </summary>
		public virtual void ShareFrom(IDataObject obj) {
			lock (this) {
				DICOMCodecUtils.Union(DataObject, obj);
			}
		}
		// public
		public virtual void EnableRecursion() {
			// Must pair with an earlier DisableRecursion; Interlocked keeps the counter consistent
			// when several threads toggle it.
			Interlocked.Decrement(ref this.recursionLock);
		}   
		public virtual void DisableRecursion() {
			Interlocked.Increment(ref this.recursionLock);
		}
		/// <summary>
		/// Replaces the SOP instance UID with a newly generated one.
		/// </summary>
		public virtual void CreateSOPInstanceUID() {
			string uid = DICOMCodecUtils.GetDicomUID();
			this.SOPInstanceUID = uid;
		}
		public virtual void SetOverlayActivationLayer(int index, string layer) {
			// Overlay slot index maps to group 0x6000 + 2*index. Shifting that into the high half
			// and ORing with 0x60001001 leaves the group intact because its 0x6000 bits are
			// already set. Example: index 3 gives group 0x6006 and tag 0x60061001.
			uint group = (uint)(0x6000 + 2 * index);
			SetString(group << 16 | 0x60001001U, layer);
		}
		public virtual string GetOverlayActivationLayer(int index) {
			uint group = (uint)(0x6000 + 2 * index);
			string layer = GetString(group << 16 | 0x60001001U);
			return layer;
		}
		/// <summary>
		/// Wraps the bytes in an in-memory BulkData and stores it as OB with byte elements; unlike
		/// SetPixels, the frame count is left alone.
		/// </summary>
		public virtual void SetRawPixels(byte[] val, uint tag) {
			lock (this) {
				BulkData bulk = new BulkData();
				bulk.Init(val);
				SetAttributeValue(tag, VR.OB, DCTypes.UInt8, bulk);
			}
		}
		/// <summary>
		/// Setting pixels first drops the frame count tag, so NumberOfFrames falls back to 1 for
		/// any pixel data until a caller writes a new count. A null array removes the pixel tag; a
		/// ushort[] is flattened to bytes and goes back through the byte[] branch; any other type
		/// throws.
		/// </summary>
		protected internal virtual void SetPixels(Array val, uint tag) {
			lock (this) {
				if (HasAttribute(0x00280008U)) {
					RemoveTag(0x00280008U);
				}
				if (val == null) {
					RemoveTag(tag);
				} else if (val.GetType() == typeof(byte[])) {
					SetRawPixels((byte[])val, tag);
				} else if (val.GetType() == typeof(ushort[])) {
					byte[] bytes = ConvertPixelsToByteArray(val);
					SetPixels(bytes, tag);
				} else {
					throw new NotSupportedException("pixels must be byte[] or ushort[]");
				}
			}
		}
		/// <summary>
		/// Appends one frame by concatenating it to the whole existing pixel buffer, then writes
		/// the count. The count has to be written after Pixels because setting Pixels removes it.
		/// Example: with 2 frames of 512 bytes the buffer becomes 1536 bytes and NumberOfFrames 3.
		/// With no frames, the frame becomes the pixel data and the count 1.
		/// </summary>
		public virtual void AddFrame(object frame) {
			lock (this) {
				SaveOk();
				int nrFrames = NumberOfFrames;
				if (nrFrames > 0) {
					// Frame -1 asks GetRawPixels for the whole buffer rather than one frame.
					Array pixels = GetRawPixels(-1, DicomNodesConstants.BulkPixelDataTag);
					if (Ok) {
						byte[] frameBytes = ConvertPixelsToByteArray(frame);
						Array combined = ArrayFactory.Concatenate(pixels, frameBytes);
						// Both inputs go back to the ArrayFactory pool after concatenation,
						// including the caller's frame array, so the caller must not use it again.
						ArrayFactory.ReUse(pixels);
						ArrayFactory.ReUse(frameBytes);
						Pixels = combined;
					} else {
						throw new Exception("nrOfFrames > 0 but no pixels found.");
					}
				} else {
					Pixels = (Array)frame;
				}
				NumberOfFrames = nrFrames + 1;
				RestoreOk();
			}
		}
		/// <summary>
		/// Uses the stored high bit when it can be read and bitsStored - 1 otherwise, then returns
		/// the pixels with the high bit aligned.
		/// </summary>
		public override Array GetPixels(int frame) {
			lock (this) {
				int bitsAllocated = BitsAllocated;
				int bitsStored = BitsStored;
				SaveOk();
				int highBit = RealHighBit;
				RestoreOk();
				if (!OpOk) {
					highBit = bitsStored - 1;
				}
				return GetPixels(frame, bitsAllocated, bitsStored, highBit, DicomNodesConstants.BulkPixelDataTag, true, false);
			}
		}
		/// <summary>
		/// Reads the raw bytes of one frame, or of all frames for -1, lets BulkDataFilter repack
		/// them for the given bit layout, and converts the result with the layout the filter
		/// reports afterwards, which it may have changed. Ok is cleared when there are no raw bytes
		/// or the filter returns nothing.
		/// </summary>
		public virtual Array GetPixels(int frame, int bitsAllocated, int bitsStored, int highBit, uint tag, bool alignHighbit, bool minimizeBitsAllocated) {
			lock (this) {
				Array retVal = null;
				byte[] raw = GetRawPixels(frame, tag);
				if (raw != null) {
					BulkDataFilter filter = new BulkDataFilter(raw, bitsAllocated, bitsStored, highBit);
					byte[] filtered = filter.GetBulk(alignHighbit, minimizeBitsAllocated, false);
					bitsAllocated = filter.BitsAllocated;
					bitsStored = filter.BitsStored;
					// The raw buffer is recycled only when the filter produced a new array;
					// otherwise it is the result and must stay alive.
					if (raw != filtered) {
						ArrayFactory.ReUse(raw);
					}
					if (filtered == null) {
						Ok = false;
						return null;
					}
					retVal = ConvertByteArrayToPixels(bitsAllocated, bitsStored, filtered);
				}
				if (retVal == null) {
					Ok = false;
				}
				return retVal;
			}
		}
		/// <summary>
		/// Only bulk values implementing IBulkDataMemory give an array; a missing tag, another
		/// value type or a null array clears Ok.
		/// </summary>
		public virtual byte[] GetRawPixelsByReference(uint tag) {
			byte[] retVal = null;
			IDataAttributeValue attrValue = GetAttributeValue(tag);
			if (attrValue == null) {
				Ok = false;
			} else if (attrValue is IBulkDataMemory) {
				IBulkDataMemory memory = (IBulkDataMemory)attrValue;
				retVal = memory.BulkDataByReference;
				if (retVal == null) {
					Ok = false;
				}
			} else {
				Ok = false;
			}
			return retVal;
		}
		/// <summary>
		/// Only random-access bulk values qualify; the offset and size reported alongside the
		/// managed memory are discarded.
		/// </summary>
		public virtual IPrimitiveArray GetPrimitiveArray(uint tag) {
			IPrimitiveArray retVal = null;
			IDataAttributeValue attrValue = GetAttributeValue(tag);
			if (attrValue == null) {
				Ok = false;
			} else if (attrValue is IBulkDataRandom) {
				IBulkDataRandom random = (IBulkDataRandom)attrValue;
				long offset, size;
				retVal = random.GetManagedMemoryBulk(out offset, out size);
				if (retVal == null) {
					Ok = false;
				}
			} else {
				Ok = false;
			}
			return retVal;
		}
		/// <summary>
		/// For frame &gt;= 0 the bulk size is split evenly over the frame count, which is read with
		/// recursion disabled so only this object's own count applies. Example: 1,048,576 bytes
		/// over 4 frames gives 262,144 bytes per frame, and frame 2 starts at 524,288. Frame -1
		/// reads the whole bulk. A value that is not bulk data throws.
		/// </summary>
		public virtual byte[] GetRawPixels(int frame, uint tag) {
			byte[] retVal = null;
			IDataAttributeValue attrValue = GetAttributeValue(tag);
			if (attrValue == null) {
				Ok = false;
			} else if (attrValue is IBulkData) {
				IBulkData bulk = (IBulkData)attrValue;
				if (frame >= 0) {
					DisableRecursion();
					int nrFrames = NumberOfFrames;
					EnableRecursion();
					int frameSize = (int)(bulk.Size / nrFrames);
					int offset = frame * frameSize;
					retVal = GetBulkSegment(offset, frameSize, bulk);
				} else {
					retVal = GetBulkSegment(0L, bulk.Size, bulk);
				}
				if (retVal == null) {
					Ok = false;
				}
			} else {
				throw new Exception(Utils.Id(attrValue) + " not supported.");
			}
			return retVal;
		}
		/// <summary>
		/// Returns a byte[] as it is; a ushort[] is copied byte for byte in memory order into a
		/// pooled array twice as long, and the word array goes back to the pool. Example: 3 words
		/// become 6 bytes.
		/// </summary>
		private static byte[] ConvertPixelsToByteArray(object pixelData) {
			if (pixelData.GetType() == typeof(byte[])) {
				return (byte[])pixelData;
			}
			if (pixelData.GetType() == typeof(ushort[])) {
				ushort[] words = (ushort[])pixelData;
				int nrWords = words.Length;
				int nrBytes = nrWords * 2;
				byte[] bytes = (byte[])ArrayFactory.Create(typeof(byte), nrBytes);
				Buffer.BlockCopy(words, 0, bytes, 0, nrBytes);
				ArrayFactory.ReUse(words);
				return bytes;
			}
			throw new NotSupportedException("pixels must be byte[] or ushort[]");
		}
		/// <summary>
		/// One-bit data is passed through DataConverter.Flip; up to 8 bits stays a byte array; up
		/// to 16 bits is copied into a pooled ushort array in memory byte order and the byte array
		/// is recycled. For signed pixels, adding 2^(bitsStored-1) and masking to bitsStored bits
		/// turns two's complement into offset binary, so the smallest value maps to 0.
		/// </summary>
		internal unsafe Array ConvertByteArrayToPixels(int bitsAllocated, int bitsStored, byte[] dicomPixelData) {
			Array retVal;
			if (bitsAllocated == 1) {
				DataConverter.Flip(dicomPixelData);
				retVal = dicomPixelData;
			} else if (bitsAllocated <= 8) {
				if (SignedPixels) {
					int length = dicomPixelData.Length;
					// Example with bitsStored 8: -3 is stored as 253; 253 + 128 = 381, and masking
					// with 0xFF gives 125, which is -3 + 128.
					byte offset = (byte)(1 << (bitsStored - 1));
					byte mask = (byte)((1 << bitsStored) - 1);
					for (int i = 0; i < length; i++) {
						dicomPixelData[i] = (byte)((dicomPixelData[i] + offset) & mask);
					}
				}
				retVal = dicomPixelData;
			} else if (bitsAllocated <= 16) {
				int length = dicomPixelData.Length / 2;
				ushort[] words = (ushort[])ArrayFactory.Create(typeof(ushort), length);
				fixed (byte* src = dicomPixelData) {
					fixed (ushort* dst = words) {
						ArrayFactory.Copy(new IntPtr(src), new IntPtr(dst), (long)dicomPixelData.Length);
					}
				}
				if (SignedPixels) {
					// Example with bitsStored 12: -3 stored as 0xFFFD plus 2048 gives 67,581, and
					// masking with 0x0FFF leaves 2045, which is -3 + 2048; the sign-extended high
					// bits fall away in the mask.
					ushort offset = (ushort)(1 << (bitsStored - 1));
					ushort mask = (ushort)((1 << bitsStored) - 1);
					for (int i = 0; i < length; i++) {
						words[i] = (ushort)((words[i] + offset) & mask);
					}
				}
				retVal = words;
				ArrayFactory.ReUse(dicomPixelData);
			} else {
				throw new Exception("Invalid Allocated Depth: " + bitsAllocated);
			}
			return retVal;
		}
		/// <summary>
		/// Same as GetPixels(frame) but leaves the high bit where it is stored; the return type is
		/// object although the value is the same pixel array.
		/// </summary>
		public virtual object GetUnalignedPixels(int frame) {
			lock (this) {
				int bitsAllocated = BitsAllocated;
				int bitsStored = BitsStored;
				SaveOk();
				int highBit = RealHighBit;
				RestoreOk();
				if (!OpOk) {
					highBit = bitsStored - 1;
				}
				return GetPixels(frame, bitsAllocated, bitsStored, highBit, DicomNodesConstants.BulkPixelDataTag, false, false);
			}
		}
		/// <summary>
		/// Returns a pooled array of exactly size bytes starting at offset, or null when fewer
		/// bytes come back. Random-access bulk reads the range directly.
		/// </summary>
		protected internal virtual byte[] GetBulkSegment(long offset, long size, IBulkData bulkData) {
			lock (this) {
				byte[] segment;
				if (bulkData is IBulkDataRandomAccess) {
					segment = (byte[])ArrayFactory.Create(typeof(byte), size);
					long read = ((IBulkDataRandomAccess)bulkData).GetBulkSegment(offset, size, ref segment, 0L);
					if (read != size) {
						ArrayFactory.ReUse(segment);
						JLog.Trace = "Error reading DAI.IBulkDataRandomAccess: " +
							Msg.Format("offset", offset) +
							Msg.Format("requested size", size) +
							Msg.Format("returned size", read) +
							new Msg(bulkData);
						segment = null;
					}
				} else if (bulkData is IBulkDataAccess) {
					// Access without random reads fetches everything from the start up to the end
					// of the range, then copies out the tail when the range does not start at
					// zero. Example: offset 524,288 and size 262,144 read 786,432 bytes and keep
					// the last 262,144.
					long end = offset + size;
					segment = (byte[])ArrayFactory.Create(typeof(byte), end);
					((IBulkDataAccess)bulkData).GetBulk(end, ref segment);
					if (offset > 0) {
						byte[] part = (byte[])ArrayFactory.Create(typeof(byte), size);
						ArrayFactory.Copy(segment, offset, part, 0L, size);
						ArrayFactory.ReUse(segment);
						segment = part;
					}
				} else {
					segment = (byte[])ArrayFactory.Create(typeof(byte), size);
					// Stream bulk goes through a BulkDataWindow kept in static fields. The window
					// is shared by all codec instances, so it is set up and read under one static
					// lock, and rebuilt whenever a different bulk object arrives. Otherwise it is
					// reused even when offset and size differ from those it was set up with.
					long read;
					lock (bulkDataStreamLock) {
						if (!ReferenceEquals(bulkDataStream, bulkData)) {
							bulkDataStream = (IBulkDataStreamAccess)bulkData;
							bulkDataStreamProxy = new BulkDataWindow();
							bulkDataStreamProxy.Init(offset, size, bulkData);
						}
						read = bulkDataStreamProxy.GetBulkSegment(offset, size, ref segment, 0L);
					}
					// A short stream read is logged as an error, while the random-access branch
					// above only traces it.
					if (read != size) {
						ArrayFactory.ReUse(segment);
						JLog.Error = "Error reading DAI.IBulkDataStreamAccess: " +
							Msg.Format("offset", offset) +
							Msg.Format("requested size", size) +
							Msg.Format("returned size", read);
						segment = null;
					}
				}
				return segment;
			}
		}
		/// <summary>
		/// Index -1 picks the first of the 16 overlay groups with no bit-position tag. Example:
		/// with groups 0x6000 and 0x6002 in use the loop stops at index 2, group 0x6004; with all
		/// 16 in use it ends at 16 and the bounds check throws.
		/// </summary>
		public virtual void SetOverlay(Overlay overlay, int index, int frameOrigin) {
			lock (this) {
				if (index == -1) {
					for (index = 0; index < 16; index++) {
						uint group = (uint)(0x6000 + 2 * index);
						if (!HasAttribute(group << 16 | 0x60000102U)) {
							break;
						}
					}
				}
				if (index > 15) {
					throw new Exception("index out of bounds: " + index);
				}
				string layer = overlay.Layer;
				if (layer != null) {
					SetOverlayActivationLayer(index, layer);
				}
				// Group number in the high half; ORing it with the 0x6000xxxx element constants
				// keeps that group and adds the element.
				uint groupMask = (uint)((0x6000 + 2 * index) << 16);
				SetString(groupMask | 0x60000040U, overlay.Graphics ? "G" : "R");
				// Bit position 0 with one allocated bit matches how GetOverlay reads a group that
				// has its own data tag.
				SetUInt16(groupMask | 0x60000102U, 0);
				SetUInt16(groupMask | 0x60000010U, (ushort)overlay.Bitmap.Size.Height);
				SetUInt16(groupMask | 0x60000011U, (ushort)overlay.Bitmap.Size.Width);
				// Origin is written row first, column second, so Y comes before X; GetOverlay
				// reads it back in that order.
				short[] origin = new short[]{(short)overlay.Location.Y, (short)overlay.Location.X};
				SetInt16Array(groupMask | 0x60000050U, origin);
				SetUInt16(groupMask | 0x60000100U, 1);
				// A frame origin is written only when it is positive.
				if (frameOrigin > 0) {
					SetUInt16(groupMask | 0x60000051U, (ushort)frameOrigin);
				}
				byte[] bits = ExtractDICOMOverlay(overlay.Bitmap);
				BulkData bulk = new BulkData();
				bulk.Init(bits);
				SetAttributeValue(groupMask | 0x60003000U, VR.OB, DCTypes.UInt8, bulk);
				if (overlay.Description != null) {
					SetString(groupMask | 0x60000022U, overlay.Description, 10);
				}
				if (overlay.Subtype != null) {
					SetString(groupMask | 0x60000045U, overlay.Subtype, 10);
				}
				if (overlay.Label != null) {
					SetString(groupMask | 0x60001500U, overlay.Label, 10);
				}
				// NaN means not set; the area is truncated to an integer before being written.
				if (!double.IsNaN(overlay.RoiArea)) {
					SetInt32String(groupMask | 0x60001301U, (int)overlay.RoiArea);
				}
				if (!double.IsNaN(overlay.RoiMean)) {
					SetDoubleString(groupMask | 0x60001302U, overlay.RoiMean);
				}
				if (!double.IsNaN(overlay.RoiStandardDeviation)) {
					SetDoubleString(groupMask | 0x60001303U, overlay.RoiStandardDeviation);
				}
			}
		}
		/// <summary>
		/// A negative index selects the first group that has a bit-position tag; when none has one
		/// the index ends at 16, which clears Ok and returns null. Any exception inside is logged,
		/// clears Ok and leaves the result null.
		/// </summary>
		public virtual Overlay GetOverlay(int index, string aType) {
			lock (this) {
				Overlay retVal = null;
				try {
					if (index < 0) {
						for (index = 0; index < 16; index++) {
							uint group = (uint)(0x6000 + 2 * index);
							if (HasAttribute(group << 16 | 0x60000102U)) {
								break;
							}
						}
					}
					if (index > 15) {
						Ok = false;
						return null;
					}
					uint groupMask = (uint)((0x6000 + 2 * index) << 16);
					if (!HasAttribute(groupMask | 0x60000102U)) {
						Ok = false;
					} else {
						SaveOk();
						string layer = GetOverlayActivationLayer(index);
						RestoreOk();
						string type = GetString(groupMask | 0x60000040U);
						// When aType is given, the overlay's stored type letter must match it,
						// ignoring case.
						if (aType != null && !Compare.EqualsIgnoreCase(type, aType)) {
							Ok = false;
							return null;
						}
						int bitPosition = GetUInt16(groupMask | 0x60000102U);
						int rows = GetUInt16(groupMask | 0x60000010U);
						int cols = GetUInt16(groupMask | 0x60000011U);
						short[] origin = GetInt16Array(groupMask | 0x60000050U, 2);
						int originRow = origin[0];
						int originCol = origin[1];
						int bitsAllocated = GetUInt16(groupMask | 0x60000100U);
						// The bit position must lie inside the allocated bits; a corrupt value
						// throws, and the outer catch turns that into a null result.
						if (bitPosition >= bitsAllocated) {
							throw new Exception("Corrupted DICOM overlay: bitPosition[" + bitPosition + "] does not fit in bitsAllocated[" + bitsAllocated + "]");
						}
						Array pixels = null;
						uint dataTag = groupMask | 0x60003000U;
						// Pixels come from the group's own data tag when present, read with all
						// allocated bits as stored bits and no alignment; otherwise frame 0 of the
						// image pixel data is used, and the bit position picks the overlay plane
						// out of it.
						if (HasAttribute(dataTag)) {
							pixels = GetPixels(-1, bitsAllocated, bitsAllocated, bitsAllocated - 1, dataTag, false, false);
						} else if (HasPixelData()) {
							pixels = GetPixels(0);
						} else {
							JLog.Error = "Cannot read overlay pixeldata from:" + DAIDictionaryUtil.GetAttributeDefinition(dataTag, Dictionary).Name;
						}
						if (pixels != null) {
							OverlayBitMap bitmap;
							// One-bit data needs no bit position; deeper data hands bitPosition to
							// OverlayBitMap.
							if (bitsAllocated == 1) {
								bitmap = new OverlayBitMap(pixels, cols, rows);
							} else {
								bitmap = new OverlayBitMap(pixels, bitPosition, cols, rows);
							}
							ArrayFactory.ReUse(pixels);
							retVal = new Overlay();
							retVal.Layer = layer;
							retVal.Bitmap = bitmap;
							// Point takes x before y, so the column origin goes first here
							// although it was stored second.
							retVal.Location = new System.Drawing.Point(originCol, originRow);
							retVal.Graphics = type.Equals("G");
						} else {
							Ok = false;
							JLog.Error = "overlay pixels not found";
							return null;
						}
						// Presence is checked in the overlay's own group. These optional fields
						// apply only when pixels were found; without them no overlay is returned.
						if (HasAttribute(groupMask | 0x60000022U)) {
							retVal.Description = GetString(groupMask | 0x60000022U);
						}
						if (HasAttribute(groupMask | 0x60000045U)) {
							retVal.Subtype = GetString(groupMask | 0x60000045U);
						}
						if (HasAttribute(groupMask | 0x60001500U)) {
							retVal.Label = GetString(groupMask | 0x60001500U);
						}
						if (HasAttribute(groupMask | 0x60001301U)) {
							int? area = GetNullableInt32(groupMask | 0x60001301U);
							retVal.RoiArea = !area.HasValue ? double.NaN : area.Value;
						}
						if (HasAttribute(groupMask | 0x60001302U)) {
							double? mean = GetNullableDouble(groupMask | 0x60001302U);
							retVal.RoiMean = !mean.HasValue ? double.NaN : mean.Value;
						}
						if (HasAttribute(groupMask | 0x60001303U)) {
							double? deviation = GetNullableDouble(groupMask | 0x60001303U);
							retVal.RoiStandardDeviation = !deviation.HasValue ? double.NaN : deviation.Value;
						}
					}
				} catch (Exception e) {
					JLog.Error = e;
					Ok = false;
				}
				return retVal;
			}
		}
		/// <summary>
		/// Scans the same 16 groups as SetOverlay and stops at the first with a bit-position tag.
		/// </summary>
		public virtual bool HasOverlays() {
			for (int index = 0; index < 16; index++) {
				uint group = (uint)(0x6000 + 2 * index);
				if (HasAttribute(group << 16 | 0x60000102U)) {
					return true;
				}
			}
			return false;
		}
		public virtual void RemoveOverlays() {
			foreach (uint tag in DataObject.AttributeTags) {
				// The mask keeps the top 11 bits, so groups 0x6000 to 0x601F all match, including
				// odd groups and activation-layer tags. Example: 0x60061001 & 0xFFE00000 =
				// 0x60000000 and is removed; 0x00280010 gives 0 and stays.
				if ((tag & 0xFFE00000U) == 0x60000000U) {
					RemoveTag(tag);
				}
			}
		}
		/// <summary>
		/// Checks this object only; pixel data held by a parent does not count.
		/// </summary>
		public virtual bool HasPixelData() {
			return HasAttribute(DicomNodesConstants.BulkPixelDataTag);
		}
		//
		// attribute access
		//
		public virtual void SetInt16(uint tag, short val) {
			// Setters write only to this object's own data, not to a parent.
			short[] values = new short[]{val};
			((IDataObjectWriteAccess)DataObject).SetInt16(tag, 1, 18, values);
		}
		/// <summary>
		/// Pattern shared by the scalar getters below: OpOk starts true; a local tag yields its
		/// first value; a missing tag is asked of the parent codec and its OpOk is copied; no
		/// parent, a null array or any exception clears OpOk and returns 0. An empty array throws
		/// on values[0] and lands in the catch, so it also reads as 0 with OpOk false.
		/// </summary>
		public virtual short GetInt16(uint tag) {
			OpOk = true;
			short retVal = 0;
			try {
				if (HasAttribute(tag)) {
					short[] values = ((IDataObjectReadAccess)DataObject).GetInt16(tag);
					if (values == null) {
						OpOk = false;
					} else {
						retVal = values[0];
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetInt16(tag);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		public virtual void SetUInt16(uint tag, ushort val) {
			ushort[] values = new ushort[]{val};
			((IDataObjectWriteAccess)DataObject).SetUInt16(tag, 3, 24, values);
		}
		/// <summary>
		/// Same lookup as GetInt16 for unsigned 16-bit values; most of the image properties below
		/// read through it.
		/// </summary>
		public virtual ushort GetUInt16(uint tag) {
			OpOk = true;
			ushort retVal = 0;
			try {
				if (HasAttribute(tag)) {
					ushort[] values = ((IDataObjectReadAccess)DataObject).GetUInt16(tag);
					if (values == null) {
						OpOk = false;
					} else {
						retVal = values[0];
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetUInt16(tag);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		public virtual void SetInt32(uint tag, int val) {
			int[] values = new int[]{val};
			((IDataObjectWriteAccess)DataObject).SetInt32(tag, 5, 16, values);
		}
		/// <summary>
		/// Same int as SetInt32, but passed with the representation code the integer-string setters
		/// marked IS below rely on.
		/// </summary>
		public virtual void SetInt32String(uint tag, int val) {
			int[] values = new int[]{val};
			((IDataObjectWriteAccess)DataObject).SetInt32(tag, 5, 9, values);
		}
		/// <summary>
		/// Same lookup as GetInt16; the frame count and instance number read through it.
		/// </summary>
		public virtual int GetInt32(uint tag) {
			OpOk = true;
			int retVal = 0;
			try {
				if (HasAttribute(tag)) {
					int[] values = ((IDataObjectReadAccess)DataObject).GetInt32(tag);
					if (values == null) {
						OpOk = false;
					} else {
						retVal = values[0];
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetInt32(tag);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		/// <summary>
		/// Unlike GetInt32, OpOk is left alone: a missing, empty or unreadable value just gives
		/// null, after the parent has been asked.
		/// </summary>
		protected virtual int? GetNullableInt32(uint tag) {
			int? retVal = null;
			try {
				if (HasAttribute(tag)) {
					int[] values = ((IDataObjectReadAccess)DataObject).GetInt32(tag);
					if (values != null && values.Length > 0) {
						retVal = values[0];
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetNullableInt32(tag);
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
			}
			return retVal;
		}
		public virtual void SetUInt32(uint tag, uint val) {
			uint[] values = new uint[]{val};
			((IDataObjectWriteAccess)DataObject).SetUInt32(tag, 7, 22, values);
		}
		public virtual uint GetUInt32(uint tag) {
			OpOk = true;
			uint retVal = 0;
			try {
				if (HasAttribute(tag)) {
					uint[] values = ((IDataObjectReadAccess)DataObject).GetUInt32(tag);
					if (values == null) {
						OpOk = false;
					} else {
						retVal = values[0];
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetUInt32(tag);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		public virtual void SetInt64(uint tag, long val) {
			long[] values = new long[]{val};
			((IDataObjectWriteAccess)DataObject).SetInt64(tag, 9, 22, values);
		}
		public virtual long GetInt64(uint tag) {
			OpOk = true;
			long retVal = 0;
			try {
				if (HasAttribute(tag)) {
					long[] values = ((IDataObjectReadAccess)DataObject).GetInt64(tag);
					if (values == null) {
						OpOk = false;
					} else {
						retVal = values[0];
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetInt64(tag);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		public virtual void SetSingle(uint tag, float val) {
			float[] values = new float[]{val};
			((IDataObjectWriteAccess)DataObject).SetSingle(tag, 11, 7, values);
		}
		public virtual float GetSingle(uint tag) {
			OpOk = true;
			float retVal = 0f;
			try {
				if (HasAttribute(tag)) {
					float[] values = ((IDataObjectReadAccess)DataObject).GetSingle(tag);
					if (values == null) {
						OpOk = false;
					} else {
						retVal = values[0];
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetSingle(tag);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		public virtual void SetDouble(uint tag, double val) {
			double[] values = new double[]{val};
			((IDataObjectWriteAccess)DataObject).SetDouble(tag, 13, 8, values);
		}
		public virtual double GetDouble(uint tag) {
			OpOk = true;
			double retVal = 0d;
			try {
				if (HasAttribute(tag)) {
					double[] values = ((IDataObjectReadAccess)DataObject).GetDouble(tag);
					if (values == null) {
						OpOk = false;
					} else {
						retVal = values[0];
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetDouble(tag);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		/// <summary>
		/// Same as GetNullableInt32 for doubles; GetOverlay uses it for the optional ROI mean and
		/// deviation.
		/// </summary>
		protected virtual double? GetNullableDouble(uint tag) {
			double? retVal = null;
			try {
				if (HasAttribute(tag)) {
					double[] values = ((IDataObjectReadAccess)DataObject).GetDouble(tag);
					if (values != null && values.Length > 0) {
						retVal = values[0];
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetNullableDouble(tag);
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
			}
			return retVal;
		}
		public virtual void SetString(uint tag, string val) {
			string[] values = new string[]{val};
			((IDataObjectWriteAccess)DataObject).SetString(tag, 15, 3, values);
		}
		public virtual void SetString(uint tag, string val, int dicomVr) {
			string[] values = new string[]{val};
			((IDataObjectWriteAccess)DataObject).SetString(tag, 15, dicomVr, values);
		}
		/// <summary>
		/// A tag that is present but yields no array reads as an empty string with OpOk still true;
		/// only absence everywhere or an exception gives null with OpOk false.
		/// </summary>
		public virtual string GetString(uint tag) {
			OpOk = true;
			string retVal = null;
			try {
				if (HasAttribute(tag)) {
					string[] values = ((IDataObjectReadAccess)DataObject).GetString(tag);
					if (values == null) {
						retVal = "";
					} else {
						retVal = values[0];
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetString(tag);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		public virtual void SetStringArray(uint tag, string[] values) {
			((IDataObjectWriteAccess)DataObject).SetString(tag, 16, 3, values);
		}
		/// <summary>
		/// size is a minimum: fewer elements give null with OpOk false, more are returned whole.
		/// Example: size 2 with three stored values returns all three.
		/// </summary>
		public virtual string[] GetStringArray(uint tag, int size) {
			OpOk = true;
			string[] retVal = null;
			try {
				if (HasAttribute(tag)) {
					retVal = ((IDataObjectReadAccess)DataObject).GetString(tag);
					if (retVal == null) {
						OpOk = false;
					} else if (retVal.Length < size) {
						OpOk = false;
						retVal = null;
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetStringArray(tag, size);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		public virtual void SetSingleArray(uint tag, float[] values) {
			((IDataObjectWriteAccess)DataObject).SetSingle(tag, 12, 7, values);
		}
		/// <summary>
		/// Without a size any stored array is accepted, including an empty one.
		/// </summary>
		public virtual float[] GetSingleArray(uint tag) {
			OpOk = true;
			float[] retVal = null;
			try {
				if (HasAttribute(tag)) {
					retVal = ((IDataObjectReadAccess)DataObject).GetSingle(tag);
					if (retVal == null) {
						OpOk = false;
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetSingleArray(tag);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		public virtual float[] GetSingleArray(uint tag, int size) {
			OpOk = true;
			float[] retVal = null;
			try {
				if (HasAttribute(tag)) {
					retVal = ((IDataObjectReadAccess)DataObject).GetSingle(tag);
					if (retVal == null) {
						OpOk = false;
					} else if (retVal.Length < size) {
						OpOk = false;
						retVal = null;
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetSingleArray(tag, size);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		public virtual void SetDoubleArray(uint tag, double[] values) {
			((IDataObjectWriteAccess)DataObject).SetDouble(tag, 14, 8, values);
		}
		public virtual void SetDoubleStringArray(uint tag, double[] values) {
			((IDataObjectWriteAccess)DataObject).SetDouble(tag, 14, 5, values);
		}
		/// <summary>
		/// Single value written with the same representation code as the DS-marked rescale setters
		/// below.
		/// </summary>
		public virtual void SetDoubleString(uint tag, double val) {
			double[] values = new double[]{val};
			((IDataObjectWriteAccess)DataObject).SetDouble(tag, 13, 5, values);
		}
		public virtual double[] GetDoubleArray(uint tag) {
			OpOk = true;
			double[] retVal = null;
			try {
				if (HasAttribute(tag)) {
					retVal = ((IDataObjectReadAccess)DataObject).GetDouble(tag);
					if (retVal == null) {
						OpOk = false;
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetDoubleArray(tag);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		public virtual double[] GetDoubleArray(uint tag, int size) {
			OpOk = true;
			double[] retVal = null;
			try {
				if (HasAttribute(tag)) {
					retVal = ((IDataObjectReadAccess)DataObject).GetDouble(tag);
					if (retVal == null) {
						OpOk = false;
					} else if (retVal.Length < size) {
						OpOk = false;
						retVal = null;
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetDoubleArray(tag, size);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		public virtual void SetObjectArray(uint tag, IDataObject[] values) {
			((IDataObjectWriteAccess)DataObject).SetDataObject(tag, PMSValueRepresentation.ATTR_SQ, 17, values);
		}
		/// <summary>
		/// Sequence items, with the same parent fallback and OpOk handling as the other getters.
		/// </summary>
		public virtual IDataObject[] GetObjectArray(uint tag) {
			OpOk = true;
			IDataObject[] retVal = null;
			try {
				if (HasAttribute(tag)) {
					retVal = ((IDataObjectReadAccess)DataObject).GetDataObject(tag);
					if (retVal == null) {
						OpOk = false;
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetObjectArray(tag);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		public virtual void SetInt32Array(uint tag, int[] values) {
			((IDataObjectWriteAccess)DataObject).SetInt32(tag, 6, 16, values);
		}
		public virtual void SetInt32StringArray(uint tag, int[] values) {
			((IDataObjectWriteAccess)DataObject).SetInt32(tag, 6, 9, values);
		}
		public virtual void SetUInt32Array(uint tag, uint[] values) {
			((IDataObjectWriteAccess)DataObject).SetUInt32(tag, 8, 22, values);
		}
		public virtual int[] GetInt32Array(uint tag, int size) {
			OpOk = true;
			int[] retVal = null;
			try {
				if (HasAttribute(tag)) {
					retVal = ((IDataObjectReadAccess)DataObject).GetInt32(tag);
					if (retVal == null) {
						OpOk = false;
					} else if (retVal.Length < size) {
						OpOk = false;
						retVal = null;
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetInt32Array(tag, size);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		public virtual int[] GetInt32Array(uint tag) {
			OpOk = true;
			int[] retVal = null;
			try {
				if (HasAttribute(tag)) {
					retVal = ((IDataObjectReadAccess)DataObject).GetInt32(tag);
					if (retVal == null) {
						OpOk = false;
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetInt32Array(tag);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		public virtual uint[] GetUInt32Array(uint tag) {
			OpOk = true;
			uint[] retVal = null;
			try {
				if (HasAttribute(tag)) {
					retVal = ((IDataObjectReadAccess)DataObject).GetUInt32(tag);
					if (retVal == null) {
						OpOk = false;
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetUInt32Array(tag);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		/// <summary>
		/// Arrays longer than 32767 elements are passed with a different second representation code
		/// than shorter ones; SetInt16Array uses the same threshold.
		/// </summary>
		public virtual void SetUInt16Array(uint tag, ushort[] values) {
			((IDataObjectWriteAccess)DataObject).SetUInt16(tag, 4, values.Length > 32767 ? 13 : 24, values);
		}
		/// <summary>
		/// Same as the other sized getters, but a too-short array is also logged with the requested
		/// and available lengths.
		/// </summary>
		public virtual ushort[] GetUInt16Array(uint tag, int size) {
			OpOk = true;
			ushort[] retVal = null;
			try {
				if (HasAttribute(tag)) {
					retVal = ((IDataObjectReadAccess)DataObject).GetUInt16(tag);
					if (retVal == null) {
						OpOk = false;
					} else if (retVal.Length < size) {
						JLog.Error = string.Format("Requested size {0} is not available. Available: {1}", size, retVal.Length);
						OpOk = false;
						retVal = null;
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetUInt16Array(tag, size);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		public virtual void SetInt16Array(uint tag, short[] values) {
			((IDataObjectWriteAccess)DataObject).SetInt16(tag, 2, values.Length > 32767 ? 13 : 18, values);
		}
		public virtual short[] GetInt16Array(uint tag, int size) {
			OpOk = true;
			short[] retVal = null;
			try {
				if (HasAttribute(tag)) {
					retVal = ((IDataObjectReadAccess)DataObject).GetInt16(tag);
					if (retVal == null) {
						OpOk = false;
					} else if (retVal.Length < size) {
						OpOk = false;
						retVal = null;
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetInt16Array(tag, size);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		public virtual void SetByteArray(uint tag, byte[] values) {
			((IDataObjectWriteAccess)DataObject).SetByte(tag, 0, 12, values);
		}
		public virtual byte[] GetByteArray(uint tag, int size) {
			OpOk = true;
			byte[] retVal = null;
			try {
				if (HasAttribute(tag)) {
					retVal = ((IDataObjectReadAccess)DataObject).GetByte(tag);
					if (retVal == null) {
						OpOk = false;
					} else if (retVal.Length < size) {
						OpOk = false;
						retVal = null;
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetByteArray(tag, size);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		/// <summary>
		/// Adds the attribute object to this data object through IDataObjectModify.
		/// </summary>
		public virtual void AddAttribute(IDataAttribute attribute) {
			((IDataObjectModify)DataObject).AddAttribute(attribute);
		}
		public virtual IDataAttribute GetAttribute(uint tag) {
			OpOk = true;
			IDataAttribute retVal = null;
			try {
				if (HasAttribute(tag)) {
					retVal = DataObject.GetAttribute(tag);
					if (retVal == null) {
						OpOk = false;
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetAttribute(tag);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		public virtual void SetAttributeValue(uint tag, int pmsRepresentation, int dicomRepresentation, IDataAttributeValue attributeValue) {
			((IDataObjectAttributeModify)DataObject).SetAttributeValue(tag, pmsRepresentation, dicomRepresentation, attributeValue);
		}
		/// <summary>
		/// Both representations are looked up from this data object for the tag before the value is
		/// stored.
		/// </summary>
		public virtual void SetAttributeValue(uint tag, IDataAttributeValue attributeValue) {
			((IDataObjectAttributeModify)DataObject).SetAttributeValue(tag,
				DAIUtil.GetPMSValueRepresentation(DataObject, tag),
				DAIUtil.GetDicomValueRepresentation(DataObject, tag),
				attributeValue);
		}
		public virtual IDataAttributeValue GetAttributeValue(uint tag) {
			OpOk = true;
			IDataAttributeValue retVal = null;
			try {
				if (HasAttribute(tag)) {
					retVal = DataObject.GetAttributeValue(tag);
					if (retVal == null) {
						OpOk = false;
					}
				} else {
					DICOMCodec parent = GetParentCodec(tag);
					if (parent != null) {
						retVal = parent.GetAttributeValue(tag);
						if (!parent.OpOk) {
							OpOk = false;
						}
					} else {
						OpOk = false;
					}
				}
			} catch (Exception e) {
				JLog.Error = e;
				OpOk = false;
			}
			return retVal;
		}
		/// <summary>
		/// Removes only from this object; if the parent also holds the tag, the getters keep
		/// returning the parent's value afterwards.
		/// </summary>
		public virtual bool RemoveTag(uint tag) {
			bool removed = false;
			if (HasAttribute(tag)) {
				((IDataObjectWriteAccess)DataObject).RemoveTag(tag);
				removed = true;
			}
			return removed;
		}
		/// <summary>
		/// The tag list is taken once before removing, so removal does not disturb the iteration.
		/// </summary>
		public virtual void RemoveAllAttributes() {
			int nrAttributes = DataObject.NumberOfAttributes;
			if (nrAttributes > 0) {
				uint[] tags = DataObject.AttributeTags;
				for (int i = 0; i < tags.Length; i++) {
					RemoveTag(tags[i]);
				}
			}
		}
		public virtual bool HasAttribute(uint tag) {
			return DataObject.HasAttribute(tag);
		}
		/// <summary>
		/// Walks up the parent chain under the same rules as the getters, stopping when recursion
		/// is disabled or at group 0x0028 of an image.
		/// </summary>
		public virtual bool HasAttributeRecursive(uint tag) {
			if (HasAttribute(tag)) {
				return true;
			}
			DICOMCodec parent = GetParentCodec(tag);
			return parent != null && parent.HasAttributeRecursive(tag);
		}
		public virtual bool IsPresentationState() {
			return IsPresentationState(DataObject);
		}
		public virtual bool IsImage() {
			return IsImage(DataObject);
		}
		/// <summary>
		/// True for kinds Image or IconImage, for a type DICOMSOPConstants recognises as an image,
		/// or for a FOREIGN type, in any case, that has pixel data or a frame count tag. Null and
		/// non-data-objects give false.
		/// </summary>
		public static bool IsImage(object anObject) {
			IDataObject obj = anObject as IDataObject;
			if (obj != null) {
				if (obj.IsKindOfType("Image") || obj.IsKindOfType("IconImage")) {
					return true;
				}
				string type = obj.Type;
				return type != null &&
					(DICOMSOPConstants.IsImage(type) ||
					 (Compare.EqualsIgnoreCase(type, "FOREIGN") &&
					  (obj.HasAttribute(DicomNodesConstants.BulkPixelDataTag) || obj.HasAttribute(0x00280008U))));
			}
			return false;
		}
		/// <summary>
		/// Object kinds are tried first; only an object with no type or type FOREIGN is opened in a
		/// temporary codec, and its SOP class UID is compared, ignoring case, with two fixed UIDs.
		/// An IOException from composing gives false.
		/// </summary>
		public static bool IsPresentationState(object anObject) {
			if (anObject != null && anObject is IDataObject) {
				IDataObject obj = (IDataObject)anObject;
				if (obj.IsKindOfType("PresentationState") ||
					obj.IsKindOfType("Presentation") ||
					obj.IsKindOfType("PSComposite")) {
					return true;
				}
				string type = obj.Type;
				if (type == null || Compare.EqualsIgnoreCase(type, "FOREIGN")) {
					try {
						// SOPClassUID disables recursion, so only the object's own UID is
						// compared.
						string sopClassUid = new DICOMCodec(anObject).SOPClassUID;
						if (sopClassUid == null) {
							return false;
						}
						if (Compare.EqualsIgnoreCase(sopClassUid, "1.2.840.10008.5.1.4.1.1.11.1") ||
							Compare.EqualsIgnoreCase(sopClassUid, "1.3.46.670589.2.2.1.1")) {
							return true;
						}
					} catch (IOException) {
					}
				}
			}
			return false;
		}
		/// <summary>
		/// Replaces the field with a new hierarchical object of the same type in this codec's
		/// broker context and unions the old attributes into it; an object that is already
		/// hierarchical is left alone.
		/// </summary>
		public virtual void ConvertToHierarchicalDataObject() {
			if (!DICOMCodecUtils.IsHierarchical(DataObject)) {
				IDataObject flat = DataObject;
				dataObject = CreateHierarchicalDataObject(flat.Type, BrokerContext);
				ShareFrom(flat);
			}
		}
		/// <summary>
		/// Text dump through the hierarchical writer when the object supports it, otherwise the
		/// flat one, both with this codec's dictionary.
		/// </summary>
		public virtual string ToDICOMString() {
			string retVal;
			if (DataObject is IHierarchicalDataObject) {
				retVal = StreamerUtil.WriteHierarchicalDataObjectToTextString((IHierarchicalDataObject)DataObject, Dictionary);
			} else {
				retVal = StreamerUtil.WriteDataObjectToTextString(DataObject, Dictionary);
			}
			return retVal;
		}
		/// <summary>
		/// Arrays are valid when all their entries are, and null counts as valid. Streams and
		/// codecs are not accepted here even though the DataObject getter composes from them.
		/// </summary>
		public static bool IsValid(object resource) {
			if (resource is object[]) {
				object[] resources = (object[])resource;
				for (int i = 0; i < resources.Length; i++) {
					if (!IsValid(resources[i])) {
						return false;
					}
				}
				return true;
			}
			if (resource is IDataObject || resource is Uri || resource is string || resource == null) {
				return true;
			}
			return false;
		}
		/// <summary>
		/// A null or empty extension is accepted, as are five fixed ones, compared with
		/// case-sensitive Equals on whatever Utils.GetExtension returns.
		/// </summary>
		public static bool IsSupported(string filename) {
			string extension = Utils.GetExtension(filename);
			return extension == null || extension.Equals("dicom") || extension.Equals("dcm") ||
				extension.Equals("spi") || extension.Equals("pres") || extension.Equals("prs") ||
				extension.Equals("");
		}
		/// <summary>
		/// Unlike the three factories below, this one goes through DataItemsFactoryUtil and
		/// attaches no dictionary.
		/// </summary>
		public static IDataObject CreateDataObject(string type, string brokerContext) {
			if (brokerContext == null) {
				brokerContext = DEFAULT_BROKER_CONTEXT;
			}
			Broker broker = Broker.GetBroker(brokerContext);
			IDataObject obj = DataItemsFactoryUtil.CreateIDataObject(broker);
			obj.Init(type);
			return obj;
		}
		/// <summary>
		/// The three factories below differ only in the alias asked of the broker; each attaches
		/// the dictionary of the same broker context.
		/// </summary>
		public static IDataObject CreateFlatDataObject(string type, string brokerContext) {
			if (brokerContext == null) {
				brokerContext = DEFAULT_BROKER_CONTEXT;
			}
			IDataDictionary dictionary = DICOMCodecUtils.GetDictionary(brokerContext);
			IBroker broker = Broker.GetBroker(brokerContext);
			IDataObject obj = (IDataObject)broker.CreateInstance(DataAccessAliases.IDataObjectAlias);
			obj.Init(type);
			DICOMCodecUtils.SetDictionary(obj, dictionary);
			return obj;
		}
		public static IDataObject CreateHierarchicalDataObject(string type, string brokerContext) {
			if (brokerContext == null) {
				brokerContext = DEFAULT_BROKER_CONTEXT;
			}
			IDataDictionary dictionary = DICOMCodecUtils.GetDictionary(brokerContext);
			IBroker broker = Broker.GetBroker(brokerContext);
			IDataObject obj = (IDataObject)broker.CreateInstance(DataAccessAliases.IHierarchicalDataObjectAlias);
			obj.Init(type);
			DICOMCodecUtils.SetDictionary(obj, dictionary);
			return obj;
		}
		public static IDataObject CreatePersistentDataObject(string type, string brokerContext) {
			if (brokerContext == null) {
				brokerContext = DEFAULT_BROKER_CONTEXT;
			}
			IDataDictionary dictionary = DICOMCodecUtils.GetDictionary(brokerContext);
			IBroker broker = Broker.GetBroker(brokerContext);
			IDataObject obj = (IDataObject)broker.CreateInstance(DataAccessAliases.IPersistentDataObjectAlias);
			obj.Init(type);
			DICOMCodecUtils.SetDictionary(obj, dictionary);
			return obj;
		}
		public virtual string ObjectType {
			get {
				return DataObject.Type;
			}
			// The setter composes the data object first if needed, since it goes through
			// DataObject.
			set {
				DICOMCodecUtils.SetObjectType(this.DataObject, value);
			}
		}
		// 0008,0018
		public virtual string SOPInstanceUID {
			// Recursion is disabled so the UID is this object's own and not a parent's. The
			// counter stays balanced because GetString catches every exception itself.
			get {
				this.DisableRecursion();
				string retVal = this.GetString(0x00080018U);
				this.EnableRecursion();
				return retVal;
			}
			set {
				SetString(0x00080018U, value, 21);
			}
		}
		// 0020,000E
		public virtual string SeriesInstanceUID {
			get {
				return GetString(0x0020000EU);
			}
			set {
				SetString(0x0020000EU, value, 21);
			}
		}
		// 0020,000D
		public virtual string StudyInstanceUID {
			get {
				return GetString(0x0020000DU);
			}
			set {
				SetString(0x0020000DU, value, 21);
			}
		}
		// 0008,0016
		public virtual string SOPClassUID {
			// Same own-object rule as SOPInstanceUID, so a child without its own class UID reads
			// null.
			get {
				this.DisableRecursion();
				string retVal = GetString(0x00080016U);
				this.EnableRecursion();
				return retVal;
			}
			set {
				SetString(0x00080016U, value, 21);
			}
		}
		public virtual string StudyID {
			get {
				return GetString(0x00200010U);
			}
			set {
				SetString(0x00200010U, value);
			}
		}
		public virtual string PatientID {
			get {
				return GetString(0x00100020U);
			}
			set {
				SetString(0x00100020U, value);
			}
		}
		public virtual string PatientName {
			get {
				return GetString(0x00100010U);
			}
			set {
				SetString(0x00100010U, value, 14);
			}
		}
		public virtual int InstanceNumber {
			get {
				return GetInt32(0x00200013U);
			}
			set {
				SetInt32String(0x00200013U, value /* IS */ );
			}
		}
		public override int BitsAllocated {
			get {
				return GetUInt16(0x00280100U);
			}
			set {
				SetUInt16(0x00280100U, (ushort)value);
			}
		}
		public override int BitsStored {
			get {
				return GetUInt16(0x00280101U);
			}
			set {
				SetUInt16(0x00280101U, (ushort)value);
			}
		}
		/// <summary>
		/// The getter derives the high bit from BitsStored and ignores the stored tag, which
		/// RealHighBit reads. Example: BitsStored 12 gives 11 here even if the tag holds 15.
		/// </summary>
		public override int HighBit {
			get {
				return BitsStored-1;
			}
			set {
				SetUInt16(0x00280102U, (ushort)value);
			}
		}
		/// <summary>
		/// GetPixels prefers this stored value and falls back to BitsStored - 1 when it cannot be
		/// read.
		/// </summary>
		private int RealHighBit {
			get {
				return GetUInt16(0x00280102U);
			}
		}
		/// <summary>
		/// A count that cannot be read means 1 when pixel data exists and 0 otherwise; a stored
		/// count is returned as it is, including 0.
		/// </summary>
		public virtual int NumberOfFrames {
			get {
				SaveOk();
				int retVal = GetInt32(0x00280008U);
				RestoreOk();
				if (!OpOk) {
					if (HasPixelData()) {
						retVal = 1;
					} else {
						retVal = 0;
					}
				}
				return retVal;
			}
			set {
				SetInt32String(0x00280008U, value /*IS*/ );
			}
		}
		/// <summary>
		/// Needs the frame count tag somewhere in the chain and a positive count, so a stored count
		/// of 1 also counts as multi-frame.
		/// </summary>
		public virtual bool IsMultiFrame() {
			return HasAttributeRecursive(0x00280008U) &&
				NumberOfFrames > 0;
		}
		public virtual uint[] FrameIncrement {
			get {
				return GetUInt32Array(0x00280009U);
			}
			set {
				SetUInt32Array(0x00280009U, value);
			}
		}
		public override int SamplesPerPixel {
			get {
				return GetUInt16(0x00280002U);
			}
			set {
				SetUInt16(0x00280002U, (ushort)value);
			}
		}
		/// <summary>
		/// Each dimension reads through GetUInt16, so a missing tag leaves 0 in it with OpOk false;
		/// the setter truncates each value to 16 bits.
		/// </summary>
		public override System.Drawing.Size Size {
			get {
				System.Drawing.Size size = new System.Drawing.Size();
				size.Width = GetUInt16(0x00280011U);
				size.Height = GetUInt16(0x00280010U);
				return size;
			}
			set {
				SetUInt16(0x00280011U, (ushort)value.Width);
				SetUInt16(0x00280010U, (ushort)value.Height);
			}
		}
		public virtual string PhotometricInterpretation {
			get {
				return GetString(0x00280004U);
			}
			set {
				SetString(0x00280004U, value);
			}
		}
		/// <summary>
		/// Prefers the two stored ratio integers: equal values give 1, two positives give their
		/// quotient, so [4, 3] gives 1.333. Otherwise the ratio is derived from Spacing as
		/// |spacing[0] / spacing[1]|, so [0.5, 0.25] gives 2.0. No spacing at all counts as square
		/// and succeeds. A zero in the spacing, or unequal non-positive ratio values, clears Ok and
		/// returns 1.0.
		/// </summary>
		public override double PixelAspectRatio {
			get {
				double pixelAspectRatio = 1.0;
				SaveOk();
				int[] values = GetInt32Array(0x00280034U, 2);
				if (values == null) {
					double[] spacing = Spacing;
					if (spacing != null) {
						double row  = spacing[1];
						double col = spacing[0];
						if ( Compare.Equals(row, col) ) {
							pixelAspectRatio = 1.0;
						} else if ( !Compare.Equals(row, 0d) &&
							!Compare.Equals(col, 0d) ) {
							pixelAspectRatio = Math.Abs( col/ row );
						} else {
							OpOk = false;
						}
					} else {
						OpOk = true;
					}
				} else {
					if (values[0] == values[1]) {
						pixelAspectRatio = 1.0;
					} else if (values[0] > 0 && values[1] > 0) {
						pixelAspectRatio = ((double)values[0]) / ((double)values[1]);
					} else {
						OpOk = false;
					}
				}
				RestoreOk();
				if (!OpOk) {
					this.Ok = false;
					return 1.0;
				}
				return pixelAspectRatio;
			}
			set {
				// Stored as value * 1000 over 1000, truncated. Example: 1.3333 becomes [1333,
				// 1000], which reads back as 1.333.
				int denominator = 1000; 
				SetInt32StringArray(0x00280034U, new int[]{(int)(value * denominator), denominator});
			}
		}
		/// <summary>
		/// Only a stored 1 means band interleaved; a missing or unreadable value gives false.
		/// </summary>
		public override bool BandInterleaved {
			get {
				SaveOk();
				int bandInterleaved = GetUInt16(0x00280006U);
				RestoreOk();
				if (!OpOk) {
					return false;
				}
				return bandInterleaved == 1;
			}
			set {
				SetUInt16(0x00280006U, value ? (ushort)1 : (ushort)0);
			}
		}
		public override double[] Spacing {
			get {
				// Objects of kind EnhancedFrame are answered by an EnhancedFrameCodec over the
				// same data object, whose OpOk is copied; the slice, orientation, position and
				// trafo properties below do the same.
				if (this.DataObject.IsKindOfType("EnhancedFrame")) {
					DICOMCodec codec = new EnhancedFrameCodec(this.DataObject);
					double[] result = codec.Spacing;
					OpOk = codec.OpOk;
					return result;
				} else {
					// Needs at least two values; otherwise null with OpOk false.
					return GetDoubleArray(0x00280030U, 2);
				} 
			}
			set {
				SetDoubleStringArray(0x00280030U, value);
			}
		}
		public virtual double SliceThickness {
			get {
				if (this.DataObject.IsKindOfType("EnhancedFrame")) {
					DICOMCodec codec = new EnhancedFrameCodec(this.DataObject);
					double result = codec.SliceThickness;
					OpOk = codec.OpOk;
					return result;
				} else {
					return GetDouble(0x00180050U);
				} 
			}
		}
		public virtual double SpacingBetweenSlices {
			get {
				if (this.DataObject.IsKindOfType("EnhancedFrame")) {
					DICOMCodec codec = new EnhancedFrameCodec(this.DataObject);
					double result = codec.SpacingBetweenSlices;
					OpOk = codec.OpOk;
					return result;
				} else {
					return GetDouble(0x00180088U);
				} 
			}
		}
		public virtual double[] ImageOrientation {
			get {
				double[] retVal = null;
				if (this.DataObject.IsKindOfType("EnhancedFrame")) {
					DICOMCodec codec = new EnhancedFrameCodec(this.DataObject);
					retVal = codec.ImageOrientation;
					OpOk = codec.OpOk;
					return retVal;
				} else {
					retVal = GetDoubleArray(0x00200037U);
					if ( retVal == null ) {
						// in a multiframe object the orientation is omitted here
						IDataObject[] planeSequence = GetObjectArray(0x00540022U);
						// Only the first item of the sequence is used, through a nested codec; a
						// value found there sets Ok back to true.
						if (planeSequence != null && planeSequence.Length > 0) {
							IDataObject planeItem = planeSequence[0];
							DICOMCodec codec = new DICOMCodec(planeItem);
							retVal = codec.ImageOrientation;
							OpOk = codec.OpOk;
							if ( retVal != null ) {
								Ok = true;
							} 
						}
					}
					return retVal;
				}
			}
		}
		public virtual double[] ImagePosition {
			get {
				double[] retVal = null;
				if (this.DataObject.IsKindOfType("EnhancedFrame")) { 	  // enhanced multiframe image
					DICOMCodec codec = new EnhancedFrameCodec(this.DataObject);
					retVal = codec.ImagePosition;
					OpOk = codec.OpOk;
					return retVal;
				} else  {		// old school multiframe image or single image
					retVal = GetDoubleArray(0x00200032U);
						// ImagePosition was not found
					if ( retVal == null && HasAttributeRecursive(0x00540022U)) {
							// in a multiframe object the position is omitted here
						IDataObject[] planeSequence = GetObjectArray(0x00540022U);
						if (planeSequence != null && planeSequence.Length > 0) {
							IDataObject planeItem = planeSequence[0];
							DICOMCodec codec = new DICOMCodec(planeItem);
							retVal = codec.ImagePosition;
							OpOk = codec.OpOk;
							if ( retVal != null ) {
								Ok = true;
							} 
						}
					}
						// ImagePosition was found, but it is for multiframe image, so calculate for specific frame
					if ( retVal != null && this.DataObject.IsKindOfType("Frame")) {
						// The frame number comes from tag 0x200110D7 when present; otherwise
						// 0x2001107C is read and, when frame pointers exist, used as a 1-based
						// index into them. Example: number 2 with pointers [5, 7, 9] gives frame
						// 7.
						uint frameNr = 0;
						Ok = true;
						if (this.DataObject.HasAttribute(0x200110D7U)) {
							frameNr = GetUInt16(0x200110D7U);
						} else {
							frameNr = GetUInt32(0x2001107CU);
							SaveOk();
							// The pointer list must hold at least as many values as the frame
							// count, or the mapping is skipped and the number is used as read.
							ushort[] framePointers = GetUInt16Array( 0x00540080U, GetInt32( 0x00280008U ));
							RestoreOk();
							if (framePointers != null && frameNr > 0) {
								frameNr = framePointers[frameNr - 1];
							}
						}
						double[] orientation = ImageOrientation;
						double   sliceSpacing = GetDouble( 0x00180088U );
						// Ok was set to true above and the optional frame pointers do not count, so this
						// tests only whether reading the frame number, orientation or slice spacing failed.
						if (Ok) {
							retVal = ComputeImagePositionForFrame(orientation, retVal, sliceSpacing, frameNr);
						}
					}
				}
				return retVal;
			}
		}	  // end get
		public virtual string FrameOfReferenceUid {
			get {
				return GetString(0x00200052U);
			}
		}

		/// <summary>
		/// Moves the base position along the unit normal of the two orientation rows by (frameNr -
		/// 1) slice distances, in float precision. Example: orientation [1,0,0, 0,1,0] gives normal
		/// (0,0,1); base (0,0,10), distance 2.5 and frame 3 give (0,0,15). frameNr must be at least
		/// 1: for 0 the unsigned subtraction wraps to 4,294,967,295.
		/// </summary>
		public static double[] ComputeImagePositionForFrame(double[] orientation, double[] basePosition, double sliceDistance, uint frameNr) {
			Point3F basePos = new Point3F((float)basePosition[0], (float)basePosition[1], (float)basePosition[2]);
			Point3F orient1 = new Point3F((float)orientation[0], (float)orientation[1], (float)orientation[2]);
			Point3F orient2 = new Point3F((float)orientation[3], (float)orientation[4], (float)orientation[5]);
			Point3F unitNorm;
			Point3F norm;
			Point3F cross = Point3F.CrossProduct(orient1, orient2);
			unitNorm = cross.AsUnitVector;
			norm = unitNorm * ((float)(frameNr - 1) * (float)sliceDistance);
			basePos = basePos + norm;
			return new double[]{basePos.X, basePos.Y, basePos.Z};
		}

		/// <summary>
		/// Only a stored 1 means signed; a missing or unreadable value gives false.
		/// </summary>
		public virtual bool SignedPixels {
			get {
				SaveOk();
				int signedPixels = GetUInt16(0x00280103U);
				RestoreOk();
				return OpOk && (signedPixels == 1);
			}
			set {
				SetUInt16(0x00280103U, value ? (ushort)1 : (ushort)0);
			}
		}

		// 0028,1052
		public virtual double RescaleIntercept {
			// A missing value reads as 0 but OpOk stays false, which ModalityGLTrafos uses to
			// decide whether rescale values exist.
			get {
				double retVal = GetDouble(0x00281052U);
				if (!OpOk) {
					retVal = 0;
				}
				return retVal;
			}
			set {
				SetDoubleString(0x00281052U, value /*  DS*/   );
			}
		}

		// 0028,1053
		public virtual double RescaleSlope {
			// A missing slope reads as 1, with OpOk left false.
			get {
				double val = GetDouble(0x00281053U);
				if (!OpOk) {
					return 1;
				}
				return val;
			}
			set {
				SetDoubleString(0x00281053U, value /*  DS*/   );
			}
		}

		// 0028,1054
		public virtual string RescaleType {
			// A missing type reads as the string US.
			get {
				string val = GetString(0x00281054U);
				if (!OpOk) {
					return "US";
				}
				return val;
			}
			set {
				SetString(0x00281054U, value, 10);
			}
		}
		
		// 0028,3004
		public virtual string ModalityLutType {
			get {
				return GetString(0x00283004U);
			}
			set {
				SetString(0x00283004U, value, 10);
			}
		}

		// 0028,1051
		public virtual double[] WindowWidth {
			get {
				return GetDoubleArray(0x00281051U);
			}
			set {
				// A null array is ignored and leaves any stored widths; otherwise a copy is
				// written.
				if (value != null) {
					double[] distinctCopy = new double[value.Length];
					Array.Copy(value, 0, distinctCopy, 0, value.Length);
					SetDoubleStringArray(0x00281051U, distinctCopy);
				}
			}
		}

		// 0028,1050
		public virtual double[] WindowCenter {
			get {
				return GetDoubleArray(0x00281050U);
			}
			set {
				if (value != null) {
					double[] distinctCopy = new double[value.Length];
					Array.Copy(value, 0, distinctCopy, 0, value.Length);
					SetDoubleStringArray(0x00281050U, distinctCopy);
				}
			}
		}

		// 0028,1056
		public virtual string VoiLutFunction {
			get {
				// Reads only this object's own tag; a parent's value is not inherited here.
				if ( this.HasAttribute(0x00281056U) ) {
					return GetString(0x00281056U);
				}
				return null;
			}
			set {
				// Null removes the tag instead of writing an empty value.
				if ( value!=null ) {
					SetString(0x00281056U, value);
				} else {
					this.RemoveTag(0x00281056U);
				}
			}
		}

		public override System.Array Pixels {
			get {
				return base.Pixels;
			}
			// Goes through SetPixels, so the frame count tag is dropped along with the old pixels.
			set {
				lock (this) {
					this.SetPixels(value, DicomNodesConstants.BulkPixelDataTag);
				}
			}
		}
		/// <summary>
		/// Falls back from the SOP instance UID to the ROID of a persistent object and then to
		/// Utils.Id, and always ends with '#'. Example: UID 1.2.3 gives 1.2.3#.
		/// </summary>
		public override string UID {
			get {
				string retVal = this.SOPInstanceUID;
				if ( retVal == null && DICOMCodecUtils.IsPersistent( this.DataObject ) ) {
					retVal = DICOMCodecUtils.GetROID( this.DataObject );
				}
				if ( retVal == null ) {
					retVal = Utils.Id(this.DataObject);
				}
				retVal += "#";
				return retVal;
			}
		}
		/// <summary>
		/// Broker for this codec's context; the DICOM readers below create their streaming reader
		/// from it.
		/// </summary>
		public IBroker DefaultBroker {
			get {
				return Broker.GetBroker( this.BrokerContext );
			}
		}
		/// <summary>
		/// Represents the broker context which corresponds to the broker configuration file. Normally "DICOM".
		/// </summary>
		public virtual string BrokerContext {
			get {
				return this.brokerContext;
			}
			set {
				this.brokerContext = value;
			}
		}
		/// <summary>
		/// The data object's own dictionary when it exposes one, otherwise the default DICOM
		/// dictionary.
		/// </summary>
		public virtual IDataDictionary Dictionary {
			get {
				IDataDictionary retVal = null;
				if ( this.DataObject is IGetDataDictionary ) {
					retVal = ((IGetDataDictionary)this.DataObject ).Dictionary;
				}
				if ( retVal == null ) {
					retVal = DAIDictionaryUtil.DICOMDictionary;
				}
				return retVal;
			}
		}
		// overlay stuff
		public virtual System.Drawing.Color GraphicLayerRGBValue {
			// Each channel is stored in 16 bits and only the high byte is kept. Example: stored
			// 51200 reads as 200, and the setter turns 200 back into 51200.
			get {
				ushort[] values = GetUInt16Array(0x00700067U, 3);
				if (OpOk) {
					return Color.FromArgb( (values[0] >>8) & 0xFF,
						(values[1] >>8) & 0xFF,
						(values[2] >>8) & 0xFF);
				}
				return Color.Empty;
			}
			set {
				ushort[] values = new ushort[]{(ushort)(value.R << 8), 
												  (ushort)(value.G << 8), 
												  (ushort)(value.B << 8)};
				SetUInt16Array(0x00700067U, values);
			}
		}
		public virtual int GraphicGrayValue {
			get {
				return GetUInt16(0x00700066U);
			}
			set {
				SetUInt16(0x00700066U, (ushort)value);
			}
		}
		/// <summary>
		/// The RGB value wins when readable; otherwise the high byte of the gray value becomes a
		/// gray level, and neither gives Color.Empty. The setter stores gray colours as a gray
		/// value with R in the high byte and all others as RGB.
		/// </summary>
		public virtual System.Drawing.Color LayerColor {
			get {
				SaveOk();
				Color color = this.GraphicLayerRGBValue;
				RestoreOk();
				if (OpOk) {
					return color;
				}
				int gray = this.GraphicGrayValue;
				if (OpOk) {
					return (ColorGray.Level( (byte) ((gray >> 8) & 0xFF))).Color;
				}
				return Color.Empty;
			}
			set {
				if (ColorUtils.IsGray(value)) {
					this.GraphicGrayValue = value.R << 8; 
				} else {
					this.GraphicLayerRGBValue = value;
				}
			}
		}
		/// <summary>
		/// Spacing found in the chain sets pixel width from its second value and aspect ratio as
		/// first over second; with only a stored ratio tag, PixelAspectRatio is used. Example:
		/// spacing [0.5, 0.25] gives width 0.25 and ratio 2.
		/// </summary>
		public virtual ImageGeometry Geometry {
			get {
				ImageGeometry retVal = new ImageGeometry();
				retVal.Size = this.Size;
				retVal.BitsStored = this.BitsStored;
				retVal.BitsAllocated = this.BitsAllocated;
				retVal.SignedPixels = this.SignedPixels;
				if (this.HasAttributeRecursive(0x00280030U)) {
					double[] pixelSpacing = this.Spacing;
					if (pixelSpacing != null && pixelSpacing.Length == 2
						&& pixelSpacing[0] > 0 && pixelSpacing[1] > 0) {
						retVal.PixelWidth = (float)(pixelSpacing[1]);
						retVal.PixelAspectRatio = (float)(pixelSpacing[0] / pixelSpacing[1]);
					}
				} else if (this.HasAttributeRecursive(0x00280034U)) {
					retVal.PixelAspectRatio = (float)this.PixelAspectRatio;
				}
				return retVal;
			}
		}
		/// <summary>
		/// Any part that cannot be read keeps the plane's default; cell width comes from the second
		/// spacing value and cell height from the first.
		/// </summary>
		public virtual IImagePlane Plane {
			get {
				ImagePlane retVal = new ImagePlane();
				double[] pos = this.ImagePosition;
				if (pos != null) {
					retVal.Origin = new Point3F((float)pos[0], (float)pos[1], (float)pos[2]);
				}
				retVal.Size = this.Size;
				double[] orient = this.ImageOrientation;
				if (orient != null) {
					retVal.AxisX = new Point3F((float)orient[0], (float)orient[1], (float)orient[2]);
					retVal.AxisY = new Point3F((float)orient[3], (float)orient[4], (float)orient[5]);
				}
				retVal.Thickness = (float)this.SliceThickness;
				double[] spacing = this.Spacing;
				if (spacing != null) {
					retVal.CellWidth = (float)spacing[1];
					retVal.CellHeight = (float)spacing[0];
				}
				return retVal;
			}
		}
		// COLORPALETTE
		public virtual DICOM.ColorPalette ColorPalette {
			// Reads a three-value descriptor, then red, green and blue tables of the size it
			// names. A representation of 2 means values are read as signed 16-bit and converted to
			// unsigned. Size 0 stands for 65536 entries, so descriptor [0, 0, 16] asks for 65536
			// values per colour. Only the red descriptor is read, and the red table's
			// representation is applied to all three colours.
			get {
				DICOM.ColorPalette retVal = null;
				int rep = this.GetPMSRepresentation(0x00281101U);
				if (OpOk) {
					ushort[] tableDescr = rep==2 ? (ushort[])DataConverter.ToUnsigned(this.GetInt16Array(0x00281101U, 3)) : this.GetUInt16Array(0x00281101U, 3);
					if (tableDescr != null) {
						int size = tableDescr[0];
						if (size == 0) {
							size = 1 << 16;
						}
						int firstIndex = tableDescr[1];
						int bits = tableDescr[2];
						rep = GetPMSRepresentation(0x00281201U);
						if (OpOk) {
							ushort[] redLut =       rep==2 ? (ushort[])DataConverter.ToUnsigned(this.GetInt16Array(0x00281201U, size)) : this.GetUInt16Array(0x00281201U, size);
							ushort[] greenLut =     rep==2 ? (ushort[])DataConverter.ToUnsigned(this.GetInt16Array(0x00281202U, size)) : this.GetUInt16Array(0x00281202U, size);
							ushort[] blueLut =  	rep==2 ? (ushort[])DataConverter.ToUnsigned(this.GetInt16Array(0x00281203U, size)) : this.GetUInt16Array(0x00281203U, size);
							if (redLut != null && greenLut != null && blueLut != null) {
								ushort[][] palette = {redLut, greenLut, blueLut};
								retVal = new DICOM.ColorPalette();
								retVal.FirstIndex = firstIndex;
								retVal.Bits = bits;
								retVal.PaletteData = palette;
							}
						}
					}
				}
				return retVal;
			}
			set {
				ushort[][] lut = value.PaletteData;
				int size = lut[0].Length;
				// 65536 entries do not fit in 16 bits and are written as 0, matching the getter;
				// the one descriptor goes to all three descriptor tags.
				if (size > (1 << 16) - 1) {
					size = 0;
				}
				ushort[] tableDescr = new ushort[] {(ushort)size,
					(ushort)value.FirstIndex,
					(ushort)value.Bits};
				SetUInt16Array(0x00281101U, tableDescr);
				SetUInt16Array(0x00281102U, tableDescr);
				SetUInt16Array(0x00281103U, tableDescr);
				SetUInt16Array(0x00281201U, lut[0]);
				SetUInt16Array(0x00281202U, lut[1]);
				SetUInt16Array(0x00281203U, lut[2]);
			}
		}

		// LUT
		public virtual Lut Lut {
			// Same descriptor rules as ColorPalette. 8-bit tables are moved through
			// DataConverter.Shift into a byte array and the 16-bit one is recycled; deeper tables
			// stay 16-bit. The LUT type comes from ModalityLutType of the same object.
			get {
				Lut lut = null;
				int rep = this.GetPMSRepresentation(0x00283002U);
				if (OpOk) {
					ushort[] tableDescr = rep==2 ? (ushort[])DataConverter.ToUnsigned(this.GetInt16Array(0x00283002U, 3)) : this.GetUInt16Array(0x00283002U, 3);
					if (tableDescr != null) {
						int size = tableDescr[0];
						if (size == 0) {
							size = 1 << 16;
						}
						int firstIndex = tableDescr[1];
						int bits = tableDescr[2];
						rep = GetPMSRepresentation(0x00283006U);
						if (OpOk) {
							Array lutData =   rep==2 ? DataConverter.ToUnsigned(this.GetInt16Array(0x00283006U, size)) : this.GetUInt16Array(0x00283006U, size);
							if (lutData != null) {
								if (bits == 8) {
									byte[] shifted = (byte[])ArrayFactory.Create(typeof(byte), size);
									DataConverter.Shift(lutData, 0, shifted, 0, lutData.Length, 0);
									ArrayFactory.ReUse(lutData);
									lutData = shifted;
								}
								lut = new Lut();
								lut.FirstIndex = firstIndex;
								lut.LutData = lutData;
								lut.Depth = bits;
								lut.Type = this.ModalityLutType;
							}
						}
					}
				}
				return lut;
			}
			// byte[] data is widened to ushort and sbyte[] to short before writing. sbyte[] and
			// short[] count as signed, so the descriptor is converted to signed too and both go
			// through the Int16 setters. Size 65536 is written as 0.
			set {
				ushort[] lutDescriptor = new ushort[3];
				Array lutData = value.LutData;
				int size = lutData.Length;
				lutDescriptor[0] = (ushort)((size == 1 << 16)?0:size);
				lutDescriptor[1] = (ushort) value.FirstIndex;
				lutDescriptor[2] = (ushort) value.Depth;
				Type type = lutData.GetType();
				bool signed = ((type == typeof(sbyte[]) || type == typeof(short[])));
				if ( type == typeof(byte[]) ) {
					ushort[] shifted = (ushort[])ArrayFactory.Create( typeof( ushort), size);
					DataConverter.Shift( lutData, 0, shifted, 0, lutData.Length, 0);
					lutData = shifted;
				} else if (type == typeof(sbyte[])) { 
					short[] shifted = (short[])ArrayFactory.Create( typeof( short), size);
					DataConverter.Shift( lutData, 0, shifted, 0, lutData.Length, 0);
					lutData = shifted;
				}
				if ( signed ) { 
					SetInt16Array(0x00283002U, (short[])DataConverter.ToSigned(lutDescriptor));
					SetInt16Array(0x00283006U, (short[])lutData );     
				} else {
					SetUInt16Array(0x00283002U, lutDescriptor);
					SetUInt16Array(0x00283006U, (ushort[])lutData);     
				}
				if (value.Type != null) {
					ModalityLutType = value.Type;
				}
			}
		}
		// MODALITY_GL_TRAFO
		public virtual ModalityGLTrafo[] ModalityGLTrafos{
			// A LUT sequence gives one trafo holding every LUT that decodes; an item that does not
			// decode clears Ok but the trafo is still returned. Without the sequence, a trafo is
			// built only when an intercept is stored; a missing slope becomes 1, and the type is
			// copied only when stored.
			get {
				ModalityGLTrafo[] retVal = null;
				if (this.DataObject.IsKindOfType("EnhancedFrame")) {
					DICOMCodec codec = new EnhancedFrameCodec(this.DataObject);
					retVal = codec.ModalityGLTrafos;
					OpOk = codec.OpOk;
					return retVal;
				} else {
					if (HasAttribute(0x00283000U)) {
						IDataObject[] luts = GetObjectArray(0x00283000U);
						if (luts!=null) {
							ModalityGLTrafo trafo = new ModalityGLTrafo();
							for (int i = 0; i < luts.Length; i++) {
								DICOMCodec codec = new DICOMCodec(luts[i]);
								Lut lut = codec.Lut;
								if (lut != null) {
									trafo.AddLut(lut);
								} else {
									Ok = false;
								}
							}
							retVal = new ModalityGLTrafo[1] {trafo};
						}
					} else {
						double intercept = this.RescaleIntercept;
						if (OpOk) {
							ModalityGLTrafo trafo =   new ModalityGLTrafo();
							trafo.RescaleIntercept = intercept;
							double slope = this.RescaleSlope;
							if (!OpOk) {
								slope = 1.0;
							}
							trafo.RescaleSlope = slope;
							if (this.HasAttribute(0x00281054U)) {
								trafo.RescaleType = this.RescaleType;
							}
							retVal = new ModalityGLTrafo[1] {trafo};
						}
					}
				}
				return retVal;
			}
			// At most one trafo is accepted. LUTs replace the rescale tags with a sequence, no
			// LUTs write the rescale values and drop the sequence, and null or empty calls
			// RemoveModalityGLTrafos.
			set {
				if (value == null || value.Length == 0) {
					this.RemoveModalityGLTrafos();
				} else if (value.Length > 1) {
					throw new Exception("ModalityGLTrafo may only contain 1 trafo");
				} else {
					ModalityGLTrafo trafo = value[0];
					Lut[] luts = trafo.Luts;
					if (luts != null) {
						int nrLuts = luts.Length;
						IDataObject[] lutArray = new IDataObject[nrLuts];
						for (int i = 0; i < nrLuts; i++) {
							// Item type is LUT in the DICOM broker context and ModalityLUT in any
							// other.
							IDataObject dobj = CreateDataObject(this.BrokerContext.Equals("DICOM") ? "LUT" : "ModalityLUT", this.BrokerContext);
							DICOMCodec codec = new DICOMCodec(dobj);
							codec.Lut = luts[i];
							lutArray[i] = codec.DataObject;
						}
						this.SetObjectArray(0x00283000U, lutArray);
						this.RemoveTag(0x00281052U);
						this.RemoveTag(0x00281053U);
						this.RemoveTag(0x00281054U);
					} else {
						this.RescaleIntercept = trafo.RescaleIntercept;
						this.RescaleSlope = trafo.RescaleSlope;
						this.RescaleType = trafo.RescaleType;
						this.RemoveTag(0x00283000U);
					}
				}
			}
		}
		// VOI_GL_TRAFO
		public virtual VOIGLTrafo[] VOIGLTrafos{
			// Same structure as ModalityGLTrafos. Without a LUT sequence both window center and
			// width must be present, and SIGMOID in VoiLutFunction, ignoring case, marks a sigmoid
			// trafo.
			get {
				VOIGLTrafo[]  retVal = null;
				if (this.DataObject.IsKindOfType("EnhancedFrame")) {
					DICOMCodec codec = new EnhancedFrameCodec(this.DataObject);
					retVal = codec.VOIGLTrafos;
					OpOk = codec.OpOk;
					return retVal;
				} else {
					if (HasAttribute(0x00283010U)) {
						IDataObject[] luts = GetObjectArray(0x00283010U);
						if (luts!=null) {
							VOIGLTrafo trafo = new VOIGLTrafo();
							for (int i = 0; i < luts.Length; i++) {
								DICOMCodec codec = new DICOMCodec(luts[i]);
								Lut lut = codec.Lut;
								if (lut != null) {
									trafo.AddLut(lut);
								} else {
									Ok = false;
								}
							}
							retVal = new VOIGLTrafo[1] {trafo};
						}
					} else {
						double[] center = this.WindowCenter;
						double[] width  = this.WindowWidth;
						if (center != null && width != null) {
							VOIGLTrafo trafo =   new VOIGLTrafo();
							trafo.Sigmoid =   Compare.EqualsIgnoreCase(this.VoiLutFunction, "SIGMOID");
							trafo.WindowCenter = center;
							trafo.WindowWidth = width;
							retVal = new VOIGLTrafo[1] {trafo};
						}
					}
				}
				return retVal;
			}
			// Mirrors the ModalityGLTrafos setter: LUTs replace the window tags with a sequence,
			// otherwise the window values are written and the sequence removed.
			set {
				if (value == null || value.Length == 0) {
					this.RemoveVOIGLTrafos();
				} else if (value.Length > 1) {
					throw new Exception("VOIGLTrafo may only contain 1 trafo");
				} else {
					VOIGLTrafo trafo = value[0];
					Lut[] luts = trafo.Luts;
					if (luts != null) {
						int nrLuts = luts.Length;
						IDataObject[] lutArray = new IDataObject[nrLuts];
						for (int i = 0; i < nrLuts; i++) {
							IDataObject dobj = CreateDataObject(this.BrokerContext.Equals("DICOM") ? "LUT" : "VOILUT", this.BrokerContext);
							DICOMCodec codec = new DICOMCodec(dobj);
							codec.Lut = luts[i];
							lutArray[i] = codec.DataObject;
						}
						this.SetObjectArray(0x00283010U, lutArray);
						this.RemoveTag(0x00281050U);
						this.RemoveTag(0x00281051U);
						this.RemoveTag(0x00281056U);
					} else {
						this.WindowCenter = trafo.WindowCenter;
						this.WindowWidth = trafo.WindowWidth;
						this.VoiLutFunction = trafo.Sigmoid ? "SIGMOID" : null;
						this.RemoveTag(0x00283010U);
					}
				}
			}
		}
		// PRESENTATION_GL_TRAFO
		public virtual PresentationGLTrafo PresentationGLTrafo {
			// A LUT sequence wins; otherwise any shape string gives a trafo that is inverse only
			// for INVERSE, ignoring case.
			get {
				PresentationGLTrafo retVal = null;
				if (HasAttribute(0x20500010U)) {
					IDataObject[] luts = GetObjectArray(0x20500010U);
					if (luts!=null) {
						retVal = new PresentationGLTrafo();
						for (int i = 0; i < luts.Length; i++) {
							DICOMCodec codec = new DICOMCodec(luts[i]);
							Lut lut = codec.Lut;
							if (lut != null) {
								retVal.AddLut(lut);
							} else {
								Ok = false;
							}
						}
					}
				} else {
					string plType = GetString(0x20500020U);
					if (plType != null) {
						retVal = new PresentationGLTrafo();
						retVal.Inverse = 
							Compare.EqualsIgnoreCase(plType, "INVERSE");
					}
				}
				return retVal;
			}
			// Null removes; LUTs go into a sequence and remove the shape, otherwise the shape is
			// written as INVERSE or IDENTITY and the sequence is removed.
			set {
				if (value == null) {
					this.RemovePresentationGLTrafo();
				} else {
					Lut[] luts = value.Luts;
					if (luts != null) {
						int nrLuts = luts.Length;
						IDataObject[] lutArray = new IDataObject[nrLuts];
						for (int i = 0; i < nrLuts; i++) {
							IDataObject dobj = CreateDataObject(this.BrokerContext.Equals("DICOM") ? "LUT" : "PresentationLUT", this.BrokerContext);
							DICOMCodec codec = new DICOMCodec(dobj);
							codec.Lut = luts[i];
							lutArray[i] = codec.DataObject;
						}
						this.SetObjectArray(0x20500010U, lutArray);
						this.RemoveTag(0x20500020U);
					} else {
						if (value.Inverse) {
							this.SetString(0x20500020U, "INVERSE");
						} else {
							this.SetString(0x20500020U, "IDENTITY");

						}
						this.RemoveTag(0x20500010U);
					}
				}
			}
		}
		/// <summary>
		/// Holds at most the single shutter read from this object; the setter ignores an empty set
		/// and throws for more than one.
		/// </summary>
		public virtual Shutters Shutters {
			get {
				Shutters shutters = null;
				Shutter shutter = this.Shutter;
				if (shutter != null) {
					shutters = new Shutters();
					shutters.Add(shutter);
				}
				return shutters;
			}   
			set {
				if (value == null) {
					this.RemoveShutters();
				} else {
					Shutter[] shutterArray = value.AsArray;
					int nrShutters = shutterArray == null ? 0 : shutterArray.Length;
					if (nrShutters == 0) {
						return;
					} else if (nrShutters > 1) {
						throw new Exception("Shutters may only contain 1 shutter");
					} else {
						this.Shutter = shutterArray[0];
					}
				}
			}
		}
		/// <summary>
		/// Stored as a 16-bit gray level and scaled to 0..255 on read, truncating. Example: 32768
		/// gives 127. The setter uses only R, so 128 becomes 128 / 255 * 65535 = 32896. Color.Empty
		/// removes the tag.
		/// </summary>
		public virtual Color ShutterColor {
			get {
				ushort color = this.GetUInt16(0x00181622U);
				if (OpOk) {
					byte mappedColor = (byte) (color / (float)ushort.MaxValue * 255.0f);
					return Color.FromArgb(mappedColor, mappedColor, mappedColor);
				} else {
					return Color.Empty;
				}
			}
			set {
				if (value.IsEmpty) {
					this.RemoveTag(0x00181622U);
				} else {
					byte mappedColor = value.R;
					ushort color = (ushort) (mappedColor / (float)byte.MaxValue * ushort.MaxValue);
					this.SetUInt16(0x00181622U, color);
				}
			}
		}
		// SHUTTER
		public virtual Shutter Shutter {
			// Every listed shape must decode into coordinates, or the getter throws naming the
			// shape; BITMAP gives no coordinates and so throws too.
			get {
				Shutter shutter = null;
				IDataAttributeValue shapes = GetAttributeValue(0x00181600U);
				if (shapes != null) {
					int nrShutters = shapes.NrOfElements;
					string[] shapeArray = ((IStringArray)shapes).GetElementsRange(0, nrShutters - 1);
					shutter = new Shutter();
					for (int i = 0; i < shapeArray.Length; i++) {
						float[] coords = this.GetShutterCoords(shapeArray[i]);
						if (coords == null) {
							throw new Exception("Error decoding shutter:" + shapeArray[i]);
						} else {
							shutter.SetCoordinates(coords, shapeArray[i]);
						}
					}
					shutter.ShutterColor = this.ShutterColor;
				}
				return shutter;
			}
			// Shape list first, then coordinates per shape, then the colour. The colour has to
			// come last because the BITMAP branch of SetShutterCoords writes 0 into the same
			// colour tag.
			set {
				string[] shutters = value.Shapes;
				this.SetStringArray(0x00181600U, shutters);
				for (int i = 0; i < shutters.Length; i++) {
					float[] coords = value.GetCoordinates(shutters[i]);
					this.SetShutterCoords(coords, shutters[i]);
				}
				this.ShutterColor = value.ShutterColor;
			}
		}
		// SERIES_REFERENCE
		public virtual SeriesReferences SeriesReferences {
			// Each sequence item is read through its own codec; items without a series UID are
			// skipped and clear Ok.
			get {
				SeriesReferences refs = null;
				IDataObject[] objects = GetObjectArray(0x00081115U);
				if (objects != null) {
					refs = new SeriesReferences();
					for (int i = 0; i < objects.Length; i++) {
						DICOMCodec codec = new DICOMCodec(objects[i]);
						SeriesReference current = codec.SeriesReference;
						if (current != null) {
							refs.Add(current);
						} else {
							this.Ok = false;
						}
					}
				}
				return refs;
			}
			// A null or empty array leaves the stored sequence untouched; items are built through
			// NewInstance so subclasses control how they are filled.
			set {
				SeriesReference[] refs = value.AsArray;
				if (refs != null && refs.Length > 0) {
					int nrRefs = refs.Length;
					IDataObject[] objects = new IDataObject[nrRefs];
					for (int i = 0; i < nrRefs; i++) {
						IDataObject dobj = CreateDataObject("ImagesPerSeriesReference", this.BrokerContext);
						DICOMCodec codec = NewInstance(dobj);
						codec.SeriesReference = refs[i];
						objects[i] = codec.DataObject;
					}
					SetObjectArray(0x00081115U, objects);
				}
			}
		}
		/// <summary>
		/// Needs a series UID; the image references inside may still be null.
		/// </summary>
		public virtual SeriesReference SeriesReference {
			get {
				SeriesReference reference = null;
				String seriesUid = GetString(0x0020000EU);
				if (seriesUid != null) {
					reference = new SeriesReference(seriesUid);
					ImageReferences imageReferences = this.ImageReferences;
					reference.ImageReferences = imageReferences;
				}
				return reference;
			}
			// A missing image reference list is logged and leaves any stored list in place.
			set {
				this.SetString(0x0020000EU, value.SeriesInstanceUID, 21);
				ImageReferences imageReferences = value.ImageReferences;
				if (imageReferences != null) {
					this.ImageReferences = imageReferences;
				} else {
					string mesg = "imageReferences == null";
					JLog.Trace = mesg;
					JLog.Error = mesg;
				}
			}
		}
		/// <summary>
		/// Each item is read through its own codec; items missing either UID are skipped and clear
		/// Ok.
		/// </summary>
		public virtual ImageReferences ImageReferences {
			get {
				ImageReferences retVal = null;
				IDataObject[] objects = this.GetObjectArray(0x00081140U);
				if (objects != null) {
					retVal = new ImageReferences();
					for (int i = 0; i < objects.Length; i++) {
						DICOMCodec codec = new DICOMCodec(objects[i]);
						ImageReference current = codec.ImageReference;
						if (current != null) {
							retVal.Add(current);
						} else {
							this.Ok = false;
						}
					}
				}
				return retVal;
			}
			// Unlike SeriesReferences, an empty array writes an empty sequence; only a null array
			// is skipped.
			set {
				ImageReference[] refs = value.AsArray;
				if (refs != null) {
					int nrRefs = refs.Length;
					IDataObject[] objects = new IDataObject[nrRefs];
					for (int i = 0; i < nrRefs; i++) {
						IDataObject dobj = CreateDataObject("ImageReference", this.BrokerContext);
						DICOMCodec codec = NewInstance(dobj);
						codec.ImageReference = refs[i];
						objects[i] = codec.DataObject;
					}
					this.SetObjectArray(0x00081140U, objects);
				} else {
					JLog.Trace = "imageReferences == null";
				}
			}
		}
		/// <summary>
		/// Both UIDs may come from the parent, but the frame list is read only when this object
		/// holds it itself.
		/// </summary>
		public virtual ImageReference ImageReference {
			get {
				ImageReference imageRef = null;
				string classUID = GetString(0x00081150U);
				string instanceUID = GetString(0x00081155U);
				int[] frames = null;
				if ( this.HasAttribute( 0x00081160U ) ) {
					frames = GetInt32Array(0x00081160U);
				}
				if (classUID != null && instanceUID != null) {
					imageRef = new ImageReference(instanceUID, classUID, frames);
				}
				return imageRef;
			}
			set {
				this.SetString(0x00081155U, value.SOPInstanceUID, 21);
				this.SetString(0x00081150U, value.SOPClassUID, 21);
				int[] frames = value.Frames;
				if (frames != null) {
					this.SetInt32StringArray(0x00081160U, frames);
				}
			}
		}
		// PURE
		public virtual void WriteXMLFile(string filename) {
			// A null file name writes nothing. Persistent objects are fully loaded first, with
			// load errors ignored, and use the persistent writer only when they have a ROID. Once
			// DataObject has been read, the field is used directly.
			if ( filename != null ) {
				if ( this.DataObject is IPersistentDataObject ) {
					try {
						((IPersistentDataObject)this.DataObject ).ForceLoad();
					} catch ( Exception ) {
					}
					if ( !string.IsNullOrEmpty(((IPersistentDataObject)this.DataObject).ROID) ) {
						StreamerUtil.WritePersistentDataObjectToXMLFile(((IPersistentDataObject)dataObject), Dictionary, filename);
					} else {
						StreamerUtil.WriteDataObjectToXMLFile(dataObject, Dictionary, filename);
					}
				} else if ( this.DataObject is IHierarchicalDataObject ) {
					StreamerUtil.WriteHierarchicalDataObjectToXMLFile(((IHierarchicalDataObject)dataObject), Dictionary, filename);
				} else {
					StreamerUtil.WriteDataObjectToXMLFile(dataObject, Dictionary, filename);
				}
			}
		}
		/// <summary>
		/// The whole object is serialized to memory before the file is created, so a failure while
		/// encoding leaves any existing file untouched; the bytes then go out through a 2 MiB
		/// buffered stream.
		/// </summary>
		public virtual void WriteDICOMFile(string filename) {
			if ( this.DataObject is IPersistentDataObject ) {
				try {
					((IPersistentDataObject)this.DataObject ).ForceLoad();
				} catch ( Exception ) {
					// preserve existing
				}
			}
			MemoryStream memStream = new MemoryStream();
			WriteDicomStream( memStream );
			Stream fileStream = new FileStream(filename, FileMode.Create );
			Stream outStream = new BufferedStream(fileStream, STREAM_BUFFER_SIZE);
			byte[] bytes = memStream.ToArray();
			try {
				outStream.Write(bytes, 0, bytes.Length);
			} finally {
				memStream.Close();
				outStream.Close();
				fileStream.Close();
			}
		}
		/// <summary>
		/// The frame is ignored and the whole object is written.
		/// </summary>
		public override void WriteDicomStream(int aFrame, Stream output) {
			this.WriteDicomStream(output);
		}
		/// <summary>
		/// Writes a copy, not this object: a new object of the same kind, from the DICOM broker
		/// whatever BrokerContext says, is initialised from this one.
		/// </summary>
		public override void WriteDicomStream(Stream output) {
			IBroker broker = Broker.GetBroker("DICOM");
			IDataObjectDICOMStreaming dicom = (IDataObjectDICOMStreaming)broker.CreateInstance("IDataObjectDICOMStreaming");
			((IDICOMConnection)dicom).AddDataGroupLengthAttributes = false; // we don't have support to parse it back yet.
			IDataObject dataObject;
			if ( DICOMCodecUtils.IsPersistent(this.DataObject) ) {
				dataObject = (IDataObject)broker.CreateInstance( 
					DataAccessAliases.IPersistentDataObjectAlias);
			} else if ( DICOMCodecUtils.IsHierarchical(this.DataObject) ) {
				dataObject = (IDataObject)broker.CreateInstance( 
					DataAccessAliases.IHierarchicalDataObjectAlias);
			} else {
				dataObject = (IDataObject)broker.CreateInstance(
					PMSValueRepresentationStrings.pmsVRInterfaceStrings[19]);
			}
			dataObject.InitFrom(this.DataObject);
			IDataObject metaHeader = null;
			// With a SOP class UID, the meta header is built from the copy and then removed from
			// it before the copy is written.
			if (this.SOPClassUID != null) {
				metaHeader = new MetaHeaderConstructor().ConstructMetaHeader(dataObject);
				new MetaHeaderConstructor().RemoveMetaHeader(dataObject);
			}
			// The copy's dictionary is cleared before writing.
			DICOMCodecUtils.SetDictionary(dataObject, null);
			dicom.WriteDataObject((IByteOutputStream)new StreamToByteOutputStreamConverter(output), metaHeader, dataObject);
		}
		/// <summary>
		/// The reader fills two fresh persistent objects in the DICOM context and only the second
		/// is returned. ImportContext is passed on when the reader supports it.
		/// </summary>
		public virtual IDataObject ReadDICOMStream(IByteInputStream input) {
			IDataObject localMemory = CreatePersistentDataObject(null, "DICOM");
			IDataObject returnValue = CreatePersistentDataObject(null, "DICOM");
			IDataObjectDICOMStreaming dicom = (IDataObjectDICOMStreaming)(DefaultBroker.CreateInstance("IDataObjectDICOMStreaming"));
			IImportContext ic = dicom as IImportContext;
			if (ic != null) {
				ic.ImportContext = importContext;
			}
			dicom.ReadDataObject(input, (IDataObjectModify)localMemory, (IDataObjectModify)returnValue);
			return returnValue;
		}

		public virtual IDataObject ReadDICOMStream(Stream input) {
			return this.ReadDICOMStream((IByteInputStream)new StreamToByteInputStreamConverter(input));
		}

		/// <summary>
		/// input must be a path containing a directory separator. The part before the last separator
		/// becomes the reader's home directory and the rest is read as the file name.
		/// </summary>
		public virtual IDataObject ReadDICOMStream(string input) {
			IDataObject localMemory = CreatePersistentDataObject(null, "DICOM");
			IDataObject returnValue = CreatePersistentDataObject(null, "DICOM");
			IDataObjectDICOMStreaming dicom = (IDataObjectDICOMStreaming)(DefaultBroker.CreateInstance("IDataObjectDICOMStreaming"));
			IImportContext ic = dicom as IImportContext;
			if (ic != null) {
				ic.ImportContext = importContext;
			}
			// Example on Windows: C:\data\img.dcm gives home directory C:\data and file name
			// img.dcm.
			int pos = input.LastIndexOf(Path.DirectorySeparatorChar);
			string filename = input.Substring(pos + 1);
			string homedir = input.Remove(pos);
			IDICOMHomeDir local = dicom as IDICOMHomeDir;
			if ( local != null ) {
				local.DICOMHomeDir = homedir;
			}
			((IDataObjectURLInput)dicom).ReadDataObject(filename, (IDataObjectModify)localMemory, (IDataObjectModify)returnValue);
			return returnValue;
		}
		/// <summary>
		/// Any exception while dumping gives null rather than text.
		/// </summary>
		public override string ToString() {
			try {
				string type = this.DataObject.Type;
				string dicomText = this.ToDICOMString();
				return "Type: " + ((type == null) ? "null" : type) + "\n" + dicomText;
			} catch (Exception) {
			}
			return null;
		}
		//
		// aux interface
		//
		public virtual int GetPMSRepresentation(uint tag) {
			int repr = -1;
			IDataAttribute attr = this.GetAttribute(tag);
			if (OpOk) {
				repr = attr.PMSRepresentation;
			}
			return repr;
		}
		// ModalityGLTrafo
		public virtual bool HasModalityGLTrafos() {
			return HasAttribute(0x00283000U) 
				|| HasAttribute(0x00281052U) 
				|| HasAttribute(0x00281053U);
		}
		/// <summary>
		/// When a LUT sequence exists only it is removed and any rescale tags stay; otherwise the
		/// three rescale tags go. The VOI and presentation removers below follow the same rule.
		/// </summary>
		public virtual void RemoveModalityGLTrafos() {
			if (this.HasAttribute(0x00283000U)) {
				this.RemoveTag(0x00283000U);
			} else {
				if (this.HasAttribute(0x00281052U)) {
					this.RemoveTag(0x00281052U);
				}
				if (this.HasAttribute(0x00281053U)) {
					this.RemoveTag(0x00281053U);
				}
				if (this.HasAttribute(0x00281054U)) {
					this.RemoveTag(0x00281054U);
				}
			}
		}
		// VOIGLTrafo
		public virtual bool HasVOIGLTrafos() {
			return HasAttribute(0x00283010U) 
				|| HasAttribute(0x00281051U) 
				|| HasAttribute(0x00281050U);
		}

		public virtual void RemoveVOIGLTrafos() {
			if (this.HasAttribute(0x00283010U)) {
				this.RemoveTag(0x00283010U);
			} else {
				if (this.HasAttribute(0x00281051U)) {
					this.RemoveTag(0x00281051U);
				}
				if (this.HasAttribute(0x00281050U)) {
					this.RemoveTag(0x00281050U);
				}
				if (this.HasAttribute(0x00281056U)) {
					this.RemoveTag(0x00281056U);
				}
			}
		}
		// PresentationGLTrafo
		public virtual bool HasPresentationGLTrafo() {
			return HasAttribute(0x20500010U) 
				|| HasAttribute(0x20500020U);
		}

		public virtual void RemovePresentationGLTrafo() {
			if (this.HasAttribute(0x20500010U)) {
				this.RemoveTag(0x20500010U);
			} else {
				if (this.HasAttribute(0x20500020U)) {
					this.RemoveTag(0x20500020U);
				}
			}
		}
		// SHUTTER
		public virtual bool HasShutters() {
			return HasAttribute(0x00181600U);
		}

		public virtual void RemoveShutters() {
			if (this.HasAttribute(0x00181600U)) {
				this.RemoveTag(0x00181600U);
			}
		}

		/// <summary>
		/// Coordinates arrive as x,y pairs and are written row first, so each pair is swapped:
		/// polygon [10, 20, 30, 40] is stored as [20, 10, 40, 30]. Rectangles use the corner list
		/// GetShutterCoords builds: left at index 0, top 1, right 4, bottom 5.
		/// </summary>
		protected internal virtual void SetShutterCoords(float[] coords, String shape) {
			if (Compare.EqualsIgnoreCase(shape, "POLYGONAL")) {
				int[] convertedCoords = new int[coords.Length];
				for (int i = 0; i < coords.Length; i+=2) {
					convertedCoords[i] = (int)coords[i + 1];
					convertedCoords[i + 1] = (int)coords[i];
				}
				SetInt32StringArray(0x00181620U, convertedCoords);
			} else if (Compare.EqualsIgnoreCase(shape, "RECTANGULAR")) {
				this.SetInt32String(0x00181602U, (int)coords[0]);
				this.SetInt32String(0x00181606U, (int)coords[1]);
				this.SetInt32String(0x00181604U, (int)coords[4]);
				this.SetInt32String(0x00181608U, (int)coords[5]);
			} else if (Compare.EqualsIgnoreCase(shape, "CIRCULAR")) {
				int[] points = {(int)coords[1], (int)coords[0]};
				this.SetInt32StringArray(0x00181610U, points);
				this.SetInt32String(0x00181612U, (int)coords[2]);
			} else if (Compare.EqualsIgnoreCase(shape, "BITMAP")) { 
				// BITMAP writes 0x6000 to one tag and 0 to the shutter colour tag; the Shutter
				// setter then overwrites or removes that colour.
				this.SetUInt16(0x00181623U, 0x6000);
				this.SetUInt16(0x00181622U, 0);
			} else {
				JLog.Error = "UnSupported shutter shape:" + shape;
			}
		}
		/// <summary>
		/// Rectangles come back as four corners: left 10, top 20, right 110, bottom 220 give
		/// [10,20, 110,20, 110,220, 10,220]. Circles give centre x, centre y and radius. BITMAP and
		/// unknown shapes are logged and give null.
		/// </summary>
		protected internal virtual float[] GetShutterCoords(String shape) {
			float[] coords = null;
			if (Compare.EqualsIgnoreCase(shape, "POLYGONAL")) {
				int[] points =     this.GetInt32Array(0x00181620U);
				if (points != null) {
					coords = new float[points.Length];
					for (int i = 0; i < points.Length; i+=2) {
						coords[i] = points[i + 1];
						coords[i + 1] = points[i];
					}
				}
			} else if (Compare.EqualsIgnoreCase(shape, "RECTANGULAR")) {
				int[] left =  this.GetInt32Array(0x00181602U, 1);
				int[] top = this.GetInt32Array(0x00181606U, 1);
				int[] right = this.GetInt32Array(0x00181604U, 1);
				int[] bottom = this.GetInt32Array(0x00181608U, 1);
				if (left != null && top != null && right != null && bottom != null) {
					coords = new float[]{left[0], top[0], right[0], top[0], right[0], bottom[0], left[0], bottom[0]};
				}
			} else if (Compare.EqualsIgnoreCase(shape, "CIRCULAR")) {
				int[] points =   this.GetInt32Array(0x00181610U, 2);
				int[] radius =  this.GetInt32Array(0x00181612U, 1);
				if (points != null && radius != null) {
					coords = new float[]{points[1], points[0], radius[0]};
				}
			} else if (Compare.EqualsIgnoreCase(shape, "BITMAP")) {
				JLog.Error = "UnSupported shutter shape:" + shape;
			} else {
				JLog.Error = "Unknown shutter shape:" + shape;
			}
			return coords;
		}
		/// <summary>
		/// Needs both UIDs of this object itself; a non-image clears Ok and traces the whole text
		/// dump.
		/// </summary>
		public virtual ImageReference CreateImageReference() {
			ImageReference retVal = null;
			if (this.IsImage()) {
				string instanceUID = this.SOPInstanceUID;
				string classUID = this.SOPClassUID;
				if (instanceUID != null && classUID != null) {
					retVal = new ImageReference(instanceUID, classUID, null);
				}
			} else {
				JLog.Trace = "Not an image:\n" + this.ToString();
				this.Ok = false;
			}
			return retVal;
		}
		public virtual void AssureRandomBulk() {
			AssureRandomBulk(DicomNodesConstants.BulkPixelDataTag);
		}
		/// <summary>
		/// Bulk data without random access is read whole and written back as in-memory bulk through
		/// SetRawPixels, which keeps the frame count that SetPixels would drop.
		/// </summary>
		protected internal virtual void AssureRandomBulk(uint bulkTag) {
			if (this.HasAttribute(bulkTag)) {
				IDataAttributeValue attVal = this.GetAttributeValue(bulkTag);
				if (this.Ok && !(attVal is IBulkDataRandomAccess)) {
					if (this.DataObject is IDataObjectWriteAccess) {
						byte[] raw = this.GetRawPixels(-1, bulkTag);
						if (this.Ok) {
							// execute setPixels, but without check on bulkness
							this.SetRawPixels(raw, bulkTag);
						}
					} else {
						JLog.Error = "AssureRandomBulk() failed because dataObject is not writable";
					}
				}
			}
		}
		/// <summary>
		/// Builds a new object with this image's layout and identifying attributes, without pixel
		/// data. The template is a new image, so it always gets a fresh instance UID.
		/// </summary>
		public virtual IDataObject ExtractImageTemplate() {
			IDataObject retVal = null;
			if (this.IsImage()) {
				// No resource: the template's data object is created on its first access, in the
				// default broker context.
				DICOMCodec codec = new DICOMCodec();
				codec.ObjectType = this.ObjectType;
				codec.BitsAllocated = this.BitsAllocated;
				codec.BitsStored = this.BitsStored;
				codec.HighBit = this.HighBit;
				codec.PhotometricInterpretation = this.PhotometricInterpretation;
				codec.Size = this.Size;
				int samplesPerPixel = this.SamplesPerPixel;
				codec.SamplesPerPixel = samplesPerPixel;
				codec.SignedPixels = this.SignedPixels;
				if (samplesPerPixel > 1) {
					codec.BandInterleaved = this.BandInterleaved;
				}
				// Optional values are copied only when their read succeeded. With neither a ratio
				// tag nor spacing, PixelAspectRatio succeeds with 1.0 and that value is written to
				// the template.
				SaveOk();
				double pixelAspectRatio = this.PixelAspectRatio;
				if (this.OpOk) {
					codec.PixelAspectRatio = pixelAspectRatio;
				}
				double[] spacing = this.Spacing;

				if (this.OpOk) {
					codec.Spacing = spacing;
				} 
				String sopClassUID = this.SOPClassUID;
				// A new instance UID and the instance number are set only when the source's class
				// UID could be read.
				if (this.OpOk) {
					codec.SOPClassUID = sopClassUID;
					codec.CreateSOPInstanceUID();
					int instanceNumber = this.InstanceNumber;
					if (this.OpOk) {
						codec.InstanceNumber = instanceNumber;
					}
				}
				RestoreOk();
				retVal = codec.DataObject;
			} else {
				this.Ok = false;
			}
			return retVal;
		}
		public virtual void Purify(bool logIt) {
			DICOMCodec.Purify(this.DataObject, logIt);
		}

		/// <summary>
		/// Removes every attribute whose group number is odd and recurses into sequence items of
		/// the rest. Example: 0x00291010 has group 0x0029, bit 0x00010000 set, and is removed;
		/// 0x00280010 is kept. A sequence in an odd group is removed whole.
		/// </summary>
		public static void Purify(IDataObject aDataObject, bool logIt) {
			uint[] tags = aDataObject.AttributeTags;
			if (tags == null) {
				return;
			}
			int nrAttrs = tags.Length;
			for (int i = 0; i < nrAttrs; i++) {
				uint tag = tags[i];
				if ( ( tag & 0x00010000 ) != 0 ) { // rid of private tags 
					((IDataObjectWriteAccess)aDataObject).RemoveTag(tag);
					if (logIt) {
						JLog.Error = "removed attribute:" + DICOMCodecUtils.GetTagRepresentation(tag);
					}
				} else {
					IDataAttributeValue value = DAIUtil.GetAttributeValue( aDataObject, tag );
					if ( value is IDataObjectArray ) {
						int nrItems = value.NrOfElements;
						for (int j = 0; j < nrItems; j++) {
							IDataObject child = ((IDataObjectArray)value)[j];
							DICOMCodec.Purify(child, logIt);
						} 
					}
				}
			}
		}

		/// <summary>
		/// Arguments go to OverlayBitMap with columns before rows.
		/// </summary>
		public static byte[] ExtractDICOMOverlay(Array pixels, int bitPosition, int rows, int cols) {
			OverlayBitMap bitmap = new OverlayBitMap(pixels, bitPosition, cols, rows);
			return DICOMCodec.ExtractDICOMOverlay(bitmap);
		}

		/// <summary>
		/// Flips a clone made by ArrayFactory; SetOverlay stores this result as the overlay data.
		/// </summary>
		public static byte[] ExtractDICOMOverlay(OverlayBitMap bitmap) {
			byte[] retVal = (byte[])ArrayFactory.Clone(bitmap.Bits);
			DataConverter.Flip(retVal);
			return retVal;
		}

		/// <summary>
		/// Takes effect on the next DICOM read; a data object already composed is not read again.
		/// </summary>
		public bool ImportContext {
			get {
				return importContext;
			}
			set {
				importContext = value;
			}
		}

		#region Image Encoder methods

		public override void WriteJpegStream(int aFrame, Stream output) {
			// Default quality rating based on compression ratio
			WriteJpegStream( aFrame, output, 75);
		}

		/// <summary>
		/// The value is passed as the encoder's Quality parameter; the other Write*Stream methods
		/// differ only in MIME type and pass no parameters.
		/// </summary>
		public override void WriteJpegStream(int aFrame, Stream output, long compressionRatio) {
			EncoderParameter qualityParameter = new EncoderParameter(Encoder.Quality, compressionRatio);
			EncoderParameters encoderParameters = new EncoderParameters(1);
			encoderParameters.Param[0] = qualityParameter;
			WriteEncodedStream(aFrame, output, "image/jpeg", encoderParameters);
		}

		public override void WritePngStream(int aFrame, Stream output) {
			WriteEncodedStream(aFrame, output, "image/png");
		}

		public override void WriteTiffStream(int aFrame, Stream output) {
			WriteEncodedStream(aFrame, output, "image/tiff");
		}

		public override void WriteGifStream(int aFrame, Stream output) {
			WriteEncodedStream(aFrame, output, "image/gif");
		}

		public override void WriteBmpStream(int aFrame, Stream output) {
			WriteEncodedStream(aFrame, output, "image/bmp");
		}

		/// <summary>
		/// A MIME type with no installed GDI+ encoder gives a null info, which Save does not
		/// accept. The bitmap is disposed whether or not the save succeeds.
		/// </summary>
		private void WriteEncodedStream(int aFrame, Stream output, String encoderMimeType, EncoderParameters encoderParameters) {
			Bitmap image = this.CreateBitmap(aFrame);

			ImageCodecInfo info = GetEncoderInfo(encoderMimeType);

			try {
				image.Save(output, info, encoderParameters);
			} finally {
				image.Dispose();
			}
		}

		private void WriteEncodedStream(int aFrame, Stream output, String encoderMimeType) {
			WriteEncodedStream(aFrame, output, encoderMimeType, null);
		}

		/// <summary>
		/// Exact, case-sensitive MIME comparison against the installed GDI+ encoders; no match
		/// gives null.
		/// </summary>
		private static ImageCodecInfo GetEncoderInfo(String encoderMimeType) {
			ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
			for (int j = 0; j < encoders.Length; j++) {
				if (encoders[j].MimeType == encoderMimeType) {
					return encoders[j];
				}
			}
			return null;
		}

		/// <summary>
		/// Resolution comes from spacing, horizontal from the second value and vertical from the
		/// first; without spacing, a non-square aspect ratio sets 1 mm horizontally and the ratio
		/// in mm vertically. No pixels for the frame gives null.
		/// </summary>
		public virtual Bitmap CreateBitmap(int frameNumber) {
			byte[] pixels = GetPixelsInRGBPIFormat(frameNumber);
			if (pixels != null) {
				Bitmap retVal = GetRGBBitmapFromRGBPixels(pixels, this.Size.Height, this.Size.Width);
				double[] spacing = this.Spacing;
				if (spacing != null) {
					retVal.SetResolution(Resolution.PixelSizeInMillimetersToDpi((float)spacing[1]), 
						Resolution.PixelSizeInMillimetersToDpi((float)spacing[0]));
				} else {
					double pixelAspectRatio = this.PixelAspectRatio;
					if (!Compare.Equals(pixelAspectRatio, 1.0)) {
						retVal.SetResolution(Resolution.PixelSizeInMillimetersToDpi(1),
							Resolution.PixelSizeInMillimetersToDpi((float)pixelAspectRatio));
					}
				}
				return retVal;
			}
			return null;
		}

		/// <summary>
		/// Returns the current pixel-data in R,G,B,P,I format.
		/// </summary>
		/// <param name="frameNumber">The frame number for which the pixel-data has to be fetched.</param>
		/// <returns></returns>
		protected byte[] GetPixelsInRGBPIFormat(int frameNumber) {
			Array pixelData = this.GetPixels(frameNumber);
			if (pixelData != null) {
				PixelData pixField = new PixelData(
					pixelData,
					this.BitsAllocated,
					this.BitsStored,
					this.SamplesPerPixel,
					this.BandInterleaved,
					this.Size,
					this.PhotometricInterpretation,
					this.ColorPalette);
				// Convert the photometric interpretation of image to RGB so that we can create 
				// a color image for all the PhotometricInterpretation types.
				PhotometricConverter photometricConverter = new PhotometricConverter(pixField);
				// After both conversions the pixels are RGB triplets, one pixel after another,
				// which is the layout GetRGBBitmapFromRGBPixels walks.
				photometricConverter.ConvertTo("RGB");

				// Convert the Planar configuration for a color image to Pixel based.
				PlanarConverter planarConverter = new PlanarConverter(pixField);
				planarConverter.ConvertTo(0);

				// Null when the converted pixels are not a byte array.
				return pixField.Pixels as byte[];
			}
			return null;
		}

		/// <summary>
		/// Create a RGB bitmap from the RGB array
		/// </summary>
		/// <param name="pixels"></param>
		/// <param name="rows"></param>
		/// <param name="columns"></param>
		/// <returns></returns>
		private static Bitmap GetRGBBitmapFromRGBPixels(byte[] pixels, int rows, int columns) {
			lock (pixels) {
				// Rows in a GDI+ bitmap are padded to a multiple of four bytes, so source and
				// destination strides can differ. Example: 5 columns give a 15-byte source row and
				// a 16-byte bitmap row.
				int srcStride = columns * 3;
				Bitmap bmp = new Bitmap(columns, rows, PixelFormat.Format24bppRgb);
				BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, columns, rows), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
				int dstStride = bmpData.Stride;
				if (srcStride != dstStride) {
					JLog.Info = String.Format("srcStride={0}, dstStride={1}", srcStride, dstStride);
				}
				int srcIndex = 0;
				// De-reference the Scan0 properties only once before the for loops to improve performance
				IntPtr pDst = bmpData.Scan0;
				for (int row = 0; row < rows; row++) {
					for (int col = 0; col < (columns * 3); col += 3) {
						int i = srcIndex + col;
						// Format24bppRgb keeps bytes in B, G, R order in memory, hence the swapped
						// offsets.
						Marshal.WriteByte(pDst, col + 2, pixels[i]);  // R
						Marshal.WriteByte(pDst, col + 1, pixels[i + 1]);  // G
						Marshal.WriteByte(pDst, col, pixels[i + 2]);  // B
					}
					srcIndex += srcStride;
					// Advancing by the bitmap's stride, not the source's, skips the row padding.
					pDst = new IntPtr(pDst.ToInt64() + dstStride);
				}
				bmp.UnlockBits(bmpData);
				return bmp;
			}
		}

		#endregion

		#region Transaction

		/// <summary>
		/// Will set the update transaction flag if the underlying DataObject supports it.
		/// </summary>
		public void BeginUpdate()
		{
			// Errors are logged and not rethrown; objects without IUpdateTransaction are left
			// alone.
			try
			{
				var trans = DataObject as IUpdateTransaction;
				if (trans != null)
				{
					trans.BeginUpdate();
				}
			}
			catch (Exception e)
			{
				JLog.Error = e;
			}
		}
		/// <summary>
		/// Will reset the update transaction flag if the underlying DataObject supports it.
		/// </summary>
		public void EndUpdate()
		{
			// Pairs with BeginUpdate on the same codec; failures are only logged.
			try
			{
				var trans = DataObject as IUpdateTransaction;
				if (trans != null)
				{
					trans.EndUpdate();
				}
			}
			catch (Exception e)
			{
				JLog.Error = e;
			}
		}

		#endregion
	}
}
