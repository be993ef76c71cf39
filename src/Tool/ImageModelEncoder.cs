/*
 * Writes an IImageModel's geometry, pixel format and pixels into the data object given to the base
 * class, either as a composite DICOM object (ToDICOM) or through the PIIM codec (ToPIIM). Encode
 * maps each supported image type to a photometric interpretation and bit layout. It then fills in
 * missing identifiers and can run a repair pass. The model is held between Access and DeAccess for
 * the whole encoding.
 */
using System;

using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using static Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Display;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool {
	public class ImageModelEncoder : AbstractModelEncoder {
		private readonly IImageModel imageModel;

		public ImageModelEncoder(IDataObject aDataObject, IImageModel anImageModel) : base(aDataObject){
			this.imageModel = anImageModel;
		}

		public override void ToDICOM(bool repair) {
			Encode(repair, true);
		}

		/// <summary>
		/// The finally block releases the model even when an unsupported image type throws.
		/// </summary>
		private void Encode(bool repair, bool composite) {
			imageModel.Access();
			try {
				DICOMCodec codec = composite ? DICOMCodec : this.PIIMCodec;
			    codec.Size = imageModel.Size;
				float cellWidth = imageModel.CellWidth;
			    
				// Spacing is written as [height, width] only for a non-zero cell width; otherwise
				// only the aspect ratio is known.
				if (!Compare.Equals(cellWidth, 0f)) {
					codec.Spacing	= new double[] { imageModel.CellHeight, cellWidth };
				} else {
					codec.PixelAspectRatio = imageModel.CellSizeRatio;
				}
				codec.SignedPixels	= false;
				
				ImageType imageType = imageModel.ImageType;
				Array pixels = imageModel.Pixels;
				if (imageType == ImageType.MONO1 ||
				    imageType == ImageType.MONO2 ||
				    imageType == ImageType.HEMOxyMapSymmetric ) {
					codec.PhotometricInterpretation = "MONOCHROME2";
					codec.BitsAllocated = imageModel.BitsAllocated;
					codec.BitsStored = imageModel.BitsStored;
					// High bit is the top stored bit, e.g. 12 bits stored gives 11.
					codec.HighBit = imageModel.BitsStored - 1;
					codec.SamplesPerPixel = imageModel.NrOfSamples;
					codec.Pixels = ArrayFactory.Clone(pixels);
				} else if (imageType == ImageType.RGB || imageType == ImageType.RGB_banded) {
					codec.PhotometricInterpretation = "RGB";
					codec.BitsAllocated = imageModel.BitsAllocated;
					codec.BitsStored = imageModel.BitsStored;
					codec.HighBit = imageModel.BitsStored-1;
					codec.SamplesPerPixel = imageModel.NrOfSamples;
					codec.BandInterleaved = imageType==ImageType.RGB_banded;
					codec.Pixels = ArrayFactory.Clone(pixels);
				} else if (imageType == ImageType.RGB565Palette16Bit) {
					codec.PhotometricInterpretation = "PALETTE COLOR";
					codec.BitsAllocated = imageModel.BitsAllocated;
					codec.BitsStored = imageModel.BitsStored;
					codec.HighBit = imageModel.BitsStored-1;
					codec.SamplesPerPixel = 1;
					codec.BandInterleaved = false;
					codec.Pixels = ArrayFactory.Clone(pixels);
					ColorPalette colorPalette = new ColorPalette();
					colorPalette.FirstIndex = 0;
					colorPalette.Bits = 16;
					colorPalette.PaletteData = PixelUtils.RGB565Palette16Bit;
					codec.ColorPalette = colorPalette;
				} else if (pixels.GetType() == typeof(uint[])) { //packed RGB (ARGB)
					codec.PhotometricInterpretation = "RGB";
					codec.BandInterleaved = false;
					codec.BitsAllocated = 8;
					codec.BitsStored = 8;
					codec.HighBit = 7;
					codec.SamplesPerPixel = 3;
					pixels = PixelUtils.ConvertPackedToPixelInterleaved((uint[]) pixels);
					codec.Pixels = pixels;
				} else {
					throw new ArgumentException("Unsupported imageType:" + imageType);
				}

				// Identifiers already present on the codec are kept; only missing ones are
				// created.
				if (codec.SOPInstanceUID == null) {
					codec.CreateSOPInstanceUID();
				}
				if (codec.SOPClassUID == null) {
					codec.SOPClassUID = "1.2.840.10008.5.1.4.1.1.7"; // Secondary Capture
				}
				// Only composite encoding gets a series UID.
				if (composite && codec.SeriesInstanceUID == null) {
					codec.SeriesInstanceUID = DICOMCodecUtils.GetDicomUID();
				}
				// Repair runs last so it sees all the values set above.
				if (repair) {
					DICOMRepairUtil dicomRepairUtil = new DICOMRepairUtil(codec.DataObject);
					dicomRepairUtil.Repair();
				}
			} finally {
				imageModel.DeAccess();
			}
		}

		public override void ToPIIM(bool repair) {
			Encode(repair, false);
		}
	}
}
