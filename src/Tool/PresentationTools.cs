/*
 * Edits presentation-state data objects through codec wrappers built fresh on each call. The
 * displayed area is reset, widened to a cell's visible image, or resynchronised with a scene's
 * result grid. The first gray-level VOI item is created as a unity window, flagged as dynamic
 * linear, or turned into contrast and brightness values taken from the cell's contrast stretch.
 * Viewer-based overloads first resolve the presentation state and picture for a cell and pin, then
 * call the data-object overloads. The contrast-picture helpers pick the first image not listed as
 * a mask, and problems are reported by assigning a message to JLog.Error rather than by throwing.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;

using Zentevik.EvvaVex.Private.Base;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Interfaces;
using Zentevik.EvvaVex.Private.Interfaces.Viewing;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.DataSelection;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Display;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using static Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.IPDC;

#endregion Using Directives

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool
{
    /// <summary>
    /// Holds no fields; every member is static and acts only on the objects passed to it.
    /// </summary>
    public static class PresentationTools
    {
        /// <summary>
        /// Set the displayed area of a presentation state to its default values.
        /// The displayed area is derived from the image's imager pixel spacing, if available
        /// </summary>
        /// <param name="presState">PresentationState</param>
        /// <param name="picture">Image, (may be null if there is a scene)</param>
        public static void ResetDisplayedArea(IDataObject presState, IDataObject picture)
        {
            // A scene takes precedence: when the presentation state has one, the scene's result
            // grid is used and the picture is ignored even if it is non-null; without a scene the
            // grid comes from the picture's geometry.
            PresentationCodec codec = new PresentationCodec(presState);
            IGrid grid = null;
            if (codec.HasScene())
            {
                grid = new SceneCodec(presState).SceneResultGrid;
            }
            else if (picture != null)
            {
                grid = new DICOMCodec(picture).Geometry.Grid;
            }
            if (grid != null)
            {
                DisplayedArea[] displayedAreas = codec.DisplayedAreas;
                // Spacing already stored in the first displayed area is copied into the grid
                // before the default is built, so a reset restores the corners but keeps that
                // spacing. The test passes if either value is a number, and then both are copied:
                // PixelWidth 0.2 with a NaN ratio sets CellWidth 0.2 and CellSizeRatio NaN on the
                // grid.
                if (!Utils.IsNullOrEmpty<DisplayedArea[]>(displayedAreas))
                {
                    DisplayedArea area = displayedAreas[0];
                    if (!float.IsNaN(area.PixelWidth) || !float.IsNaN(area.PixelSizeRatio))
                    {
                        grid.CellWidth = area.PixelWidth;
                        grid.CellSizeRatio = area.PixelSizeRatio;
                    }
                }
                // The whole sequence is replaced by one item; any further displayed areas are
                // dropped.
                DisplayedArea displayedArea = GetDisplayedArea(grid);
                codec.DisplayedAreas = new DisplayedArea[] { displayedArea };
            }
            else
            {
                // Nothing is written when no grid could be obtained, for example with neither a
                // scene nor a picture.
                JLog.Error = "Cannot create default DisplayedArea";
            }
        }
        /// <summary>
        /// to allow Pan on part of partial images, extend the size of the displayed area
        /// handled in pixels not cells, so one pixel needed for incomplete cell
        /// </summary>
        /// <param name="viewer"></param>
        /// <param name="cell"></param>
        public static void ExtendDisplayedAeaToCell(IViewerInteraction viewer, int cell)
        {
            if (viewer == null)
            {
                return;
            }
            // Only the bottom presentation state of the cell is widened; nothing happens without a
            // viewer or such a state.
            IDataObject ps = CellTools.GetBottomPresentationState(viewer, cell);
            if (ps == null)
            {
                return;
            }
            RectangleF imageRectF = GeometryTools.GetVisibleImageRect(viewer, cell, null);
            // The visible image rectangle becomes integer pixel corners: the top-left is shifted
            // by 1.5 and rounded up, the bottom-right end by 0.5 and rounded down. For X = -3.2, Y
            // = 10, Width = 100, Height = 50 this gives (-1, 12) and (97, 60).
            Point topLeft = new Point((int) Math.Ceiling(imageRectF.X + 1.5f), (int) Math.Ceiling(imageRectF.Y + 1.5f));
            Point bottomRight = new Point((int) Math.Floor(imageRectF.X + imageRectF.Width + 0.5f), (int) Math.Floor(imageRectF.Y + imageRectF.Height + 0.5f));
            PIIMCodec presentationCodec = new PIIMCodec(ps);
            DisplayedArea[] dispAreas = presentationCodec.DisplayedAreas;
            if (!Utils.IsNullOrEmpty<DisplayedArea[]>(dispAreas))
            {
                // The corners are merged with the stored ones, taking the smaller top-left and the
                // larger bottom-right, so the area only grows and never shrinks below what was
                // already set. Only the first displayed area is considered.
                topLeft.X = Math.Min(topLeft.X, dispAreas[0].TopLeftHandCorner.X);
                topLeft.Y = Math.Min(topLeft.Y, dispAreas[0].TopLeftHandCorner.Y);
                bottomRight.X = Math.Max(bottomRight.X, dispAreas[0].BottomRightHandCorner.X);
                bottomRight.Y = Math.Max(bottomRight.Y, dispAreas[0].BottomRightHandCorner.Y);
                // The array is written back only when a corner actually moved, so repeated calls
                // on an unchanged view cause no write.
                if ((dispAreas[0].TopLeftHandCorner != topLeft) || (dispAreas[0].BottomRightHandCorner != bottomRight))
                {
                    dispAreas[0].TopLeftHandCorner = topLeft;
                    dispAreas[0].BottomRightHandCorner = bottomRight;
                    // The first item is changed in place, and the same array, with any further
                    // items untouched, is then assigned back through the codec property.
                    presentationCodec.DisplayedAreas = dispAreas;
                }
            }
        }
        /// <summary>
        /// Builds a 1-based area spanning the full grid with the grid's cell spacing: a 512 by 256
        /// grid gives corners (1, 1) and (512, 256).
        /// </summary>
        private static DisplayedArea GetDisplayedArea(IGrid grid)
        {
            return new DisplayedArea()
            {
                TopLeftHandCorner = new Point(1, 1),
                BottomRightHandCorner = new Point(grid.Size.Width, grid.Size.Height),
                PixelWidth = grid.CellWidth,
                PixelSizeRatio = grid.CellSizeRatio,
            };
        }
        /// <summary>
        /// Unlike ResetDisplayedArea, this has no picture fallback and keeps no spacing from the
        /// existing area: it acts only on a presentation state with a scene, and the grid's own
        /// cell width and ratio are used.
        /// </summary>
        public static void UpdateSceneDisplayedArea(IDataObject presState)
        {
            PresentationCodec codec = new PresentationCodec(presState);
            IGrid grid = null;
            if (codec.HasScene())
            {
                grid = new SceneCodec(presState).SceneResultGrid;
            }
            if (grid != null)
            {
                DisplayedArea displayedAreaGrid = GetDisplayedArea(grid);
                DisplayedArea displayedAreaPS = null;
                if (codec.DisplayedAreas != null && codec.DisplayedAreas.Length > 0)
                {
                    displayedAreaPS = codec.DisplayedAreas[0];
                }
                // A missing first displayed area counts as unequal, so the grid-derived area is
                // then written; when the two already match, nothing is written.
                if (!EqualDisplayedAreaSize(displayedAreaGrid, displayedAreaPS))
                {
                    codec.DisplayedAreas = new DisplayedArea[] { displayedAreaGrid };
                }
            }
            else
            {
                JLog.Error = "Cannot synch scene view plane geometry with displayed area";
            }
        }
        /// <summary>
        /// Returns false whenever either side is null, even when both are; otherwise both corners
        /// must be equal and both float values must pass Compare.Equals.
        /// </summary>
        private static bool EqualDisplayedAreaSize(DisplayedArea a, DisplayedArea b)
        {
            bool result = false;
            if (a != null && b != null)
            {
                result = (a.BottomRightHandCorner == b.BottomRightHandCorner) &&
                  (a.TopLeftHandCorner == b.TopLeftHandCorner) &&
                  Compare.Equals(a.PixelWidth, b.PixelWidth) &&
                  Compare.Equals(a.PixelSizeRatio, b.PixelSizeRatio);
            }
            return result;
        }

        #region VOI / Graylevel transforms
        /// <summary>
        /// False when the presentation state is null or has no VOI item; otherwise the dynamic flag
        /// of the first VOI item.
        /// </summary>
        public static bool HasDynamicLinearVoi(IDataObject ps)
        {
            IDataObject voiTrafo = GetVoiTrafo(ps);
            if (voiTrafo != null)
            {
                return new PIIMCodec(voiTrafo).DynamicLinearVoi;
            }
            return false;
        }
        /// <summary>
        /// if images is not null, it can be used to create unity Voi
        /// </summary>
        /// <param name="viewer"></param>
        /// <param name="cell"></param>
        /// <param name="pin"></param>
        public static void ApplyDynamicLinearVoi(IViewerInteraction viewer, int cell, string pin)
        {
            // Resolves the presentation state and picture for the given cell and pin; with a null
            // viewer nothing happens.
            if (viewer != null)
            {
                IDataObject ps = CellTools.GetPresentationState(viewer, cell, pin);
                IDataObject picture = CellTools.GetPicture(viewer, cell, pin);
                ApplyDynamicLinearVoi(ps, picture);
            }
        }
        public static void ApplyDynamicLinearVoi(IDataObject ps, IDataObject picture)
        {
            if (ps != null)
            {
                PIIMCodec psCodec = new PIIMCodec(ps);
                // EndUpdate sits in the finally block so that every BeginUpdate is paired with it,
                // even if a step below throws.
                psCodec.BeginUpdate();
                try
                {
                    IDataObject voiTrafo = GetVoiTrafo(ps);
                    // limit Voi definition to LinearVoi
                    if (voiTrafo != null)
                    {
                        PIIMCodec voiCodec = new PIIMCodec(voiTrafo);
                        // A VOI item carrying this attribute is treated as not linear and dropped
                        // here. When a picture is supplied, the unity VOI created below replaces
                        // it; otherwise no item gets the dynamic flag.
                        if (voiCodec.HasAttribute(0x00283010u))
                        {
                            voiTrafo = null;
                        }
                    }
                    // if no linearVoi -> create as default
                    if (voiTrafo == null)
                    {
                        if (picture == null)
                        {
                            // Only logged; the method returns normally and no VOI item is flagged.
                            JLog.Error = "picture needed to create a Voi";
                        }
                        else
                        {
                            // CreateUnityVoi replaces the whole VOI list, so the first item is
                            // read again to obtain the new object before flagging it.
                            CreateUnityVoi(ps, picture);
                            voiTrafo = GetVoiTrafo(ps);
                        }
                    }
                    // set dynamic 
                    if (voiTrafo != null)
                    {
                        PIIMCodec voiCodec = new PIIMCodec(voiTrafo);
                        voiCodec.DynamicLinearVoi = true;
                    }
                }
                finally
                {
                    psCodec.EndUpdate();
                }
            }
        }
        /// <summary>
        /// Uses the cell's own presentation state both as the source of the flag and as the target
        /// for the contrast and brightness values.
        /// </summary>
        public static void ConsolidateDynamicLinearVoi(IViewerInteraction viewer, int cell, string pin)
        {
            if (viewer != null)
            {
                IDataObject privatePs = CellTools.GetPresentationState(viewer, cell, pin);
                ConsolidateDynamicLinearVoi(viewer, cell, pin, privatePs);
            }
        }
        public static void ConsolidateDynamicLinearVoi(IViewerInteraction viewer, int cell, string pin, IDataObject privatePs)
        {
            if ((viewer != null) && (privatePs != null))
            {
                IViewArea viewArea = viewer.GetCell(cell) as IViewArea;
                if (viewArea != null)
                {
                    // The dynamic flag is read from the presentation state resolved for the cell
                    // and pin, while the values are written into privatePs, which the caller may
                    // pass as a different object.
                    IDataObject ps = CellTools.GetPresentationState(viewer, cell, pin);
                    IDataObject voiTrafo = GetVoiTrafo(ps);
                    if (voiTrafo != null)
                    {
                        PIIMCodec voiCodec = new PIIMCodec(voiTrafo);
                        // Nothing happens unless the first VOI item carries the dynamic flag, as
                        // set by ApplyDynamicLinearVoi.
                        if (voiCodec.DynamicLinearVoi)
                        {
                            // Null when the cell's view area does not implement IContrastStretch;
                            // otherwise the first value is passed as contrast and the second as
                            // brightness.
                            float[] ctValues = GetContrastStretchValues(viewArea, pin);
                            if (ctValues != null)
                            {
                                IDataObject picture = CellTools.GetPicture(viewer, cell, pin);
                                ApplyContrastBrightness(privatePs, picture, ctValues[0], ctValues[1]);
                            }
                        }
                    }
                }
            }
        }
        public static void ApplyContrastStretch(IViewerInteraction viewer, int cell, string pin, bool ignoreModality)
        {
            // The work is left to the cell itself; a cell that does not implement IContrastStretch
            // only causes a log entry.
            IContrastStretch contrastStretch = viewer.GetCell(cell) as IContrastStretch;
            if (contrastStretch != null)
            {
                contrastStretch.ApplyContrastStretch(pin, ignoreModality);
            }
            else
            {
                JLog.Error = "This cell is not capable of applying ContrastStretch";
            }
        }
        public static void ApplyContrastBrightness(IDataObject presState, IDataObject image, float contrast, float brightness)
        {
            if ((presState != null) && (image != null))
            {
                // Bits stored and pixel signedness are read from the image, and modality
                // transforms are not ignored; with a null state or image nothing happens.
                PIIMCodec imageCodec = new PIIMCodec(image);
                DICOMLutModel.ApplyContrastBrightness(presState, imageCodec.BitsStored, imageCodec.SignedPixels, contrast, brightness, false );
             }
        }
        public static void ApplyContrastBrightness(IDataObject presState, int imageBitsStored, bool signedPixels , float contrast, float brightness , bool ignoreModTrafos )
        {
                // Forwards all values unchanged, so a caller can supply bit depth and signedness
                // without an image object and choose whether modality transforms are ignored.
                DICOMLutModel.ApplyContrastBrightness(presState, imageBitsStored, signedPixels, contrast, brightness, ignoreModTrafos);
        }
       
        /// <summary>
        /// desired Window Ctr + Width attributes can be absent -> (re-)initialize
        /// </summary>
        /// <param name="presState"></param>
        /// <param name="picture"></param>
        public static void AssureValidVoi(IDataObject presState, IDataObject picture)
        {
            PIIMCodec presentationCodec = new PIIMCodec(presState);
            VOIGLTrafo[] voiTrafos = presentationCodec.VOIGLTrafos;
            // Only a null or empty VOI list triggers creation; existing items are kept as they
            // are.
            if (Utils.IsNullOrEmpty<VOIGLTrafo[]>(voiTrafos))
            {
                CreateUnityVoi(presState, picture);
            }
        }
        public static void CreateUnityVoi(IDataObject presState, IDataObject picture)
        {
            if ((presState != null) && (picture != null))
            {
                PIIMCodec presentationCodec = new PIIMCodec(presState);
                ModalityGLTrafo[] modLutGrayTrafos = presentationCodec.ModalityGLTrafos;
                ModalityGLTrafo modLutGrayTrafo = null;
                // Only the first modality transform is used.
                if (!Utils.IsNullOrEmpty<ModalityGLTrafo[]>(modLutGrayTrafos))
                {
                    modLutGrayTrafo = modLutGrayTrafos[0];
                }
                PIIMCodec imageCodec = new PIIMCodec(picture);
                bool signedPixels = imageCodec.SignedPixels;
                float modIntercept = 0;
                float modSlope = 1;
                if (modLutGrayTrafo != null)
                {
                    // Rescale slope and intercept apply only when the modality transform has no
                    // LUT; with a LUT they stay at 0 and 1, and the pixels are treated as
                    // unsigned.
                    if (modLutGrayTrafo.Luts == null)
                    {
                        modIntercept = (float)modLutGrayTrafo.RescaleIntercept;
                        modSlope = (float)modLutGrayTrafo.RescaleSlope;
                    }
                    else
                    {
                        signedPixels = false;
                    }
                }
                int bitsStored = imageCodec.BitsStored;
                // The window covers the whole stored pixel range, mapped through the modality
                // rescale. For 12 unsigned bits, slope 2 and intercept -1024: maxPixel 4095, width
                // 4096 × 2 = 8192, center 2047.5 × 2 - 1024 = 3071. For 16 signed bits, slope 1
                // and intercept -1024: offset 32768, width 65536, center (32767.5 - 32768) - 1024
                // = -1024.5.
                int maxPixel = (1 << bitsStored) - 1;
                double signedOffset = 0;
                if (signedPixels)
                {
                    signedOffset = (1 << (bitsStored - 1));
                }
                VOIGLTrafo voiTrafo = new VOIGLTrafo();
                // Math.Abs keeps the width positive when the slope is negative, while the center
                // keeps the slope's sign.
                voiTrafo.WindowWidth = new double[] { (maxPixel + 1) * Math.Abs(modSlope) };
                voiTrafo.WindowCenter = new double[] { (maxPixel / 2.0f - signedOffset) * modSlope + modIntercept };
                // Any existing VOI items are replaced by this single one.
                presentationCodec.VOIGLTrafos = new VOIGLTrafo[] { voiTrafo };
            }
        }
        /// <summary>
        /// the VOI transformation is taken from the first item of the Display- GrayscaleTransformation Sequence
        /// </summary>
        /// <param name="ps"></param>
        /// <returns></returns>
        public static IDataObject GetVoiTrafo(IDataObject ps)
        {
            // Stays null when the state is null or the sequence is absent or empty.
            IDataObject voiTrafo = null;
            if (ps != null)
            {
                PIIMCodec psCodec = new PIIMCodec(ps);
                IDataObject[] seq = psCodec.GetObjectArray(0x00283110u);
                if ((seq != null) && (seq.Length > 0))
                {
                    voiTrafo = seq[0];
                }
            }
            return voiTrafo;
        }
        private static float[] GetContrastStretchValues(IViewArea viewArea, string pin)
        {
            IContrastStretch ctrlContrastStretch = viewArea as IContrastStretch;
            if (ctrlContrastStretch == null)
            {
                // a voiLutViewArea
                return null;
            }
            // Otherwise the cell's own values for the pin are returned as they come.
            return ctrlContrastStretch.GetContrastStretchValues(pin);
        }

        /// <summary>
        /// mask out part of the contrast stretch calculation
        /// </summary>
        /// <param name="viewArea"></param>
        /// <returns></returns>
        public static IImageModel GetContrastPicture(IViewArea viewArea)
        {
            // Returns the first image of the list whose UID is not among the mask UIDs. The base
            // image is returned when there is no presentation, the image is not a list, the mixing
            // is empty or it names no masks; null is returned when there is no base image.
            IPresentationModel presentation = viewArea.GetPresentationModel(null);
            IImageModel baseImage = viewArea.GetImageModel(null);
            if (baseImage == null)
            {
                return null;
            }
            IImageListModel imageList = baseImage as IImageListModel;
            if (presentation == null || imageList == null)
            {
                return baseImage;
            }
            IMixingModel mixingModel = presentation.Mixing;
            if (mixingModel.IsEmpty)
            {
                return baseImage;
            }
            string[] masks = mixingModel.MaskUids;
            
            if (Utils.IsNullOrEmpty(masks))
            {
                return baseImage;
            }
            // The list order decides: with images A, B and C and masks [A], B is returned even
            // though C is not a mask either.
            foreach (IImageModel contrastImage in imageList)
            {
                bool found = false;
                foreach (string uid in masks)
                {
                    if (uid == contrastImage.UID)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    return contrastImage;
                }
            }
            // Reached when every image in the list is a mask.
            return null;
        }
        public static IDataObject GetContrastPicture(IDataObject ps, IDataViewExt dataView)
        {
            IDataObject[] refImages = GetReferencedImages(ps, dataView);
            if (Utils.IsNullOrEmpty(refImages))
            {
                return null;
            }
            // A single referenced image is returned without checking whether it is a mask.
            if (refImages.Length == 1)
            {
                return refImages[0];
            }
            PIIMCodec presCodec = new PIIMCodec(ps);
            Mixing[] mixings = presCodec.Mixings;
            // Without a mixing no image is a mask, so the first one is returned.
            if (Utils.IsNullOrEmpty(mixings))
            {
                return refImages[0];
            }
            // More than one mixing is only logged; the first one is used regardless.
            if (mixings.Length > 1)
            {
                JLog.Error = "Only one mixing aspect expected";
            }
            // Only the masks of the first mixing are checked; a mixing without masks yields the
            // first image.
            ImageReferences maskRefs = mixings[0].Masks;
            if (maskRefs == null)
            {
                return refImages[0];
            }
            // Each picture is turned into an image reference and looked up in the mask references;
            // the first one not referenced is returned, and null if all are masks.
            foreach (IDataObject picture in refImages)
            {
                PIIMCodec pictureCodec = new PIIMCodec(picture);
                ImageReference reference = pictureCodec.CreateImageReference();
                if (!maskRefs.References(reference))
                {
                    return picture;
                }
            }
            return null;
        }
        public static IDataObject[] GetReferencedImages(IDataObject ps, IDataViewExt dataView)
        {
            // Images are collected in reference order and, within a reference, in frame order.
            // Missing ones are logged and skipped, so the result may hold fewer entries than
            // requested, and it is empty, never null, when there are none.
            List<IDataObject> pictures = new List<IDataObject>();
            PresentationCodec presCodec = new PresentationCodec(ps);
            ImageReference[] refs = presCodec.GetAllImageReferences();
            if (refs != null)
            {
                foreach (ImageReference r in refs)
                {
                    int[] frames = r.Frames;
                    if (!Utils.IsNullOrEmpty(frames))
                    {
                        // Each listed frame number is requested separately.
                        foreach (int frame in frames) 
                        {
                            IDataObject img = dataView.GetData<IDataObject>(r.SOPInstanceUID, frame);
                            if (img != null) 
                            {
                                pictures.Add(img);
                            }
                            else 
                            {
                                JLog.Error = String.Format("frame {0} absent in dataview", frame);
                            }
                        }
                    }
                    else
                    {
                        // only 1 frame (or all frames)
                        IDataObject img = dataView.GetData<IDataObject>(r.SOPInstanceUID, 0);
                        // For a reference without frame numbers, only frame 0 is requested.
                        if (img != null)
                        {
                            pictures.Add(img);
                        }
                        else
                        {
                            JLog.Error = String.Format("image {0} absent in dataview", r.SOPInstanceUID);
                        }
                    }
                }
            }
            return pictures.ToArray();
        }

        #endregion VOI / Graylevel transforms
    }//class PresentationTools
}//namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool
