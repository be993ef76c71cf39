/*
 * Scales coordinates between fractions of the image size and pixel units, and shifts points
 * between DICOM and image coordinates by half a pixel. Only the relative/absolute methods use the
 * size given to the constructor. The DICOM conversions are static and need no instance.
 */
namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	using System.Drawing;

	/// <summary>
	/// Converts between relative and absolute image coordinates, and between DICOM and image coordinates.
	/// </summary>
	public class DICOMCoordConverter
	{
		/// <summary>
		/// Width and height serve as the scale factors and stay fixed for the life of the instance.
		/// </summary>
		private Size imageSize;

		///<param name="anImageSize">anImageSize</param>
		public DICOMCoordConverter(Size anImageSize)
		{
			this.imageSize = anImageSize;
		}

		/// <param name="relX">relX</param>
		public float AbsX(float relX)
		{
			// A relative value of 0.25 on a 400-pixel-wide image gives 100.
			return(relX * this.imageSize.Width);
		}

		/// <param name="relY">relY</param>
		public float AbsY(float relY)
		{
			return(relY * this.imageSize.Height);
		}

		/// <param name="absX">absX</param>
		public float RelX(float absX)
		{
			// Inverse of AbsX: 100 on a 400-pixel-wide image gives 0.25.
			return(absX / this.imageSize.Width);
		}

		/// <param name="absY">absY</param>
		public float RelY(float absY)
		{
			return(absY / this.imageSize.Height);
		}

		/// <param name="dicomCoords">dicomCoords</param>
		public static PointF[] FromDICOM(float[] dicomCoords)
		{
			// The flat array holds x,y pairs; integer halving drops a trailing unpaired value, so
			// five floats give two points.
			int length               = dicomCoords.Length/2;
			PointF[] imageCoords     = new PointF[length];
			for (int i = 0; i < length; ++i)
			{
				// Half a pixel is subtracted on each axis, so (1.5, 2.5) becomes (1.0, 2.0);
				// ToDICOM adds it back.
				imageCoords[i] = new PointF(dicomCoords[i * 2] - 0.5f, dicomCoords[i * 2 + 1] - 0.5f);
			}
			return(imageCoords);	
		}


		/// <param name="dicomCoords">dicomCoords</param>
		public static PointF[] FromDICOM(PointF[] dicomCoords)
		{
			int pointCount           = dicomCoords.Length;
			PointF[] imageCoords     = new PointF[pointCount];
			for (int i = 0; i < pointCount; ++i)
			{
				imageCoords[i] = FromDICOM(dicomCoords[i]);
			}
			return(imageCoords);
		}


		/// <param name="dicomCoord">dicomCoord</param>
		public static PointF FromDICOM(PointF dicomCoord)
		{
			return(new PointF(dicomCoord.X - 0.5f, dicomCoord.Y - 0.5f));
		}


		/// <param name="imageCoords">imageCoords</param>
		public static PointF[] ToDICOM(PointF[] imageCoords)
		{
			int pointCount           = imageCoords.Length;
			PointF[] dicomCoords     = new PointF[pointCount];
			for (int i = 0; i < pointCount; ++i)
			{
				dicomCoords[i] = ToDICOM(imageCoords[i]);
			}
			return(dicomCoords);
		}


		/// <param name="imageCoord">imageCoord</param>
		public static PointF ToDICOM(PointF imageCoord)
		{
			return(new PointF(imageCoord.X + 0.5f, imageCoord.Y + 0.5f));
		}

	}
}
