/*
 * Converts the pixel data of a DICOM image between the photometric interpretations MONOCHROME1,
 * MONOCHROME2, RGB, PALETTE COLOR, YBR_FULL and YBR_FULL_422. ConvertTo either converts a supplied
 * PixelData in place, or works through a codec that it was given or builds from the data object.
 * On the codec path it reads every frame, converts each one through the static Convert dispatcher,
 * writes frame 0 and the new attributes back to the codec, and appends the later frames. Convert
 * gets an action code from GetAction and either transforms the pixels directly or chains recursive
 * Convert calls through an intermediate interpretation, usually RGB. Most replaced pixel arrays
 * are handed to ArrayFactory.ReUse once the new array has been built.
 */
using System;
using System.Drawing;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory;
using Zentevik.EvvaVex.Private.Interfaces.Viewing;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	/// <summary>converts the photometric interpretation of a dicom object.
	/// uses the same approach as DVTk
	/// LIMITATION:
	/// - Don't use this function as a conversion where BandInterleaved = true AND the previous photometric interpretation is RGB or YBR*
	/// - Don't use this function as a conversion where BitsAllocated != 8 AND the previous photometric interpretation is RGB or YBR*
	/// Remark: DVTk is doing a lot of unecessary conversions by converting to a new pixelrepresentation every time
	/// This code is optimised for the cases MONOCHROME1/MONOCHROME2->PALETTECOLOR, RGB->PALETTECOLOR and all YBR->RGB or reverse
	/// The rest is copied one on one from DVTk.
	/// </summary>
	public class PhotometricConverter : IPhotometricConverter
	{
		/// <summary>
		/// Action codes produced by GetAction and switched on in Convert. NONE means the source and
		/// target are equal. A code with no case in Convert falls into its default branch, which
		/// throws NotImplementedException.
		/// </summary>
		private const int NONE = 0;
		private const int MONOCHROME1_TO_MONOCHROME2 = 1;
		private const int MONOCHROME1_TO_RGB = 2;
		private const int MONOCHROME1_TO_PALETTECOLOR = 3;
		private const int MONOCHROME1_TO_YBR_FULL_422 = 4;
		private const int MONOCHROME1_TO_YBR_FULL = 5;
		private const int MONOCHROME2_TO_MONOCHROME1 = 6;
		private const int MONOCHROME2_TO_RGB = 7;
		private const int MONOCHROME2_TO_PALETTECOLOR = 8;
		private const int MONOCHROME2_TO_YBR_FULL_422 = 9;
		private const int MONOCHROME2_TO_YBR_FULL = 10;
		private const int RGB_TO_MONOCHROME1 = 11;
		private const int RGB_TO_MONOCHROME2 = 12;
		private const int RGB_TO_PALETTECOLOR = 13;
		private const int RGB_TO_YBR_FULL_422 = 14;
		private const int RGB_TO_YBR_FULL = 15;
		private const int PALETTECOLOR_TO_MONOCHROME1 = 16;
		private const int PALETTECOLOR_TO_MONOCHROME2 = 17;
		private const int PALETTECOLOR_TO_RGB = 18;
		private const int PALETTECOLOR_TO_YBR_FULL_422 = 19;
		private const int PALETTECOLOR_TO_YBR_FULL = 20;
		private const int YBR_FULL_422_TO_MONOCHROME1 = 21;
		private const int YBR_FULL_422_TO_MONOCHROME2 = 22;
		private const int YBR_FULL_422_TO_RGB = 23;
		private const int YBR_FULL_422_TO_PALETTECOLOR = 24;
		private const int YBR_FULL_422_TO_YBR_FULL = 25;
		private const int YBR_FULL_TO_MONOCHROME1 = 26;
		private const int YBR_FULL_TO_MONOCHROME2 = 27;
		private const int YBR_FULL_TO_RGB = 28;
		private const int YBR_FULL_TO_PALETTECOLOR = 29;
		private const int YBR_FULL_TO_YBR_FULL_422 = 30;

		/// <summary>
		/// Used only by CreateCodec, and only when no codec has been built or passed in yet.
		/// </summary>
		private IDataObject dataObject;
		/// <summary>
		/// Cached after the first creation, so later conversions reuse the same codec and see the
		/// changes written back to it.
		/// </summary>
		private DICOMCodec codec;
		/// <summary>
		/// When this is set, ConvertTo converts it directly and ignores the codec and the data
		/// object.
		/// </summary>
		private DICOM.PixelData dicomPixelData;

		/// <summary>
		/// Leaves all three sources null, so Init must be called before ConvertTo, or CreateCodec
		/// throws.
		/// </summary>
		public PhotometricConverter()
		{}

		public PhotometricConverter(IDataObject aDataObject)
		{
			Init(aDataObject);
		}

		public PhotometricConverter(DICOMCodec aCodec)
		{
			codec = aCodec;
		}

		public PhotometricConverter(DICOM.PixelData pixelData)
		{
			this.dicomPixelData = pixelData;
		}

		/// <summary>
		/// Init
		/// </summary>
		public virtual void Init(IDataObject aDataObject)
		{
			// Only the data object is stored. A codec that is already cached is kept and is still
			// used by ConvertTo.
			dataObject = aDataObject;
		}

		/// <summary>
        /// Converts the DataObject to the photometricInterpretation.
        /// </summary>
		public virtual bool ConvertTo(string photometricInterpretation)
		{
			// The pixel data is converted in place and the return value is Convert's, so the codec
			// path below never runs.
			if (dicomPixelData != null)
			{
				return Convert(dicomPixelData, photometricInterpretation);
			}

			if (codec == null)
			{
				codec = CreateCodec();
			}

			// Ok is reset here so that the check after the attribute reads reflects only those
			// reads.
			codec.Ok = true;

			string srcPhotometricInterpretation = codec.PhotometricInterpretation;
			if (srcPhotometricInterpretation == null)
			{
				throw new Exception("photometricInterpretation undefined");
			}

			// The comparison ignores case, so "rgb" to "RGB" returns false and leaves the codec
			// untouched.
			if (Compare.EqualsIgnoreCase(srcPhotometricInterpretation, photometricInterpretation))
			{
				return false;
			}
			
			int bitsAllocated = codec.BitsAllocated;
			int bitsStored = codec.BitsStored;
			int samplesPerPixel = codec.SamplesPerPixel;
			// A single-sample image is always treated as pixel-interleaved, whatever the codec
			// reports.
			bool bandInterleaved = ((samplesPerPixel > 1) && (codec.BandInterleaved));
			Size size = codec.Size;
			if (codec.Ok == false)
			{
				throw new Exception("conversion failed (attributes missing):" + srcPhotometricInterpretation + " To " + photometricInterpretation);
			}

			int numberOfFrames = codec.NumberOfFrames;

			// Every frame is read before any frame is written back. This way each read sees the
			// codec in its original state, before Pixels and AddFrame change it.
			Array[] rawPixelData = new Array[numberOfFrames];
			for (int i = 0; i < numberOfFrames; ++ i)
			{
			    rawPixelData[i] = codec.GetPixels(i);
				if (rawPixelData[i] == null)
				{
					throw new Exception("Error reading pixeldata");
				}
			}

			// The same palette reference is given to every frame's PixelData. Palette-producing
			// conversions create a new palette for each frame, but only frame 0's palette is
			// stored.
			DICOM.ColorPalette palette = codec.ColorPalette;

			for (int i = 0; i < numberOfFrames; ++ i)
			{
				// Each frame gets its own PixelData built from the original attributes, and
				// Convert mutates it in place.
				DICOM.PixelData pixelData = new DICOM.PixelData(rawPixelData[i], bitsAllocated, bitsStored, samplesPerPixel, bandInterleaved, size, srcPhotometricInterpretation, palette);
				if (Convert(pixelData, photometricInterpretation))
				{
					// The equality check above means GetAction never yields NONE here, so Convert
					// either returns true or throws. Frame 0 also carries the new attributes, and
					// the later frames are appended on the assumption that they share them.
					if (i==0)
					{
						codec.Pixels = pixelData.pixels;

						codec.BitsAllocated = pixelData.bitsAllocated;
						codec.BitsStored = pixelData.bitsStored;
						codec.SamplesPerPixel = pixelData.samplesPerPixel;
						codec.BandInterleaved = pixelData.bandInterleaved;
						codec.Size = pixelData.size;
						codec.PhotometricInterpretation = pixelData.photometricInterpretation;
						// When the result has no palette, for example after PALETTE COLOR to RGB,
						// the codec keeps its previous palette.
						if (pixelData.palette != null)
						{
							codec.ColorPalette = pixelData.palette;
						}
					}
					else
					{
						codec.AddFrame(pixelData.pixels);
					}
				}
			}

			// With zero frames nothing is written, yet the method still returns true.
			return true;
		}

		/// <summary>
		/// Hierarchical data objects get a PIIMCodec and all others a DICOMCodec. The result is
		/// cached in codec.
		/// </summary>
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

		/// <summary>
		/// Mutates pixelData in place. Every nested call sets photometricInterpretation to its own
		/// target, which is why src is captured first and the final target is stored after the
		/// switch.
		/// </summary>
		private static bool Convert(DICOM.PixelData pixelData, string photometricInterpretation)
		{
			string src = pixelData.photometricInterpretation;
			string dst = photometricInterpretation;
			int action = GetAction(src, dst);
			if (action == NONE)
			{
				return false;
			}

			switch (action)
			{
				case MONOCHROME1_TO_MONOCHROME2:
				case MONOCHROME2_TO_MONOCHROME1:
					// The largest storable value is passed as the inversion range. For example,
					// bitsStored 12 gives 4095.
					PixelUtils.Invert(pixelData.pixels, (1 << pixelData.bitsStored) - 1);
					break;
				case MONOCHROME1_TO_RGB:
				case MONOCHROME2_TO_RGB:
					// Goes through a grey-ramp palette and then expands the indices to 8-bit RGB.
					Convert(pixelData, "PALETTE COLOR");
					Convert(pixelData, "RGB");
					break;
				case MONOCHROME1_TO_YBR_FULL:
				case MONOCHROME2_TO_YBR_FULL:
					// The first step recurses through MONOCHROME to RGB, which itself passes
					// through PALETTE COLOR. The second step then applies the 8-bit RGB to
					// YBR_FULL check.
					Convert(pixelData, "RGB");
					Convert(pixelData, "YBR_FULL");
					break;
				case MONOCHROME1_TO_YBR_FULL_422:
				case MONOCHROME2_TO_YBR_FULL_422:
					Convert(pixelData, "RGB");
					Convert(pixelData, "YBR_FULL_422");
					break;
				case MONOCHROME1_TO_PALETTECOLOR:
				case MONOCHROME2_TO_PALETTECOLOR:
					// MONOCHROME1 is inverted first so that the grey ramp built below runs in
					// MONOCHROME2 order.
					if (action == MONOCHROME1_TO_PALETTECOLOR)
					{
						Convert(pixelData, "MONOCHROME2");
					}

					// The nested call has already set the interpretation to MONOCHROME2, so
					// CreateColorPaletteFor takes its grey-ramp branch. The pixel values and
					// bitsStored stay unchanged and become palette indices.
					DICOM.ColorPalette palette = CreateColorPaletteFor(pixelData);
					pixelData.samplesPerPixel = 1;
					pixelData.palette = palette;
					pixelData.photometricInterpretation = "PALETTE COLOR";
					break;

				case RGB_TO_MONOCHROME1:
				case RGB_TO_MONOCHROME2:
                    // Only 8-bit samples are supported, because the pixels are cast to byte[]
                    // below.
                    if (pixelData.bitsAllocated != 8 || pixelData.bitsStored != 8)
					{
						throw new Exception("conversion failed:bitsAllocated(" + pixelData.bitsAllocated + ") bitsStored(" + pixelData.bitsStored + ") " + src + " to " + dst);
					}
					// ConvertRGB8ToGray8 is given a pixel-interleaved R,G,B buffer.
					if (pixelData.bandInterleaved)
					{
						ConvertToPixelInterleaved(pixelData);
					}

					byte[] gray8 = PixelUtils.ConvertRGB8ToGray8((byte[]) pixelData.pixels, pixelData.size);

					// The old array goes back to the pool only after the new one exists, and it
					// must not be touched afterwards.
					ArrayFactory.ReUse(pixelData.pixels);

					pixelData.pixels = gray8;
					pixelData.samplesPerPixel = 1;
					pixelData.photometricInterpretation = "MONOCHROME2";
					// MONOCHROME1 is reached by inverting the 8-bit MONOCHROME2 result, using 255
					// as the range.
					if (action == RGB_TO_MONOCHROME1)
					{
						Convert(pixelData, "MONOCHROME1");
					}

					break;

				case RGB_TO_YBR_FULL:
					if (pixelData.bitsAllocated != 8 || pixelData.bitsStored != 8)
					{
						throw new Exception("conversion failed:bitsAllocated(" + pixelData.bitsAllocated + ") bitsStored(" + pixelData.bitsStored + ") " + src + " to " + dst);
					}
					// The original layout is remembered so that the YBR output is restored to the
					// same planar arrangement.
					bool bandInterleaved = pixelData.bandInterleaved;
					if (bandInterleaved)
					{
						ConvertToPixelInterleaved(pixelData);
					}

					byte[] ybr444 = PixelUtils.ConvertRGB8ToYBR444((byte[]) pixelData.pixels, pixelData.size);

					ArrayFactory.ReUse(pixelData.pixels);

					pixelData.pixels = ybr444;
					if (bandInterleaved)
					{
						ConvertToBandInterleaved(pixelData);
					}
					break;

				// Unlike the YBR_FULL case, the output is left pixel-interleaved, and
				// bandInterleaved stays false.
				case RGB_TO_YBR_FULL_422:
					if (pixelData.bitsAllocated != 8 || pixelData.bitsStored != 8)
					{
						throw new Exception("conversion failed:bitsAllocated(" + pixelData.bitsAllocated + ") bitsStored(" + pixelData.bitsStored + ") " + src + " to " + dst);
					}
					if (pixelData.bandInterleaved)
					{
						ConvertToPixelInterleaved(pixelData);
					}
					byte[] ybr422 = PixelUtils.ConvertRGB8ToYBR422((byte[]) pixelData.pixels, pixelData.size);
					ArrayFactory.ReUse(pixelData.pixels);
					pixelData.pixels = ybr422;
					break;

				case RGB_TO_PALETTECOLOR:
					ConvertRGB8ToPaletteColor(pixelData);
					break;

				// No bit-depth check is made here, but the pixels are still cast to byte[].
				case YBR_FULL_TO_RGB:
					bool ybrBandInterleaved = pixelData.bandInterleaved;
					if (ybrBandInterleaved)
					{
						ConvertToPixelInterleaved(pixelData);
					}
					byte[] rgb8 = PixelUtils.ConvertYBR444ToRGB8((byte[]) pixelData.pixels, pixelData.size);
					ArrayFactory.ReUse(pixelData.pixels);
					pixelData.pixels = rgb8;
					if (ybrBandInterleaved)
					{
						ConvertToBandInterleaved(pixelData);
					}
					break;

				// These YBR conversions go through RGB. The RGB to monochrome step then enforces
				// 8-bit samples.
				case YBR_FULL_TO_MONOCHROME1:
					Convert(pixelData, "RGB");
					Convert(pixelData, "MONOCHROME1");
					break;

				case YBR_FULL_TO_MONOCHROME2:
					Convert(pixelData, "RGB");
					Convert(pixelData, "MONOCHROME2");
					break;

				case YBR_FULL_TO_YBR_FULL_422:
					Convert(pixelData, "RGB");
					Convert(pixelData, "YBR_FULL_422");
					break;

				case YBR_FULL_TO_PALETTECOLOR:
					Convert(pixelData, "RGB");
					Convert(pixelData, "PALETTE COLOR");
					break;

				// Unlike YBR_FULL to RGB, this case neither checks nor changes bandInterleaved
				// before converting.
				case YBR_FULL_422_TO_RGB:
					byte[] rgb8From422 = PixelUtils.ConvertYBR422ToRGB8((byte[]) pixelData.pixels, pixelData.size);
					ArrayFactory.ReUse(pixelData.pixels);
					pixelData.pixels = rgb8From422;
					break;

				case YBR_FULL_422_TO_YBR_FULL:
					Convert(pixelData, "RGB");
					Convert(pixelData, "YBR_FULL");
					break;

				case YBR_FULL_422_TO_MONOCHROME1:
					Convert(pixelData, "RGB");
					Convert(pixelData, "MONOCHROME1");
					break;

				case YBR_FULL_422_TO_MONOCHROME2:
					Convert(pixelData, "RGB");
					Convert(pixelData, "MONOCHROME2");
					break;

				case PALETTECOLOR_TO_RGB:
					ConvertPaletteColorToRgb8(pixelData);
					break;

				// Reached by any action code without a case above.
				default:
					throw new NotImplementedException(src + " to " + dst);
			}

			// Stores the target exactly as the caller spelled it, overwriting any interpretation
			// that a helper set.
			pixelData.photometricInterpretation = dst;

			return true;
		}

		/// <summary>
		/// All comparisons ignore case. NONE is returned only when src equals dst, and any unknown
		/// source or target throws, so Convert never receives an out-of-range code.
		/// </summary>
		private static int GetAction(string src, string dst)
		{
			int action = NONE;
			if (Compare.EqualsIgnoreCase(src, dst) == false)
			{
				if (Compare.EqualsIgnoreCase(src, "MONOCHROME1"))
				{
					if (Compare.EqualsIgnoreCase(dst, "MONOCHROME2"))
					{
						action = MONOCHROME1_TO_MONOCHROME2;
					}
					else if (Compare.EqualsIgnoreCase(dst, "RGB"))
					{
						action = MONOCHROME1_TO_RGB;
					}
					else if (Compare.EqualsIgnoreCase(dst, "PALETTE COLOR"))
					{
						action = MONOCHROME1_TO_PALETTECOLOR;
					}
					else if (Compare.EqualsIgnoreCase(dst, "YBR_FULL_422"))
					{
						action = MONOCHROME1_TO_YBR_FULL_422;
					}
					else if (Compare.EqualsIgnoreCase(dst, "YBR_FULL"))
					{
						action = MONOCHROME1_TO_YBR_FULL;
					}
					else
					{
						throw new Exception("Error:" + src + " To " + dst);
					}
				}
				else if (Compare.EqualsIgnoreCase(src, "MONOCHROME2"))
				{
					if (Compare.EqualsIgnoreCase(dst, "MONOCHROME1"))
					{
						action = MONOCHROME2_TO_MONOCHROME1;
					}
					else if (Compare.EqualsIgnoreCase(dst, "RGB"))
					{
						action = MONOCHROME2_TO_RGB;
					}
					else if (Compare.EqualsIgnoreCase(dst, "PALETTE COLOR"))
					{
						action = MONOCHROME2_TO_PALETTECOLOR;
					}
					else if (Compare.EqualsIgnoreCase(dst, "YBR_FULL_422"))
					{
						action = MONOCHROME2_TO_YBR_FULL_422;
					}
					else if (Compare.EqualsIgnoreCase(dst, "YBR_FULL"))
					{
						action = MONOCHROME2_TO_YBR_FULL;
					}
					else
					{
						throw new Exception("Error:" + src + " To " + dst);
					}
				}
				else if(Compare.EqualsIgnoreCase(src, "RGB"))
				{
					if (Compare.EqualsIgnoreCase(dst, "MONOCHROME1"))
					{
						action = RGB_TO_MONOCHROME1;
					}
					else if (Compare.EqualsIgnoreCase(dst, "MONOCHROME2"))
					{
						action = RGB_TO_MONOCHROME2;
					}
					else if (Compare.EqualsIgnoreCase(dst, "PALETTE COLOR"))
					{
						action = RGB_TO_PALETTECOLOR;
					}
					else if (Compare.EqualsIgnoreCase(dst, "YBR_FULL_422"))
					{
						action = RGB_TO_YBR_FULL_422;
					}
					else if (Compare.EqualsIgnoreCase(dst, "YBR_FULL"))
					{
						action = RGB_TO_YBR_FULL;
					}
					else
					{
						throw new Exception("Error:" + src + " To " + dst);
					}
				}
				else if(Compare.EqualsIgnoreCase(src, "PALETTE COLOR"))
				{
					if (Compare.EqualsIgnoreCase(dst, "MONOCHROME1"))
					{
						action = PALETTECOLOR_TO_MONOCHROME1;
					}
					else if (Compare.EqualsIgnoreCase(dst, "MONOCHROME2"))
					{
						action = PALETTECOLOR_TO_MONOCHROME2;
					}
					else if (Compare.EqualsIgnoreCase(dst, "RGB"))
					{
						action = PALETTECOLOR_TO_RGB;
					}
					else if (Compare.EqualsIgnoreCase(dst, "YBR_FULL_422"))
					{
						action = PALETTECOLOR_TO_YBR_FULL_422;
					}
					else if (Compare.EqualsIgnoreCase(dst, "YBR_FULL"))
					{
						action = PALETTECOLOR_TO_YBR_FULL;
					}
					else
					{
						throw new Exception("Error:" + src + " To " + dst);
					}
				}
				else if(Compare.EqualsIgnoreCase(src, "YBR_FULL_422"))
				{
					if (Compare.EqualsIgnoreCase(dst, "MONOCHROME1"))
					{
						action = YBR_FULL_422_TO_MONOCHROME1;
					}
					else if (Compare.EqualsIgnoreCase(dst, "MONOCHROME2"))
					{
						action = YBR_FULL_422_TO_MONOCHROME2;
					}
					else if (Compare.EqualsIgnoreCase(dst, "RGB"))
					{
						action = YBR_FULL_422_TO_RGB;
					}
					else if (Compare.EqualsIgnoreCase(dst, "PALETTE COLOR"))
					{
						action = YBR_FULL_422_TO_PALETTECOLOR;
					}
					else if (Compare.EqualsIgnoreCase(dst, "YBR_FULL"))
					{
						action = YBR_FULL_422_TO_YBR_FULL;
					}
					else
					{
						throw new Exception("Error:" + src + " To " + dst);
					}
				}
				else if(Compare.EqualsIgnoreCase(src, "YBR_FULL"))
				{
					if (Compare.EqualsIgnoreCase(dst, "MONOCHROME1"))
					{
						action = YBR_FULL_TO_MONOCHROME1;
					}
					else if (Compare.EqualsIgnoreCase(dst, "MONOCHROME2"))
					{
						action = YBR_FULL_TO_MONOCHROME2;
					}
					else if (Compare.EqualsIgnoreCase(dst, "RGB"))
					{
						action = YBR_FULL_TO_RGB;
					}
					else if (Compare.EqualsIgnoreCase(dst, "PALETTE COLOR"))
					{
						action = YBR_FULL_TO_PALETTECOLOR;
					}
					else if (Compare.EqualsIgnoreCase(dst, "YBR_FULL_422"))
					{
						action = YBR_FULL_TO_YBR_FULL_422;
					}
					else
					{
						throw new Exception("Error:" + src + " To " + dst);
					}
				}
				else
				{
					throw new Exception("Error:" + src + " To " + dst);
				}
			}

			return action;
		}

		/// <summary>
		/// Builds a fixed 256-entry palette from ColorSpace(7, 6, 6) and maps every RGB pixel to a
		/// one-byte index through GetMapIndexFor. Each 8-bit component is shifted into the high
		/// byte of a 16-bit entry, so 200 becomes 51200.
		/// </summary>
		private static void ConvertRGB8ToPaletteColor(DICOM.PixelData pixelData)
		{
			DICOM.ColorPalette palette = new DICOM.ColorPalette();
			ColorSpace colorSpace = new ColorSpace(7, 6, 6);

			int count = 256;
			palette.FirstIndex = 0;
			palette.Bits = 16;

			UInt16[][] palettes = new UInt16[3][];
			for (int i = 0; i < 3; ++i)
			{
				palettes[i] = (UInt16[]) ArrayFactory.Create(typeof(UInt16), count);
			}

			int shift = 8;

			for (int i = 0; i < count; ++i)
			{
				Color color = colorSpace.GetColorAt(i);
				palettes[0][i] = (UInt16) (color.R << shift);
				palettes[1][i] = (UInt16) (color.G << shift);
				palettes[2][i] = (UInt16) (color.B << shift);
			}

			palette.PaletteData = palettes;

			// The index loop needs each consecutive triple of bytes to be one pixel's R, G and B.
			ConvertToPixelInterleaved(pixelData);
			
			byte[] pixels = (byte[])pixelData.pixels;
			// For example, a 512x512 RGB frame of 786432 bytes yields 262144 indices.
			int size = pixels.Length/3;

			byte[] pixels8 = (byte[]) ArrayFactory.Create(typeof(byte), size);
			int j=0;
			for (int i = 0; i < size; ++i)
			{
				// C# evaluates the arguments left to right, so the three j++ reads pass R, G and B
				// in order.
				pixels8[i] = (byte) colorSpace.GetMapIndexFor(pixels[j++],pixels[j++],pixels[j++]);
			}

			pixelData.palette = palette;
			pixelData.samplesPerPixel = 1;
			pixelData.photometricInterpretation = "PALETTE COLOR";
			// bitsAllocated and bitsStored are left as they were, and the input array is not
			// returned to the pool.
			pixelData.pixels = pixels8;
		}

		/// <summary>
		/// Expands palette indices, stored as byte[] or UInt16[], into pixel-interleaved 8-bit RGB
		/// by looking each index up in the three palette tables.
		/// </summary>
		private static void ConvertPaletteColorToRgb8(DICOM.PixelData pixelData)
		{
			if (pixelData.palette == null)
			{
				throw new InvalidOperationException("Palette undefined. Cannot convert PaletteColor To Rgb8");
			}

			UInt16[][] palettes16 = pixelData.palette.PaletteData;

			int paletteCount = palettes16[0].Length;

			int firstIndex = pixelData.palette.FirstIndex;
			int lastIndex = firstIndex + paletteCount - 1;

			// Keeps the top 8 bits of each entry. With 16-bit entries the shift is 8, so 0xC800
			// becomes 0xC8.
			int shift = pixelData.palette.Bits - 8;

			UInt16[] red = palettes16[0];
			int redFirst = red[0];
			int redLast = red[paletteCount - 1];
			UInt16[] green = palettes16[1];
			int greenFirst = green[0];
			int greenLast = green[paletteCount - 1];
			UInt16[] blue = palettes16[2];
			int blueFirst = blue[0];
			int blueLast = blue[paletteCount - 1];

			Array pixels = pixelData.pixels;
			int pixelCount = pixels.Length;

			byte[] pixels8 = (byte[]) ArrayFactory.Create(typeof(byte), pixelCount*3);

			// Any array type other than byte[] is read as UInt16[], and the cast throws
			// InvalidCastException for other types.
			bool is8Bits = pixels.GetType() == typeof(byte[]);

			int j = 0;
			for (int i = 0; i < pixelCount; ++i)
			{
				int idx;
				if (is8Bits)
				{
					idx = ((byte[])pixels)[i];
				}
				else
				{
					idx = ((UInt16[])pixels)[i];
				}
					
				int r, g, b;
				// Indices are clamped to the table. For example, with FirstIndex 10 and 256
				// entries, lastIndex is 265: index 5 uses entry 0, index 300 uses entry 255, and
				// index 20 uses entry 10.
				if (idx <= firstIndex)
				{
					r = redFirst;
					g = greenFirst;
					b = blueFirst;
				}
				else if (idx >= lastIndex)
				{
					r = redLast;
					g = greenLast;
					b = blueLast;
				}
				else
				{
					idx -= firstIndex;
					r = red[idx];
					g = green[idx];
					b = blue[idx];
				}

				// The output is written as R, G, B triples, which matches bandInterleaved being
				// false below.
				pixels8[j++] = (byte)(((r >> shift) & 0xFF));
				pixels8[j++] = (byte)(((g >> shift) & 0xFF));
				pixels8[j++] = (byte)(((b >> shift) & 0xFF));
			}

			ArrayFactory.ReUse(pixels);
			pixelData.pixels = pixels8;
			pixelData.bitsStored = 8;
			pixelData.bitsAllocated = 8;
			pixelData.samplesPerPixel = 3;
			pixelData.bandInterleaved = false;
			pixelData.photometricInterpretation = "RGB";
			// The palette is cleared because the pixels now hold colours, not indices.
			pixelData.palette = null;
		}

		/// <summary>
		/// Does nothing if the data is already pixel-interleaved. Otherwise it assumes byte[]
		/// pixels and swaps in the reordered array.
		/// </summary>
		private static void ConvertToPixelInterleaved(DICOM.PixelData pixelData)
		{
			if (pixelData.bandInterleaved)
			{
				byte[] pixelInterleaved8 = PixelUtils.ConvertBandToPixelInterleaved((byte[]) pixelData.pixels);
				ArrayFactory.ReUse(pixelData.pixels);
				pixelData.pixels = pixelInterleaved8;
				pixelData.bandInterleaved = false;
			}				
		}

		/// <summary>
		/// The mirror of ConvertToPixelInterleaved, with the same byte[] assumption, and it does
		/// nothing if the data is already band-interleaved.
		/// </summary>
		private static void ConvertToBandInterleaved(DICOM.PixelData pixelData)
		{
			if (pixelData.bandInterleaved == false)
			{
				byte[] bandInterleaved8 = PixelUtils.ConvertPixelToBandInterleaved((byte[]) pixelData.pixels);
				ArrayFactory.ReUse(pixelData.pixels);
				pixelData.pixels = bandInterleaved8;
				pixelData.bandInterleaved = true;
			}				
		}

		/// <summary>
		/// Builds a 16-bit palette with 1 &lt;&lt; BitsStored entries. Monochrome data gets an
		/// equal grey ramp in all three tables, and any other interpretation gets samples of the
		/// spectrum colour scale.
		/// </summary>
		private static DICOM.ColorPalette CreateColorPaletteFor(DICOM.PixelData pixelData)
		{
			DICOM.ColorPalette palette = new DICOM.ColorPalette();
			if (Compare.EqualsIgnoreCase(pixelData.photometricInterpretation, "MONOCHROME1") || Compare.EqualsIgnoreCase(pixelData.photometricInterpretation, "MONOCHROME2"))
			{
				// For example, BitsStored 8 gives 256 entries and a shift of 8, so index 128
				// becomes 32768. BitsStored 16 gives 65536 entries and a shift of 0.
				int count = (1 << pixelData.BitsStored);
				palette.FirstIndex = 0;
				palette.Bits = 16;

				int shift = 16 - pixelData.BitsStored;
                
				UInt16[][] palettes = new UInt16[3][];
				for (int i = 0; i < 3; ++i)
				{
					palettes[i] = (UInt16[]) ArrayFactory.Create(typeof(UInt16), count);
				}
	
				for (int j = 0; j < 3; ++j)
				{
					for (int i = 0; i < count; ++i)
					{
						// The mask keeps the ramp within the 16-bit range of UInt16.
						palettes[j][i] = (UInt16) ((i << shift) & 0xFFFF);
					}
				}

				palette.PaletteData = palettes;

			}
			else 
			{
				ColorScale scale = MIPColors.SPECTRUM_SCALE;
				int size = (1 << pixelData.BitsStored);
				palette.FirstIndex = 0;
				palette.Bits = 16;

				UInt16[][] palettes = new UInt16[3][];
				for (int i = 0; i < 3; ++i)
				{
					palettes[i] = (UInt16[]) ArrayFactory.Create(typeof(UInt16), size);
				}
	
				int shift = 8;
				for (int i = 0; i < size; ++i)
				{
					// The scale is sampled at i/size, which runs from 0 up to (size-1)/size and
					// never reaches 1.
					Color color = scale[i/(float) size];
					palettes[0][i] = (UInt16) (color.R << shift);
					palettes[1][i] = (UInt16) (color.G << shift);
					palettes[2][i] = (UInt16) (color.B << shift);
				}

				palette.PaletteData = palettes;
			}

			return palette;
		}
	}
}
