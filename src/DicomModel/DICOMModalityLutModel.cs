/*
 * Builds the modality stage of the display chain from a PIIMCodec, with output scaled to the
 * [0..1] range of bitsStored. Initialize runs once, from the two-argument constructor. It resolves
 * the geometry, then takes the first modality transform and either adds its tables as normalized
 * functions, setting Linear to False, or adds a two-point line from rescale slope and intercept,
 * setting Linear to True. DICOMLutModel reads that Linear flag to decide whether VOI input is
 * signed.
 */
using System;
using System.Drawing;
using Zentevik.EvvaVex.Private.Viewing.Display;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Function;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Codec;
using Zentevik.EvvaVex.Private.Viewing.Display.Model;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using static Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Display;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel
{
    /// <summary>
    /// Model that normalizes all DICOM modality transformations such that the output range of the
    /// resource's bitsStored is normalized to [0..1].
    /// </summary>
    public class DICOMModalityLutModel : ModalityLutModel
    {
        /// <summary>
        /// Set in finally, so Initialize does its work once per instance even after an exception.
        /// </summary>
        private bool initialized = false;

        /// <summary>
        /// When the constructor gets null, Initialize reads the codec's geometry and falls back to
        /// 8 bits stored at 256x256.
        /// </summary>
        private ImageGeometry geometry;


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

        public DICOMModalityLutModel()
        {
        }

        /// <summary>
        /// Initialize runs only here; the parameterless constructor leaves the model empty.
        /// </summary>
        public DICOMModalityLutModel(object aResource, ImageGeometry aGeometry)
        {
            Resource = aResource;
            geometry = aGeometry;

            Initialize();
        }

        private void Initialize()
        {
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
                                    // Ok is set true before the read, so false afterwards marks a
                                    // failed geometry read.
                                    presState.Ok = true;
                                    geometry = presState.Geometry;
                                    if (!presState.Ok)
                                    {
                                        JLog.Error = "Geometry unknown, cannot normalize!";

                                        geometry = new ImageGeometry();
                                        geometry.Size = new Size(256, 256);
                                        geometry.BitsStored = 8;
                                        geometry.BitsAllocated = 8;
                                    }
                                }
                                ModalityGLTrafo[] modTrafos = presState.ModalityGLTrafos;
                                var bitsStored = geometry.BitsStored;

                                // A null or empty transform list adds nothing and leaves Linear as
                                // the base sets it.
                                if (modTrafos != null)
                                {
                                    if (modTrafos.Length > 0)
                                    {
                                        ModalityGLTrafo modTrafo = modTrafos[0];

                                        var modLuts = modTrafo.Luts;
                                        if (modLuts != null)
                                        {
                                            Linear = ThreeState.False;

                                            var lutsCount = modLuts.Length;
                                            // Walking last to first with AddFirst keeps the array
                                            // order; unlike the VOI chain, every table is
                                            // normalized with the image's bitsStored as its input
                                            // depth.
                                            for (var k = lutsCount-1; k>=0; k--)
                                            {
                                                var modLut = modLuts[k];

                                                var sampledFunction = DICOMLutModel.GetNormalizedFunction(modLut, bitsStored, geometry.SignedPixels);
                                                if (sampledFunction.Size > 64)
                                                    sampledFunction.LazyMergePreferred = true;
                                                AddFirst(sampledFunction);
                                            }
                                        }
                                        else
                                        {
                                            Linear = ThreeState.True;

                                            var rescaleSlope = (float)modTrafo.RescaleSlope;
                                            var rescaleIntercept = (float)modTrafo.RescaleIntercept;
                                            if (geometry.SignedPixels)
                                            {
                                                var center = 1 << (bitsStored - 1);
                                                // For signed pixels, input and output are both
                                                // shifted up by half the range c, so v + c = slope *
                                                // (s + c) + intercept + (1 - slope) * c, and the
                                                // extra term folds into the intercept; e.g. 12-bit,
                                                // slope 2, intercept 0 gives -2048.
                                                rescaleIntercept += (1-rescaleSlope)*center;
                                            }
                                            
                                            var sampled = new SampledFunction();
                                            
                                            // Zero maps to the intercept over the maximum, and
                                            // because input and output share that maximum the
                                            // slope is added unchanged; e.g. 12-bit unsigned,
                                            // slope 1, intercept -1024 gives about -0.25 at 0 and
                                            // 0.75 at 1.
                                            var valueAtZero = rescaleIntercept/((1 << bitsStored) -1);
                                            var valueAtOne = valueAtZero + rescaleSlope;

                                            sampled[0.0f] = valueAtZero;
                                            sampled[1.0f] = valueAtOne;

                                            AddFirst(sampled);
                                        }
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
            }
        }

    }
}
