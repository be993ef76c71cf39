/*
 * Builds the VOI and presentation stages of a DICOM display chain from a PIIMCodec resource, with
 * every transform expressed on the [0..1] range so it no longer depends on the stored bit depth.
 * The constructor stores the resource, geometry and an optional modality model, then runs
 * Initialize once. Initialize either adds the VOI tables as sampled functions or sets a normalized
 * window center and width, then appends the presentation tables, sets inversion and loads the
 * first color scale. The static normalizers are also used by the modality model.
 * ApplyContrastBrightness works in the other direction, turning contrast and brightness back into
 * DICOM window values on the resource.
 */
using System;
using Zentevik.EvvaVex.Private.Viewing.Display;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Function;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Codec;
using System.Configuration;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using static Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Private.Viewing.Display.Model;
using System.Drawing;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Display;
using ColorScale = Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw.ColorScale;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel
{
    /// <summary>
    /// Model that normalizes all DICOM GL transformations such that the Bit range of the
    /// resource's bitsStored is normalized to [0..1].
    /// </summary>
    public class DICOMLutModel : LutModel
    {
        /// <summary>
        /// Upper bound on the number of points taken from a 16-bit table; the step is the smallest
        /// integer that keeps size / step at or below it, e.g. 4096 entries give a step of 8.
        /// </summary>
        const int MAX_SAMPLES = 512;
        /// <summary>
        /// Process-wide default for ContrastStretch when the resource has no VOI transform; set
        /// from application settings by the static constructor and shared by all instances.
        /// </summary>
        private static bool contrastStretchByDefault;

        /// <summary>
        /// Set in a finally block, so Initialize does its work at most once per instance even if it
        /// throws partway.
        /// </summary>
        private bool initialized = false;

        /// <summary>
        /// Supplies bit depth and signedness for normalization; when the constructor gets null,
        /// Initialize reads it from the codec or falls back to an 8-bit 256x256 geometry.
        /// </summary>
        private ImageGeometry geometry;

        /// <summary>
        /// Optional; when it reports Linear as False (table based), VOI input is treated as
        /// unsigned.
        /// </summary>
        private IModalityLutModel modalityLut;


        /// <summary>
        /// Reads the configuration once per process and logs any exception instead of letting it
        /// escape, since an exception thrown from a static constructor makes the type unusable; the
        /// default then stays false.
        /// </summary>
        static DICOMLutModel()
        {
            try
            {
                Config();
            }
            catch (Exception e)
            {
                JLog.Error = e;
            }
        }

        public static bool ContrastStretchByDefault
        {
            get
            {
                return contrastStretchByDefault;
            }

            set
            {
                contrastStretchByDefault = value;
            }
        }

        /// <summary>
        /// Accepts null or any ICodec, and any other value raises ArgumentException before the base
        /// setter runs; only a PIIMCodec makes Initialize produce transforms.
        /// </summary>
        public override object Resource
        {
            get
            {
                return base.Resource;
            }
            set
            {
                if (value != null && value as ICodec == null)
                    throw new ArgumentException("resource must be ICodec");

                base.Resource = value;
            }
        }

        /// <summary>
        /// Leaves the model empty, because Initialize only runs from the three-argument
        /// constructor.
        /// </summary>
        public DICOMLutModel()
        {
        }


        public DICOMLutModel(object aResource, ImageGeometry aGeometry) : this(aResource, aGeometry, null)
        {

        }


        /// <summary>
        /// Resource is assigned first so its type check runs before the geometry and modality model
        /// are stored and Initialize reads them.
        /// </summary>
        public DICOMLutModel(object aResource, ImageGeometry aGeometry, IModalityLutModel aModalityLut)
        {
            Resource = aResource;
            geometry = aGeometry;
            modalityLut = aModalityLut;

            Initialize();
        }

        private void Initialize()
        {
            // The lock together with the flag makes the setup a one-time step for this instance.
            lock (this)
            {
                if (!initialized)
                {
                    try
                    {
                        if (Resource != null)
                        {
                            if (Resource is PIIMCodec)
                            {

                                PIIMCodec presState = Resource as PIIMCodec;
                                if(geometry == null)
                                {
                                    // Ok is set true before Geometry is read, so a false value
                                    // afterwards reflects this read alone.
                                    presState.Ok = true;
                                    geometry = presState.Geometry;
                                    if (!presState.Ok)
                                    {
                                        JLog.Error = "Geometry unknown, cannot normalize!";

                                        // Fallback so the normalization below still has a bit
                                        // depth: 8 bits stored gives an input range of 0..255.
                                        geometry = new ImageGeometry();
                                        geometry.Size = new Size(256, 256);
                                        geometry.BitsStored = 8;
                                        geometry.BitsAllocated = 8;
                                    }
                                }
                                bool signed;
                                // When the modality model is table based (Linear False), VOI input
                                // is handled as unsigned; otherwise the geometry's signedness
                                // decides.
                                if (modalityLut != null && modalityLut.Linear.IsFalse)
                                    signed = false;
                                else
                                    signed = geometry.SignedPixels;
                                var bitsStored = geometry.BitsStored;

                                var origPixelDepth = bitsStored;

                                // When mixing is enabled, the Sub window values and InverseSub
                                // take precedence over the plain ones below.
                                var mixingEnabled = presState.MixingEnabled; 


                                
                                VOIGLTrafo[] voiGlTrafos = presState.VOIGLTrafos;

                                if (voiGlTrafos != null && voiGlTrafos.Length > 0)
                                {
                                    // Only the first VOI transform is used; any others are
                                    // ignored.
                                    var trafo = voiGlTrafos[0];
                                    var voiLuts = trafo.Luts;

                                    if (voiLuts != null)
                                    {
                                        var lutsCount = voiLuts.Length;
                                        // Tables are walked last to first and each is added at the
                                        // front, so the final order matches the array order; the
                                        // input depth of a table is the output depth of the one
                                        // before it in the array.
                                        for (var k = lutsCount - 1; k >= 0; k--)
                                        {
                                            var voiLut = voiLuts[k];
                                            // The first table reads pixel values with the image's
                                            // bitsStored and each later table reads the output
                                            // depth of the previous one, e.g. a 12-bit image
                                            // feeding a 16-bit table and then an 8-bit table gives
                                            // input depths 12 and 16.
                                            var sampledFunction = GetNormalizedFunction(voiLut, k == 0 ? origPixelDepth : voiLuts[k - 1].Depth, signed);

                                            // Tables with more than 64 points are flagged for lazy
                                            // merging; smaller ones keep the default.
                                            if (sampledFunction.Size > 64)
                                                sampledFunction.LazyMergePreferred = true;

                                            // Priority here is MODALITY>PRESENTATION>VOI.
                                            // Therefore AddFirst in order VOI, PRESENTATION, MODALITY
                                            AddFirst(sampledFunction);
                                        }
                                    }
                                    else
                                    {
                                        // Window mode: with no VOI tables, the center and width
                                        // are turned into normalized properties of the base model.
                                        double[] windowCenters;
                                        double[] windowWidths;
                                        if (mixingEnabled)
                                        {
                                            // Sub values fall back to the plain ones when the
                                            // codec has none.
                                            windowCenters = trafo.WindowCenterSub ?? trafo.WindowCenter;
                                            windowWidths = trafo.WindowWidthSub ?? trafo.WindowWidth;
                                        }
                                        else
                                        {
                                            windowCenters = trafo.WindowCenter;
                                            windowWidths = trafo.WindowWidth;
                                        }

                                        var roundingFactor = trafo.WindowRoundingFactor;

                                        // Only the first center and width are used; a missing
                                        // array yields 0.
                                        var windowCenter = windowCenters != null ? windowCenters[0] : 0;
                                        var windowWidth = windowWidths != null ? windowWidths[0] : 0;
                                        if (signed)
                                        {
                                            // Signed values are shifted into unsigned space, the
                                            // same way GetNormalizedFunction shifts a table's
                                            // first index.
                                            var signedDisplacement = 1 << (bitsStored - 1);
                                            windowCenter += signedDisplacement;
                                        }
                                        // The center is divided by the maximum value and the width
                                        // by the value count, e.g. 12-bit signed, center 40, width
                                        // 400: center (40 + 2048) / 4095 ≈ 0.510 and width 400 /
                                        // 4096 ≈ 0.098. ApplyContrastBrightness reverses exactly
                                        // these two steps.
                                        windowCenter /= ((1 << bitsStored) - 1);
                                        windowWidth /= (1 << bitsStored);


                                        WindowWidth = (float)windowWidth;
                                        WindowCenter = (float)windowCenter;
                                        SmoothFactor = roundingFactor;

                                        Sigmoid = trafo.Sigmoid;
                                        // Here the codec's DynamicLinearVoi decides contrast
                                        // stretching; the configured default applies only when
                                        // there is no VOI transform.
                                        ContrastStretch = trafo.DynamicLinearVoi;
                                    }
                                }
                                else
                                {
                                    ContrastStretch = ContrastStretchByDefault;
                                }

                                PresentationGLTrafo presentationTrafo = presState.PresentationGLTrafo;

                                if (presentationTrafo != null)
                                {
                                    Lut[] presentationLuts = presentationTrafo.Luts;
                                    if (presentationLuts != null)
                                    {

                                        var presLutsCount = presentationLuts.Length;
                                        // Presentation tables are appended in array order, so they
                                        // follow the VOI functions, which were added at the front.
                                        for (var k = 0; k < presLutsCount; k++)
                                        {
                                            var presLut = presentationLuts[k];
                                            var sampledFunction = GetNormalizedPresentationFunction(presLut);

                                            if (sampledFunction.Size > 64)
                                                sampledFunction.LazyMergePreferred = true;

                                            AddLast(sampledFunction);
                                        }
                                    }

                                    // InverseSub is used only when mixing is on and InverseSub is
                                    // defined; otherwise the plain Inverse flag applies.
                                    if (mixingEnabled && presentationTrafo.InverseSub.IsDefined)
                                        Invert = presentationTrafo.InverseSub.IsTrue;
                                    else
                                        Invert = presentationTrafo.Inverse;
                                }


                                var colorScales = presState.ColorScales;
                                if (colorScales != null && colorScales.Length > 0)
                                {
                                    // Only the first color scale is used.
                                    var pcolorscale = colorScales[0];
                                    // Samples are flat groups of four: a position followed by
                                    // three channel values, all read as fractions.
                                    var samples = pcolorscale.Samples;
                                    var size = samples.Length;
                                    // Mode must equal "HLS" exactly; any other text, including
                                    // other casing, selects RGB.
                                    var isHLS = pcolorscale.Mode.Equals("HLS");

                                    var colorscale = new ColorScale(isHLS);
                                    colorscale.Name = pcolorscale.Name;
                                    for (var k = 0; k < size; k += 4)
                                    {
                                        var position = samples[k];
                                        var pr = samples[k + 1];
                                        var pg = samples[k + 2];
                                        var pb = samples[k + 3];
                                        Color color;

                                        if (isHLS)
                                        {
                                            // In HLS mode the first channel is a hue fraction
                                            // scaled to degrees, e.g. 0.5 becomes 180, while the
                                            // other two channels pass through unchanged.
                                            color = new ColorHLS(pr*360, pg, pb).Color;
                                        }
                                        else
                                        {
                                            // RGB fractions are scaled to 0..255 and rounded, e.g.
                                            // 0.5 gives Math.Round(127.5) = 128 under the default
                                            // round-half-to-even rule.
                                            color = Color.FromArgb((int) Math.Round(pr*255), (int) Math.Round(pg*255),
                                                (int) Math.Round(pb*255));
                                        }
                                        colorscale[position] = color;
                                    }

                                    ColorScale = colorscale;
                                }

                            }
                        }
                    }
                    finally
                    {
                        initialized = true;
                    }
                }
            }
        }


        /// <summary>
        /// normalizes the lut data such that it can be used frame independent by using the
        /// sampled function. this means, all lut data are placed in the range [0..1].
        /// 16 bit lut data are sampled with a step size derived from MAX_SAMPLES.
        /// </summary>
        /// <remarks>
        /// Data flow as defined by the PS3.3 Standard Page 286
        /// 
        /// DataValue      in [0 .. 4095]
        /// firstIndex              0
        /// depth                  16
        /// 
        /// inIndex        in [0 .. 65535]
        /// inFirstIndex   in [-32768 .. 32767]
        /// inDepth               14
        /// lutData        unsigned 16 bit - e.g. lutData[0..16382] = 0 and lutData[16383..65535] = 65535
        /// lutFirstIndex  16389
        /// lutDepth              16
        /// 
        /// outIndex       in [0 .. 65535]
        /// </remarks>

        public static SampledFunction GetNormalizedFunction(Lut lut, int imageBitStored, bool signed)
        {
            // Keys are pixel values divided by the image maximum, and values are table entries
            // divided by the table maximum, so both axes lie in [0..1] for data in range.
            int firstIndex = lut.FirstIndex;
            // For signed images the first index is read as a 16-bit two's complement value and
            // then moved up by half the range, e.g. 0xFF00 on a 12-bit image becomes -256, then
            // -256 + 2048 = 1792.
            if (signed)
            {
                // Transform to unsigned space (representating [imageBitStored] range)
                firstIndex = (short)(firstIndex & 0xffff);
                var signedDisplacement = 1 << (imageBitStored - 1);
                firstIndex += signedDisplacement;
            }

            var lutBits = lut.Depth;
            // Table maximum from its declared depth, e.g. depth 8 gives 255; the image maximum
            // below comes from bitsStored the same way.
            var lutMaxValue = (1 << lutBits) - 1;


            var imageMaxValue = (1 << imageBitStored) - 1;

            var lutData = lut.LutData;
            var size = lutData.Length;
            var sampled = new SampledFunction();

            // Byte arrays take the first branch; every other array is cast to ushort[].
            var isByteTable = lutData.GetType() == typeof (byte[]);
            if (isByteTable)
            {
                if (lutBits > 8)
                    JLog.Error = "Inconsistent lutdata:" + lut;

                var data = (byte[]) lutData;

                // The first and last entries serve as the values below and above the table's span.
                var bgndValue = (int) data[0];
                var fgndValue = (int) data[size - 1];

                // Points are written at 0, at firstIndex, at every covered pixel value and at the
                // image maximum; the jumps skip the flat stretches so each keeps only its end
                // points. E.g. 8-bit image, firstIndex 10, 100 entries: keys 0, 10/255 to 109/255,
                // then 255/255 holding the last entry.
                for (var index = 0; index <= imageMaxValue; index++)
                {
                    int value;
                    if (index == 0)
                    {
                        value = bgndValue;
                    }
                    else if (index < firstIndex)
                    {
                        // Moving the loop variable skips the constant region; the point at
                        // firstIndex holds the background value, which equals the table's first
                        // entry.
                        index = firstIndex;
                        value = bgndValue;
                    }
                    else if (index > (firstIndex + size - 1))
                    {
                        // Setting index to the maximum writes the final point, and the loop ends
                        // after the increment.
                        index = imageMaxValue;
                        value = fgndValue;
                    }
                    else
                    {
                        value = data[index - firstIndex];
                    }
                    sampled[(float) index/imageMaxValue] = ((float) value)/lutMaxValue;
                }
            }
            else
            {
                var values = (ushort[]) lutData;

                var bgndValue = (int) values[0];
                var fgndValue = (int) values[size - 1];

                // The step is chosen from the table size but applied to pixel values, so a
                // 4096-entry table is read at every 8th pixel value.
                var incSize = 1;
                while ((size/incSize) > MAX_SAMPLES) incSize++; //step size derived from MAX_SAMPLES
                for (var index = 0; index <= imageMaxValue;)
                {
                    int value;
                    if (index == 0)
                    {
                        value = bgndValue;
                    }
                    else if (index < firstIndex)
                    {
                        // After the jump the loop adds the step, so the next sample lands at
                        // firstIndex + incSize.
                        index = firstIndex;
                        value = bgndValue;
                    }
                    else if (index > (firstIndex + size - 1))
                    {
                        index = imageMaxValue;
                        // Same value as fgndValue; the last covered sample can lie up to one step
                        // before the table's end.
                        value = values[size - 1];
                    }
                    else
                    {
                        value = values[index - firstIndex];
                    }

                    sampled[(float) index/imageMaxValue] = ((float) value)/lutMaxValue;
                    index += incSize;
                }
            }
            return sampled;
        }

        /// <summary>
        /// Maps table position 0..size-1 onto [0..1] and ignores the table's FirstIndex; outputs
        /// are divided by the maximum for the table's depth.
        /// </summary>
        public static SampledFunction GetNormalizedPresentationFunction(Lut lut)
        {
            var lutData = lut.LutData;
            var size = lutData.Length;
            var lutMaxValue = (1 << lut.Depth) - 1;
            var sampled = new SampledFunction();

            var isByteTable = lutData.GetType() == typeof(byte[]);
            if (isByteTable)
            {
                if (lut.Depth > 8)
                    JLog.Error = "Inconsistent lutdata:" + lut;

                var data = (byte[])lutData;

                // Every byte entry becomes a point.
                for (var index = 0; index < size; index++)
                {
                    var value = data[index];
                    sampled[(float) index/(size - 1)] = ((float) value)/lutMaxValue;
                }
            }
            else
            {
                var inc = 1;
                while ((size / inc) > MAX_SAMPLES) inc++; //test for max MAX_SAMPLES samples

                var values = (ushort[])lutData;
                var last =0;

                for (var index = 0; index < size; index += inc )
                {
                    var value = values[index];
                    sampled[(float) index/(size - 1)] = ((float) value)/lutMaxValue;
                    last = index;
                }

                // Stepping can stop short of the end, e.g. 4096 entries with step 8 end at 4088,
                // so the final entry is added at 1.0 explicitly.
                if(last != (size - 1))
                    sampled[1.0f] = ((float)values[size -1]) / lutMaxValue;
            }
            return sampled;
        }



        #region Component interface implementation

        /// <summary>
        /// Runs the base consolidation and then, unless Propagate.Nothing, writes the current
        /// Contrast and Brightness back into the resource as window values; Propagate.Modify makes
        /// ApplyContrastBrightness skip the modality rescale and the signed shift.
        /// </summary>
        protected override void ConsolidateContrastStretchValues(Propagate propagate)
        {
            base.ConsolidateContrastStretchValues(propagate);

            if (propagate != Propagate.Nothing)
            {
                var presState = Resource as PIIMCodec;
                if (presState != null)
                {
                    ApplyContrastBrightness(presState.DataObject, geometry.BitsStored, geometry.SignedPixels, Contrast,
                        Brightness, propagate == Propagate.Modify);
                }
            }
        }

        #endregion


        /// <summary>
        /// Reverses the window normalization in Initialize: normalized contrast and brightness
        /// become a window center and width in the units of the VOI input, stored in the first VOI
        /// transform.
        /// </summary>
        public static void ApplyContrastBrightness(Public.Interfaces.DataAccess.DataObject.IDataObject presState, int imageBitsStored, bool signedPixels, float contrast, float brightness, bool ignoreModTrafos)
        {
            if (presState != null)
            {
                // Contrast -1, 0 and 1 map to angles 0, PI/4 and PI/2, and the slope is the
                // cotangent: contrast 0 gives slope 1, values near 1 push it toward 0, and the
                // bounds cap the infinite value at -1 to 1000.
                var contrastAngle = (contrast + 1) * (float)Math.PI / 4; // Angle for X Axis within [0 .. PI/2] 
                contrastAngle = Utils.Bound(0, contrastAngle, (float)(Math.PI / 2));
                var slope = 1 / ((float)Math.Tan(contrastAngle));
                slope = Utils.Bound(0.0000001f, slope, 1000);

                // Window centre in [0..1]; the reverse linear modality LUT transformation and the
                // inverse offset are applied to it below
                var center = (1f - (brightness * slope) - brightness) / 2;

                var pres = new PIIMCodec(presState);

                var voiTrafos = pres.VOIGLTrafos;
                VOIGLTrafo trafo = null;
                if (!Utils.IsNullOrEmpty(voiTrafos))
                {
                    trafo = voiTrafos[0];
                }

                // A table based VOI transform cannot carry a window, so a new transform replaces
                // it; a new one is also made when there is none.
                if (trafo == null || trafo.Luts != null)
                {
                    trafo = new VOIGLTrafo();
                }

                var modTrafos = pres.ModalityGLTrafos;
                ModalityGLTrafo modTrafo = null;
                if (!Utils.IsNullOrEmpty(modTrafos))
                {
                    modTrafo = modTrafos[0];
                }

                // Apply reverse linear modality LUT transformation
                // Simultanious rescale and inverse offset
                var rescaleSlope = 1f;
                var offset = 0f;
                // A linear modality stage is undone by scaling with its slope and adding its
                // intercept; a table based one only turns off the signed shift.
                if (!ignoreModTrafos && modTrafo != null)
                {

                    if (modTrafo.Luts == null)
                    {
                        offset = (float) modTrafo.RescaleIntercept;
                        rescaleSlope = (float) modTrafo.RescaleSlope;
                    } else
                    {
                        signedPixels = false;
                    }
                }

                var imageMax = (1 << imageBitsStored) - 1;
                var signedDisplacement = 0.0;
                // Modify propagation works in raw units: no rescale, no offset and no signed
                // shift.
                if (ignoreModTrafos)
                {
                    signedPixels = false;
                }

                if (signedPixels)
                {
                    signedDisplacement = 1 << (imageBitsStored - 1);
                }

                // Define Window Center and window width apropriately
                var voiWindowWidth = new double[] { slope * (imageMax + 1) * Math.Abs(rescaleSlope) };
                // Width is multiplied by the value count and center by the maximum, reversing
                // Initialize; e.g. 12-bit unsigned, no modality, contrast 0, brightness 0: width
                // 4096, center 0.5 * 4095 = 2047.5, which Initialize turns back into 1.0 and 0.5.
                var voiWindowCenter = new[] { (center * imageMax - signedDisplacement) * rescaleSlope + offset };

                // Override window center and width with contrast stretch values
                if (trafo.WindowCenterSub != null && trafo.WindowWidthSub != null && pres.MixingEnabled)
                {
                    // The Sub values are written only when both already exist and mixing is
                    // enabled, which matches where Initialize reads them.
                    trafo.WindowWidthSub = voiWindowWidth;
                    trafo.WindowCenterSub = voiWindowCenter;
                }
                else
                {
                    trafo.WindowWidth = voiWindowWidth;
                    trafo.WindowCenter = voiWindowCenter;
                }
                // Clearing DynamicLinearVoi turns ContrastStretch off for a model built from this
                // resource later; the VOI list is then replaced by this single transform, so any
                // others are dropped.
                trafo.DynamicLinearVoi = false;

                // Transfer changes to PIM object
                pres.VOIGLTrafos = new[] { trafo };
            }
        }

        private static void Config()
        {
            // Only the exact string "true" enables the default; any other value that is present
            // sets it to false, and a missing key leaves it unchanged.
            var contrastStretchSetting = ConfigurationManager.AppSettings["DICOMLutModel.contrastStretchByDefault"];
            if (contrastStretchSetting != null)
            {
                ContrastStretchByDefault = contrastStretchSetting.Equals("true");
            }
        }

    }
}
