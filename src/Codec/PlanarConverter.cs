using System;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	/// <summary>Converts the given Dicom Codec to the given Planar Configuration
	/// if the conversion is not possible, the codec will not be altered. (i.e. for Grayscale codecs).
	/// </summary>
	public class PlanarConverter
	{
		IDataObject dataObject;
		DICOMCodec codec;
		DICOM.PixelData dicomPixelData;

		/// <summary>Construct a planar converter without a source.</summary>
		public PlanarConverter()
		{}

		/// <summary>Construct a planar converter based on the given data object.
		/// The conversion will be done on the decoded image data using the IDicomCodec interface.</summary>
		public PlanarConverter(IDataObject aDataObject)
		{
			dataObject = aDataObject;
		}
		/// <summary>Construct a planar converter based on the given Dicom Codec.
		/// The conversion will be done on the decoded image data using the IDicomCodec interface.</summary>
		public PlanarConverter(DICOMCodec aCodec)
		{
			codec = aCodec;
		}
		/// <summary>Construct a planar converter based on the given pixel data.
		/// The conversion will be done on the passed Dicom pixel data.</summary>
		public PlanarConverter(DICOM.PixelData pixelData)
		{
			dicomPixelData = pixelData;
		}

		/// <summary>
		/// Returns false for inputs that cannot or need not be converted; this is how the codec is
		/// left untouched for grayscale data.
		/// </summary>
		private bool NeedsConversion(int requestedPlanarConfiguration, string photometricInterpretation, int samplesPerPixel, bool bandInterleaved)
		{
			if (photometricInterpretation == null)
			{
				throw new Exception("photometricInterpretation undefined");
			}

			// only convert RGB or YBR_FULL codecs, if not return false.
			// only convert multisample codecs, if not return false.
			// only convert codecs with differend planarconfiguration(bandinterleaved), if not return false.
			if (Compare.Equals(photometricInterpretation, "RGB") == false &&
				Compare.Equals(photometricInterpretation, "YBR_FULL") == false
				||
				samplesPerPixel == 1)
			{
				return false;
			}

			// Planar configuration 1 means plane-interleaved; any other value, not just 0, is
			// taken as pixel-interleaved.
			bool toBandInterleaved = (requestedPlanarConfiguration == 1);
			if (toBandInterleaved == bandInterleaved)
			{
				return false;
			}

			return true;
		}

		private bool ConvertPixelDataTo(int planarConfiguration)
		{
			if (NeedsConversion(planarConfiguration, dicomPixelData.PhotometricInterpretation, dicomPixelData.SamplesPerPixel, dicomPixelData.BandInterleaved) == false)
			{
				return false;
			}

			bool toBandInterleaved = (planarConfiguration == 1);

			// The pixels are assumed to be byte[], so only 8-bit samples are handled. The old
			// buffer is not returned to ArrayFactory here.
			byte[] pixels8 = toBandInterleaved ? PixelUtils.ConvertPixelToBandInterleaved((byte[])dicomPixelData.Pixels) : PixelUtils.ConvertBandToPixelInterleaved((byte[])dicomPixelData.Pixels); 

			dicomPixelData.Pixels = pixels8;
			dicomPixelData.BandInterleaved = toBandInterleaved;

			return true;
		}

		/// <summary>Converts the given Dicom Data Object to the Passed planar (bandInterleaved) configuration. </summary>
		public virtual bool ConvertTo(int planarConfiguration)
		{
			if (dicomPixelData != null)
				return ConvertPixelDataTo(planarConfiguration);
			
			codec = CreateCodec();
			if (NeedsConversion(planarConfiguration, codec.PhotometricInterpretation, codec.SamplesPerPixel, codec.BandInterleaved) == false)
			{
				return false;
			}

			int numberOfFrames = codec.NumberOfFrames;

			// read all frames
			object[] rawPixelData = new object[numberOfFrames];
			for (int i = 0; i < numberOfFrames; ++ i)
			{
				rawPixelData[i] = codec.GetPixels(i);
				if (rawPixelData[i] == null)
				{
					throw new Exception("Error reading pixeldata = null\n" + new Msg(codec) + new Msg(codec.DataObject));
				}
			}

			// convert each frame and write it back to the codec.
			bool toBandInterleaved = (planarConfiguration == 1);
			for (int i = 0; i < numberOfFrames; ++ i)
			{
				byte[] pixels8 = toBandInterleaved ? PixelUtils.ConvertPixelToBandInterleaved((byte[])rawPixelData[i]) : PixelUtils.ConvertBandToPixelInterleaved((byte[])rawPixelData[i]); 

				// Frame 0 replaces the codec's pixel data and sets the layout flag; the frames
				// that follow are appended in order.
				if (i==0)
				{
					codec.Pixels = pixels8;
					codec.BandInterleaved = toBandInterleaved;
				}
				else
				{
					codec.AddFrame(pixels8);
				}
			}

			return true;
		}

		private DICOMCodec CreateCodec()
		{
			if (codec == null)
			{
				if (dataObject == null)
				{
					throw new Exception("dataObject == null");
				}

				if (DICOMCodecUtils.IsHierarchical(dataObject))
				{
					codec = new PIIMCodec(dataObject);
				}
				else
				{
					codec = new DICOMCodec(dataObject);
				}
			}

			return codec;
		}
	}

}
