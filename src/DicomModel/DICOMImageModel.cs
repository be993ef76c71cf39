/*
 * Wraps one DICOM data object as a display image model, built through factory methods that either
 * reuse a shared instance keyed by resource identity or make a private one. Setting Image replaces
 * the codec in Resource, and the pixmap is rebuilt lazily from that codec on the next read of
 * PixMap. Shared models register in activeModels while active and listen to the data object's
 * Change event. When a pixel- or geometry-related tag changes, the plane is cleared, a pixmap swap
 * is flagged and a deferred repaint is started. The swap happens later, in EndOfNotification or in
 * the PixMap getter.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Model;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

#endregion

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel
{
	/// <summary>
	/// Summary description for DICOMImageModel.
	/// </summary>
	public class DICOMImageModel: ImageModel
	{
        #region Public Properties

        public static int CollapsePeriod
        {
            get { return collapsePeriod; }
            set { collapsePeriod = value; }
        }

        public static bool CacheEnabledByDefault
        {
            get { return cacheEnabledByDefault; }
            set { cacheEnabledByDefault = value; }
        }

        public static ICollection<DICOMImageModel> ActiveModels {
            get { return activeModels.Values; }
        }

        /// <summary>
        /// Pushes the flag to the current pixmap if it is a DICOMImagePixMap; pixmaps built later
        /// copy it in the PixMap getter.
        /// </summary>
        public bool CacheEnabled {
            get { return cacheEnabled; }
            set { 
                if (cacheEnabled != value) {
                    DICOMImagePixMap pixmap = PixMap as DICOMImagePixMap;
                    if (pixmap != null) pixmap.CacheEnabled = value;
                    cacheEnabled = value;
                }
            }
        }

        /// <summary>
        /// Shared DICOMImageModels will never be disposed during application runtime.
        /// They will be kept alive in DICOMImageModel's Project so that sharing instances for the same DICOM image 
        /// is possible, in this way memory optimization is possible.
        /// </summary>
        public bool Shared {
            get { return shared; }
        }

        public IDataObject Image 
        {
            get 
            { 
                // Returns null while imProxy is null, as it is after disposal.
                return imProxy == null ? null : imProxy.Source; 
            }
            set 
            {
                // Assumes imProxy exists, so the constructor creates it before assigning Image.
                if (imProxy.Source != value) 
                {
                    imProxy.Source = value;
                    if (IsActive())
                    {
                        imProxy.Activate();
                    }
                    
                    // Resource, uid and the pixmap are reset together, so a null image leaves
                    // Resource null and the next PixMap read rebuilds from that.
                    Resource = null;
                    uid = null;
                    pixmapSwapRequired = true;
                    
                    if (imProxy.Source != null) {
                        Resource = new PIIMCodec(imProxy.Source);
                    }
                }
            }
        }

        public IntPtr PixelsPtr {
            get {
                // Reads the field rather than PixMap, so this never triggers a pixmap rebuild and
                // gives IntPtr.Zero when none exists yet.
                DICOMImagePixMap dcmPixmap = pixmap as DICOMImagePixMap;
                
                if (dcmPixmap != null) return dcmPixmap.PixelsPtr;
                
                return IntPtr.Zero;
            }
        }

        #endregion

        #region IClone implementation

        /// <summary>
        /// Goes through Create, so for an image already cached under the same key by reference this
        /// returns the existing shared instance, possibly this one.
        /// </summary>
        public override object Clone() {
            return DeepClone();
        }
        
        public override object DeepClone() {
            return Create(Image);
        }
        #endregion

        #region Public Static Methods
        /// <summary>
        /// Looks up only and never creates; a cached model wrapping a different object for the same
        /// key is evicted and null is returned.
        /// </summary>
        public static DICOMImageModel GetShared(IDataObject image) {

            DICOMImageModel result = null;
            lock (typeof(DICOMImageModel)) {
                if (image == null) return null;
                string key = GetKey(image);
                result = (DICOMImageModel)Garbage.Get(key);
                if ((result != null) && (!ReferenceEquals(result.Image, image))) {
                    JLog.Info = "Different images in memory from the same resource";
                    Garbage.Remove(key);
                    result = null; 
                }
            
            return result;
            }
        }

        /// <summary>
        /// Returns the cached model when it wraps the very same object; otherwise any stale entry
        /// is evicted and a new shared model is stored under the key.
        /// </summary>
        public static DICOMImageModel Create(IDataObject image) {
            lock (typeof(DICOMImageModel)) {
                if (image == null) return null;
                string key = GetKey(image);
                DICOMImageModel result = (DICOMImageModel)Garbage.Get(key);
                if (result != null) {
                    if (!ReferenceEquals(result.Image, image)) {
                        JLog.Info = "Different images in memory from the same resource";
                        Garbage.Remove(key);
                    }
                    else {
                        return result;
                    }
                }
                result = new DICOMImageModel(image, true);
                Garbage.Put(key, result);
                return result;
            }
        }

        /// <summary>
        /// Not stored in the cache, so each call yields a separate model.
        /// </summary>
        public static DICOMImageModel CreateNonShared(IDataObject image) {
            return new DICOMImageModel(image, false);
        }
        #endregion

        #region Protected Methods

        protected override Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces.IPixMap PixMap {
            get {
                // The outer check avoids locking on the common path; the lock plus the recheck
                // below keeps two readers from both building a pixmap.
                if ((pixmap == null) || pixmapSwapRequired) {
                    lock (this) {
                        // Another reader may have built the pixmap while this one waited.
                        if (pixmap != null && !pixmapSwapRequired) return pixmap;
                        // If the old pixmap is still being accessed, the swap is postponed:
                        // pixmapSwapRequired stays true, so a later read retries, and Touch
                        // requests the repaint that causes that read.
                        if (pixmap != null && ((Zentevik.EvvaVex.Private.Interfaces.Viewing.Display.IAccess)pixmap).IsAccessed()) {
                            JLog.Info = "Swap later";
                            //request repaint
                            Touch();
                            return pixmap;
                        }
                        pixmap = new DICOMImagePixMap((Zentevik.EvvaVex.Private.Interfaces.Viewing.Display.ICodec)Resource);
                        DICOMImagePixMap dcm = pixmap as DICOMImagePixMap;
                        if (dcm != null) {
                            dcm.CacheEnabled = cacheEnabled;
                        }
                        pixmapSwapRequired = false;
                    }
                }
                return pixmap;
            }
        }
        #endregion

        #region Public Methods

        public override Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces.IImagePlane ImagePlane {
            get {
                // Filled lazily from the codec and cached in the base class until
                // DataObjectChanged clears it.
                if (base.ImagePlane == null) {
                    DICOMCodec codec = Resource as DICOMCodec;
                    ImagePlane = codec.Plane;
                }
                return base.ImagePlane;
            }
        }

        public override string FrameOfReferenceUid {
            get {
                // An explicitly set value wins; otherwise the codec's value is used.
                if (string.IsNullOrEmpty(frameOfReferenceUid)) {
                    DICOMCodec codec = Resource as DICOMCodec;
                    return codec.FrameOfReferenceUid;
                }
                return frameOfReferenceUid;
            }
            set {
                // Compares against the effective value, so setting the codec's own value while
                // none is set changes nothing and sends no notification.
                if (string.CompareOrdinal(FrameOfReferenceUid, value) != 0) {
                    frameOfReferenceUid = value;
                    NotifyChange(null);
                }
            }
        }

        
        public override float CellSizeRatio 
        {
            get 
            {
                // With width zero the base ratio is used to avoid division; otherwise for example
                // height 0.5 and width 0.25 gives 2.
                if (Compare.Equals(CellWidth, 0f))
                {
                    return base.CellSizeRatio;
                }
                return CellHeight/CellWidth;
            }
            set 
            {
                base.CellSizeRatio = value;
            }
        }

        #endregion

		#region Private Methods

        /// <summary>
        /// handles tags which will change the dicom image.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="tags"></param>
        private void DataObjectChanged(IDataObject obj, uint[] tags) {

            bool notify = false;
            if (tags != null) {
                // Stops at the first listed tag; a null array or one with no listed tag returns
                // without any effect.
                foreach (uint tag in tags) {
                    switch (tag) {
                        case 0x00280010: // Rows
                        case 0x00280011: // Columns
                        case 0x00280100: // Bits Allocated
                        case 0x00280101: // Bits Stored
                        case 0x00280102: // High Bit
                        case 0x00280030: // Pixel Spacing
                        case 0x00280034: // Pixel Aspect Ratio
                        case 0x00280103: // Pixel Representation
                        case 0x00200032: // Image Position (Patient)
                        case 0x00200037: // Image Orientation (Patient)
                        case 0x00200035: // Image Orientation
                        case 0x00280004: // Photometric Interpretation
                        case 0x7FE00010: // Pixel Data
                        case 0x2001107D: // private attribute
                            notify = true;
                            break;
                    }

                    if (notify) break;
                }
            }

            if (!notify) return;

            ImagePlane = null;
            pixmapSwapRequired = true;
            
            // The handler is created once and reused, and each relevant change starts it again
            // with the current collapsePeriod.
            if (syncHandler == null) {
                syncHandler = new CollapseHandler(SyncHandler);
            }
            syncHandler.Start(collapsePeriod);
            
        }

        private void SyncHandler(object tags) {
            // Skips the repaint when the model has been deactivated in the meantime.
            if (IsActive()) Touch();
        }
        

        /// <summary>
        /// swap image, it's necessary for version pixeldata update in response to dataobject tag change
        /// </summary>
        protected override void EndOfNotification()
        {
            // Reading PixMap forces the pending rebuild, and the result is discarded; Touch then
            // asks for a repaint with the new pixels.
            if (pixmapSwapRequired) {
                IPixMap px = PixMap;
                Touch();
            }
            base.EndOfNotification();
        }
        

        /// <summary>
        /// Copies the static default when the instance is built, so later changes to
        /// CacheEnabledByDefault do not affect existing models.
        /// </summary>
        private bool cacheEnabled = CacheEnabledByDefault;

        private static string GetKey(IDataObject picture) {

            // A codec is built just to read the UID. For example, UID "X" in repository "R" gives
            // "RDICOMImageModelX"; non-storable objects get no prefix.
            PIIMCodec codec = new PIIMCodec(picture);  
            string key = "DICOMImageModel" + codec.UID;
            IStorableObject storableObject = picture as IStorableObject;
            if (storableObject != null) {
                string repositoryId = storableObject.RepositoryClient.RepositoryID;
                key = repositoryId + key;
            }
            return key;
        }

        /// <summary>
        /// Holds only shared models, keyed by their data object, from first activation until full
        /// deactivation.
        /// </summary>
        private static readonly Dictionary<IDataObject, DICOMImageModel> activeModels = new Dictionary<IDataObject, DICOMImageModel>();
        private static int  collapsePeriod = 10;

        private static bool cacheEnabledByDefault = true;
		
		
        #endregion

        #region Constructors/Destructor

        /// <summary>
        /// Private constructor to force the usage of factory methods
        /// </summary>
        /// <param name="image"></param>
        private DICOMImageModel(IDataObject image, bool isShared) {
            
            // Must exist before Image is assigned, since the Image setter dereferences it.
            imProxy = new DataObjectProxy(false);
            Image = image;
            shared = isShared;
            // Reading PixMap here builds the first pixmap from the codec that the Image setter
            // just created.
            Init(PixMap);
        }

        public override void Activate() {
			lock (activeModels)
			{
				// Subscription and registration happen only when IsActive reports false before
				// base.Activate runs.
				if (!IsActive()) {
					imProxy.Change += DataObjectChanged;
					imProxy.Activate();
					if (shared) activeModels[Image] = this;
				}
				base.Activate();
			}
        }
        
        public override void DeActivate() {
			lock (activeModels)
			{
				// Base deactivation runs first so that IsActive reflects the state after this
				// call, and the listener is removed only once the model is no longer active.
				base.DeActivate();
				if (!IsActive()) {
					imProxy.Change -= DataObjectChanged;
					imProxy.DeActivate();
					if (shared) activeModels.Remove(Image);
				}
			}
        }

        protected override void Dispose(bool disposing) {

            if (IsDisposed) return;

            base.Dispose(disposing);

            // When the base has flagged a delayed dispose, the image, proxy and handler are left
            // in place.
            if (delayedDispose) return;

            if (disposing) {
                if (shared) JLog.Error = "Shared DICOMImageModels may never be disposed";

                // Clearing Image goes through its setter, which drops Resource, before the proxy
                // is released.
                Image = null;
                imProxy = null;
            }

            // The handler is released whether or not disposing is true.
            if (syncHandler != null) {
                syncHandler.Dispose();
                syncHandler = null;
            }

        }

        private DataObjectProxy imProxy;

        private CollapseHandler syncHandler;

        private bool pixmapSwapRequired;

        private readonly bool shared;
        private string frameOfReferenceUid;

        #endregion

	}
}
