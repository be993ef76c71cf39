/*
 * Turns a presentation codec's first scene into a renderable scene model. It copies the view
 * geometry, display size, background, depth cue and render policy, and converts each codec visual
 * into a model visual. Each map position in a visual is taken back from output values to raw
 * stored pixel values. To do that, the rescale steps of the modality transform are undone in
 * reverse order, a signed offset is added, and the result is clamped to the range allowed by
 * BitsStored. Lights are added only when some visual or cut visual needs shading. A light anchored
 * to the view geometry has its direction or origin moved from viewer to patient coordinates
 * through a matrix built from the frame axes.
 */
using System;
using System.Drawing;


using Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Draw = Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
using Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Interfaces = Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Geom = Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene = Zentevik.EvvaVex.Private.Viewing.Display.Basic.Scene;
using Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Log = Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;



using Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces = Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using Zentevik_EVVAVEX_Private_Viewing_Display_Model_Scene = Zentevik.EvvaVex.Private.Viewing.Display.Model.Scene;


using Zentevik_EVVAVEX_Private_Viewing_Display_Codec = Zentevik.EvvaVex.Private.Viewing.Display.Codec;
using Zentevik_EVVAVEX_Private_Interfaces_Viewing_Display = Zentevik.EvvaVex.Private.Interfaces.Viewing.Display;



using Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec = Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

using Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM = Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Function = Zentevik.EvvaVex.Private.Viewing.Display.Basic.Function;
using System.Windows.Media.Media3D;






namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel
{
    /// <summary>
    /// This class represents a DICOM scene loaded to the model.
    /// Basically this class only warpps the scene streamed from the DICOM resource to the
    /// model scene which could be visualized.
    /// </summary>
    public class DICOMSceneModel : Zentevik_EVVAVEX_Private_Viewing_Display_Model_Scene.SceneModel
    {
        #region CONSTRUCTOR

        /// <summary>
        /// Runs once per type before first use. Any exception from Config is caught and logged, so
        /// a failure here does not leave the type unusable through a type-initialization exception.
        /// </summary>
        static DICOMSceneModel()
        {
            try
            {
                Config();
            }
            catch (Exception exception)
            {
                // The logger takes the exception through a property assignment; nothing is
                // rethrown.
                Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Log.JLog.Error = exception;
            }
        }

        #endregion

        #region MEMBER DATA SECTION

        /// <summary>
        /// Indicates whether the scene was initialized from the Resource
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Image description of the raw volume: its BitsStored and SignedPixels drive every
        /// raw-value conversion in the visual setup. When it is null, Initialize adds no visuals at
        /// all.
        /// </summary>
        private Zentevik_EVVAVEX_Private_Viewing_Display_Codec.ImageGeometry geometry;

        #endregion

        #region CONSTRUCTOR

        public DICOMSceneModel()
            : base()
        {
        }

        /// <summary>
        /// The Resource setter validates the codec first, so an invalid resource throws before any
        /// state is built. The whole scene is then filled in synchronously, inside this
        /// constructor.
        /// </summary>
        public DICOMSceneModel(object aResource, Zentevik_EVVAVEX_Private_Viewing_Display_Codec.ImageGeometry aGeometry)
        {
            this.Resource = aResource;
            this.geometry = aGeometry;

            // Must come after both assignments, because Initialize reads Resource and the geometry
            // field.
            Initialize();
        }

        #endregion

        #region PUBLIC PROPETIES SECTION

        public override object Resource
        {
            get
            {
                return base.Resource;
            }
            set
            {
                // Null and any ICodec pass. Initialize, however, only fills the model when the
                // value is a PresentationCodec; any other ICodec leaves the scene empty.
                if (null != value && !(value is Zentevik_EVVAVEX_Private_Interfaces_Viewing_Display.ICodec))
                {
                    throw new ArgumentException("resource must be ICodec");
                }
                base.Resource = value;
            }
        }
        #endregion

        /// <summary>
        /// Builds the whole model from Resource and the geometry field, at most once per instance.
        /// It writes inherited scene properties and calls AddVisual and AddLight. Exceptions, such
        /// as the one thrown for a modality transform with a LUT, propagate out to the constructor.
        /// </summary>
        private void Initialize()
        {

            #region LOCK SECTION

            // Locks on the instance so two threads cannot both see initialized as false and add
            // visuals and lights twice.
            lock (this)
            {

            #endregion

                // The guard makes repeat calls no-ops, even after a failed first attempt, because
                // the finally block below sets the flag either way.
                if (!this.initialized)
                {
                    try
                    {

                        // A resource that is null or not a PresentationCodec gives null here, and
                        // the scene stays empty.
                        Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec.PresentationCodec presentationCodec =
                            Resource as Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec.PresentationCodec;


                        Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.Scene [] scenes = presentationCodec != null ? presentationCodec.Scenes : null;
                        // When Scenes is non-null, its first element is read unconditionally, so
                        // the array is expected to hold at least one scene.
                        if (scenes != null)
                        {
                            // Right now only one scene is processed!!!
                            Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.Scene scene = scenes[0];

                            this.DataObject = scene.DataObject;

                            // Set through the ref parameter by InitializeVisual and, recursively,
                            // by cut visuals. It is read once, after every visual has been
                            // converted.
                            bool needLights = false;

                            #region GET GEOMETRY INFORMATION
                            // Each codec geometry type is copied field by field into the matching
                            // display geometry. A geometry of any other type, or null, leaves
                            // ViewGeometry as the base class set it.
                            Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.ViewGeometry viewGeometry = scene.Geometry;
                            if (viewGeometry is Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.FrameGeometry)
                            {
                                Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.FrameGeometry frameGeometry = (Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.FrameGeometry)viewGeometry;
                                Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.FrameGeometry dBasicFrameGeometry = new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.FrameGeometry();
                                dBasicFrameGeometry.FrameType = frameGeometry.FrameType;
                                dBasicFrameGeometry.Origin = frameGeometry.Origin;
                                dBasicFrameGeometry.AxisX = frameGeometry.AxisX;
                                dBasicFrameGeometry.AxisY = frameGeometry.AxisY;
                                dBasicFrameGeometry.Extent = frameGeometry.Extent;
                                dBasicFrameGeometry.SlabLower = frameGeometry.SlabLower;
                                dBasicFrameGeometry.SlabUpper = frameGeometry.SlabUpper;

                                // The light transforms later read scene.Geometry from the codec,
                                // not this copy, so both must describe the same frame.
                                ViewGeometry = dBasicFrameGeometry;
                            }
                            else if (viewGeometry is Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.ConeGeometry)
                            {
                                Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.ConeGeometry coneGeometry = (Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.ConeGeometry)viewGeometry;
                                Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.ConeGeometry dBasicConeGeometry = new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.ConeGeometry();
                                dBasicConeGeometry.Origin = coneGeometry.Origin;
                                dBasicConeGeometry.AxisX = coneGeometry.AxisX;
                                dBasicConeGeometry.AxisY = coneGeometry.AxisY;
                                dBasicConeGeometry.FieldOfView = coneGeometry.FieldOfView;
                                dBasicConeGeometry.SlabLower = coneGeometry.SlabLower;
                                dBasicConeGeometry.SlabUpper = coneGeometry.SlabUpper;
                                dBasicConeGeometry.ViewDistance = coneGeometry.ViewDistance;

                                ViewGeometry = dBasicConeGeometry;
                            }
                            else if (viewGeometry is Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.RibbonGeometry)
                            {
                                // Ribbon geometry is copied like the other types, but the light
                                // transforms below have no ribbon case. Lights in a ribbon scene
                                // therefore keep their untransformed values.
                                Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.RibbonGeometry ribbonGeometry = (Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.RibbonGeometry)viewGeometry;
                                Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.RibbonGeometry dBasicRibbonGeometry = new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.RibbonGeometry();
                                dBasicRibbonGeometry.Centerline = ribbonGeometry.Centerline;
                                dBasicRibbonGeometry.LinearDirection = ribbonGeometry.LinearDirection;
                                dBasicRibbonGeometry.SlabLower = ribbonGeometry.SlabLower;
                                dBasicRibbonGeometry.SlabUpper = ribbonGeometry.SlabUpper;
                                dBasicRibbonGeometry.XExtent = ribbonGeometry.XExtent;
                                dBasicRibbonGeometry.YLower = ribbonGeometry.YLower;
                                dBasicRibbonGeometry.YUpper = ribbonGeometry.YUpper;

                                ViewGeometry = dBasicRibbonGeometry;
                            }

                            #endregion

                            #region VISUALS

                            Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.Visual[] visuals = scene.Visuals;
                            // The modality transforms belong to the codec as a whole, not to the
                            // scene, and are shared by every visual and cut visual.
                            Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.ModalityGLTrafo[] trafos = presentationCodec.ModalityGLTrafos;
                            if (visuals != null && visuals.Length > 0 && this.geometry != null)
                            {
                                for (int i = 0; i < visuals.Length; i++)
                                {
                                    
                                    // Visuals are converted and added in codec order. A cut visual
                                    // is converted within its parent's call and is not added
                                    // separately.
                                    Zentevik_EVVAVEX_Private_Viewing_Display_Model_Scene.Visual visual = InitializeVisual(visuals[i], ref needLights, trafos, this.geometry.BitsStored, this.geometry.SignedPixels);

                                    AddVisual(visual);
                                }
                            }
                            #endregion

                            #region DEPTH AND COLOR

                            // Display size and background are copied as given; no range check is
                            // made here.
                            DisplayRows = scene.DisplayRows;
                            DisplayColumns = scene.DisplayColumns;
                            DisplayBackgroundValue = scene.DisplayBackgroundValue;
                            DisplayBackgroundColor = scene.DisplayBackgroundColor;

                            // Off is the fallback. Only the exact uppercase enum names match, so
                            // "NONE" gives None and "LINEAR" gives Linear, while "Linear", null or
                            // any other string stays Off.
                            DepthCueFunction = Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.DepthCueFunction.Off;
                            if (string.CompareOrdinal(scene.DepthCueFunction, Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces.DepthCueFunction.None.ToString().ToUpperInvariant()) == 0)
                            {
                                DepthCueFunction = Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.DepthCueFunction.None;
                            }
                            else if (string.CompareOrdinal(scene.DepthCueFunction, Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces.DepthCueFunction.Linear.ToString().ToUpperInvariant()) == 0)
                            {
                                DepthCueFunction = Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.DepthCueFunction.Linear;
                            }

                            // Begin and lambda are copied even when the function stays Off.
                            DepthCueBegin = scene.DepthCueBegin;
                            DepthCueLambda = scene.DepthCueLambda;

                            // Same matching rule as the depth cue: exactly "DEFAULT" or
                            // "TRANSLUCENT" selects those policies, and any other value leaves
                            // Opaque.
                            RenderPolicy = Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.RenderPolicy.Opaque;
                            if (string.CompareOrdinal(scene.RenderPolicy, Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.RenderPolicy.Default.ToString().ToUpperInvariant()) == 0)
                            {
                                RenderPolicy = Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.RenderPolicy.Default;
                            }
                            else if (string.CompareOrdinal(scene.RenderPolicy, Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.RenderPolicy.Translucent.ToString().ToUpperInvariant()) == 0)
                            {
                                RenderPolicy = Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.RenderPolicy.Translucent;
                            }

                            #endregion

                            // Skipped when no visual needs shading. Lights defined in the codec
                            // are then ignored, even if present.
                            if (needLights)
                            {
                                InitializeLights(scene);
                            }

                        }

                    }
                    finally
                    {
                        // Marks the instance initialized whether the body finished or threw, so
                        // Initialize never runs a partial build a second time.
                        this.initialized = true;
                    }
                }

            #region LOCK SECTION

            } 

            #endregion
        }

        /// <summary>
        /// Converts one codec visual, and recursively its cut visuals, into a model visual. Its
        /// maps, threshold, mask, cut and mesh are filled according to the visual type. needLights
        /// is only ever set to true here, never reset, so one shaded visual anywhere in the tree is
        /// enough to turn lights on for the scene.
        /// </summary>
        private Zentevik_EVVAVEX_Private_Viewing_Display_Model_Scene.Visual InitializeVisual(
            Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.Visual visual,
            ref bool needLights, Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.ModalityGLTrafo[] trafos, int bitsStored, bool signedPixels)
        {
            Zentevik_EVVAVEX_Private_Viewing_Display_Model_Scene.Visual sceneVisual = new Zentevik_EVVAVEX_Private_Viewing_Display_Model_Scene.Visual();

            // Every later branch keys on this type. An unknown keyword gives Generic, which gets
            // no maps, no illumination and an opacity of 1.
            sceneVisual.Type = DetermineVisualType(visual);

            // initial bitsStored for the raw data
            int signedOffset = 0;
            if (signedPixels)
            {
                // Signed pixels are stored shifted by half the range so they fit from zero upward.
                // For example, signed with bitsStored 12 gives 1 << 11 = 2048, so a raw value of
                // -500 lands at 1548. Unsigned data keeps an offset of 0.
                signedOffset = 1 << (bitsStored - 1);
            }

            // Create the colormap to be ready to use.
            if (sceneVisual.Type == Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.ShadedOpacityBlend ||
                sceneVisual.Type == Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.OpacityBlend ||
                sceneVisual.Type == Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.IsoSurface
                || sceneVisual.Type == Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.Minimum
                || sceneVisual.Type == Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.Maximum
                || sceneVisual.Type == Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.Average
                )
            {
                // Projection types get a color map too, not only the blend and surface types.
                sceneVisual.ColorMap = InitializeColorMap(visual, trafos, bitsStored, signedOffset);
            }
            if (sceneVisual.Type == Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.ShadedOpacityBlend ||
                sceneVisual.Type == Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.OpacityBlend)
            {
                // Only the blend types get an opacity map. The codec's opacity samples are passed
                // in as the sample array.
                sceneVisual.OpacityMap = InitializeSampledMap(visual, trafos, bitsStored, signedOffset, visual.OpacityMap);
            }
            if (sceneVisual.Type == Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.SummedIntensity)
            {
                // Summed intensity uses the same conversion, but reads the intensity samples
                // instead.
                sceneVisual.IntensityMap = InitializeSampledMap(visual, trafos, bitsStored, signedOffset, visual.IntensityMap);
            }

            // Create the illuminaion only if it is needed!
            if (sceneVisual.Type == Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.ShadedOpacityBlend ||
                sceneVisual.Type == Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.IsoSurface ||
                sceneVisual.Type == Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.Mesh)
            {
                // Note that iso-surface, mesh, and shaded-opacity-blend visuals require lights.                
                needLights = true;

                // An Illumination is built only when all four coefficients are numbers. A single
                // NaN leaves the visual's Illumination unset, although needLights has already been
                // raised.
                if (!(double.IsNaN(visual.IlluminationAmbient) ||
                       double.IsNaN(visual.IlluminationDiffuse) ||
                       double.IsNaN(visual.IlluminationSpecular) ||
                       double.IsNaN(visual.IlluminationSpecularPower)))
                {
                    // The fifth argument is a fixed 1 here, whereas InitializeMesh passes the mesh
                    // material opacity in the same position.
                    sceneVisual.Illumination = new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.Illumination(
                        visual.IlluminationAmbient,
                        visual.IlluminationDiffuse,
                        visual.IlluminationSpecular,
                        visual.IlluminationSpecularPower,
                        1);
                }
            }


            if (sceneVisual.Type == Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.IsoSurface)
            {
                // The codec color is cast to int and read as packed 32-bit ARGB, so its top byte
                // becomes alpha.
                sceneVisual.Color = Color.FromArgb((int)visual.Color);
                sceneVisual.Opacity = visual.Opacity;

                // A one-element array lets the threshold go through the same array-based reverse
                // transform as the map positions.
                float[] thresholdValue = new float[] { (float)visual.Threshold };

                if (trafos != null)
                {
                    // Here only null is checked, not an empty array; an empty array simply runs no
                    // transform steps. Unlike the map positions, the threshold is not clamped to
                    // the raw range.
                    ApplyReversedModalityGLTrafo(thresholdValue, trafos);
                }
                // Initialize the threshold property.
                sceneVisual.Threshold = thresholdValue[0] + signedOffset;
            }
            else
            {
                // Only an iso-surface takes its opacity from the codec; every other type is fully
                // opaque.
                sceneVisual.Opacity = 1.0;
            }


            // Initialize the mask.
            if (visual.VolumeMask != null)
            {
                Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM.Mask dicomMask = visual.VolumeMask;

                // Mask fields are passed through unchanged, with no conversion to raw values or
                // geometry.
                sceneVisual.VolumeMask = new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.VolumeMask(
                    dicomMask.RowAlignment,
                    dicomMask.PlaneAlignment,
                    dicomMask.Size,
                    dicomMask.Offset,
                    dicomMask.Data,
                    dicomMask.Uid,
                    dicomMask.Date,
                    dicomMask.Time
                );
            }

            // initialize the cut.
            if (visual.VolumeCut != null)
            {
                // A cut may carry its own visual. The recursion shares needLights and the same
                // raw-value parameters, so a shaded cut visual also turns on scene lights.
                sceneVisual.Cut = InitializeCuts(visual.VolumeCut, ref needLights, trafos, bitsStored, signedPixels);
            }


            if (visual.VolumeMesh != null)
            {
                // May return null if the codec mesh has neither child meshes nor sections, in
                // which case the Mesh property is set to null.
                sceneVisual.Mesh = InitializeMesh(visual.VolumeMesh);
            }


            sceneVisual.Overlaid = visual.Overlaid;

            // Compares against the enum name with ordinary case-sensitive string equality, so only
            // "Trilinear" selects it; any other string, including null, gives Nearest.
            if (visual.InterpolationMode == Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.InterpolationMode.Trilinear.ToString())
            {
                sceneVisual.InterpolationMode = Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.InterpolationMode.Trilinear;
            }
            else
            {
                sceneVisual.InterpolationMode = Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.InterpolationMode.Nearest;
            }


            return sceneVisual;

        }

        /// <summary>
        /// Determines the visual type from the type keyword of the codec visual.
        /// Unknown keywords yield the generic visual type.
        /// </summary>
        private Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces.VisualType DetermineVisualType(
            Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.Visual visual)
        {
            // Visual is always overriden by any appropriate subclass, we are handling all the possible keywords
            Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType type = Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.Generic;

            // The switch on a null string falls to the default case, so a missing keyword gives
            // Generic rather than an exception.
            switch (visual.Type)
            {
                case "AverageIntensityProjection":
                    type = Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.Average;
                    break;
                case "MaximumIntensityProjection":
                    type = Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.Maximum;
                    break;
                case "MinimumIntensityProjection":
                    type = Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.Minimum;
                    break;
                case "IsoSurface":
                    type = Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.IsoSurface;
                    break;
                case "ShadedOpacityBlend":
                    type = Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.ShadedOpacityBlend;
                    break;
                case "OpacityBlend":
                    type = Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.OpacityBlend;
                    break;
                case "SummedIntensity":
                    type = Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.SummedIntensity;
                    break;
                case "MeshVisual":
                    type = Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.Mesh;
                    break;
                default:
                    // override with default value
                    type = Zentevik_EVVAVEX_Private_Viewing_Display_Model_Interfaces.VisualType.Generic;
                    break;
            }

            return type;

        }

        /// <summary>
        /// Builds a color scale whose X axis is the raw stored range. The codec color map is a flat
        /// array of four doubles per entry: position, red, green and blue, with each color channel
        /// from 0 to 1. A map that is null or has a single entry returns the freshly constructed
        /// scale with no points set.
        /// </summary>
        private Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Draw.ColorScale InitializeColorMap(Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.Visual visual,
            Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.ModalityGLTrafo[] trafos, int bitsStored, int signedOffset)
        {
            Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Draw.ColorScale colorMap = new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Draw.ColorScale(false);
            
            if (visual.ColorMap != null)
            {

                // anzahl entries zum bearbeiten
                int colorMapLength = visual.ColorMap.Length / 4;
                

                // Integer division drops a trailing partial entry. For example, a 10-element array
                // gives 2 entries and ignores the last two values.
                float[] cutoutvalues = new float[colorMapLength];

                // nur berechnen wenn es mehr als ein Entry gibt.
                if (colorMapLength > 1)
                {
                    // start values
                    for (int i = 0; i < colorMapLength; i++)
                    {
                        // Only the positions are converted; the color channels are read directly
                        // further down.
                        cutoutvalues[i] = (float)visual.ColorMap[4 * i]; // Note that the value is stored as double internally, but supposed to fit into float!
                    }
                    if (trafos != null && trafos.Length > 0)
                    {
                        // Turns each output-value position back into a stored value. For example,
                        // with intercept -1024 and slope 1, position 400 becomes 1424.
                        ApplyReversedModalityGLTrafo(cutoutvalues, trafos);
                    }

                    // Add 1 of bitStored for the first ColorMap 
                    for (int i = 0; i < colorMapLength; i++)
                    {
                        // The offset is applied after the reverse rescale because it belongs to
                        // the stored pixel representation, not to the modality values.
                        cutoutvalues[i] += signedOffset;
                    }


                    // For example, bitsStored 12 gives 4095. The shift is done in int and then
                    // converted to float.
                    float maxRangeRawData = (1 << bitsStored) - 1;

                    // Clamps positions that fall outside the stored range. Several entries can
                    // collapse onto 0 or onto the maximum, and then the later entry at that
                    // position is written last.
                    BoundValues(cutoutvalues, 0, maxRangeRawData);

                    // Sets the scale's X range to the full raw range before points are set, so
                    // positions in 0 to max can be used directly as keys.
                    colorMap.ReScaleX(0, maxRangeRawData);


                    for (int i = 0; i < colorMapLength; i += 1)
                    {
                        // Channels are scaled to 0–255 with Math.Round, which rounds halves to
                        // even. For example, 1.0, 0.5, 0.0 gives (255, 128, 0), and the color is
                        // opaque.
                        colorMap[cutoutvalues[i]] = Color.FromArgb(
                            (int)Math.Round(visual.ColorMap[4 * i + 1] * 255.0),
                            (int)Math.Round(visual.ColorMap[4 * i + 2] * 255.0),
                            (int)Math.Round(visual.ColorMap[4 * i + 3] * 255.0)
                        );
                    }
                    

                }

            }

            return colorMap;
        }


        /// <summary>
        /// Same conversion as InitializeColorMap, but for pairs of position and value, producing a
        /// scalar function over the raw range. Used for both opacity and intensity maps. A null or
        /// single-pair array gives an empty function.
        /// </summary>
        private Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Function.SampledFunction InitializeSampledMap(Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.Visual visual,
            Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.ModalityGLTrafo[] trafos, int bitsStored, int signedOffset, double[] mapSamples)
        {

            Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Function.SampledFunction map = new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Function.SampledFunction();
            

            if (mapSamples != null)
            {

                // anzahl entries zum bearbeiten
                int mapSampleLength = mapSamples.Length / 2;


                // Two doubles per sample, so an odd-length array ignores its last value.
                float[] cutoutvalues = new float[mapSampleLength];

                // nur berechnen wenn es mehr als ein Entry gibt.
                if (mapSampleLength > 1)
                {
                    // start values
                    for (int i = 0; i < mapSampleLength; i++)
                    {
                        // Odd-indexed elements are the function values and are copied unchanged;
                        // only positions are mapped.
                        cutoutvalues[i] = (float)mapSamples[2 * i]; // Note that the value is stored as double internally, but supposed to fit into float!
                    }
                    if (trafos != null && trafos.Length > 0)
                    {
                        // Empty transform arrays are skipped explicitly here, although an empty
                        // array would also apply no steps.
                        ApplyReversedModalityGLTrafo(cutoutvalues, trafos);
                    }
                    
                    for (int i = 0; i < mapSampleLength; i++)
                    {
                        cutoutvalues[i] += signedOffset;
                    }

                    // Same raw maximum as for the color map. For example, bitsStored 8 gives 255.
                    float maxRangeRawData = (1 << bitsStored) - 1;

                    BoundValues(cutoutvalues, 0, maxRangeRawData);

                    // Must be set before the points, so that the clamped positions fall inside the
                    // function's domain.
                    map.ReScaleX(0, maxRangeRawData);

                    for (int i = 0; i < mapSampleLength; i += 1)
                    {
                        // Values are narrowed from double to float and are not clamped; only the
                        // positions are bounded.
                        map[cutoutvalues[i]] = (float)(mapSamples[2 * i + 1]);
                            
                    }


                }

            }

            return map;
        }



        /// <summary>
        /// Recursively converts a codec cut into a display cut. A plane keeps its origin, its
        /// normal and an optional converted visual. A set converts each child in order and keeps
        /// the set's type. A cut of any other type gives null.
        /// </summary>
        private Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.Cut InitializeCuts(Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.Cut source,
            ref bool needLights, Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.ModalityGLTrafo[] trafos, int bitsStored, bool signedPixels)
        {
            Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.Cut cut = null;

            if (source is Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.CutPlane)
            {
                Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.CutPlane cutPlaneSource = (Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.CutPlane)source;

                Zentevik_EVVAVEX_Private_Viewing_Display_Model_Scene.Visual cutVisual = null;

                // A plane without a visual is still built, with a null visual.
                if (cutPlaneSource.CutVisual != null)
                {
                    cutVisual =
                            InitializeVisual(cutPlaneSource.CutVisual, ref needLights, trafos, bitsStored, signedPixels);
                }

                // Origin and normal are passed through as given, with no transformation to another
                // coordinate system.
                cut = new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.CutPlane(
                    cutPlaneSource.Origin,
                    cutPlaneSource.Normal,
                    cutVisual);
            }
            else if (source is Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.CutSet)
            {
                Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.CutSet cutSetSource = (Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.CutSet)source;

                // Sized from the codec's Cuts array, which is read without a null check; each slot
                // keeps the same index as its source.
                Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.Cut [] cuts = new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.Cut[cutSetSource.Cuts.Length];

                for (int i = 0; i < cutSetSource.Cuts.Length; i++)
                {
                    // Nested sets recurse to any depth, and a child of an unknown type leaves a
                    // null slot in the array.
                    cuts[i] = InitializeCuts(cutSetSource.Cuts[i], ref needLights, trafos, bitsStored, signedPixels);
                }



                cut = new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.CutSet(
                    cutSetSource.Type,
                    cuts
                    );
            }
            // Null unless the source was a plane or a set.
            return cut;
        }

        /// <summary>
        /// Adds every parallel and diverging light in the codec scene and takes the first ambient
        /// light as the scene's ambient light. Each entry is tested against all three types on its
        /// own, so an entry is handled by every type it matches.
        /// </summary>
        private void InitializeLights(Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.Scene scene)
        {
            if (scene.Lights != null)
            {
                // Hier darf nicht mehr als ein AmbientLights gesetzt werden sonst 
                // werden die AmbientLights sehr hell!
                bool ambientLightSet = false;

                // Entries are plain objects; an entry of any other type is skipped without a log
                // message.
                foreach (object light in scene.Lights)
                {

                    #region Parallel ParallelLightSrc
                    Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.ParallelLightSource parallelLightSource = light as Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.ParallelLightSource;
                    if (parallelLightSource != null)
                    {

                        // The codec color is read as packed ARGB. The direction is moved into
                        // patient coordinates only when the light is anchored to the view
                        // geometry.
                        this.AddLight(
                            new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.ParallelLightSource
                           (
                           Color.FromArgb((int)parallelLightSource.Color),
                            parallelLightSource.Intensity,
                            TransformLightDirectionToPatient(parallelLightSource, scene))
                           );
                    }

                    #endregion

                    #region Divergin

                    Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.DivergingLightSource divergingLightSource = light as Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.DivergingLightSource;
                    if (divergingLightSource != null)
                    {

                        // A diverging light carries an origin instead of a direction, so its
                        // origin is the value that is transformed.
                        this.AddLight(
                            new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.DivergingLightSource
                            (
                            Color.FromArgb((int)divergingLightSource.Color),
                            divergingLightSource.Intensity,
                            TransformLightOriginToPatient(divergingLightSource,scene))
                            );

                    }
                    #endregion

                    #region AmbientLights

                    Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.AmbientLightSource ambientLightSource = light as Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.AmbientLightSource;
                    if (ambientLightSource != null)
                    {
                        // Later ambient entries are only logged, which keeps the first one's color
                        // and intensity.
                        if (!ambientLightSet)
                        {
                            this.AmbientLight = new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.LightSource
                               (
                               Color.FromArgb((int)ambientLightSource.Color),
                               ambientLightSource.Intensity
                               );

                            ambientLightSet = true;
                        }
                        else
                        {
                            Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Log.JLog.Info = "More then one Ambient lightsource defined.";
                        }
                    }
                    #endregion


                }

                
                
            }
            else
            {
                // Reached only when needLights was set, so shaded visuals exist but will have no
                // lights.
                Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Log.JLog.Info = "No light source defined, scene will be dark now.";
            }

        }

        /// <summary>
        /// Initializes a new Mesh object based on the codec Mesh.
        /// </summary>
        /// <param name="dicomMesh">The mesh read from the codec.</param>
        /// <returns>The scene mesh, or null if the codec mesh has neither child meshes nor sections.</returns>
        private Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.Mesh InitializeMesh(Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.Mesh dicomMesh)
        {

            // Child meshes take precedence: when there are any, the mesh becomes a pure container
            // and any sections or illumination of its own are not read. Otherwise it is built from
            // its sections.
            Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.MeshSection[] sections = null;
            Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.Mesh[] childMeshes = null;
            Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.Mesh newMesh = null;

            // Null and empty child arrays are treated alike, and both fall through to the section
            // branch.
            if (dicomMesh.ChildMeshes != null && dicomMesh.ChildMeshes.Length > 0)
            {
                childMeshes = new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.Mesh[dicomMesh.ChildMeshes.Length];
                for (int i = 0; i < dicomMesh.ChildMeshes.Length; i++)
                {
                    // Recursive; a child with neither children nor sections gives a null entry in
                    // the array.
                    childMeshes[i] = InitializeMesh(dicomMesh.ChildMeshes[i]);
                }

                newMesh = new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.Mesh(dicomMesh.Id, childMeshes);
                
            }
            else if (dicomMesh.Sections != null)
            {
                // An empty Sections array leaves sections null, but the mesh is still created with
                // its color and draw style.
                int sectionLength = dicomMesh.Sections.Length;
                if (sectionLength > 0)
                {
                    sections = new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.MeshSection[dicomMesh.Sections.Length];
                    for (int i = 0; i < sectionLength; i++)
                    {
                        Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.MeshSection dicomSection = dicomMesh.Sections[i];

                        sections[i] = new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.MeshSection
                            (
                            dicomSection.Id,
                            dicomSection.VertexData,
                            dicomSection.IndexData,
                            dicomSection.VertexConnectivity,
                            dicomSection.VertexFormat,
                            dicomSection.VertexSize,
                            dicomSection.IndexSize
                            );
                    }
                }


                // Stays null when both ambient and diffuse are NaN. One valid value is enough, so
                // specular terms may still be NaN when passed on.
                Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.Illumination meshIllumination = null;

                // check if we have illumination at all. MaterialDiffuse can always be NaN, but not all of the other values!
                if (!double.IsNaN(dicomMesh.IlluminationAmbient)
                    || !double.IsNaN(dicomMesh.IlluminationDiffuse))
                {
                    // Unlike visual illumination, the fifth argument is the mesh's own material
                    // opacity.
                    meshIllumination = new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.Illumination(
                    dicomMesh.IlluminationAmbient,
                    dicomMesh.IlluminationDiffuse,
                    dicomMesh.IlluminationSpecular,
                    dicomMesh.IlluminationSpecularPower,
                    dicomMesh.MaterialOpacity);
                }


                // Reached only when Sections is non-null. When both Sections and ChildMeshes are
                // missing, newMesh stays null.
                newMesh = new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Scene.Mesh
                    (
                    dicomMesh.Id,
                    dicomMesh.Color,
                    meshIllumination,
                    dicomMesh.DrawStyle,
                    sections
                    );
            }
 

            return newMesh;
            
        }
        /// <summary>
        /// Returns the parallel light's direction, in patient coordinates when its anchor is the
        /// view geometry. Any other anchor, or a view geometry that is neither a frame nor a cone,
        /// returns the codec direction unchanged, narrowed to float.
        /// </summary>
        private Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Geom.Point3F TransformLightDirectionToPatient(
            Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.ParallelLightSource lightSource,
            Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.Scene scene)
        {

            // Default result for lights not anchored to the view geometry.
            System.Windows.Media.Media3D.Vector3D lightDirection  = new System.Windows.Media.Media3D.Vector3D(
                lightSource.Direction.X,
                lightSource.Direction.Y,
                lightSource.Direction.Z);

            // Transformation of LightDirection from viewer to patient coordinate system.
            if (string.CompareOrdinal(lightSource.LightAnchor.ToUpper(), "VIEWGEOMETRY") == 0)
            {
                // case FrameGeometry
                if (scene.Geometry as Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.FrameGeometry != null)
                {
                    Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.FrameGeometry frameGeo = (Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.FrameGeometry)scene.Geometry;

                    System.Windows.Media.Media3D.Vector3D axisX = new System.Windows.Media.Media3D.Vector3D(frameGeo.AxisX.X, frameGeo.AxisX.Y, frameGeo.AxisX.Z);
                    System.Windows.Media.Media3D.Vector3D axisY = new System.Windows.Media.Media3D.Vector3D(frameGeo.AxisY.X, frameGeo.AxisY.Y, frameGeo.AxisY.Z);
                    System.Windows.Media.Media3D.Point3D origin = new System.Windows.Media.Media3D.Point3D(frameGeo.Origin.X, frameGeo.Origin.Y, frameGeo.Origin.Z);

                    lightDirection = new System.Windows.Media.Media3D.Vector3D(
                       lightSource.Direction.X,
                       lightSource.Direction.Y,
                       lightSource.Direction.Z);

                    // WPF applies only the 3×3 part of the matrix to a vector, so the origin row
                    // has no effect. For example, axes X=(0,1,0) and Y=(0,0,1) give Z=(1,0,0), and
                    // the direction (1,0,0) becomes (0,1,0).
                    lightDirection = lightDirection * RotateMatrix(origin, axisX, axisY);

                }
                // case ConeGeometry
                if (scene.Geometry as Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.ConeGeometry != null)
                {
                    Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.ConeGeometry coneGeo = (Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.ConeGeometry)scene.Geometry;

                    System.Windows.Media.Media3D.Vector3D axisX = new System.Windows.Media.Media3D.Vector3D(coneGeo.AxisX.X, coneGeo.AxisX.Y, coneGeo.AxisX.Z);
                    System.Windows.Media.Media3D.Vector3D axisY = new System.Windows.Media.Media3D.Vector3D(coneGeo.AxisY.X, coneGeo.AxisY.Y, coneGeo.AxisY.Z);
                    System.Windows.Media.Media3D.Point3D origin = new System.Windows.Media.Media3D.Point3D(coneGeo.Origin.X, coneGeo.Origin.Y, coneGeo.Origin.Z);

                    lightDirection = new System.Windows.Media.Media3D.Vector3D(
                        lightSource.Direction.X,
                        lightSource.Direction.Y,
                        lightSource.Direction.Z);

                    lightDirection = lightDirection * RotateMatrix(origin, axisX, axisY);
                    
                }

            }


            // Components are narrowed to float. The result is not normalized, so a non-unit frame
            // axis changes the direction's length.
            return new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Geom.Point3F(
                (float)lightDirection.X,
                (float)lightDirection.Y,
                (float)lightDirection.Z);
        }

        /// <summary>
        /// Returns the diverging light's origin, converted like TransformLightDirectionToPatient
        /// but as a point. Because of that, the view geometry's origin is added as a translation as
        /// well as the axes being rotated.
        /// </summary>
        private Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Geom.Point3F TransformLightOriginToPatient(
            Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.DivergingLightSource lightSource,
            Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.Scene scene)
        {
            // The untransformed origin is both the default result and the input to both geometry
            // cases.
            System.Windows.Media.Media3D.Point3D lightOrigin = new System.Windows.Media.Media3D.Point3D(
                lightSource.Origin.X,
                lightSource.Origin.Y,
                lightSource.Origin.Z);

            
            // Transformation of LightDirection from viewer to patient coordinate system.
            if (string.CompareOrdinal(lightSource.LightAnchor.ToUpper(), "VIEWGEOMETRY") == 0)
            {
                // case FrameGeometry
                if (scene.Geometry as Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.FrameGeometry != null)
                {
                    Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.FrameGeometry frameGeo = (Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.FrameGeometry)scene.Geometry;

                    System.Windows.Media.Media3D.Vector3D axisX = new System.Windows.Media.Media3D.Vector3D(frameGeo.AxisX.X, frameGeo.AxisX.Y, frameGeo.AxisX.Z);
                    System.Windows.Media.Media3D.Vector3D axisY = new System.Windows.Media.Media3D.Vector3D(frameGeo.AxisY.X, frameGeo.AxisY.Y, frameGeo.AxisY.Z);
                    System.Windows.Media.Media3D.Point3D origin = new System.Windows.Media.Media3D.Point3D(frameGeo.Origin.X, frameGeo.Origin.Y, frameGeo.Origin.Z);

                    lightOrigin = new System.Windows.Media.Media3D.Point3D(
                       lightSource.Origin.X,
                       lightSource.Origin.Y,
                       lightSource.Origin.Z);

                    // A Point3D multiplied by a Matrix3D includes the offset row. For example,
                    // with unit axes and frame origin (10,0,0), the light origin (0,0,5) becomes
                    // (10,0,5).
                    lightOrigin = lightOrigin * RotateMatrix(origin, axisX, axisY);
                }
                // case ConeGeometry
                if (scene.Geometry as Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.ConeGeometry != null)
                {
                    Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.ConeGeometry coneGeo = (Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.ConeGeometry)scene.Geometry;

                    System.Windows.Media.Media3D.Vector3D axisX = new System.Windows.Media.Media3D.Vector3D(coneGeo.AxisX.X, coneGeo.AxisX.Y, coneGeo.AxisX.Z);
                    System.Windows.Media.Media3D.Vector3D axisY = new System.Windows.Media.Media3D.Vector3D(coneGeo.AxisY.X, coneGeo.AxisY.Y, coneGeo.AxisY.Z);
                    System.Windows.Media.Media3D.Point3D origin = new System.Windows.Media.Media3D.Point3D(coneGeo.Origin.X, coneGeo.Origin.Y, coneGeo.Origin.Z);

                    // The cone case applies the same matrix to the origin read at the start of the
                    // method.
                    lightOrigin = lightOrigin * RotateMatrix(origin, axisX, axisY);
                }
                
            }


            // Narrowed to float for the display point type.
            return new Zentevik_EVVAVEX_Private_Viewing_Display_Basic_Geom.Point3F(
                (float)lightOrigin.X,
                (float)lightOrigin.Y,
                (float)lightOrigin.Z);
        }



        /// <summary>
        /// Undoes the modality rescale steps in place, last step first. For each step it solves out
        /// = raw × slope + intercept for raw. With two steps, A then B, the values are first passed
        /// back through B and then through A.
        /// </summary>
        private void ApplyReversedModalityGLTrafo(float[] values, Zentevik_EVVAVEX_Private_Viewing_DisplayAdapter_Codec_DICOM.ModalityGLTrafo[] trafos)
        {

            // Walking backwards matters when steps are chained. Undoing them in forward order
            // would give a different result whenever both have a non-trivial slope or intercept.
            for (int i = trafos.Length - 1; i >= 0; i--)
            {
                if (trafos[i].Luts == null)
                {
                    float rescaleIntercept = (float)trafos[i].RescaleIntercept;
                    float rescaleSlope = (float)trafos[i].RescaleSlope;

                    for (int j = 0; j < values.Length; j++)
                    {
                        // For example, a value of 40 with intercept -1024 and slope 2 gives (40 +
                        // 1024) / 2 = 532. A slope of 0 gives infinity, which BoundValues later
                        // clamps for map positions.
                        values[j] = (values[j] - rescaleIntercept) / rescaleSlope;

                    }
                }
                else
                {
                    // A step with a LUT aborts the whole conversion, and the exception passes up
                    // through Initialize and out of the constructor.
                    throw new System.NotImplementedException("Modality GL Trafo can't have a LUT yet");
                }
                

            }


        }

        /// <summary>
        /// Called only by the static constructor, whose catch logs anything it throws.
        /// </summary>
        private static void Config()
        {
   
        }



        /// <summary>
        /// Clamps each value in place to the range from lower to upper. NaN fails both comparisons
        /// and is left as it is.
        /// </summary>
        private void BoundValues(float[] values, float lower, float upper)
        {
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] < lower)
                    values[i] = lower;

                if (values[i] > upper)
                    values[i] = upper;
            }

        }

        /// <summary>
        /// Returns the rotate Matrix.
        /// </summary>
        private Matrix3D RotateMatrix(System.Windows.Media.Media3D.Point3D origin, System.Windows.Media.Media3D.Vector3D axisX, System.Windows.Media.Media3D.Vector3D axisY)
        {
            // The cross product completes a right-handed frame from the two given axes. It is unit
            // length only when the two axes are unit length and perpendicular to each other.
            System.Windows.Media.Media3D.Vector3D axisZ = System.Windows.Media.Media3D.Vector3D.CrossProduct(axisX, axisY);

            // The rows are the X, Y and Z axes plus the origin as offset. A row vector (x, y, z)
            // therefore maps to x·X + y·Y + z·Z + origin, which takes frame coordinates into
            // patient coordinates.
            return new Matrix3D(
                axisX.X, axisX.Y, axisX.Z, 0,
                axisY.X, axisY.Y, axisY.Z, 0,
                axisZ.X, axisZ.Y, axisZ.Z, 0,
                origin.X, origin.Y, origin.Z, 1
                );
        }



    }
}
