/*
 * Keeps a sequence of shutter data objects inside the data object given to the constructor, stored
 * under one tag through the base codec's object-array accessors. DrawRectangle builds a
 * rectangular shutter from a corner and a size, wraps it in a new data object and appends it
 * through AddShutterObject. RemoveShutterObject drops the tag once the sequence would be empty.
 * GetCoordinates and SetCoordinates convert between float coordinates and rounded integers, and
 * Translate uses that round trip to shift a shape.
 */
using System;

using System.Drawing;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	public class ShutterCodec : PIIMCodec
	{
		private const uint PIIM_SHUTTER_SEQ = 0x20011069u;

        #region constructor
		public ShutterCodec(IDataObject presState)
			: base(presState)
		{
		}
		#endregion
		
		// Add a shutter object to the array of shutters
		public void AddShutterObject(IDataObject shutter)
		{
			IDataObject[] shutters = GetObjectArray(PIIM_SHUTTER_SEQ);
			if (shutters == null)
			{
				// With no sequence yet, the shutter starts a one-element array.
				shutters = new IDataObject[] {shutter};
			} 
			else 
			{
				shutters = (IDataObject[])ArrayFactory.AddElement(shutters, shutter);
			}
			SetObjectArray(PIIM_SHUTTER_SEQ, shutters);
		}
		
		// Remove a shutter object from the array of shutters
		public void RemoveShutterObject(IDataObject shutter)
		{
			IDataObject[] shutters = GetObjectArray(PIIM_SHUTTER_SEQ);
			if (shutters != null)
			{
                shutters = (IDataObject[])ArrayFactory.RemoveElement(shutters, shutter);
				
				// An empty or null result deletes the tag instead of storing an empty sequence.
				if ((shutters != null) && (shutters.Length > 0))
				{
					SetObjectArray(PIIM_SHUTTER_SEQ, shutters);
				}
				else 
				{
					RemoveTag(PIIM_SHUTTER_SEQ);
				}
			}
		}
		
        #region real methods
		public IDataObject DrawRectangle(float left, float top,
			float width, float height)
		{
			DICOM.Shutter shutter = new DICOM.Shutter();
			// Corners go top-left, top-right, bottom-right, bottom-left: left 10, top 20, width
			// 30, height 40 gives 10,20 40,20 40,60 10,60.
			shutter.SetCoordinates(new float[] {left, top, left + width, top,
				left + width, top + height, left, top + height}, "RECTANGULAR");
			
			IDataObject shutterObject = DICOMCodec.CreateDataObject("DisplayShutter", BrokerContext);
			PIIMCodec codec = new PIIMCodec(shutterObject);
			codec.Shutter = shutter;
			
			AddShutterObject(shutterObject);
			return shutterObject;
		}
        #endregion
		
        #region pure java methods
		public int[] GetCoordinates(string shape)
		{
			float[] original = GetShutterCoords(shape);
			if (original == null)
			{
				return null;
			}
			int[] res = new int[original.Length];
			for (int elem = 0; elem < original.Length; elem++)
			{
				// Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
				res[elem] = (int)System.Math.Round(original[elem]);
			}
			return res;
		}
		
		public void SetCoordinates(int[] coords, string shape)
		{
			float[] floatCoords = new float[coords.Length];
			for (int elem = 0; elem < coords.Length; elem++)
			{
				floatCoords[elem] = coords[elem];
			}
			
			SetShutterCoords(floatCoords, shape);
		}
		
		public void Translate(Size delta, string shape)
		{
			int[] coords = GetCoordinates(shape);
			if (coords != null)
			{
				if ((Compare.EqualsIgnoreCase(shape, "ELLIPSE")) ||
					(Compare.EqualsIgnoreCase(shape, "RECTANGULAR")) ||
					(Compare.EqualsIgnoreCase(shape, "POLYGONAL")))
				{
					// Values are x,y pairs: a delta of 5,-3 turns 10,20 40,20 into 15,17 45,17.
					for (int index = 0; index < coords.Length; index += 2)
					{
						coords[index] += delta.Width;
						coords[index + 1] += delta.Height;
					}
				}
				else if (Compare.EqualsIgnoreCase(shape, "CIRCULAR"))
				{
					// Only the first x,y pair moves; any later values are left as they are.
					coords[0] += delta.Width;
					coords[1] += delta.Height;
				}
				
				SetCoordinates(coords, shape);
			}
		}
        #endregion
	}
}
