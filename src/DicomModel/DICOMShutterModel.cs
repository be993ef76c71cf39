/*
 * Builds display models from a PIIMCodec resource. DICOMShutterModel turns the codec's shutters
 * into a shutter layer of closed shapes, with coordinates made relative to the image size.
 * DICOMTransformationModel reads the first displayed area and the first spatial transformation to
 * set center, zoom mode, interpolation, pixel calibration and orientation. Both Resource setters
 * accept only null or an ICodec, and both two-argument constructors run Initialize under a lock on
 * the instance. Initialize does nothing unless the resource is a PIIMCodec. When no geometry is
 * passed, each model reads it from the codec and uses a built-in fallback if the codec's Ok flag
 * turns false.
 */
using System;
using System.Drawing;
using Zentevik.EvvaVex.Private.Viewing.Display.Model;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Codec;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Shutter;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using static Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Gfx;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Display;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel
{

    /// <summary>
    /// Specialized ShutterModel that can be constructed using PIIMCodec-resource.
    /// </summary>
    public class DICOMShutterModel : GfxModel
    {
        /// <summary>
        /// Set in a finally block, so an Initialize that throws still counts as done and is never
        /// retried.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Gives the image size that shutter coordinates are normalized against; it stays null
        /// until the constructor or Initialize fills it.
        /// </summary>
        private ImageGeometry geometry;

        /// <summary>
        /// Static, so it is shared by every instance; it is read only while shutters are composed,
        /// so a change affects only models initialized later.
        /// </summary>
        public static Color ShutterBorderColor
        {
            [System.Diagnostics.DebuggerStepThrough()]
            get
            {
                return shutterBorderColor;
            }
            [System.Diagnostics.DebuggerStepThrough()]
            set
            {
                shutterBorderColor = value;
            }
        }

        public override object Resource
        {
            [System.Diagnostics.DebuggerStepThrough()]
            get
            {
                return base.Resource;
            }
            [System.Diagnostics.DebuggerStepThrough()]
            set
            {
                // Null is allowed and clears the resource; any other non-ICodec value throws
                // before the base value changes.
                if ((value != null) && !(value is ICodec))
                {
                    throw new ArgumentException("resource must be ICodec");
                }
                base.Resource = value;
            }
        }

        /// <summary>
        /// Does not call Initialize, so a model built this way gets no shutter layer.
        /// </summary>
        public DICOMShutterModel()
        {
        }

        public DICOMShutterModel(object aResource, ImageGeometry aGeometry)
        {
            // Goes through the checked setter, so a non-ICodec argument throws before geometry or
            // initialization is touched.
            Resource = aResource;
            geometry = aGeometry;
            lock (this)
            {
                Initialize();
            }
        }

        private void Initialize()
        {
            if (initialized)
            {
                return;
            }
            try
            {
                if (Resource != null && Resource is PIIMCodec)
                {
                    PIIMCodec codec = (PIIMCodec)Resource;
                    if (geometry == null)
                    {
                        // Reset before reading Geometry, so the check below reflects only this
                        // read.
                        codec.Ok = true;
                        geometry = codec.Geometry;
                        if (!codec.Ok)
                        {
                            JLog.Info = "Image geometry unknown, cannot normalize.";
                            // Fallback of 512 by 512 at 8 bits; shutter coordinates are then made
                            // relative to 512 by 512.
                            geometry = new ImageGeometry();
                            geometry.Size = new Size(512, 512);
                            geometry.BitsStored = 8;
                            geometry.BitsAllocated = 8;
                        }
                    }

                    Shutters piimShutters = codec.Shutters;
                    if (piimShutters != null)
                    {
                        Shutter[] shutterArray = piimShutters.AsArray;
                        // A null array counts as zero shutters, and then no layer is added at all.
                        int shutterCount = (shutterArray != null ? shutterArray.Length : 0);
                        if (shutterCount > 0)
                        {
                            IGfxLayerModel layer = new GfxLayerModel();
                            layer.Name = "ShutterLayer";
                            layer.Color = MIPColors.GFX_DEFAULT;
                            // The layer is put at 0 before composing, so if composing throws, the
                            // layer stays with whatever shapes were already added.
                            Put(layer, 0);
                            try
                            {
                                ComposeShutters(shutterArray, layer, geometry.Size);
                            }
                            catch (Exception ex)
                            {
                                // Failures while composing are logged and not rethrown;
                                // initialization still completes.
                                JLog.Error = ex;
                            }
                        }
                    }

                }
            }
            finally
            {
                initialized = true;
            }
        }

        private void ComposeShutters(Shutter[] piimShutters, IGfxGeneric2DModel destination, Size imageSize)
        {
            // For each shutter, every shape name is looked up for coordinates. A shape with no
            // coordinates is skipped, and each other shape becomes one child of the destination.
            int shutterCount = (piimShutters != null ? piimShutters.Length : 0);
            for (int i = 0; piimShutters != null && i < shutterCount; i++)
            {
                Shutter shutter = piimShutters[i];
                string[] shapes = shutter.Shapes;
                for (int j = 0; j < shapes.Length; j++)
                {
                    GfxGeneric2DModel shutterModel = null;
                    string kind = shapes[j];
                    float[] coords = shutter.GetCoordinates(kind);
                    if (coords != null)
                    {
                        // Counts whole x,y pairs; an odd trailing value is ignored, so 7 values
                        // give 3 points.
                        int pointNr = coords.Length / 2;
                        if (kind != null)
                        {
                            if (Compare.EqualsIgnoreCase(kind, "POLYGONAL"))
                            {
                                shutterModel = new PolygonalShutterModel(pointNr);
                                shutterModel.Closed = true;
                            }
                            else if (Compare.EqualsIgnoreCase(kind, "RECTANGULAR"))
                            {
                                shutterModel = new RectangularShutterModel();
                                shutterModel.Closed = true;
                            }
                            else if (Compare.EqualsIgnoreCase(kind, "CIRCULAR"))
                            {
                                shutterModel = new CircularShutterModel();
                                // Circle data is center x, center y, radius. It is rewritten as
                                // the center plus a point one radius to the left, so 100,80,30
                                // becomes 100,80,70,80 with 2 points.
                                float radius = coords[2];
                                float centerX = coords[0];
                                float centerY = coords[1];
                                coords = new float[]
                            {
                                centerX,
                                centerY,
                                centerX - radius,
                                centerY
                            };
                                pointNr = 2;
                            }
                            else if (Compare.EqualsIgnoreCase(kind, "ELLIPSE"))
                            {
                                // An ellipse keeps the point count taken from its coordinates and
                                // is not marked closed here.
                                shutterModel = new EllipticalShutterModel();
                            }
                        }
                        // A null or unrecognized shape name falls back to a closed polygon of all
                        // the given points.
                        if (shutterModel == null)
                        {
                            shutterModel = new PolygonalShutterModel(pointNr);
                            shutterModel.Closed = true;
                        }

                        // Works in place and runs after the circle rewrite, so the radius point is
                        // normalized too.
                        Normalize(coords, imageSize);
                        for (int k = 0; k < pointNr; k++)
                        {
                            PointF point = new PointF(coords[k * 2], coords[k * 2 + 1]);
                            shutterModel[k] = point;
                        }

                        // The border comes from the static color, and the fill comes from each
                        // shutter's own color.
                        shutterModel.Color = ShutterBorderColor;
                        shutterModel.FillColor = shutter.ShutterColor;
                        destination.AddChild(shutterModel);
                    }
                }
            }
        }

        /// <summary>
        /// Converts every x,y pair in place to coordinates relative to the given image size; an
        /// odd trailing value is left as it is.
        /// </summary>
        private void Normalize(float[] coords, Size size)
        {
            lock (this)
            {
                // A new converter is built for each call from the given size, so every array is
                // scaled against the size passed in.
                DICOMCoordConverter converter = new DICOMCoordConverter(size);

                int num = coords.Length;

                // The test i + 1 < num stops before a lone trailing value, so the pair reads never
                // go past the end.
                for (int i = 0; i + 1 < num; i += 2)
                {
                    float x = coords[i];
                    float y = coords[i + 1];

                    coords[i] = converter.RelX(x);
                    coords[i + 1] = converter.RelY(y);
                }
            }
        }

        private static Color shutterBorderColor = ShutterConstants.SHUTTER_BORDER_COLOR;
    } // End of class



    /// <summary>
    /// Specialized TransformationModel that can be constructed using PIIMCodec-resource.
    /// </summary>
    public class DICOMTransformationModel : TransformationModel
    {
        /// <summary>
        /// Set in finally, as in the shutter model, so a failed initialization is not retried.
        /// </summary>
        private bool initialized;
        private ImageGeometry geometry;

        public override object Resource
        {
            [System.Diagnostics.DebuggerStepThrough()]
            get
            {
                return base.Resource;
            }
            [System.Diagnostics.DebuggerStepThrough()]
            set
            {
                if ((value != null) && !(value is ICodec))
                {
                    throw new ArgumentException("resource must be ICodec");
                }
                base.Resource = value;
            }
        }

        public DICOMTransformationModel(object aResource, ImageGeometry aGeometry)
        {

            // Runs the ICodec check first, so a wrong resource throws before Initialize.
            Resource = aResource;
            geometry = aGeometry;
            lock (this)
            {
                Initialize();
            }
        }

        private void Initialize()
        {
            if (initialized)
            {
                return;
            }
            try
            {
                if (Resource != null && Resource is PIIMCodec)
                {
                    PIIMCodec codec = (PIIMCodec)Resource;
                    DisplayedArea[] displayedAreas = codec.DisplayedAreas;
                    if (displayedAreas != null && displayedAreas.Length > 0)
                    {
                        // Only the first displayed area is used; any others are ignored.
                        DisplayedArea area = displayedAreas[0];
                        Point topLeftCorner = area.TopLeftHandCorner;
                        Point bottomRightCorner = area.BottomRightHandCorner;
                        // Swaps so that each axis runs from low to high. Point is a struct, so the
                        // swaps change only these local copies.
                        if (topLeftCorner.X > bottomRightCorner.X)
                        {
                            int tmp = topLeftCorner.X;
                            topLeftCorner.X = bottomRightCorner.X;
                            bottomRightCorner.X = tmp;
                        }
                        if (topLeftCorner.Y > bottomRightCorner.Y)
                        {
                            int tmp = topLeftCorner.Y;
                            topLeftCorner.Y = bottomRightCorner.Y;
                            bottomRightCorner.Y = tmp;
                        }

                        string interpolationValue = area.InterpolationMethod;

                        // Null selects the default. These matches are case-sensitive, unlike the
                        // zoom modes, and an unknown value leaves the current method unchanged.
                        if (interpolationValue == null)
                        {
                            InterpolationMethod = InterpolationMethod.Default;
                        }
                        else if (interpolationValue.Equals("REPLICATE"))
                        {
                            InterpolationMethod = new InterpolationMethod(1);
                        }
                        else if (interpolationValue.Equals("INTERPOLATE"))
                        {
                            InterpolationMethod = new InterpolationMethod(2);
                        }
                        else if (interpolationValue.Equals("BI_CUBIC"))
                        {
                            InterpolationMethod = new InterpolationMethod(3);
                        }

                        // Width and height are inclusive, and the center treats the corners as
                        // 1-based. Corners (1,1) and (512,256) give 512 by 256 and a center of
                        // (256,128), which against a 512 by 512 image is (0.5, 0.25).
                        int width = bottomRightCorner.X - topLeftCorner.X + 1;
                        int height = bottomRightCorner.Y - topLeftCorner.Y + 1;
                        float posX = topLeftCorner.X - 1 + width / 2.0f;
                        float posY = topLeftCorner.Y - 1 + height / 2.0f;
                        if (geometry == null)
                        {
                            codec.Ok = true;
                            geometry = codec.Geometry;
                            if (!codec.Ok)
                            {
                                // The fallback takes the displayed area's own size, so the
                                // relative center then refers to that area.
                                JLog.Error = "no geometry available to compose normalized transformation";
                                geometry = new ImageGeometry();
                                geometry.Size = new Size(width, height);
                                geometry.BitsStored = 8;
                                geometry.BitsAllocated = 8;
                            }
                        }
                        PointF centerRelative = new PointF(posX / geometry.Size.Width, posY / geometry.Size.Height);
                        Center = centerRelative;

                        // Stays 1 unless the mode is MAGNIFY; ZoomFactor is assigned whenever a
                        // displayed area exists.
                        float zoomFactor = 1.0f;

                        // NaN marks a missing value, and then the existing calibration is kept.
                        if (!float.IsNaN(area.PixelWidth))
                        {
                            CalibratedSrcPixelWidth = area.PixelWidth;
                        }

                        if (!float.IsNaN(area.PixelSizeRatio))
                        {
                            CalibratedSrcPixelSizeRatio = area.PixelSizeRatio;
                        }

                        string zoomMode = area.ZoomMode;

                        if (Compare.EqualsIgnoreCase(zoomMode, "SCALE TO FIT"))
                        {
                            // The fit size is the displayed area as a fraction of the image; 256
                            // by 256 of 512 by 512 gives 0.5 by 0.5.
                            FitSize = new SizeF((float)width / geometry.Size.Width, (float)height / geometry.Size.Height);
                            ScaleMode = TransformationMode.SCALE_TO_FIT;
                        }
                        else if (Compare.EqualsIgnoreCase(zoomMode, "MAGNIFY"))
                        {
                            zoomFactor = area.ZoomFactor;
                            ScaleMode = TransformationMode.MAGNIFY;
                        }
                        else if (Compare.EqualsIgnoreCase(zoomMode, "TRUE SIZE"))
                        {
                            ScaleMode = TransformationMode.TRUE_SIZE;
                        }

                        ZoomFactor = zoomFactor;
                    }

                    SpatialTrafo[] trafos = codec.SpatialTrafos;
                    if (trafos != null && trafos.Length > 0)
                    {
                        // Only the first spatial transformation is applied.
                        SpatialTrafo trafo = trafos[0];
                        float rotation = trafo.Rotation;
                        bool flipped = trafo.Flipped;

                        Orientation orientation = new Orientation(rotation, false); //DICOM has always clockwise rotation
                        if (flipped)
                        {
                            // A flip is applied as a horizontal mirror after the rotation is set.
                            orientation.MirrorHorizontal();
                        }
                        Orientation = orientation;
                    }
                }
            }
            finally
            {
                // Set even when the resource is not a PIIMCodec, so a later call does nothing.
                initialized = true;
            }
        }

    } // End of Class

}
