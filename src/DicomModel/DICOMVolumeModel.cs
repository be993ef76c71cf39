using System;
using System.Collections;
using System.Drawing;
using System.Security;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.Volume;
using Zentevik.EvvaVex.Private.Viewing.Display.Model;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Volume;
using Zentevik.EvvaVex.Public.Viewing.Foundation.Types.Geometric;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Display;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel
{
    /// <summary>   A data model wrapper for a DICOM volume. </summary>
    public class DICOMVolumeModel : VolumeModel, IFrameOfReference
    {
        public static Hashtable ActiveModels
        {
            get
            {
                return activeModels;
            }
        }

        /// <summary>
        /// Maps each volume to its active model so that Create returns the same model for a volume
        /// while it is active.
        /// </summary>
        private static Hashtable activeModels = new Hashtable();

        /// <summary>
        /// Returns the active model for the volume if one exists; otherwise a new, not yet
        /// registered, model is built. Models register only on Activate.
        /// </summary>
        public static DICOMVolumeModel Create(IVolume view)
        {
            DICOMVolumeModel model = null;
            lock (activeModels)
            {
                model = (DICOMVolumeModel)activeModels[view]; 
            }
            if (model != null)
            {
                return model;
            }
            return new DICOMVolumeModel(view);
        }

        private IVolume volume;

        /// <summary>   constructor. </summary>
        ///
        /// <param name="view"> The view. </param>
        private DICOMVolumeModel(IVolume view)
        {
            volume = view;
            Resource = view;
            // Only volumes with at most one brick are expected; the geometry below reads a single
            // brick.
            System.Diagnostics.Debug.Assert(volume.BrickInfo.Count <= 1);

            UID = volume.Uid;
            // Capacity is the number of slices along Z; slices are added later as they load.
            Capacity = volume.Geometry.NumberOfVoxels.Z;
            Size = new Size(volume.Geometry.NumberOfVoxels.X, volume.Geometry.NumberOfVoxels.Y);

            //pixel ranges are fetched from the parent-attributes, the dataset is propagated downwards!

            Point3F origin, axisX, axisY, axisZ, extent;
            GetGeometryFromVolume(
                out origin, out axisX, out axisY, out axisZ, out extent);

            Origin = origin;
            AxisX = axisX;
            AxisY = axisY;
            AxisZ = axisZ;
            Extent = extent;

            BitsAllocated = volume.BitsAllocated;
            BitsStored = volume.BitsStored;
            NrOfSamples = volume.SamplesPerPixel;
            SignedPixels = volume.SignedPixels;

            SampleMode = Display.Basic.Constants.SampleMode.SINGLE;
            if (BitsStored <= 8)
            {
                ImageType = Display.Basic.Constants.ImageType.FINE;
            }
            else
            {
                ImageType = Display.Basic.Constants.ImageType.COARSE;
            }

            // Partially composed volumes are not filled here or on Activate, and do not subscribe
            // to load progress.
            if (!(view is IVolumePartialCompose))
            {
                SynchronizeWithDataView();
            }
        }

        public IVolume Volume => volume;

        /// <summary>   Gets/sets the frame of reference uid. </summary>
        ///
        /// <value> The frame of reference uid. </value>
        public override string FrameOfReferenceUid
        {
            get
            {
                // An empty or unset value falls back to the frame of reference of the volume set;
                // setting null or an empty string restores that fallback.
                if (string.IsNullOrEmpty(frameOfReferenceUid))
                {
                    return volume.VolumeSet.FrameOfReference;
                }
                return frameOfReferenceUid;
            }
            set
            {
                // Compared against the effective value, so setting the inherited value again sends
                // no change notification.
                if (string.CompareOrdinal(FrameOfReferenceUid, value) != 0)
                {
                    frameOfReferenceUid = value;
                    NotifyChange(null);
                }
            }
        }

        private string frameOfReferenceUid;

        /// <summary>   Gets the coordinate system of the volume dataset. </summary>
        ///
        /// <param name="origin">   [out] The origin. </param>
        /// <param name="axisX">    [out] The axis X coordinate. </param>
        /// <param name="axisY">    [out] The axis Y coordinate. </param>
        /// <param name="axisZ">    [out] The axis Z coordinate. </param>
        /// <param name="extent">   [out] The extent. </param>
        private void GetGeometryFromVolume(out Point3F origin, out Point3F axisX, out Point3F axisY, out Point3F axisZ, out Point3F extent)
        {
            Brick3d brick = volume.Geometry.Brick;
            Point3d center = brick.Center;

            origin = new Point3F((float)center.X, (float)center.Y, (float)center.Z);
            axisX = new Point3F((float)volume.Geometry.Brick.XAxis.X, (float)volume.Geometry.Brick.XAxis.Y, (float)volume.Geometry.Brick.XAxis.Z);
            axisY = new Point3F((float)volume.Geometry.Brick.YAxis.X, (float)volume.Geometry.Brick.YAxis.Y, (float)volume.Geometry.Brick.YAxis.Z);

            // The Z axis is derived from the X and Y axes, which fixes a right-handed frame no
            // matter what the volume states.
            axisZ = Util3D.OutVector(axisX, axisY).AsUnitVector;
            extent = new Point3F((float)volume.Geometry.Brick.Size.X, (float)volume.Geometry.Brick.Size.Y, (float)volume.Geometry.Brick.Size.Z);
        }



        //-- VOLUME INTERFACES

        public override void Activate()
        {
            lock (activeModels)
            {
                // Subscription and registration happen only on the first activation; base.Activate
                // is called on every call, so inactive-to-active is decided before it.
                if (!IsActive())
                {
                    if (!(volume is IVolumePartialCompose))
                    {
                        // Subscribing before catching up avoids missing slices that finished
                        // loading while inactive or while subscribing.
                        ((IVolumePartialLoad)volume).LoadProgressChanged += OnVolumeImagesAdded;
                        SynchronizeWithDataView();
                    }
                    activeModels[volume] = this;
                }
                base.Activate();
            }
        }

        public override void DeActivate()
        {
            lock (activeModels)
            {
                // base.DeActivate runs first so that IsActive reflects the state after this call;
                // unsubscription and removal happen only once the model is no longer active.
                base.DeActivate();
                if (!IsActive())
                {
                    if (!(volume is IVolumePartialCompose))
                    {
                        ((IVolumePartialLoad)volume).LoadProgressChanged -= OnVolumeImagesAdded;
                    }
                    activeModels.Remove(volume);
                }
            }
        }

        public override object Clone()
        {
            return DeepClone();
        }

        public override object DeepClone()
        {
            // Cloning returns the shared active model for the volume when there is one, not an
            // independent copy.
            return Create(volume);
        }

        private void OnVolumeImagesAdded(object sender, EventArgs args)
        {
            // Marks the model as updating so listeners can handle the batch of added slices as one
            // change.
            State = NotifierState.UPDATING;
            SynchronizeWithDataView();
            State = NotifierState.IDLE;
        }

        /// <summary>   Executes the synchronize with data view operation. </summary>
        private void SynchronizeWithDataView()
        {
            // Adds only the slices between those already held and the count implied by load
            // progress. For example 50% of 200 slices with 40 held adds slices 40 to 99.
            // Locked so that a progress event during Activate's catch-up adds no slice twice.
            lock (this)
            {
                int heldSlices = Count;
                int loadedSlices = (int)Math.Round(((IVolumePartialLoad)volume).LoadProgress / 100d * volume.Geometry.NumberOfVoxels.Z);

                for (int iz = heldSlices; iz < loadedSlices; iz++)
                {
                    ISlicedVolume slicedVolume = volume as ISlicedVolume;
                    IVolumeSlice slice = slicedVolume[iz];
                    if (slice == null)
                    {
                        // Stops at the first slice not yet in memory; a later sync resumes from there
                        // because Count has not grown past it.
                        break; // not in memory
                    }
                    IntPtr pixels = slice.Pixels; // pointer to image 
                    Add(pixels);
                }
            }
        }
    }
}
