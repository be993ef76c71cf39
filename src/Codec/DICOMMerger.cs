/*
 * Combines two DICOM data objects into a new one, merging sequence attributes item by item instead
 * of letting the second object's sequence replace the first. Referenced series are matched by
 * series instance UID and image references by SOP class and instance UID. Frame lists are joined,
 * or cleared to mean the whole image when either side has none. Other sequences are concatenated,
 * items reported equal by EqualsDataObject are folded together, and overlay or graphic-layer items
 * are renumbered or deduplicated. New sequence values and attributes come from the default broker.
 */
namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Text;

	using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
	using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
	using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

	using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit;
	using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;

	using Zentevik.EvvaVex.Private.Base.Utilities;
	using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
	using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory;


	/// <summary>
	/// Merges DICOM data objects, attributes and references.
	/// </summary>
	public class DICOMMerger
	{
		/// <summary>
		/// Referenced Series Sequence (0008,1115); its items are merged per series rather than
		/// concatenated.
		/// </summary>
		private const uint ReferencedSeriesSequenceTag      = 0x00081115;
		/// <summary>
		/// Referenced Image Sequence (0008,1140); passed to EqualsDataObject when looking for
		/// duplicate items, then merged or removed on the surviving duplicate.
		/// </summary>
		private const uint ImageReferencesTag               = 0x00081140;
		/// <summary>
		/// Graphic Layer Sequence (0070,0060), with the tag below naming the layer inside each of
		/// its items; RepairDuplicates keeps one item per name.
		/// </summary>
		private const uint GraphicLayerSequenceTag          = 0x00700060;
		private const uint GraphicLayerSequenceLayerNameTag = 0x00700002;
		/// <summary>
		/// Sequence whose items carry overlay IDs that RepairDuplicates renumbers after a merge.
		/// </summary>
		private const uint OverlayTag                       = 0x20011065;

		/// <summary>
		/// Looked up by name on every access and used to create the sequence values and attributes
		/// built during a merge.
		/// </summary>
		public static IBroker DefaultBroker
		{
			get
			{
				return Broker.GetBroker("DEFAULT");
			}
		}


		/// <summary>
		/// The default constructor has been made private to not create instances out of this
		/// utility class.
		/// </summary>
		private DICOMMerger()
		{
		}


		/// <summary>
		/// This method merges the information in dataObject2 into dataObject1, and returns a
		/// new merged dataObject as result. The input parameters are unaffected.
		/// </summary>
		/// <param name="dataObject1">
		/// first (base) dataObject that will be used to return the merged information.
		/// </param>
		/// <param name="dataObject2">
		/// second dataObject that possibly overrides/imports information from dataObject1.
		/// </param>
		public static IDataObject Merge(IDataObject dataObject1, IDataObject dataObject2)
		{
			// Work on copies so neither input is modified; attributes from dataObject2 are written
			// over the copy of dataObject1.
			IDataObject mergedDataObject = DICOMCodecUtils.DeepCopyDataObject(dataObject1, null);
			PIIMCodec mergedPIIMCodec    = new PIIMCodec(mergedDataObject);

			// The second object is copied too, so attributes added to the merged object are not
			// shared with dataObject2.
			IList attributes = DICOMCodecUtils.DeepCopyDataObject(dataObject2, null).Attributes;
			if (attributes != null && attributes.Count > 0)
			{
				int length = attributes.Count;
				for (int i = 0; i < length; ++i)
				{
					IDataAttribute attribute = (IDataAttribute)attributes[i];
					IDataAttributeValue attributeValue = attribute.Value;
					// A sequence that also exists in the first object is combined with it through
					// the attribute Merge below; a sequence new to the merged object is added
					// unchanged.
					if (attributeValue is IDataObjectArray)
					{
						uint tag = attribute.Tag;
						IDataAttribute originalAttribute = mergedPIIMCodec.GetAttribute(tag);
						if (originalAttribute != null)
						{
							attribute = Merge(originalAttribute, attribute);
						}
						mergedPIIMCodec.AddAttribute(attribute);
					}
					else
					{
						mergedPIIMCodec.AddAttribute(attribute);
					}
				}
			}
			
			return(mergedPIIMCodec.DataObject);
		}


		/// <summary>
		/// Merges two sequence attributes with the same tag into a new attribute initialised from
		/// attribute1 and given the merged value. It returns null when attribute1's value is not a
		/// sequence.
		/// </summary>
		public static IDataAttribute Merge(IDataAttribute attribute1, IDataAttribute attribute2)
		{
			IDataAttribute mergedAttribute = null;
			uint tag1 = attribute1.Tag;
			uint tag2 = attribute2.Tag;
			if (tag1 != tag2)
			{
				// Mismatched tags are a caller error, and the message names both tags.
				throw new ArgumentException("Cannot merge: " + DICOMCodecUtils.GetTagRepresentation(attribute1) + " and " + DICOMCodecUtils.GetTagRepresentation(attribute2)); 
			}

			IDataAttributeValue attributeValue1 = attribute1.Value;
			IDataAttributeValue attributeValue2 = attribute2.Value;
			if (attributeValue1 is IDataObjectArray)
			{
				IDataObjectArray mergedAttributeValue;
				if (tag1 == ReferencedSeriesSequenceTag)
				{
					mergedAttributeValue = MergeReferencedSeriesSequence((IDataObjectArray)attributeValue1, (IDataObjectArray)attributeValue2);
				}
				else
				{
					// For other sequences, attribute2's items follow attribute1's. Duplicates are
					// then folded together, with the later item surviving, and overlay or layer
					// items are repaired. Two overlay items from each side end with overlay IDs 0,
					// 2, 4 and 6.
					IDataObject[] items1 = DICOMCodecUtils.ConvertToArray((IDataObjectArray)attributeValue1);
					IDataObject[] items2 = DICOMCodecUtils.ConvertToArray((IDataObjectArray)attributeValue2);

					items1 = (IDataObject[])ArrayFactory.Concatenate(items1, items2);
					items1 = SqueezeAspects(items1, null);
					items1 = RepairDuplicates(items1, tag1);

					// SqueezeAspects returns null when no items are left, which becomes an empty
					// sequence here rather than a null value.
					int length   = (items1 != null ? items1.Length : 0);
					mergedAttributeValue = (IDataObjectArray)DefaultBroker.CreateInstance(PMSValueRepresentationStrings.pmsVRInterfaceStrings[20]);
					mergedAttributeValue.Init(length);
					if (length > 0)
					{
						mergedAttributeValue.SetElementsRange(0, length - 1, items1);
					}
				}

				mergedAttribute = (IDataAttribute)DefaultBroker.CreateInstance(DataAccessAliases.IDataAttributeAlias);
				mergedAttribute.InitFrom(attribute1);
				((IDataAttributeModifyValue)mergedAttribute).Value = mergedAttributeValue;
			}

			return(mergedAttribute);
		}


		/// <summary>
		/// Decodes each side into series references, merges the second into the first, and encodes
		/// the result back into a new sequence value through a fresh DICOMCodec.
		/// </summary>
		private static IDataObjectArray MergeReferencedSeriesSequence(IDataObjectArray attributeValue1, IDataObjectArray attributeValue2)
		{
			IDataObject[] items1 = DICOMCodecUtils.ConvertToArray(attributeValue1);
			DICOM.SeriesReferences seriesReferences1 = new DICOM.SeriesReferences();

			for (int i = 0; i < items1.Length; ++i)
			{
				DICOMCodec codec = new DICOMCodec(items1[i]);
				DICOM.SeriesReference seriesReference = codec.SeriesReference;
				if (seriesReference == null)
				{
					// Decoding stops at the first item without a series reference, so any later
					// items of that sequence are left out of the merge.
					break;
				}
				seriesReferences1.Add(seriesReference);
			}

			IDataObject[] items2 = DICOMCodecUtils.ConvertToArray(attributeValue2);
			DICOM.SeriesReferences seriesReferences2 = new DICOM.SeriesReferences();

			for (int i = 0; i < items2.Length; ++i)
			{
				DICOMCodec codec = new DICOMCodec(items2[i]);
				DICOM.SeriesReference seriesReference = codec.SeriesReference;
				if (seriesReference == null)
				{
					break;
				}
				seriesReferences2.Add(seriesReference);
			}

			Merge(seriesReferences1, seriesReferences2);

			return (IDataObjectArray)(new DICOMCodec { SeriesReferences = seriesReferences1 }).GetAttributeValue(ReferencedSeriesSequenceTag);
		}


		/// <summary>
		/// Adds the series of seriesReferences2 to seriesReferences1 in place. A series whose
		/// instance UID is already present instead has its image references merged into the
		/// existing entry.
		/// </summary>
		public static void Merge(DICOM.SeriesReferences seriesReferences1, DICOM.SeriesReferences seriesReferences2)
		{
			// The snapshot is taken before anything is added, so series appended from
			// seriesReferences2 are not matched against later entries of that same list; a UID
			// repeated there is added twice.
			DICOM.SeriesReference[] existingSeries = seriesReferences1.AsArray;

			foreach (DICOM.SeriesReference seriesReference2 in seriesReferences2.AsArray)
			{
				bool isNewSeries = true;
				for (int i = 0; i < existingSeries.Length; ++i)
				{
					DICOM.SeriesReference seriesReference1 = existingSeries[i];

					if (seriesReference1.SeriesInstanceUID.Equals(seriesReference2.SeriesInstanceUID))
					{
						DICOM.ImageReferences imageReferences1 = seriesReference1.ImageReferences;
						DICOM.ImageReferences imageReferences2 = seriesReference2.ImageReferences;

						Merge(imageReferences1, imageReferences2);

						isNewSeries = false;
						break;
					}
				}

				if (isNewSeries)
				{
					seriesReferences1.Add(seriesReference2);
				}
			}
		}


		/// <summary>
		/// Same scheme one level down, with images matched on both SOP class UID and SOP instance
		/// UID; the snapshot of existing images behaves as in the series merge.
		/// </summary>
		public static void Merge(DICOM.ImageReferences imageReferences1, DICOM.ImageReferences imageReferences2)
		{
			DICOM.ImageReference[] existingImages = imageReferences1.AsArray;

			foreach (DICOM.ImageReference imageReference2 in imageReferences2.AsArray)
			{
				bool isNewImage = true;
				for (int i = 0; i < existingImages.Length; ++i)
				{
					DICOM.ImageReference imageReference1 = existingImages[i];

					if (imageReference1.SOPClassUID.Equals(imageReference2.SOPClassUID) &&
						imageReference1.SOPInstanceUID.Equals(imageReference2.SOPInstanceUID))
					{
						int[] frames1 = imageReference1.Frames;
						int[] frames2 = imageReference2.Frames;

						// A null frame list stands for the whole image, so the whole image wins:
						// frames {1,2} merged with null become null, while {1,2} with {3} go
						// through AddFrames.
						if (frames1 == null || frames2 == null)
						{
							imageReference1.Frames = null;
						}
						else
						{
							imageReference1.AddFrames(frames2);
						}

						isNewImage = false;
						break;
					}
				}

				if (isNewImage)
				{
					imageReferences1.Add(imageReference2);
				}
			}
		}


		/// <summary>
		/// Fixes items that clash after concatenation. Arrays with fewer than two items, and
		/// sequences other than the overlay and graphic layer ones, are returned unchanged.
		/// </summary>
		private static IDataObject[] RepairDuplicates(IDataObject[] objectArray, uint tag) 
		{
			if ((objectArray == null || objectArray.Length < 2))
			{
				return(objectArray);
			}

			int length = objectArray.Length;
			if (tag == OverlayTag)
			{
				for (int i = 0; i < length; ++i)
				{
					IDataObject dataObject = objectArray[i];
					PIIMCodec piimCodec    = new PIIMCodec(dataObject);

					// An item whose overlay ID cannot be read is given -1, which never equals an
					// even group number, so it is always renumbered.
					int overlayID          = piimCodec.OverlayID;
					if (!piimCodec.Ok)
					{
						overlayID = -1;
					}

					// Item i gets overlay ID i*2, so the third item gets 4; items that already
					// hold their number are not rewritten.
					int overlayGroup = (i * 2);
					if (overlayGroup != overlayID)
					{
						piimCodec.OverlayID = overlayGroup;
					}
				}
			}
			else if (tag == GraphicLayerSequenceTag)
			{
				List<string> layerNames        = new List<string>();
				List<IDataObject> uniqueLayers = new List<IDataObject>();
				// Keeps the first item for each layer name in array order and drops later items
				// with a name already seen. A layer with no name aborts the merge with an
				// exception.
				for (int i = 0; i < length; ++i)
				{
					IDataObject dataObject = objectArray[i];
					PIIMCodec piimCodec    = new PIIMCodec(dataObject);

					string layerName = piimCodec.GetString(GraphicLayerSequenceLayerNameTag);

					if (layerName == null)
					{
						throw new Exception("layer has no name");
					}

					if (!layerNames.Contains(layerName))
					{
						layerNames.Add(layerName);
						uniqueLayers.Add(objectArray[i]);
					}
				}
				objectArray = uniqueLayers.ToArray();
			}

			return(objectArray);
		}


		/// <summary>
		/// Entry point for a sequence value. It returns null when the value is null, cannot be
		/// converted, or has no items left after squeezing. Otherwise it returns a new sequence
		/// holding the surviving items.
		/// </summary>
		public static IDataObjectArray SqueezeAspects(IDataObjectArray dataObjectArray, StringBuilder report)
		{
			if (dataObjectArray == null)
			{
				return(null);
			}

			IDataObject[] items = DICOMCodecUtils.ConvertToArray(dataObjectArray);
			if (items == null)
			{
				return(null);
			}

			items = SqueezeAspects(items, report);
			if (items == null) 
			{
				return(null);
			}

			int length = items.Length;
			if (length == 0)
			{
				return(null);
			}

			dataObjectArray = (IDataObjectArray)DefaultBroker.CreateInstance(PMSValueRepresentationStrings.pmsVRInterfaceStrings[20]);
			dataObjectArray.Init(length);

			if (length > 0)
			{
				dataObjectArray.SetElementsRange(0, length - 1, items);
			}
			
			return(dataObjectArray);
		}
		
		
		/// <summary>
		/// Collapses items that EqualsDataObject reports equal when given the image-reference tag,
		/// comparing each item with every later one. When report is not null, it gets one line per
		/// action taken.
		/// </summary>
		private static IDataObject[] SqueezeAspects(IDataObject[] objectArray, StringBuilder report)
		{
			int length = (objectArray != null ? objectArray.Length : 0);
			if (length == 0) 
			{
				if (report != null) 
				{
					report.Append("ObjectArray removed.\n");
				}
				return(null);
			}
			
			List<IDataObject> list = new List<IDataObject>();
			for (int i = 0; i < length; ++i) 
			{
				IDataObject dataObject1 = objectArray[i];
				// Setting dataObject1 to null below ends this loop at the first match, so each
				// item folds into at most one later item.
				for (int j = i + 1; dataObject1 != null && j < length; ++j) 
				{
					IDataObject dataObject2 = objectArray[j];
					if (DICOMCodecUtils.EqualsDataObject(dataObject1, dataObject2, ImageReferencesTag)) {
						if (report != null) 
						{
							report.Append("Combined duplicate elements.\n");
						}
						PIIMCodec piimCodec1       = new PIIMCodec(dataObject1);
						PIIMCodec piimCodec2       = new PIIMCodec(dataObject2);
						DICOM.ImageReferences imgRef1 = piimCodec1.ImageReferences;
						DICOM.ImageReferences imgRef2 = piimCodec2.ImageReferences;
						if (imgRef1 == null || imgRef2 == null) 
						{
							// If either side lacks explicit references, the later item loses its
							// own as well and keeps no explicit image references.
							piimCodec2.RemoveTag(ImageReferencesTag);
							if (report != null) 
							{
								report.Append("Removed expicit imagereferences.\n");
							}
						}
						else 
						{
							// The earlier item's references are merged with the later item's and
							// stored on the later item, which stays in the array while the earlier
							// one is dropped. With items A, B and C where A equals C, the result
							// is B then C carrying A's references.
							Merge(imgRef1, imgRef2);
							piimCodec2.ImageReferences = imgRef1;
						}

						dataObject1 = null;
					}
				}
				
				// Only items not folded into a later one reach the output, and their own image
				// references are squeezed too. Null entries in the input are skipped here as well.
				if (dataObject1 != null) 
				{
					PIIMCodec piimCodec       = new PIIMCodec(dataObject1);
					DICOM.ImageReferences imgRef = piimCodec.ImageReferences;
					if (imgRef != null) 
					{
						imgRef = Squeeze(imgRef, report);
						piimCodec.ImageReferences = imgRef;
					}
					list.Add(dataObject1);
				}
			}

			int squeezeLength = list.Count;
			if (squeezeLength == 0) 
			{
				return(null);
			}
			else {
				objectArray = list.ToArray();
			}
			
			return(objectArray);
		}
		

		/// <summary>
		/// Will remove double DICOM.ImageReference's frames if whole image referenced and change collections of frames accordingly.
		/// </summary>
		public static DICOM.ImageReferences Squeeze(DICOM.ImageReferences imageReferences, StringBuilder report) 
		{
			// Keeps the first reference for each SOP class and instance UID pair and folds later
			// ones into it. References [X frames {1}, Y, X frames {2}] become [X frames {1,2}, Y].
			bool theContentHasChanged       = false;
			DICOM.ImageReference[] imgRefs  = imageReferences.AsArray;
			List<DICOM.ImageReference> list = new List<DICOM.ImageReference>();
						
			for (int i = 0; i < imgRefs.Length; ++i) 
			{
				DICOM.ImageReference imgRef1 = imgRefs[i];
				if (imgRef1 != null) 
				{
					for (int j = i + 1; j < imgRefs.Length; ++j) 
					{
						DICOM.ImageReference imgRef2 = imgRefs[j];
						if (imgRef2 != null && imgRef1.SOPClassUID.Equals(imgRef2.SOPClassUID) && imgRef1.SOPInstanceUID.Equals(imgRef2.SOPInstanceUID)) 
						{
							int[] imgRef1Frames = imgRef1.Frames;
							int[] imgRef2Frames = imgRef2.Frames;
							if (imgRef1Frames == null || imgRef2Frames == null) 
							{
								imgRef1.Frames = null;
								if (report != null) 
								{
									report.Append("Explicit frame references removed.\n");
								}
							}
							else 
							{
								imgRef1.AddFrames(imgRef2Frames);
								if (report != null) 
								{
									report.Append("Frame references combined.\n");
								}
							}
								
							// Nulling the later duplicate stops the outer loop from adding it or
							// matching it again.
							imgRefs[j] = null;
							theContentHasChanged  = true;
						}
					}
						
					list.Add(imgRef1);
				}
			}
				
			// A new collection is built only when something was combined; otherwise the object
			// passed in is returned as it is.
			if (theContentHasChanged) 
			{		
				imageReferences   = new DICOM.ImageReferences();
				int length        = list.Count;
				for (int i = 0; i < length; ++i) 
				{				
					imageReferences.Add(list[i]);
				}					
			}

			return(imageReferences);
		}
	}
}
