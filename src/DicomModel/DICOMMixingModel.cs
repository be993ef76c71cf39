/*
 * Copies the mixing settings of a PIIMCodec into the base MixingModel once, at construction. Only
 * the first mixing, its first mask and that mask's first frame are used, and extra masks or frames
 * are logged. A mask operation other than IDENTITY disables mixing. Shading tables are taken only
 * for pixel shading, while offset, rescale, landmark factor, gain table and shift are copied for
 * every mixing.
 */
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Model;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using static Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using System;
using Constants = Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel
{
    /// <summary>
    /// Model that normalizes all DICOM Mixing parameters
    /// </summary>
    public class DICOMMixingModel : MixingModel
    {
        #region Construction/ Initialization

        /// <summary>
        /// Set in finally, so the copy runs only once even when it throws.
        /// </summary>
        private bool initialized = false;


        /// <summary>
        /// Null or an ICodec only, and other values raise ArgumentException; only a PIIMCodec has
        /// its settings copied.
        /// </summary>
        public override object Resource
        {
            get
            {
                return base.Resource;
            }
            set
            {
                if (value != null && value as Zentevik.EvvaVex.Private.Interfaces.Viewing.Display.ICodec == null)
                    throw new ArgumentException("resource must be ICodec");

                base.Resource = value;
            }
        }

        /// <summary>
        /// The resource is set before Initialize reads it; this is the only constructor.
        /// </summary>
        public DICOMMixingModel(object aResource)
        {
            Resource = aResource;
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

                                var mixings = presState.Mixings;
                                if (!Utils.IsNullOrEmpty(mixings))
                                {
                                    var mixing = mixings[0]; // Always use first mixing (add others for compatibility)
                                    Enabled = mixing.Enabled;

                                    // Any operation other than IDENTITY is logged and forces
                                    // Enabled to false, while MaskOperation below still records
                                    // the value.
                                    if (mixing.MaskOperation != Constants.MaskOperation.IDENTITY)
                                    {
                                        JLog.Error = "Currently no maskoperation implemented";
                                        Enabled = false;
                                    }

                                    var masks = mixing.Masks;
                                    var maskArray = masks != null ? masks.AsArray : null;
                                    if (!Utils.IsNullOrEmpty(maskArray))
                                    {
                                        if (maskArray.Length > 1)
                                            JLog.Error =
                                                "Currently only 1 mask supported";
                                        var mask = maskArray[0]; // Always use first mask (add others for compatibility)
                                        // With no frames, the id ends in "#" with nothing after
                                        // it.
                                        var frame = "";

                                        var frames = mask.Frames;
                                        if (!Utils.IsNullOrEmpty(frames))
                                        {
                                            if (frames.Length > 1)
                                                JLog.Error =
                                                "Currently only 1 mask supported";
                                            frame = "" + frames[0];
                                        }

                                        // A single mask id built from the SOP instance UID, "#"
                                        // and the frame, e.g. UID 1.2.3 with frame 5 gives
                                        // "1.2.3#5".
                                        MaskUids = new[] { mask.SOPInstanceUID + "#" + frame };
                                    } // else: no mask

                                    SubtractionType = mixing.SubtractionType;
                                    MaskOperation = mixing.MaskOperation;
                                    MixOperation = mixing.MixOperation;

                                    // Contrast and mask image tables are copied only for pixel
                                    // shading; other operations leave them unset.
                                    if (MixOperation == Constants.MixOperation.PIXEL_SHADING)
                                    {
                                        if (mixing.ContrastImageLut != null &&
                                            mixing.ContrastImageLut.LutData != null)
                                        {
                                            ContrastImageLutData = mixing.ContrastImageLut.LutData;
                                        }

                                        if (mixing.MaskImageLut != null && mixing.MaskImageLut.LutData != null)
                                        {
                                            MaskImageLutData = mixing.MaskImageLut.LutData;
                                        }
                                    }

                                    Offset = mixing.Offset;
                                    RescaleFactor = mixing.RescaleFactor;
                                    LandMarkFactor = mixing.LandMarkFactor;

                                    if (mixing.GainLut != null && mixing.GainLut.LutData != null)
                                    {
                                        GainLutData = mixing.GainLut.LutData;
                                    }

                                    var shiftA = mixing.ShiftA;
                                    if (shiftA != null)
                                    {
                                        // The shift array holds two values in sixteenths, and the
                                        // second one becomes the width: {32, -8} gives width -0.5
                                        // and height 2.
                                        ShiftA = new System.Drawing.SizeF(shiftA[1] / 16f,
                                            shiftA[0] / 16f);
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

        #endregion

    }

}
