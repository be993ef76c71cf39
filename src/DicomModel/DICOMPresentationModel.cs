/*
 * Builds a presentation model from a presentation-state data object. It lazily creates DICOM
 * aspect models (graphics, shutters, transformation, LUTs, filter, mixing, scene and blending)
 * from a PresentationCodec and a pixel geometry, and caches them. While the model is active, a
 * DataObjectProxy reports changes to the data object. Each change maps its tags to condition flags
 * in changeFlags and clears the matching cached aspects. A CollapseHandler started with
 * CollapsePeriod then calls HandleChanges, which sends all flags gathered so far in one
 * NotifyChange, and Flush forces that call at once. Shared state is guarded with lock(this).
 */
using System;
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Codec;
using Zentevik.EvvaVex.Private.Viewing.Display.Model;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel
{
	/// <summary>
	/// This class combines all DICOM specific aspect models to form
	/// a presentation model for DICOM presentation state rendering.
	/// </summary>
	public class DICOMPresentationModel : PresentationModel
	{
		#region Construction

		/// <summary>
		/// Conditions gathered since the last notification. RegisterAspects adds to them, and
		/// HandleChanges takes them and clears them under the lock.
		/// </summary>
		AspectArgs changeFlags = AspectArgs.Empty;
		/// <summary>
		/// Private constructor
		/// </summary>
		/// <param name="ps">PR image</param>
		/// <param name="imageGeometry"> </param>
		private DICOMPresentationModel(IDataObject ps, ImageGeometry imageGeometry)
		{
			// The proxy has to exist before PresentationState is assigned, because that setter
			// dereferences psProxy.
			psProxy = new DataObjectProxy(true);
			// Going through the setter also builds Resource, the PresentationCodec that every
			// aspect getter reads.
			PresentationState = ps;
			// This geometry is passed unchanged to each DICOM aspect model that takes one.
			geometry = imageGeometry;
		}

		/// <summary>
		/// Private constructor
		/// </summary>
		/// <param name="ps">PRIM</param>
		/// <param name="referencedImage">PIIM</param>
		private DICOMPresentationModel(IDataObject ps, IDataObject referencedImage)
		{
			psProxy = new DataObjectProxy(true);
			PresentationState = ps;
			// With a null referenced image, geometry stays null and the aspect models are built
			// with a null geometry.
			if (referencedImage != null)
			{
				try
				{
					var piiCodec = new PIIMCodec(referencedImage);
					geometry = piiCodec.Geometry;
					// A codec that is not Ok only produces a log entry, and its geometry is still
					// kept.
					if (!piiCodec.Ok)
					{
						JLog.Error = "Invalid geometry in referencedImage." + (geometry != null ? geometry.ToString() : "null");
					}
					// PipelineCookie is set only when the codec was built without throwing. An
					// exception is logged and not rethrown, so construction still succeeds.
					PipelineCookie = ps;
				}
				catch (Exception e)
				{
					JLog.Error = e;
				}
			}
		}

		#endregion

		#region Protocol

		/// <copydoc cref="PresentationModel" />
		public override void Activate()
		{
			lock (this)
			{
				// The proxy is subscribed and activated only on the transition from inactive, so
				// repeated Activate calls do not add the handler twice. base.Activate still runs
				// every time.
				if (!IsActive())
				{
					psProxy.Change += DataObjectChanged;

					psProxy.Activate();
				}

				base.Activate();
			}
		}

		/// <copydoc cref="PresentationModel" />
		public override void DeActivate()
		{
			lock (this)
			{
				// base.DeActivate runs first so that IsActive reports the state after this call.
				// The handler and proxy are released only once the model is really inactive, which
				// mirrors Activate.
				base.DeActivate();
				if (!IsActive())
				{
					psProxy.Change -= DataObjectChanged;
					psProxy.DeActivate();
				}
			}
		}

		private void DataObjectChanged(IDataObject obj, uint[] tags)
		{
			// EventCount is static, so it counts change events across all instances.
			++EventCount;
			RegisterAspects(tags);
			// The handler is created on the first change and then reused for later ones.
			if (syncHandler == null)
			{
				syncHandler = new CollapseHandler(HandleChanges);
			}
			// Each change event starts the handler again with the static CollapsePeriod, which
			// defaults to 10.
			syncHandler.Start(CollapsePeriod);
		}

		/// <summary>
		/// This is the callback, to sync the changed DICOM header to the Display.
		/// </summary>
		/// <param name="cons">object which is not used inside</param>
		private void HandleChanges(object cons)
		{
			// An inactive model returns without taking anything, so its flags stay queued in
			// changeFlags.
			if (!IsActive())
			{
				return;
			}
			AspectArgs changes = AspectArgs.Empty;
			lock (this)
			{
				// Flags are taken only when some are pending and State is not Busy. Otherwise they
				// remain for a later call.
				if (!changeFlags.IsEmpty && State != NotifierState.Busy)
				{
					changes = changeFlags;
					changeFlags.Clear();
				}
			}
			// NotifyChange is called outside the lock, and IsActive is checked again because the
			// model may have been deactivated in between.
			if (!changes.IsEmpty && IsActive())
			{
				NotifyChange(changes);
			}
		}

		/// <copydoc cref="PresentationModel" />
		public override void Flush()
		{
			//if existing model was not accessed, no change event has taken place.
			//However this may have been caused by a off-model activity, so we have to check
			//equality of the model states.
			lock (this)
			{
				// The fresh transformation is compared only when all of these hold: no
				// transformation change is already queued, a transformation model is cached, a
				// Resource exists, and Blending.Underlying is not false. Reading Blending here may
				// build and cache the blend model.
				if (!changeFlags.Contains(Conditions.Transformation) && transformation != null &&
					Resource != null && !Blending.Underlying.IsFalse)
				{
					// A temporary model is built from the current Resource so the cached one can
					// be checked against the data as it is now.
					var currentTransform = new DICOMTransformationModel(Resource, geometry);

					if (!transformation.Equals(currentTransform))
					{
						// Queuing tag 0x0070005A goes through RegisterAspects, which adds the
						// Transformation flag and drops the cached transformation.
						RegisterAspects(new[] { 0x0070005Au });
					}
					currentTransform.Dispose();
				}
			}
			NotifierSyncMode oldMode = SyncMode;
			// HandleChanges runs with SyncMode set to Immediate and the previous mode is restored
			// afterwards. base.Flush runs last.
			SyncMode = NotifierSyncMode.Immediate;
			HandleChanges(null);
			SyncMode = oldMode;
           
			base.Flush();
		}

		#endregion

		#region Utilities

		/// <copydoc cref="PresentationModel" />
		private void RegisterAspects(uint[] tags)
		{
			lock (this)
			{
				// State stays Busy for the whole tag loop and returns to Idle at its end.
				State = NotifierState.Busy;

				// Each tag takes the first branch that matches, so order matters. For example,
				// 0x00283110 hits the Lut branch before the 0x0028 mask check, so it clears only
				// the two LUTs and not every aspect.
				foreach (uint tag in tags)
				{
					if (tag == 0x20011065u ||
						tag == 0x00700001u)
					{
						// Graphics and shutters are flagged and cleared only once per batch, so
						// repeated tags do not clear them again.
						if (!changeFlags.Contains(Conditions.Gfx))
						{
							changeFlags.Add(Conditions.Gfx);
							// Setting an aspect property to null drops its cached model, and the
							// getter rebuilds it on the next read.
							Gfx = null;
						}
					}
					else if (tag == 0x20011069u)
					{
						if (!changeFlags.Contains(Conditions.Shutters))
						{
							changeFlags.Add(Conditions.Shutters);
							Shutters = null;
						}
					}
					else if (tag == 0x0070005Au ||
							 tag == 0x2001106Au)
					{
						changeFlags.Add(Conditions.Transformation);
						Transformation = null;
					}
					else if (tag == 0x00283110u ||
							 tag == 0x20011068u ||
							 tag == 0x20500010u ||
							 tag == 0x20500020u ||
							 tag == 0x20011067u ||
							 tag == 0x20011053u ||
							 tag == 0x20011077u ||
							 tag == 0x20071F01u)
					{
						changeFlags.Add(Conditions.Lut);
						Lut = null;
						// ModalityLut is cleared together with Lut because the Lut getter builds
						// DICOMLutModel from ModalityLut.
						ModalityLut = null;
					}
					else if (tag == 0x2001106Bu ||
							 tag == 0x20011079u ||
							 tag == 0x2001113Cu)
					{
						changeFlags.Add(Conditions.Filter);
						Filter = null;
					}
					else if (tag == 0x2001106Fu)
					{

						// Only the Mixing flag is added, but Lut and Filter are dropped as well,
						// so they are rebuilt on their next read.
						changeFlags.Add(Conditions.Mixing);
						Mixing = null;
						Lut = null;
						Filter = null;
					}
					else if (
						(tag & 0xFFFF0000u) == 0x00280000u ||
						(InvalidationTags != null && InvalidationTags.Contains(tag))
						)
					{

						// The AnyData case drops every cached aspect except Shutters.
						changeFlags.Add(Conditions.AnyData);
						Blending = null;
						Gfx = null;
						Lut = null;
						ModalityLut = null;
						Transformation = null;
						Filter = null;
						Scene = null;
						Mixing = null;
					}
					else if (tag == 0x00700060u)
					{
						// Ignored.
					}
					else if (
						tag == 0x2001700Eu)
					{

						changeFlags.Add(Conditions.Scene);
						Scene = null;

						// A new scene may bring a different result grid. Geometry is rebuilt from
						// that grid but keeps the stored and allocated bits and the signedness of
						// the current geometry, so it is rebuilt only when there is one.
						// Transformation is dropped only when the geometry really differs.
						var grid = new SceneCodec(PresentationState).SceneResultGrid;
						// SceneCodec reads the grid straight from PresentationState, not through
						// Resource.
						if (grid != null && geometry != null)
						{
							var newGeometry =
								new ImageGeometry(
									grid,
									geometry.BitsStored,
									geometry.BitsAllocated,
									geometry.SignedPixels);

							if (!geometry.Equals(newGeometry))
							{
								geometry = newGeometry;
								Transformation = null;
							}
						}

						// A scene change also drops the graphics, unless they were already flagged
						// in this batch.
						if (!changeFlags.Contains(Conditions.Gfx))
						{
							changeFlags.Add(Conditions.Gfx);
							Gfx = null;
						}
					}
					else if (tag == 0x00700402u)
					{
						changeFlags.Add(Conditions.Blending);
						Blending = null;
					}
					else
					{
						// Unknown tags are only logged. They add no flag, so they produce no
						// notification of their own.
						JLog.Info = "Unhandled tag:" + tag.ToString("X8");
					}
                }
				State = NotifierState.Idle;
			}
		}

		/// <copydoc cref="PresentationModel" />
		protected override void Dispose(bool disposing)
		{
			// The IsDisposed guard makes repeated Dispose calls do nothing.
			if (!IsDisposed)
			{
				base.Dispose(disposing);
				// When delayedDispose is set, the method returns after base disposal and keeps the
				// presentation state, proxy and handler.
				if ( delayedDispose) return;
				
                if (disposing)
                {
                    // PresentationState is cleared before psProxy, because the setter goes through
                    // the proxy. This also resets Resource and uid.
                    PresentationState = null;
                    psProxy = null;
                }
                
				// The handler is disposed whether or not disposing is true.
				if (syncHandler != null)
				{
					syncHandler.Dispose();

					syncHandler = null;
				}
			}
		}

		#endregion

		#region Clonable

		/// <copydoc cref="PresentationModel" />
		public override object Clone()
		{
			// Clone and DeepClone both build a new model through Create from the same data object
			// and geometry. Cached aspects, activation and IgnoreBlending are not carried over.
			return DeepClone();
		}

		/// <copydoc cref="PresentationModel" />
		public override object DeepClone()
		{
			return Create(PresentationState, geometry);
		}

		#endregion

		#region Properties

		/// <copydoc cref="PresentationModel" />
		public static IList<uint> InvalidationTags
		{
			// Static and shared by all instances. Any tag listed here triggers the full AnyData
			// invalidation in RegisterAspects.
			get;
			set;
		}

		/// <copydoc cref="PresentationModel" />
		public static int CollapsePeriod
		{
			// Static setting, read by DataObjectChanged on every change event.
			get { return collapsePeriod; }
			set { collapsePeriod = value; }
		}

		/// <copydoc cref="PresentationModel" />
		public static int EventCount
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the pr image as data object.
		/// </summary>
		/// <value>The pr image as data object.</value>
		public IDataObject PresentationState
		{
			get { return psProxy == null ? null : psProxy.Source; }
			set
			{
				// Assigning the same data object does nothing. A different one replaces the source
				// and rebuilds the codec.
				if (psProxy.Source != value)
				{
					psProxy.Source = value;
					if (IsActive())
					{
						// An active model activates the proxy again so the new source is watched.
						psProxy.Activate();
					}
					// A null source leaves Resource null, so every aspect getter falls back to its
					// default model.
					Resource = null;
					uid = null;
					if (psProxy.Source != null)
					{
						Resource = new PresentationCodec(psProxy.Source);
					}
				}
			}
		}

		/// <copydoc cref="PresentationModel" />
		public override IGfxModel Gfx
		{
			get
			{
                lock (this)
                {

                    // Lazy build shared by all the aspect getters below. The model is built from
                    // Resource and geometry while State is Busy, and an exception is logged. When
                    // nothing was built, a default model is assigned instead.
                    if (gfx == null)
                    {
                        try
                        {
                            if (Resource != null)
                            {
                                // While State is Busy, HandleChanges leaves queued flags in place.
                                State = NotifierState.Busy;
                                Gfx = new DICOMGfxModel(Resource, geometry);
                                State = NotifierState.Idle;
                            }
                        }
                        catch (Exception e)
                        {
                            JLog.Error = e;
                        }
                    }
                    if (gfx == null)
                    {
                        State = NotifierState.Busy;
                        Gfx = new GfxModel();
                        State = NotifierState.Idle;
                    }
                    return gfx;
                }
            }
		}

		/// <copydoc cref="PresentationModel" />
		public override IGfxModel Shutters
		{
			get
			{
                lock (this)
                {

                    if (shutters == null)
                    {
                        try
                        {
                            if (Resource != null)
                            {
                                State = NotifierState.Busy;
                                Shutters = new DICOMShutterModel(Resource, geometry);
                                State = NotifierState.Idle;
                            }
                        }
                        catch (Exception e)
                        {
                            JLog.Error = e;
                        }
                    }
                    if (shutters == null)
                    {
                        State = NotifierState.Busy;
                        Shutters = new GfxModel();
                        State = NotifierState.Idle;
                    }
                    return shutters;
                }
            }
		}

		/// <copydoc cref="PresentationModel" />
		public override ITransformationModel Transformation
		{
			get
			{
                lock (this)
                {
                    if (transformation == null)
                    {
                        try
                        {
                            if (Resource != null)
                            {
                                // The model is built before State is set to Busy. Only the
                                // assignment is bracketed.
                                ITransformationModel res = new DICOMTransformationModel(Resource, geometry);

                                State = NotifierState.Busy;
                                Transformation = res;
                                State = NotifierState.Idle;
                            }
                        }
                        catch (Exception e)
                        {
                            JLog.Error = e;
                        }
                    }
                    if (transformation == null)
                    {
                        State = NotifierState.Busy;
                        Transformation = TransformationModel.Default;
                        State = NotifierState.Idle;
                    }
                    return transformation;
                }
            }
		}


		/// <copydoc cref="PresentationModel" />
		public override ILutModel Lut
		{
			get
			{
                lock (this)
                {
                    if (lut == null)
                    {
                        try
                        {
                            if (Resource != null)
                            {
                                // Reading ModalityLut here may build and cache the modality LUT
                                // first.
                                ILutModel res = new DICOMLutModel(Resource, geometry, ModalityLut);

                                State = NotifierState.Busy;
                                Lut = res;
                                State = NotifierState.Idle;
                            }
                        }
                        catch (Exception e)
                        {
                            JLog.Error = e;
                        }
                    }
                    if (lut == null)
                    {
                        State = NotifierState.Busy;
                        Lut = LutModel.Default;
                        State = NotifierState.Idle;
                    }
                    return lut;
                }
            }

		}

		/// <copydoc cref="PresentationModel" />
		public override IModalityLutModel ModalityLut
		{
			get
			{
                lock (this)
                {
                    if (modalityLut == null)
                    {
                        try
                        {
                            if (Resource != null)
                            {
                                IModalityLutModel pixLut =
                                    new DICOMModalityLutModel(Resource, geometry);
                                State = NotifierState.Busy;
                                ModalityLut = pixLut;
                                State = NotifierState.Idle;
                            }
                        }
                        catch (Exception e)
                        {
                            JLog.Error = e;
                        }
                    }
                    if (modalityLut == null)
                    {
                        State = NotifierState.Busy;
                        ModalityLut = ModalityLutModel.Default;
                        State = NotifierState.Idle;
                    }
                    return modalityLut;
                }
            }
		}

		/// <copydoc cref="PresentationModel" />
		public override IFilterModel Filter
		{
			get
			{
                lock (this)
                {
                    if (filter == null)
                    {
                        try
                        {
                            if (Resource != null)
                            {
                                IFilterModel res = new DICOMFilterModel(Resource, geometry);
                                State = NotifierState.Busy;
                                Filter = res;
                                State = NotifierState.Idle;
                            }
                        }
                        catch (Exception e)
                        {
                            JLog.Error = e;
                        }
                    }
                    if (filter == null)
                    {
                        State = NotifierState.Busy;
                        Filter = SpatialEnhancementModel.Empty;
                        State = NotifierState.Idle;
                    }
                    return filter;
                }
            }

		}

		/// <copydoc cref="PresentationModel" />

		public override IMixingModel Mixing
		{
			get
			{
                 lock (this)
                 {
                     if (mixing == null)
                     {
                         try
                         {
                             if (Resource != null)
                             {
                                 // The mixing model is built from Resource alone, without
                                 // geometry.
                                 IMixingModel res = new DICOMMixingModel(Resource);
                                 State = NotifierState.Busy;
                                 Mixing = res;
                                 State = NotifierState.Idle;
                             }
                         }
                         catch (Exception e)
                         {
                             JLog.Error = e;
                         }
                     }
                     if (mixing == null)
                     {
                         State = NotifierState.Busy;
                         Mixing = MixingModel.Empty;
                         State = NotifierState.Idle;
                     }
                     return mixing;
                 }
            }
		}

		/// <copydoc cref="PresentationModel" />

		public override ISceneModel Scene
		{
			get
			{
                    lock (this)
                    {
                        if (scene == null)
                        {
                            try
                            {
                                if (Resource != null)
                                {
                                    ISceneModel res = new DICOMSceneModel(Resource, geometry);
                                    State = NotifierState.Busy;
                                    Scene = res;
                                    State = NotifierState.Idle;
                                }
                            }
                            catch (Exception e)
                            {
                                JLog.Error = e;
                            }
                        }

                        if (scene == null)
                        {
                            State = NotifierState.Busy;
                            // The fallback here is an empty DICOMSceneModel, not a shared default
                            // instance.
                            Scene = new DICOMSceneModel();
                            State = NotifierState.Idle;
                        }
                    }
                    return scene;
            }
		}


		/// <summary>
		/// Backing field for IgnoreBlending, false unless set.
		/// </summary>
		private bool ignoreBlending;

		/// <copydoc cref="PresentationModel" />
		public override IBlendModel Blending
		{
			get
			{
                lock (this)
				{
					// While IgnoreBlending is set, BlendModel.Empty is returned without reading or
					// changing the cached blend model.
					if (IgnoreBlending)
					{
						return BlendModel.Empty;
					}

					if (blending == null)
					{
						try
						{
							if (Resource != null)
							{
								// The blend model comes from the DICOMBlendModel.Create factory,
								// not from a constructor.
								IBlendModel blend = DICOMBlendModel.Create(Resource);
								State = NotifierState.Busy;
								Blending = blend;
								State = NotifierState.Idle;
							}
						}
						catch (Exception e)
						{
							JLog.Error = e;
						}
					}
					if (blending == null)
					{
						State = NotifierState.Busy;
						Blending = new DICOMBlendModel();
						State = NotifierState.Idle;
					}
				}
				return blending;
			}
		}

        /// <summary>
        /// Gets or sets a value indicating whether [ignore blending].
        /// </summary>
        /// <value><c>true</c> if [ignore blending]; otherwise, <c>false</c>.</value>
		public bool IgnoreBlending
		{
			get { return ignoreBlending; }
			set { ignoreBlending = value; }
		}

		#endregion

		#region Static Creaters

		/// <summary>
		/// Creates a presentation model
		/// </summary>
		/// <param name="ps">PR image reference in DicomDataObject format</param>
		/// <param name="imageGeometry"></param>
		/// <returns></returns>
		public static DICOMPresentationModel Create(IDataObject ps, ImageGeometry imageGeometry)
		{
			// Uses the given geometry as is, with no referenced image and no PipelineCookie.
			return new DICOMPresentationModel(ps, imageGeometry);
		}

		/// <summary>
		/// Creates a presentation model
		/// </summary>
		/// <param name="ps">PR image reference in DicomDataObject format</param>
		/// <param name="referencedImage"></param>
		/// <returns></returns>
		public static DICOMPresentationModel Create(IDataObject ps, IDataObject referencedImage)
		{
			// Geometry comes from the referenced image through PIIMCodec. A null image leaves
			// geometry null.
			return new DICOMPresentationModel(ps, referencedImage);
		}

		/// <summary>
		/// Creates a presentation state
		/// </summary>
		/// <param name="ps"> DICOM Presentation State as data object</param>
		/// <param name="volume">the volume to display.<see cref="IVolumeModel"/></param>
		/// <returns>DICOM presentation model</returns>
		public static DICOMPresentationModel Create(IDataObject ps, IVolumeModel volume)
		{
			var psCodec = new PresentationCodec(ps);
			// A presentation state without a scene raises ArgumentException.
			if (!psCodec.HasScene())
			{
				throw new ArgumentException("Presentationstate has no scene");
			}
			var grid = new SceneCodec(ps).SceneResultGrid;
			// Geometry combines the scene result grid with the volume's stored bits, allocated
			// bits and signedness.
			var geom = new ImageGeometry(
				grid,
				volume.BitsStored,
				volume.BitsAllocated,
				volume.SignedPixels);
			return new DICOMPresentationModel(ps, geom);
		}

		#endregion

		#region Static Fields

		/// <summary>
		/// Default for CollapsePeriod, shared by all instances.
		/// </summary>
		private static int collapsePeriod = 10;

		/// <summary>
		/// Watches the presentation-state data object. It is set to null on Dispose, after which
		/// PresentationState returns null.
		/// </summary>
		private DataObjectProxy psProxy;

		private CollapseHandler syncHandler;

		/// <summary>
		/// Set at construction. RegisterAspects may replace it when the scene result grid changes.
		/// </summary>
		private ImageGeometry geometry;

		#endregion
	}
}
