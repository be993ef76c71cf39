using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
    /// <summary>
    /// Utilities for multiframe.
    /// </summary>
    /// <remarks>
    /// This class is designed to cover a better handling of the frame/image/multiframe concept.
    /// To decide which type of image a DataObject holds use the following code:
    ///     <c>
    ///         bool isMultiframe = FrameUtilities.IsMultiFrameImage(image);
    ///         bool isFrame = FrameUtilities.IsFrame(image);
    ///     </c>
    /// Between images on one hand and multiframes and frames on the other hand the following
    /// conversion can be done:
    ///     FrameUtilities.ConvertImageToFrame(image, frameIndex);
    ///     FrameUtilities.ConvertFrameToImage(frame);
    ///     FrameUtilities.ConvertToPIIMMFImage(image);
    /// </remarks>
    public class FrameUtilities
    {
        private const uint ImagePixelBulkData = 0x7FE00010u;
        private const uint PrivatePixelBulkData = 0x2001107Du;
        private const uint FrameNumber = 0x2001107Cu;
        private const uint ImageHierarchicalDataObject = 0x10011011u;
        private const uint ImageSopInstanceUid = 0x00080018u;
        private const uint ImageSopClassUid = 0x00080016u;
        private const uint ImageSeriesInstanceUid = 0x0020000Eu;
        private const uint NumberOfFrames = 0x00280008u;

        private FrameUtilities()
        {
        }

        /// <summary>
        /// Copies raw informations from image to frame
        /// </summary>
        /// <param name="image"></param>
        /// <param name="frameNumber"></param>
        /// <returns></returns>
        public static IDataObject ConvertImageToFrame(IDataObject image, int frameNumber)
        {
            PIIMCodec codecFrame = new PIIMCodec();

            codecFrame.ObjectType = "Frame";
            codecFrame.FrameNumber = frameNumber;

            // The pixel data moves from the image's pixel attribute to the frame's private pixel
            // attribute, so the frame holds it under a different tag than an image does.
            DICOMCodecUtils.MoveDataAttribute(
                ImagePixelBulkData,
                image,
                PrivatePixelBulkData,
                codecFrame.DataObject,
                false);

            return codecFrame.DataObject;
        }

		/// <summary>
		/// Copies the given frame.
		/// </summary>
		/// <param name="originalFrame">The original frame to be copied.</param>
		/// <returns>A copylike but independend DataObject frame.</returns>
		public static IDataObject CopyFrame(IDataObject originalFrame)
		{
			PIIMCodec codecOriginalFrame = new PIIMCodec(originalFrame);
			PIIMCodec codecNewFrame = new PIIMCodec();

			codecNewFrame.ObjectType = codecOriginalFrame.ObjectType;
			codecNewFrame.FrameNumber = codecOriginalFrame.FrameNumber;

			byte[] originalPixelData = codecOriginalFrame.GetRawPixels(-1, PrivatePixelBulkData);

			IDataObject result;
			// Ok reflects the pixel read just above. On failure nothing is written and the call
			// throws.
			if (codecOriginalFrame.Ok)
			{
				codecNewFrame.SetRawPixels(originalPixelData, PrivatePixelBulkData);

				result = codecNewFrame.DataObject;
			}
			else
			{
				throw new InvalidOperationException("copy frame failed:" + new Msg(originalFrame));
			}
			return result;
		}

        /// <summary>
        /// Converts DataObject Type from Frame to image
        /// Checks if frame is a hierarchical frame.
        /// On success returns the corresponding image.
        /// On failure throws an exception.
        /// </summary>
        public static IDataObject ConvertFrameToImage(IDataObject frame)
        {
            if (!IsFrame(frame))
            {
                JLog.Error = "frame = " + new Msg(frame);
                throw new ArgumentException("Not a frame: " + Utils.Id(frame));
            }

            // A frame that is not hierarchical has no parent to supply the image template, so it
            // cannot be converted.
            if (!DICOMCodecUtils.IsHierarchical(frame))
                    throw new ArgumentException(
                        "frame does not implement IPMSHierarchicalDataObject.Cannot convert to image.");

            DICOMCodec imageCodec = new DICOMCodec(FindImage(frame));
            IDataObject newImage = imageCodec.ExtractImageTemplate();
            // Pixels are copied only when the template was extracted. If the frame's pixel read
            // fails, the conversion fails and throws below.
            if (imageCodec.Ok)
            {
                PIIMCodec codecFrame = new PIIMCodec(frame);
                byte[] pixels = codecFrame.GetRawPixels(-1, PrivatePixelBulkData);
                if (codecFrame.Ok)
                {
                    PIIMCodec codecImage = new PIIMCodec(newImage);
                    codecImage.SetRawPixels(pixels, ImagePixelBulkData);
                    // The instance number is derived from the hash of the next time stamp. It is
                    // only meant to differ between converted images and need not be sequential.
                    codecImage.InstanceNumber = TimeStamp.Next.GetHashCode();

                    codecImage.FrameNumber = codecFrame.FrameNumber;
                    // The new image's series UID is taken from the frame's UID, without the "#"
                    // that UID appends.
                    codecImage.SeriesInstanceUID = codecFrame.UID.TrimEnd('#');
                    return newImage;
                }
            }
		    JLog.Error = "image = " + new Msg(newImage) + "\nframe = " + new Msg(frame);
            throw new InvalidOperationException("Unable to convert frame to DICOM image. frame:" + Utils.Id(frame));
        }

        /// <summary>
        /// Converts the specified image to PIIM multiframe image.
        /// </summary>
        /// <param name="dicomImage">The image to be converted.</param>
        /// <returns>DataObject containing a PIIM dicom image</returns>
        public static IDataObject ConvertToPIIMMFImage(IDataObject dicomImage)
        {
            // just return if already piimmf
            if (DICOMCodecUtils.IsHierarchical(dicomImage))
                return dicomImage;

            PIIMCodec codec = new PIIMCodec(dicomImage);

            int numberOfFrames = codec.NumberOfFrames;
            // If the frame count cannot be read, the image is treated as one frame at index 0.
            if (!codec.Ok)
                numberOfFrames = 1; // no multiframe image. let's assume ordinary single frame image

            List<Array> framePixels = new List<Array>();
            for (int i = 0; i < numberOfFrames; i++ )
            {
                // Ok is reset before every read so that a failure on one frame does not carry over
                // and suppress or fail the reads of the following frames.
                codec.Ok = true; // suppress error messages when getting pixel data for each frame
                Array pixels = codec.GetPixels(i);
                // Frames whose pixels cannot be read are logged and skipped. The result then has
                // fewer frames than the source reported.
                if(pixels != null)
                    framePixels.Add(pixels);
                else
                    JLog.Error = "cannot read pixels for frameIndex:" + i;
            }

            IDataObject result = DICOMCodec.CreateDataObject("Image", PIIMCodec.DEFAULT_BROKER_CONTEXT);
            PIIMCodec piimCodec = new PIIMCodec(result);

            piimCodec.ShareFrom(dicomImage);
            // Pixels and frame count copied by ShareFrom are cleared first, so that AddFrame
            // starts from zero and the source frames are not kept twice.
            piimCodec.Pixels = null;
            piimCodec.NumberOfFrames = 0;

            foreach (Array frameArray in framePixels)
            {
                if (frameArray == null)
                    continue;

                piimCodec.AddFrame(frameArray);
            }
            return piimCodec.DataObject;
        }

        public static IDataObject ConvertToEMRImage(IDataObject image)
        {
            PIIMCodec piimCodec = new PIIMCodec(image);
            // Images that already carry the hierarchical attribute are returned unchanged, without
            // conversion.
            if (piimCodec.HasAttribute(ImageHierarchicalDataObject))
                return image;

            image = ConvertToPIIMMFImage(image);
            if(!DICOMCodecUtils.IsHierarchical(image))
                throw new ArgumentException("not a PIIM multiFrame");

            IDataObject result = DICOMCodec.CreateDataObject("EMRImage", PIIMCodec.DEFAULT_BROKER_CONTEXT);

            piimCodec = new PIIMCodec(result);

			piimCodec.ShareFrom(image);
			IList children = DICOMCodecUtils.GetChildren(image);
			// A null child list is treated as no children, so an empty array is stored.
			int count = children != null ? children.Count : 0;
			IDataObject[] images = new IDataObject[count];

			for (int i = 0; i < count; i++)
			{
				IDataObject child = (IDataObject)children[i];
				// Each child must be a hierarchical frame; otherwise ConvertFrameToImage throws
				// and the whole conversion fails.
				images[i] = ConvertFrameToImage(child);
			}
			piimCodec.SetObjectArray(ImageHierarchicalDataObject, images);
            return piimCodec.DataObject;
        }

        /// <summary>
        /// Creates one multi-frame picture (A.K.A., ImagerPixelData) from a list of images.
        /// Number of frames in that multi-frame will eequals to number of images in the list.
        /// The list can conatain one or multiple images.
        /// </summary>
        /// <param name="pictures">List of images.</param>
        /// <returns>one dicom doc that contains several frames</returns>
        public static IDataObject CreateDICOMMultiFrameImage(IList pictures)
        {
            int numberOfImages = pictures.Count;
            IDataObject image = null;
            byte[] imagePixelData = null;

            if (numberOfImages > 0)
            {
                // Only the first element decides the path. If it is not a frame, the whole list is
                // handled as separate images.
                if (!IsFrame((IDataObject)pictures[0]))
                {
                    return CreateDICOMMultiFrameImageFromImageSet(pictures);
                }

                for (int i = 0; i < numberOfImages; i++)
                {
                    IDataObject currentFrame = (IDataObject)pictures[i];

                    PIIMCodec piimCodec = new PIIMCodec(currentFrame);
                    int frameNumber = piimCodec.FrameNumber;
                    byte[] framePixels = piimCodec.GetRawPixels(-1, PrivatePixelBulkData);
                    if (!piimCodec.Ok)
                    {
                        throw new InvalidOperationException("cannot read bulk from frame:" + frameNumber);
                    }

                    if (imagePixelData == null)
                    {
                        // The buffer is sized once, from the first frame read: count * first frame
                        // length. For example, 4 frames of 512 bytes give 2048 bytes.
                        imagePixelData = (byte[])ArrayFactory.Create(typeof(byte), numberOfImages * framePixels.Length);

                        // The target image is the parent of the first frame, and every later frame
                        // is written into that same image. This relies on all frames in the list
                        // sharing one parent.
                        image = DICOMCodecUtils.AssureWriteAccess(FindImage(currentFrame));
                        DICOMCodecUtils.SetObjectType(image, "Image");
                    }
					// Frame numbers are treated as 1-based, so frame n lands at byte (n - 1) *
					// frameSize. For example, frame 3 of 512-byte frames starts at offset 1024.
					// The order of the list does not matter, but every frame must have the size of
					// the first one and a number from 1 to the list count. Otherwise Array.Copy
					// throws because the range falls outside the buffer.
					Array.Copy(framePixels, 0, imagePixelData, (frameNumber - 1) * framePixels.Length, framePixels.Length);

                }
                DICOMCodec dicomCodec = new DICOMCodec(image);
                dicomCodec.NumberOfFrames = numberOfImages;
                dicomCodec.SetRawPixels(imagePixelData, ImagePixelBulkData);
            }

            return image;
        }

        /// <summary>
        /// Creates a multiframe from images.
        /// </summary>
        /// <param name="images"></param>
        /// <returns></returns>
        private static IDataObject CreateDICOMMultiFrameImageFromImageSet(IList images)
        {
            int numberOfImages = images.Count;
            IDataObject image = null;
            byte[] imagePixelData = null;

            if (numberOfImages > 0)
            {
                int frameNumber = 1;
                for (int i = 0; i < numberOfImages; i++)
                {
                    IDataObject currentFrame = (IDataObject)images[i];

                    PIIMCodec piimCodec = new PIIMCodec(currentFrame);
                    byte[] framePixels = piimCodec.GetRawPixels(0, ImagePixelBulkData);
                    if (!piimCodec.Ok)
                    {
                        throw new InvalidOperationException("cannot read bulk from frame:" + frameNumber);
                    }

                    if (imagePixelData == null)
                    {
                        imagePixelData = (byte[])ArrayFactory.Create(typeof(byte), numberOfImages * framePixels.Length);

                        // The first image itself, after write access is assured, becomes the
                        // multi-frame result. Its own pixels are replaced by the combined buffer.
                        image = DICOMCodecUtils.AssureWriteAccess(currentFrame);
                        DICOMCodecUtils.SetObjectType(image, "Image");
                    }
					// Here the position comes from list order, not from a stored frame number. The
					// first image becomes frame 1, the second frame 2, and so on.
					Array.Copy(framePixels, 0, imagePixelData, (frameNumber - 1) * framePixels.Length, framePixels.Length);
                    frameNumber++;
                }
                DICOMCodec dicomCodec = new DICOMCodec(image);
                dicomCodec.NumberOfFrames = numberOfImages;
                dicomCodec.SetRawPixels(imagePixelData, ImagePixelBulkData);
            }

            return image;
        }

        /// <summary>
        /// Creates the hierarchical frame.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="image">The image.</param>
        /// <returns>The created hierarchical frame (frame is a child of image).</returns>
        public static IDataObject CreateHierarchicalFrame(IDataObject frame, IDataObject image)
        {
            // Both objects get write access before conversion, because the parent and child links
            // below modify both of them.
            image = DICOMCodecUtils.AssureWriteAccess(image);
            frame = DICOMCodecUtils.AssureWriteAccess(frame);

            PIIMCodec piimCodecImage = new PIIMCodec(image);
            piimCodecImage.ConvertToHierarchicalDataObject();
            image = piimCodecImage.DataObject;

            PIIMCodec piimCodecFrame = new PIIMCodec(frame);
            piimCodecFrame.ConvertToHierarchicalDataObject();
            frame = piimCodecFrame.DataObject;

            // The link is set in both directions: the frame gets its parent, and the image lists
            // the frame as a child.
            DICOMCodecUtils.SetParent(frame, image);
            DICOMCodecUtils.AddChild(frame, image);

            return frame;
        }

        /// <summary>
        /// get the image dataobject corresponding to the given frame
        /// </summary>
        /// 
        /// <param name="picture">
        ///	a frame.
        /// </param>
        /// 
        /// <returns>
        ///	the corresponding multi-frame explicit dataobject is returned;
        ///	the picture itself if it is no frame.
        /// </returns>
        public static IDataObject FindImage(IDataObject picture)
        {
            if (!IsFrame(picture))
                 return picture;

            if (DICOMCodecUtils.IsHierarchical(picture))
            {
                return DICOMCodecUtils.GetParent(picture);
            }

            // A frame that is not hierarchical has no reachable parent, so the result is null
            // rather than the frame itself.
            return null;
        }

        public static IDataObject FindSeries(IDataObject picture)
        {
            IDataObject image = FindImage(picture);

            // For a non-hierarchical frame, FindImage returns null, and this check then yields
            // null for the series as well.
            if (DICOMCodecUtils.IsHierarchical(image))
            {
                return DICOMCodecUtils.GetParent(image);
            }

            return null;
        }

        /// <summary>
        /// Gets the frame whose frame-number is the same as requested.
        /// </summary>
        /// <param name="multiFrameImage"></param>
        /// <param name="frameNr"></param>
        /// <returns></returns>
        public static IDataObject GetFrame(IDataObject multiFrameImage, int frameNr)
        {
            IList dataObjects = DICOMCodecUtils.GetChildren(multiFrameImage);

            if (dataObjects != null)
            {
                foreach (IDataObject child in dataObjects)
                {
                    // Only children carrying the frame number attribute are compared. The first
                    // child with a matching number is returned, and null is returned when none
                    // matches or there are no children.
                    if (child.HasAttribute(FrameNumber))
                    {
                        PIIMCodec piimCodec = new PIIMCodec(child);
                        if (piimCodec.FrameNumber == frameNr)
                        {
                            return child;
                        }
                    }

                }
            }
            return null;
        }

        /// <summary>
        /// Gets the SOP instance UID.
        /// </summary>
        /// <param name="picture">The picture.</param>
        /// <returns></returns>
        public static String GetSOPInstanceUID(IDataObject picture)
        {
            if (picture == null)
                return null;

            // Null input yields null. Otherwise the value is read directly from the given object,
            // frame or image alike.
            DICOMCodec codec = new DICOMCodec(picture);

            return codec.GetString(ImageSopInstanceUid);
        }
        /// <summary>
        /// Gets the series instance UID.
        /// </summary>
        /// <param name="picture">The picture.</param>
        /// <returns></returns>
        public static String GetSeriesInstanceUID(IDataObject picture)
        {
            if (picture == null)
                return null;

            DICOMCodec seriesCodec;
            IDataObject series;
            IDataObject image = FindImage(picture);

            // A series UID is only reachable through the image's parent, so an image that is not
            // hierarchical is rejected.
            if (DICOMCodecUtils.IsHierarchical(image))
            {
                series = DICOMCodecUtils.GetParent(image);
            }
            else
            {
                throw new ArgumentException("image does not implement " +
                    "IHierarchicalDataObject.");
            }

            seriesCodec = new DICOMCodec(series);

            return seriesCodec.GetString(ImageSeriesInstanceUid);
        }

        /// <summary>
        /// Gets the SOP class UID.
        /// </summary>
        /// <param name="picture">the picture.</param>
        /// <returns></returns>
        public static String GetSOPClassUID(IDataObject picture)
        {
            if (picture == null)
                return null;

            DICOMCodec codec = new DICOMCodec(picture);

            return codec.GetString(ImageSopClassUid);
        }
        /// <summary>
        /// Returns true if this dataobject is a modifyable single-frame 
        /// or multi-frame image, that is, a frame, false otherwise.
        /// </summary>
        /// <param name="dataObject"></param>
        /// <returns></returns>
        public static bool IsFrame(IDataObject dataObject)
        {
            if (dataObject == null)
                return false;

            // Only the object type counts here; the pixel content is not checked.
            return dataObject.IsKindOfType("Frame");
        }

        /// <summary>
        /// Returns true if this dataobject is a multiframe
        /// </summary>
        /// <param name="dataObject"></param>
        /// <returns></returns>
        public static bool IsMultiFrameImage(IDataObject dataObject)
        {
            if (dataObject == null)
                return false;

            // Any object with the number of frames attribute counts as multi-frame, whatever its
            // frame count.
            return dataObject.HasAttribute(NumberOfFrames);
        }
    }

}
