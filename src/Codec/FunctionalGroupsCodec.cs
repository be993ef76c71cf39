/*
 * Reads the enhanced functional group values by overriding selected DICOMCodec properties so that
 * each one comes from the first item of its functional group sequence, not from the object's own
 * attributes. Every getter follows the same steps. It fetches the sequence by tag, wraps item 0 in
 * a plain DICOMCodec, reads the same property there and copies that codec's OpOk back. An absent
 * or empty sequence yields null for arrays or 0 for doubles, and no nested codec is consulted.
 */
using System;
using static Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
    /// <summary>
    /// This codec reads values from the first item of the enhanced functional group sequences of a DataObject.
    /// 
    /// This class is not part of the public interface since the delivered data conversion may be untypical.
    /// </summary>
    internal class FunctionalGroupsCodec : DICOMCodec
    {
        /// <summary>
        /// These are the sequence tags read by the getters below. The pixel measure sequence serves
        /// three properties: Spacing, SpacingBetweenSlices and SliceThickness.
        /// </summary>
        private const uint FunctionalGroupsModalityGLTrafos = 0x00289145u;
        private const uint FunctionalGroupsFrameVoiLut = 0x00289132u;
        private const uint FunctionalGroupsPixelMeasure = 0x00289110u;
        private const uint FunctionalGroupsPlaneOrientation = 0x00209116u;
        private const uint FunctionalGroupsPlanePosition = 0x00209113u;

        #region External interface

        public FunctionalGroupsCodec(Object resource)
            : base(resource)
        {
            DisableRecursion();
        }

        public override ModalityGLTrafo[] ModalityGLTrafos
        {
            get
            {
                ModalityGLTrafo[] result = null;
				// GetObjectArray may return null or an empty array, and both cases are caught by
				// the length check below.
				IDataObject[] seq = GetObjectArray(FunctionalGroupsModalityGLTrafos);

                if (seq != null && seq.Length > 0)
                {
                    // The nested codec is created as a base DICOMCodec, so its property reads the
                    // item's own attributes instead of calling this override again. Only the first
                    // item is read, and any later items are ignored.
                    DICOMCodec codec = new DICOMCodec(seq[0]);
                    result = codec.ModalityGLTrafos;
                    // Copying OpOk lets a caller see a failed read inside the sequence item
                    // through this codec.
                    OpOk = codec.OpOk;
                }
                return result;
			}
		}

        public override VOIGLTrafo[] VOIGLTrafos
        {
            get
            {
                VOIGLTrafo[] result = null;
                IDataObject[] seq = GetObjectArray(FunctionalGroupsFrameVoiLut);
                if (seq != null && seq.Length > 0)
                {
                    DICOMCodec codec = new DICOMCodec(seq[0]);
                    result = codec.VOIGLTrafos;
                    OpOk = codec.OpOk;
                }
                return result;
            }
        }

		/// <summary>
		/// Spacing, SpacingBetweenSlices and SliceThickness each rebuild a codec on the same first
		/// pixel measure item, so reading all three fetches the sequence three times.
		/// </summary>
		public override double[] Spacing
		{
			get
			{
                double[] result = null;
                IDataObject[] seq = GetObjectArray(FunctionalGroupsPixelMeasure);

                if (seq != null && seq.Length > 0)
                {
                    DICOMCodec codec = new DICOMCodec(seq[0]);
                    result = codec.Spacing;
                    OpOk = codec.OpOk;
                }
                return result;
            }
		}

        public override double[] ImageOrientation
        {
            get
            {
                double[] result = null;

                IDataObject[] seq = GetObjectArray(FunctionalGroupsPlaneOrientation);

                if (seq != null && seq.Length > 0)
                {
                    DICOMCodec codec = new DICOMCodec(seq[0]);
                    result = codec.ImageOrientation;
                    OpOk = codec.OpOk;
                }

                return result;
            }
        }

        public override double[] ImagePosition
        {
            get
            {
                double[] result = null;

                IDataObject[] seq = GetObjectArray(FunctionalGroupsPlanePosition);

                if (seq != null && seq.Length > 0)
                {
                    DICOMCodec codec = new DICOMCodec(seq[0]);
                    result = codec.ImagePosition;
                    OpOk = codec.OpOk;
                }

                return result;
            }
		}

        public override double SpacingBetweenSlices
        {
            get
            {
                // 0 stands for a missing or empty pixel measure sequence, and OpOk is then not
                // taken from any nested read.
                double result = 0; 

                IDataObject[] seq = GetObjectArray(FunctionalGroupsPixelMeasure);

                if (seq != null && seq.Length > 0)
                {
                    DICOMCodec codec = new DICOMCodec(seq[0]);
                    result = codec.SpacingBetweenSlices;
                    OpOk = codec.OpOk;
                }

                return result;
            }
        }

        public override double SliceThickness
        {
            get
            {
                // As with SpacingBetweenSlices, the default of 0 is kept when the sequence has no
                // first item.
                double result = 0;

                IDataObject[] seq = GetObjectArray(FunctionalGroupsPixelMeasure);

                if (seq != null && seq.Length > 0)
                {
                    DICOMCodec codec = new DICOMCodec(seq[0]);
                    result = codec.SliceThickness;
                    OpOk = codec.OpOk;
                }

                return result;
            }
        }
        #endregion

    }
}
