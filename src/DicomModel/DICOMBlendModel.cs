/*
 * Builds a blend model from a DICOM presentation resource by copying alpha, underlying state and
 * color key from the first blending entry. Create chooses between a new instance and the shared
 * empty model. The resource constructor stores the codec through the type-checked Resource setter
 * and then runs Initialize, which reads the values once under a lock.
 */
using System;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Model;
using Zentevik.EvvaVex.Private.Viewing.Display.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using static Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Display;


namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel
{
    /// <summary>
    /// Model that takes the blending parameters of a DICOM presentation state.
    /// </summary>
    public class DICOMBlendModel : Zentevik.EvvaVex.Private.Viewing.Display.Model.BlendModel
    {
        /// <summary>
        /// Runs Config once per type; any exception is written to the error log instead of
        /// escaping, so a failure there does not make the type unusable.
        /// </summary>
        static DICOMBlendModel ()
        {
            try
            {
                Config ();
            }
            catch (Exception exception)
            {
            JLog.Error = exception;
            }
        }

        private bool initialized;

        override public object Resource
        {
            get
            {
                return base.Resource;
            }
            set
            {
                // Null is allowed so the resource can be cleared; any other object that is not a
                // codec is rejected.
                if (value != null && !(value is ICodec))
                {
                    throw new ArgumentException ("resource must be ICodec");
                }
                base.Resource = value;
            }
        }




        /// <summary>
        /// Returns a new model only for a PresentationCodec whose Blending is non-null; every other
        /// input, null included, yields the shared Empty model.
        /// </summary>
        public static Zentevik.EvvaVex.Private.Viewing.Display.Model.BlendModel Create (object aResource)
        {
            if (aResource != null && aResource is PresentationCodec)
            {
                PresentationCodec codec = (PresentationCodec)aResource;
                if (codec.Blending != null)
                {
                    return new DICOMBlendModel (aResource);
                }
            }
            return Zentevik.EvvaVex.Private.Viewing.Display.Model.BlendModel.Empty;
        }




        /// <summary>
        /// Leaves all blend values at the base defaults; Initialize is not called.
        /// </summary>
        public DICOMBlendModel ()
        {
        }




        public DICOMBlendModel (object aResource)
        {
            Resource = aResource;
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
                        // Values are read only when the resource is a PIIMCodec, and only the
                        // first blending entry is used; otherwise the model keeps its defaults.
                        if (Resource != null && Resource is PIIMCodec)
                        {
                            PIIMCodec piim = (PIIMCodec)Resource;
                            Blending[] blendingList = piim.Blending;
                            if (blendingList != null && blendingList.Length > 0)
                            {
                                Alpha = blendingList[0].Alpha;
                                Underlying = new ThreeState (blendingList[0].Underlying);
                                ColorKey = blendingList[0].ColorKey;
                            }
                        }
                    }
                    finally
                    {
                        // Set in finally so that a failed read is not retried on a later call.
                        initialized = true;
                    }
                }
            }
        }




        private static void Config ()
        {
        }
    }
}
