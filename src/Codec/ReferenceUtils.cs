using System;
using System.Drawing;
using static Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Public.Applications.ServiceToolkit;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Interfaces.Services;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
    /// <summary>
    /// Used to provide utility in managing DICOM references.
    /// </summary>
	public static class ReferenceUtils
	{
		/// <summary>
		/// Removes an obsolete image reference from a series references instance creating a new series references.
		/// </summary>
		/// <param name="seriesReferences"> Given series references that are to be checked if they contain a reference to an obsolete image. </param>
		/// <param name="obsoleteReference"> Image reference to check for. </param>
		/// <returns> Returns a new series references instance not containing obsolete image reference. 
		/// Returns the given series references if either parameter is null.
		/// Null in case of not containing any reference. </returns>
		public static SeriesReferences ExcludeImageReference(SeriesReferences seriesReferences, ImageReference obsoleteReference)
		{
		    if (seriesReferences == null || obsoleteReference == null)
		    {
		        return seriesReferences;
		    }

		    SeriesReference[] actualReferences = seriesReferences.AsArray;

		    // An empty input yields null, the same as when every reference was removed, so callers
		    // cannot tell the two apart.
		    if (actualReferences == null || actualReferences.Length == 0)
		    {
		        return null;
		    }

		    for (int actualReferenceIndex = 0; actualReferenceIndex < actualReferences.Length; actualReferenceIndex++)
		    {
		        SeriesReference actualReference = actualReferences[actualReferenceIndex];

		        // A null result means the series lost all its images, so the series itself is
		        // dropped.
		        actualReference = RemoveImageReference(actualReference, obsoleteReference);
		        if (actualReference == null)
		        {
		            // RemoveElement returns a new shorter array, so the index steps back to visit
		            // the element that moved into this slot.
		            actualReferences = (SeriesReference[])ArrayFactory.RemoveElement(actualReferences, actualReferenceIndex);

		            // to accord with for loop.
		            actualReferenceIndex--;
		        }
		        else
		        {
		            actualReferences[actualReferenceIndex] = actualReference;
		        }
		    }

		    if (actualReferences == null || actualReferences.Length == 0)
		    {
		        return null;
		    }

		    {
		        // A new container is built so the caller's SeriesReferences object is not itself
		        // changed; the SeriesReference elements it holds may still be shared.
		        seriesReferences = new SeriesReferences();

		        for (int referenceIndex = 0; referenceIndex < actualReferences.Length; referenceIndex++)
		        {
		            seriesReferences.Add(actualReferences[referenceIndex]);
		        }
		    }

		    return seriesReferences;
		}

		/// <summary>
		/// Removes an obsolete image reference from a series reference instance creating a new series reference.
		/// </summary>
		/// <param name="seriesReference"> Given series reference that is to be checked if they contain a reference to an obsolete image. </param>
		/// <param name="obsoleteReference"> Image reference to check for. </param>
		/// <returns> Returns a new series reference not containing obsolete image reference. 
		/// Returns the given series reference if either parameter is null.
		/// Null in case of not containing any reference. </returns>
		public static SeriesReference RemoveImageReference(SeriesReference seriesReference, ImageReference obsoleteReference)
		{
		    if (seriesReference == null || obsoleteReference == null)
		    {
		        return seriesReference;
		    }

		    ImageReferences actualReferences = seriesReference.ImageReferences;

		    // A series with no image references counts as empty and is removed by the caller.
		    if (actualReferences == null)
		    {
		        return null;
		    }

		    actualReferences = ExcludeImageReference(actualReferences, obsoleteReference);
		    if (actualReferences == null)
		    {
		        return null;
		    }
		    {
		        // Only the series UID is carried over into the new instance; no other property of
		        // the old series reference is copied.
		        seriesReference = new SeriesReference(seriesReference.SeriesInstanceUID);
		        seriesReference.ImageReferences = actualReferences;
		    }
		    return seriesReference;
		}

		/// <summary>
		/// Removes an obsolete image reference from an image references instance and creates a new image references instance.
		/// </summary>
		/// <param name="imageReferences"> Given image references that are to be checked if they contain a reference to an obsolete image. </param>
		/// <param name="obsoleteReference"> Image reference to check for. </param>
		/// <returns> Returns a new image references instance not containing obsolete image reference. 
		/// Returns the given image references if either parameter is null.
		/// Null in case of not containing any reference. </returns>
		public static ImageReferences ExcludeImageReference(ImageReferences imageReferences, ImageReference obsoleteReference)
		{
			if (imageReferences == null || obsoleteReference == null)
			{
				return imageReferences;
			}
			
			ImageReference[] actualImages = imageReferences.AsArray;
			if (actualImages == null || actualImages.Length == 0)
			{
				return null;
			}

			// Null Frames means the reference covers the whole image; otherwise it lists the
			// single frames it covers.
			int[] obsoleteFrames = obsoleteReference.Frames;

			for (int actualImageIndex = 0; actualImageIndex < actualImages.Length; actualImageIndex++) 
			{
				ImageReference actualImage = actualImages[actualImageIndex];
				int[] actualFrames = actualImage.Frames; 

				if (obsoleteFrames == null && actualFrames == null)
				{
					if (actualImage.Equals(obsoleteReference))
					{
						actualImages = (ImageReference[])ArrayFactory.RemoveElement(actualImages, actualImageIndex);

                        // to accord with for loop.
                        actualImageIndex--;
					}
				}
				else if (obsoleteFrames == null && actualFrames != null)
				{
					// The whole-image obsolete reference is the caller of References here, so it
					// covers every frame-specific reference to the same image.
					if (obsoleteReference.References(actualImage))
					{
						actualImages = (ImageReference[])ArrayFactory.RemoveElement(actualImages, actualImageIndex);

                        // to accord with for loop.
                        actualImageIndex--;
					}
				}
				else if (obsoleteFrames != null && actualFrames == null)
				{
				}
				else 
				{
					// Here the actual image is the caller of References, the reverse of the
					// frameless case above; this order is kept when both sides list frames.
					if (actualImage.References(obsoleteReference))
					{
						// Clearing Frames first lets AddFrame rebuild the list from only the
						// surviving frames. actualFrames still holds the old array, so the loop
						// below reads the original frames. The image itself is changed in place,
						// so the caller's ImageReferences sees the reduced frame list too.
						actualImage.Frames = null;
						
						// remove referenced frames.
						int obsoleteFrameCount = obsoleteFrames.Length;
						int actualFrameCount = actualFrames.Length; 
						for (int actualFrameIndex = 0; actualFrameIndex < actualFrameCount; actualFrameIndex++)
						{								
							bool exists = false;
							for (int obsoleteFrameIndex = 0; obsoleteFrameIndex < obsoleteFrameCount; obsoleteFrameIndex++) 
							{
								if (obsoleteFrames[obsoleteFrameIndex] == actualFrames[actualFrameIndex])
								{
									exists = true;
									break;
								}
							}
							if (!exists)
							{
								actualImage.AddFrame(actualFrames[actualFrameIndex]);
							}
						}

						// No frame survived, for example frames {1,2} minus obsolete {1,2,3}, so
						// the image is dropped. Frames {1,2,3} minus {2} leaves {1,3} and the
						// image stays.
						if (actualImage.Frames == null)
						{
							actualImages = (ImageReference[])ArrayFactory.RemoveElement(actualImages, actualImageIndex);

                            // to accord with for loop.
                            actualImageIndex--;
						}
					}
				}
			}

			if (actualImages == null || actualImages.Length == 0)
			{
				return null;
			}

			{
				imageReferences = new ImageReferences();

				for (int actualImageIndex = 0; actualImageIndex < actualImages.Length; actualImageIndex++) 
				{
					imageReferences.Add(actualImages[actualImageIndex]);
				}
			}
			return imageReferences;
		}

		/// <summary>
		/// Gets the image reference with the properties matching to given properties.
		/// </summary>
		/// <param name="imageReferences"> Image references under consideration. </param>
		/// <param name="imageElement"> Image element for the image to be found. Used only for comparison. </param>
		/// <returns> The first image reference matching the given details. </returns>
		public static ImageReference FindMatchingImageReference(ImageReferences imageReferences, ImageReference imageElement)
		{
		    if (imageReferences != null)
		    {
		        ImageReference[] actualImages = imageReferences.AsArray;

		        // A null imageElement gives null rather than an exception.
		        if (actualImages != null && imageElement != null)
		        {
		            for (int actualImageIndex = 0; actualImageIndex < actualImages.Length; actualImageIndex++)
		            {
		                ImageReference actualImage = actualImages[actualImageIndex];

		                if (actualImage.References(imageElement))
		                {
		                    return actualImage;
		                }
		            }
		        }
		    }
		    return null;
		}

		/// <summary>
		/// Tells whether the aspect references cover every image and frame of the series. A null
		/// aspect set means it applies to everything and returns true. A null series throws; an
		/// empty series throws as well.
		/// </summary>
		public static bool AppliesToAllSeriesImages(ImageReferences aspectImageReferences, SeriesReferences seriesReferences)
		{
		    if (aspectImageReferences == null)
		    {
		        return true;
		    }

		    if (seriesReferences == null)
		    {
		        throw new ArgumentException("seriesReferences == null");
		    }

			// The series' images are flattened, so images from every series in seriesReferences
			// are checked together.
			ImageReferences imageReferences = seriesReferences.ImageReferences;
			ImageReference[] actualImages = imageReferences.AsArray;

		    if (actualImages == null || actualImages.Length == 0)
		    {
		        throw new ArgumentException("seriesReferences is empty");
		    }
			for (int imageIndex = 0; imageIndex < actualImages.Length; imageIndex++) 
			{
				ImageReference actualImage = actualImages[imageIndex];
				int[] frames = actualImage.Frames;

				// A whole image is covered only when no aspect reference to the same SOP instance
				// narrows it to certain frames, and the aspect set references the image.
				if (frames == null)
				{
					ImageReference[] aspectImages = aspectImageReferences.AsArray;
					if (aspectImages != null)
					{
						for (int aspectIndex = 0; aspectIndex < aspectImages.Length; aspectIndex++) 
						{
							bool isSameImage = IsReferenceToSameImage(actualImage, aspectImages[aspectIndex]);
						
							if (isSameImage && (aspectImages[aspectIndex].Frames != null))
							{
								return false;
							}
						}
					}

					if (!aspectImageReferences.References(actualImage))
					{
						return false;
					}
				}
				else
				{
					int frameCount = frames.Length;
					for (int frameIndex = 0; frameIndex < frameCount; frameIndex++) 
					{
						// Each frame is checked alone as a single-frame reference, so a
						// multi-frame image is covered only when every one of its frames is
						// covered.
						ImageReference actualConceptualImage = new ImageReference(actualImage.SOPInstanceUID, actualImage.SOPClassUID, new int[] {frames[frameIndex]});
						if (!aspectImageReferences.References(actualConceptualImage))
						{
							return false;
						}
					}
				}
			}

			return (true);
		}

		/// <summary>
		/// The result always holds exactly one series with one image; no argument is checked for
		/// null here.
		/// </summary>
		public static SeriesReferences CreateSeriesReferencesFor(ImageReference imageReference, string imageSeriesUID)
		{
			ImageReferences imageReferences = new ImageReferences();
			imageReferences.Add(imageReference);

			SeriesReference seriesReference = new SeriesReference(imageSeriesUID);

			seriesReference.ImageReferences = imageReferences;

			SeriesReferences seriesReferences = new SeriesReferences();

			seriesReferences.Add(seriesReference);

			return (seriesReferences);
		}

		private static bool IsReferenceToSameImage(ImageReference imageReference1, ImageReference imageReference2)
		{
			string sopInstanceUID1 = imageReference1.SOPInstanceUID;
			string sopInstanceUID2 = imageReference2.SOPInstanceUID;  
		    
			// SOP instance UIDs are compared without regard to case; frames are ignored.
			if (Compare.EqualsIgnoreCase(sopInstanceUID1, sopInstanceUID2))
			{
				return (true);
			}		
			return (false);
		}
        
	}

}
