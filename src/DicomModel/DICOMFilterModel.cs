/*
 * Builds a spatial enhancement model from a DICOM presentation codec by turning its edge
 * enhancement and harmonization settings into gain, kernel size, filter type and convolution
 * values. The resource constructor stores the codec through the type-checked Resource setter,
 * keeps the supplied geometry and calls Initialize, which reads the codec once under a lock. When
 * both filters are present, edge enhancement stays on this model and harmonization goes on a
 * separate model linked as its Predecessor.
 */
using System;
using System.Runtime.CompilerServices;
using System.Drawing;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Model;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using static Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Display;
using Constants = Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;


namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel
{
    /// <summary>
    /// Model that takes the edge enhancement and harmonization of a DICOM presentation state.
    /// </summary>
    public class DICOMFilterModel : Zentevik.EvvaVex.Private.Viewing.Display.Model.SpatialEnhancementModel
    {
        private bool initialized;
        /// <summary>
        /// Image geometry supplied by the caller, or read from the codec during Initialize when
        /// none is given.
        /// </summary>
        private ImageGeometry geometry;




        override public object Resource
        {
            get
            {
                return base.Resource;
            }
            set
            {
                // Null clears the resource; any other object that is not an ICodec is rejected.
                if (value != null && !(value is ICodec))
                {
                    throw new ArgumentException ("resource must be ICodec");
                }
                base.Resource = value;
            }
        }




        /// <summary>
        /// Creates a model with base defaults; no codec values are read.
        /// </summary>
        public DICOMFilterModel ()
        {
        }




        public DICOMFilterModel (object aResource, ImageGeometry aGeometry)
        {
            Resource = aResource;
            geometry = aGeometry;
            Initialize ();
        }




        void Initialize ()
        {
            lock (this)
            {
                if (!initialized)
                {
                    try
                    {
                        if (Resource != null && Resource is PIIMCodec)
                        {
                            PIIMCodec piim = (PIIMCodec)Resource;
                            // Ok is set to true before Geometry is read, so a cleared flag
                            // afterwards shows that this read failed. The fallback is a 256 by 256
                            // image with 8 bits stored and allocated.
                            if (geometry == null)
                            {
                                piim.Ok = true;
                                geometry = piim.Geometry;
                                if (!piim.Ok)
                                {
                                    JLog.Error = "Geometry unknown, cannot normalize!";
                                    geometry = new ImageGeometry ();
                                    geometry.Size = new Size (256, 256);
                                    geometry.BitsStored = 8;
                                    geometry.BitsAllocated = 8;
                                }
                            }
                            EdgeEnhancement enhancement = piim.EdgeEnhancement;
                            if (enhancement != null)
                            {
                                string taste;
                                bool mixingEnabled = piim.MixingEnabled;
                                // The sub set of gain, kernel size and taste is used only when
                                // mixing is enabled and TasteAdaptSub is present. For example,
                                // with mixing on and TasteAdaptSub "NONADAPTIVE", the model takes
                                // GainSub and KernelSizeSub and ends with the spatial enhancement
                                // filter type.
                                if (mixingEnabled && enhancement.TasteAdaptSub != null)
                                {
                                    Gain = enhancement.GainSub;
                                    KernelSize = enhancement.KernelSizeSub;
                                    taste = enhancement.TasteAdaptSub;
                                }
                                else
                                {
                                    Gain = enhancement.Gain;
                                    KernelSize = enhancement.KernelSize;
                                    taste = enhancement.TasteAdapt;
                                }
                                if (Compare.EqualsIgnoreCase (taste, "NONADAPTIVE"))
                                {
                                    FilterType = Constants.FilterType.SPATIAL_ENHANCEMENT;
                                }
                                else if (Compare.EqualsIgnoreCase (taste, "DIFFWEIGHTED")
                                    || Compare.EqualsIgnoreCase (taste, "CONTRASTADAPTIVE")
                                    || Compare.EqualsIgnoreCase (taste, "B_ADAPTIVE")
                                    || Compare.EqualsIgnoreCase (taste, "CB_ADAPTIVE"))
                                {
                                    // These adaptive tastes are logged as not implemented and
                                    // their gain is set to zero, while the kernel size read above
                                    // is kept.
                                    JLog.NotImplemented = taste;
                                    Gain = 0f;
                                }
                                else
                                {
                                    // Any other taste, compared case-insensitively like the
                                    // others, throws out of Initialize and the constructor.
                                    // Harmonization is then not read, and the finally block still
                                    // marks the model initialized.
                                    throw new NotImplementedException ("Unknown tasteAdapt:" + taste);
                                }
                            }
                            Harmonization harmonization = piim.Harmonization;
                            if (harmonization != null)
                            {
                                SpatialEnhancementModel convolution;
                                // With edge enhancement present, harmonization gets its own model
                                // chained as Predecessor so the two parameter sets do not
                                // overwrite each other; without it, this model holds the
                                // harmonization values.
                                if (enhancement != null)
                                {
                                    convolution = new SpatialEnhancementModel ();
                                    Predecessor = convolution;
                                }
                                else
                                {
                                    convolution = this;
                                }
                                convolution.FilterType = Constants.FilterType.HARMONIZATION;
                                convolution.Gain = harmonization.Gain;
                                convolution.ConvolutionFactor = harmonization.Factor;
                                convolution.Offset = (float)harmonization.Offset;
                                convolution.KernelSize = harmonization.KernelSize;
                            }
                        }
                    }
                    finally
                    {
                        // Set even after an exception, so the body of Initialize never runs a
                        // second time.
                        initialized = true;
                    }
                }
            }
        }
    }
}
