/*
 * Reads, reshapes and decodes presentation-state data objects through the accessors of the
 * PIIMCodec base, where each codec instance wraps one DataObject. Split takes the state's series
 * references and can first add the frames that its sequence items name. It then calls the private
 * ExtractPresentation once per image or frame, and that method builds a new state holding copies
 * of the sequence items that apply to that one image, plus an explicit reference to it. Other
 * public methods add, prune or make explicit the image references held at state level and in
 * sequence items, join two states by merging their sequences, and rewrite private overlay, shutter
 * and grey-level attributes into standard form. The getters near the end decode scene descriptions
 * (geometry, visuals, lights, cuts, masks, meshes) into DICOM model objects, using a fresh codec
 * for each nested item, and the static factories create new states seeded from pictures.
 */
using System;
using System.Collections.Generic;


using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Display;

using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
    /// <summary>
    /// A codec for manipulating presentationstates and presentationaspects.
    /// Interacts with the Presentation State Broker
    /// </summary>
    public class PresentationCodec : PIIMCodec
    {
        // DICOM (0020,000D) Study Instance UID
        private const uint StudyInstanceUIDTag = 0x0020000D;
        // DICOM (0010,0020) Patient ID
        private const uint PatientIDTag = 0x00100020;
        // DICOM (6000,0051) Image Frame Origin
        private const uint OverlayImageFrameOriginTag = 0x60000051;

        #region constructor
        public PresentationCodec()
        {
        }

        /// <summary>
        /// The source goes to the PIIMCodec base untouched; most callers pass an IDataObject, but
        /// Join passes an object array holding one, so the base decides how a source is unwrapped.
        /// </summary>
        public PresentationCodec(object source)
            : base(source)
        {
        }


        #endregion


        /// <summary>
        /// Splits a presentation into one presentation per referred image.
        /// base on a patch, frameLevelSplit is added which indicates if split should be made per frame.
        /// Ignores a differences in Mixing attributes.
        /// </summary>
        /// <returns></returns>
        public virtual IDataObject[] Split(bool frameLevelSplit)
        {
            // Empty image Reference has all image References in series being referred         
            // Dictionary  imageReferenceKey-> (seriesReference, presentationAspect)
            DICOM.SeriesReferences seriesReferences = (frameLevelSplit) ?
                GetSeriesReferencesWithExplicitFrames() : SeriesReferences;
            // With frameLevelSplit the references come from GetSeriesReferencesWithExplicitFrames,
            // which gives each image reference the frames its sequence items name; otherwise the
            // stored SeriesReferences are used and each image yields one presentation. A reference
            // that ExtractPresentation rejects adds nothing to this list.
            List<IDataObject> presentations = new List<IDataObject>();
            // Make a copy of each aspect, joined with one image reference
            if (seriesReferences != null)
            {
                // A null SeriesReferences, a null array or a series without image references
                // contributes nothing; the nesting is series, then image, then frame.
                DICOM.SeriesReference[] seriesRefArray = seriesReferences.AsArray;
                if (seriesRefArray != null)
                    for (int i = 0; i < seriesRefArray.Length; i++)
                    {
                        DICOM.SeriesReference seriesRef = seriesRefArray[i];
                        // The series UID is handed to ExtractPresentation so the new state's
                        // explicit reference can name the series of the image.
                        string seriesInstanceUID = seriesRef.SeriesInstanceUID;

                        DICOM.ImageReferences imageRefs = seriesRef.ImageReferences;
                        if (imageRefs != null)
                        {
                            DICOM.ImageReference[] imageRefArray = imageRefs.AsArray;
                            if (imageRefArray != null)
                                for (int j = 0; j < imageRefArray.Length; j++)
                                {
                                    DICOM.ImageReference imageRef = imageRefArray[j];
                                    //assert frames are not mixed with sopinstanceuid 
                                    int[] frames = (frameLevelSplit) ? imageRef.Frames : null;
                                    // Frames are only looked at in a frame-level split; a
                                    // reference with null frames, or any reference when not
                                    // splitting by frame, gives one presentation for the whole
                                    // image.
                                    if (frames != null)
                                        for (int k = 0; k < frames.Length; k++)
                                        {
                                            int[] framesK = new int[] { frames[k] };
                                            // The reference is reassigned one frame at a time so
                                            // ExtractPresentation sees a single-frame reference;
                                            // the local frames array still holds the full list, so
                                            // the loop itself is not affected. Example: frames {2,
                                            // 5, 7} give three presentations whose references
                                            // carry {2}, {5} and {7}.
                                            imageRef.Frames = framesK;
                                            // With a single-frame reference, the private
                                            // ExtractPresentation keeps an unreferenced item
                                            // carrying an Image Frame Origin only when that origin
                                            // equals this frame.
                                            IDataObject presentationK = ExtractPresentation(imageRef, seriesInstanceUID);
                                            if (presentationK != null)
                                                presentations.Add(presentationK);
                                        }
                                    else
                                    {
                                        IDataObject presentation = ExtractPresentation(imageRef, seriesInstanceUID);
                                        if (presentation != null)
                                            presentations.Add(presentation);
                                    }
                                }
                        }
                    }
            }

            if (presentations.Count > 0)
            {
                // Callers get null, not an empty array, when nothing was extracted, which includes
                // a state with no SeriesReferences at all.
                return presentations.ToArray();
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Extracts the presentation for one image (or the image attached to a presentation state).
        /// The extracted presentation references only the given image explicitly.Structures referred explicitly from 
        /// the original structure will only be represented if they explicitly refer to the image. 
        /// Other overlays etc wil be replaced by default values.
        /// </summary>
        /// <returns></returns>
        public virtual IDataObject ExtractPresentation(IDataObject imageElement, string imageSeriesUID)
        {
            // The image element may be an image or a presentation state carrying one;
            // PIIMCodec.CreateImageReference builds the reference from it, and null means the
            // element lacks what is needed.
            PIIMCodec imageCodec = new PIIMCodec(imageElement);
            DICOM.ImageReference imageRef = imageCodec.CreateImageReference();
            if (imageRef == null)
            {
                JLog.Error = "imageElement lacks information to create a reference";
                return null;
            }
            // The private overload does the work; it may return this state's own DataObject (no
            // SeriesReferences) or null (image not referenced, or no attributes).
            return ExtractPresentation(imageRef, imageSeriesUID);
        }

        /// <summary>
        /// Adds a series references for one picture (or the image attached to a presentation state).
        /// Removes previous sopinstanceuid references.
        /// </summary>
        public void AddSeriesReferences(IDataObject picture)
        {
            // A null picture is ignored rather than passed on; the array overload would skip a
            // null entry anyway.
            if (picture == null) return;
            AddSeriesReferences(new IDataObject[] { picture });
        }


        /// <summary>
        /// Adds series references from images (or the images attached to presentation states).
        /// </summary>
        public void AddSeriesReferences(IDataObject[] images)
        {
            // The stored references are the starting point, so existing series keep their images;
            // a state without references starts from an empty list.
            DICOM.SeriesReferences seriesReferences = SeriesReferences;
            if (seriesReferences == null)
                seriesReferences = new DICOM.SeriesReferences();

            // Dictionary  SeriesUID -> SeriesReference
            Dictionary<string, DICOM.SeriesReference> seriesMap = new Dictionary<string, DICOM.SeriesReference>();

            // Series are indexed by SeriesInstanceUID; if the stored list names one UID twice, the
            // later entry replaces the earlier in the map and only it survives the rebuild below.
            DICOM.SeriesReference[] refs = seriesReferences.AsArray;
            if (refs != null)
            {
                foreach (DICOM.SeriesReference seriesRef in refs)
                    seriesMap[seriesRef.SeriesInstanceUID] = seriesRef;
            }

            // The images array itself must not be null, since foreach would throw, but null
            // entries in it are skipped.
            foreach (IDataObject picture in images)
                if (picture != null)
                {
                    PIIMCodec pictureCodec = new PIIMCodec(picture);
                    DICOM.ImageReference imageRef = pictureCodec.CreateImageReference();
                    // The series UID is read from the picture's DicomSeriesInstanceUID; a picture
                    // without it is logged and skipped, and the remaining pictures are still
                    // processed.
                    string seriesInstanceUID = pictureCodec.GetString(ImageBrokerPublicTags.DicomSeriesInstanceUID);

                    if (seriesInstanceUID == null)
                    {
                        JLog.Error = "image has no DicomSeriesInstanceUID";
                        continue;
                    }

                    DICOM.SeriesReference seriesRef = null;
                    seriesMap.TryGetValue(seriesInstanceUID, out seriesRef);
                    // First picture of an unseen series: a new series reference is created holding
                    // just this image reference.
                    if (seriesRef == null)
                    {
                        seriesRef = new DICOM.SeriesReference(seriesInstanceUID);
                        seriesRef.ImageReferences = new DICOM.ImageReferences();
                        seriesRef.ImageReferences.Add(imageRef);
                        seriesMap[seriesRef.SeriesInstanceUID] = seriesRef;
                    }
                    else if (!seriesRef.ExplicitlyReferences(imageRef, seriesInstanceUID))
                    {
                        // Known series: the image is appended only when the series does not
                        // already reference it explicitly, so adding the same picture twice leaves
                        // one entry. A series reference that had no image list gets a fresh one
                        // here.
                        DICOM.ImageReferences imageReferences = seriesRef.ImageReferences;
                        if (imageReferences == null)
                        {
                            imageReferences = new DICOM.ImageReferences();
                            seriesRef.ImageReferences = imageReferences;
                        }
                        imageReferences.Add(imageRef);
                    }
                }

            // The list is rebuilt from the map values rather than edited in place, because new
            // series exist only in the map; the order is whatever the Dictionary enumerates.
            seriesReferences = new DICOM.SeriesReferences();
            foreach (DICOM.SeriesReference sr in seriesMap.Values)
                seriesReferences.Add(sr);
            // Writing through the SeriesReferences setter is what stores the result in the data
            // object; without it the merge would be lost.
            SeriesReferences = seriesReferences;
        }

        /// <summary>
        /// Adds a series reference merged with previous references.
        /// </summary>
        public void AddSeriesReference(DICOM.SeriesReference newSeriesReference)
        {
            // Same merge as AddSeriesReferences, but for a ready-made series reference;
            // newSeriesReference must not be null, since its UID is read directly.
            DICOM.SeriesReferences seriesReferences = SeriesReferences;
            if (seriesReferences == null)
                seriesReferences = new DICOM.SeriesReferences();

            // Dictionary  SeriesUID -> SeriesReference
            Dictionary<string, DICOM.SeriesReference> seriesMap = new Dictionary<string, DICOM.SeriesReference>();

            DICOM.SeriesReference[] refs = seriesReferences.AsArray;
            if (refs != null)
            {
                foreach (DICOM.SeriesReference seriesRef in refs)
                    seriesMap[seriesRef.SeriesInstanceUID] = seriesRef;
            }

            string seriesInstanceUID = newSeriesReference.SeriesInstanceUID;
            DICOM.SeriesReference oldSeriesRef = null;
            seriesMap.TryGetValue(seriesInstanceUID, out oldSeriesRef);

            // new series
            if (oldSeriesRef == null)
            {
                // An unseen series is stored as the passed object itself, images and all.
                seriesMap[seriesInstanceUID] = newSeriesReference;
            }
            else
            {
                // add all image in the new series that are not already referred by the old series
                foreach (DICOM.ImageReference imageRef in newSeriesReference.ImageReferences.AsArray)
                {
                    // For a known series, each incoming image is appended unless it is already
                    // explicitly referenced. Both image lists are used without null checks here,
                    // so both series references must carry one. Example: old {A, B} plus new {B,
                    // C} gives {A, B, C}.
                    if (!oldSeriesRef.ExplicitlyReferences(imageRef,
                        seriesInstanceUID)) oldSeriesRef.ImageReferences.Add(imageRef);
                }
            }

            // Rebuilt from the map and written back through the setter, as in AddSeriesReferences.
            seriesReferences = new DICOM.SeriesReferences();
            foreach (DICOM.SeriesReference sr in seriesMap.Values)
                seriesReferences.Add(sr);
            SeriesReferences = seriesReferences;
        }


        /// <summary>
        /// calculates the number of explicitly referenced images.
        /// </summary>
        public int NrOfExplicitImageReferences
        {
            get
            {
                DICOM.SeriesReferences seriesReferences = SeriesReferences;
                if (seriesReferences == null)
                    return 0;
                // ImageReferences on SeriesReferences gives one list across all series; a null at
                // any level counts as zero.
                DICOM.ImageReferences imageReferences = seriesReferences.ImageReferences;
                if (imageReferences == null)
                    return 0;
                DICOM.ImageReference[] imageArray = imageReferences.AsArray;
                if (imageArray == null)
                    return 0;
                int nr = 0;
                // Each listed frame counts once, and a reference without frames counts as one
                // image. Example: image A with frames {1, 2, 3} and image B without frames give 4.
                foreach (DICOM.ImageReference imageRef in imageArray)
                {
                    int[] frames = imageRef.Frames;
                    if (frames != null)
                        nr += frames.Length;
                    else
                        nr++;
                }
                return nr;
            }
        }




        /// <summary>
        /// Extracts the presentation for one image reference of a presentation state.
        /// The extracted presentation references only the given image explicitly.Structures referred explicitly from 
        /// the original structure will only be represented if they explicitly refer to the image. 
        /// Other overlays etc wil be replaced by default values.
        /// </summary>
        /// <returns></returns>
        private IDataObject ExtractPresentation(DICOM.ImageReference imageReference, string imageSeriesUID)
        {
            // Without SeriesReferences the state applies to every image, so the state's own
            // DataObject is returned itself, not a new object; changes to the result change this
            // state.
            DICOM.SeriesReferences seriesReferences = SeriesReferences;
            // no implicit presenation, always reference all images
            if (seriesReferences == null)
                return DataObject;

            // An image outside the state's references yields null, which Split drops.
            if (!seriesReferences.References(imageReference, imageSeriesUID))
                return null;

            System.Collections.IList attributes = DataObject.Attributes;
            if (attributes == null || attributes.Count == 0)
                return null;

            // The result is a new PresentationState object in the same broker context, filled
            // attribute by attribute below.
            IDataObject p = DICOMCodec.CreateDataObject("PresentationState", BrokerContext);
            PresentationCodec pCodec = new PresentationCodec(p);

            int size = attributes.Count;
            for (int i = 0; i < size; i++)
            {
                IDataAttribute attribute = (IDataAttribute)attributes[i];
                // SeriesReferences are not carried over, because the result gets an explicit
                // reference to only this image at the end.
                if (attribute.Tag == ImageBrokerPublicTags.SeriesReferences) continue; // skip Seriesreferences
                IDataAttributeValue source = attribute.Value;
                // Attributes that are not sequences are handed to AddAttribute as they are;
                // sequence attributes are filtered item by item.
                if (!(source is IDataObjectArray))
                    pCodec.AddAttribute(attribute);
                else
                {
                    IDataObjectArray sequence = (IDataObjectArray)source;
                    int itemCount = source.NrOfElements;
                    List<IDataObject> selection = new List<IDataObject>();
                    for (int j = 0; j < itemCount; j++)
                    {
                        IDataObject element = sequence[j];
                        DICOMCodec codec = new DICOMCodec(element);
                        // An item with its own image references is kept only when they include
                        // this image. The kept copy then has CleanupForeignReferences trim its
                        // references to this image, or drop them when the target is a frame
                        // reference.
                        DICOM.ImageReferences references = codec.ImageReferences;
                        // if no explicit references are specified, consider to apply to all images
                        if (references != null)
                        {
                            if (references.References(imageReference))
                            {
                                IDataObject extractedElement = DataItemsFactoryUtil.CopyDataObject(element, Dictionary, null);
                                PresentationCodec extractedCodec = new PresentationCodec(extractedElement);
                                extractedCodec.CleanupForeignReferences(imageReference);
                                selection.Add(extractedElement);
                            }
                        }
                        else
                        {
                            // An item without references applies to all images, but when the
                            // target is a single frame, an item holding an Image Frame Origin is
                            // kept only for its own frame. OpOk after the read serves as the sign
                            // that the attribute was there. Example: target frame 4 keeps items
                            // with origin 4 or no origin and drops an item with origin 2.
                            int[] frames = imageReference.Frames;
                            // if the reference is for a single frame, check if the element refers to explicit frames
                            if (frames != null && frames.Length == 1)
                            {
                                int frameNr = codec.GetUInt16(OverlayImageFrameOriginTag);
                                // if the element refers to explicit frames
                                if (codec.OpOk)
                                {
                                    // if it is the selected frame
                                    if (frameNr == frames[0])
                                        selection.Add(DataItemsFactoryUtil.CopyDataObject(element, Dictionary, null));
                                }
                                else
                                {
                                    // all frames
                                    selection.Add(DataItemsFactoryUtil.CopyDataObject(element, Dictionary, null));
                                }
                            }
                            else
                            {
                                // no single frame selected
                                selection.Add(DataItemsFactoryUtil.CopyDataObject(element, Dictionary, null));
                            }
                        }
                    }
                    // Write only if there is something left (e.g. can't write empty overlaysequences)
                    if (selection.Count > 0)
                    {
                        // Only non-empty selections are written, so a sequence whose items all
                        // belong to other images is left out of the result entirely instead of
                        // being written empty.
                        pCodec.SetObjectArray(attribute.Tag, selection.ToArray());
                    }
                }
            }
            // Study Instance UID and Patient ID are set on the result from this state whenever
            // present.
            string studyInstanceUID = GetString(StudyInstanceUIDTag);
            if (studyInstanceUID != null)
                pCodec.SetString(StudyInstanceUIDTag, studyInstanceUID);
            string patientID = GetString(PatientIDTag);
            if (patientID != null)
                pCodec.SetString(PatientIDTag, patientID);

            // make unique IDs
            pCodec.AssureUniqueSequencialOverlayIDs();
            // Make explicit references to image sops + subprimitive refs
            DICOM.SeriesReferences explicitReference = ReferenceUtils.CreateSeriesReferencesFor(imageReference, imageSeriesUID);
            // add the mask images of the mixings to the references
            if (pCodec.HasMixing())
            {
                // The mask images of each mixing item are added to the first series of the
                // explicit reference. This expects CreateSeriesReferencesFor to return at least
                // one series that has an image list.
                DICOM.SeriesReference seriesRef =  explicitReference.AsArray[0];
                DICOM.Mixing[] mixings = pCodec.Mixings;
                foreach(DICOM.Mixing mixing in mixings)
                {
                    DICOM.ImageReferences masks = mixing.Masks;
                    if (masks != null)
                    {
                        foreach(DICOM.ImageReference imageRef in masks.AsArray)
                        {
                            seriesRef.ImageReferences.Add(imageRef);
                        }
                    }
                }
            }
            // The explicit reference is written last, after the masks are added, so the result
            // refers only to this image, its frames and its masks; its annotation overlay IDs were
            // already renumbered to 0, 2, 4 and so on.
            pCodec.SeriesReferences = explicitReference;
            return pCodec.DataObject;
        }

        /// <summary>
        /// Remove superfluous explicit references and references to inexistant image explicit references
        /// Must only be called by jobs that analyze the internal properties of geom objects
        /// </summary>
        public virtual void Squeeze()
        {
            // Same pruning with no report.
            Squeeze(null);
        }

        public virtual void Squeeze(System.Text.StringBuilder report)
        {
            // The report is optional; each step appends a line only when one is given. A state
            // with no attributes is left as it is.
            System.Collections.IList attributes = DataObject.Attributes;
            if (attributes == null || attributes.Count == 0)
            {
                if (report != null)
                    report.Append("Empty presentationstate\n");
                return;
            }


            int size = attributes.Count;
            for (int i = 0; i < size; i++)
            {
                IDataAttribute attribute = (IDataAttribute)attributes[i];
                IDataAttributeValue attrValue = attribute.Value;
                uint tag = attribute.Tag;
                if (attrValue == null) continue;
                // Only sequence attributes are examined; non-sequence and null-valued attributes
                // are left alone.
                if (!(attrValue is IDataObjectArray)) continue; //ignore

                // SeriesReferences and sequences whose tag supports image references go through
                // DICOMMerger.SqueezeAspects, which removes redundant explicit references; other
                // sequences are only checked for emptiness.
                if ((ImageBrokerPublicTags.SeriesReferences.Equals(tag)) || (DICOMCodecUtils.SupportsImageReferences(tag)))
                {
                    if (report != null)
                    {
                        string rep = DICOMCodecUtils.GetTagRepresentation(attribute);
                        report.Append("\nInvestigate:" + rep + "\n");
                    }
					// A non-null result replaces the attribute's value; a null result means
					// nothing is left, so the tag is removed.
					IDataAttributeValue squeezed = DICOMMerger.SqueezeAspects((IDataObjectArray)attrValue, report);//remove superfluous explicit references
					if(squeezed != null)
					{
						((IDataAttributeModifyValue)attribute).Value = squeezed;				//force rewrite
					}
					else
					{
						RemoveTag(tag);
						if (report != null)
							report.Append("Removed.\n");
					}
                }

                else if (attrValue.NrOfElements == 0)
                {
                    // An empty sequence of any other kind is removed as well.
                    RemoveTag(tag);
                    if (report != null)
                        report.Append("Removed.\n");
                }
            }

            // Runs after the per-sequence pass, so it compares each item's references with the
            // already squeezed SeriesReferences.
            RemoveUnnecessaryExplicitImageReferences(report);
        }

        /// <summary>
        /// removes all inexistent references from aspecific to non existent frames 
        /// </summary>
        /// <param name="referencedImageElement"></param>
        public virtual void CleanupForeignReferences(DICOM.ImageReference referencedImageElement)
        {
            // ExtractPresentation calls this on a copied sequence item; a null reference is an
            // argument error.
            if (referencedImageElement == null)
                throw new System.ArgumentException("referencedImageElement == null");

            DICOM.ImageReferences aspectRefs = ImageReferences;

            // An item without ReferencedImageSequence applies to all images and is left untouched.
            if (aspectRefs == null)
                return; // no explicit references, may be applied to all images

            // the referenced image element corresponds to a single frame
            if (referencedImageElement.Frames != null)
            {
                // When the target reference carries frames, the item's image references are
                // dropped entirely, so inside the extracted single-image state the item applies to
                // that one image.
                RemoveTag(ImageBrokerPublicTags.ReferencedImageSequence);
                return;
            }

            // should be one matching aspect
            DICOM.ImageReference matchRef = ReferenceUtils.FindMatchingImageReference(aspectRefs, referencedImageElement);
            // In ExtractPresentation the item is already known to reference the target, so no
            // match means the item's references are inconsistent, and an exception is thrown.
            if (matchRef == null)
                throw new Exception("Corrupted ps-aspect found");

            // remove frames that don't actually exist
            if (matchRef.Frames != null)
            {
                // A matching reference with frames becomes the item's only reference, which
                // discards references to other images. A match without frames makes the explicit
                // list unnecessary, so the tag is removed. Example: item refs {A frames 1 and 2,
                // B} with target A leave only A with frames 1 and 2.
                aspectRefs = new DICOM.ImageReferences();
                aspectRefs.Add(matchRef);
                ImageReferences = aspectRefs;
            }
            else
                RemoveTag(ImageBrokerPublicTags.ReferencedImageSequence);

            return;
        }

        /// <summary>
        /// removes all inexistent references from aspecific to non existent frames 
        /// </summary>
        /// <param name="referencedImageElement"></param>
        public virtual void CleanupForeignReferences(IDataObject referencedImageElement)
        {
            // The reference is built from the element with CreateImageReference; if that gives
            // null, the other overload throws ArgumentException.
            PresentationCodec pCodec = new PresentationCodec(referencedImageElement);
            DICOM.ImageReference imageRef = pCodec.CreateImageReference();
            CleanupForeignReferences(imageRef);
        }

        /// <summary>
        /// Set implicit image sop references in the presentation state
        /// </summary>
        public virtual void SetExplicitImageReferences()
        {
            // No series references means the state applies to any image; that is logged and
            // nothing is changed.
            DICOM.SeriesReferences seriesReferences = SeriesReferences;
            if (seriesReferences == null)
            {
                JLog.Error = "Presentation state has no image references.Assume reference to any image";
                return;
            }
            // The combined image list across all series is what each implicit item receives.
            DICOM.ImageReferences imageReferences = seriesReferences.ImageReferences;
            uint[] attrTags = DataObject.AttributeTags;
            if (attrTags == null || attrTags.Length == 0)
                return;
            for (int i = attrTags.Length, k = 0; k < i; k++)
            {
                uint attr = attrTags[k];
                // Only sequence attributes whose tag supports image references are touched.
                int rep = DAIUtil.GetPMSValueRepresentation(DataObject, attr);
                if (rep == PMSValueRepresentation.ATTR_SQ &&
                    DICOMCodecUtils.SupportsImageReferences(attr))
                {
                    IDataObject[] aspects = DAIUtil.GetDataObjectArrayValue(DataObject, attr);
                    if (aspects != null)
                        for (int j = 0; j < aspects.Length; j++)
                        {
                            DICOMCodec aspectCodec = new DICOMCodec(aspects[j]);
                            // Items that already name images keep their own list; the rest receive
                            // the combined list, so afterwards items in these sequences carry
                            // explicit references. Join relies on this before it merges the two
                            // states' items.
                            if (!aspectCodec.HasAttribute(ImageBrokerPublicTags.ReferencedImageSequence))
                                aspectCodec.ImageReferences = imageReferences;
                        }
                }
            }
        }

        /// <summary>
        /// Remove implicit image sop references in the presentationstate,
        /// that are the same as the presentations series references.
        /// </summary>
        /// <param name="report"></param>
        public virtual void RemoveUnnecessaryExplicitImageReferences(System.Text.StringBuilder report)
        {
            // Inverse of SetExplicitImageReferences; without series references there is nothing to
            // compare with, which is logged.
            DICOM.SeriesReferences seriesReferences = SeriesReferences;
            if (seriesReferences == null)
            {
                JLog.Error = "Presentation state has no image references.Cleanup not possible";
                return;
            }
            DICOM.ImageReferences imageReferences = seriesReferences.ImageReferences;
            uint[] attrTags = DataObject.AttributeTags;
            if (attrTags == null || attrTags.Length == 0)
                return;
            for (int i = attrTags.Length, k = 0; k < i; k++)
            {
                uint attr = attrTags[k];
                int rep = DAIUtil.GetPMSValueRepresentation(DataObject, attr);
                if (rep == PMSValueRepresentation.ATTR_SQ &&
                    DICOMCodecUtils.SupportsImageReferences(attr))
                {
                    IDataObject[] aspects = DAIUtil.GetDataObjectArrayValue(DataObject, attr);
                    if (aspects != null)
                        for (int j = 0; j < aspects.Length; j++)
                        {
                            DICOMCodec aspectCodec = new DICOMCodec(aspects[j]);
                            DICOM.ImageReferences aspectImageRefs = aspectCodec.ImageReferences;
                            // An item's list is removed only when ImageReferences.Equals finds it
                            // equal to the combined series list, which makes the item implicit;
                            // items naming a subset keep theirs. Example: with series referencing
                            // {A, B}, item {A, B} loses its list and item {A} keeps it.
                            if (aspectImageRefs != null && aspectImageRefs.Equals(imageReferences))
                            {
                                aspectCodec.RemoveTag(ImageBrokerPublicTags.ReferencedImageSequence);
                                if (report != null)
                                {
                                    String tagText = DICOMCodecUtils.GetTagRepresentation(attr);
                                    report.Append("\nRemoved expicit imagereferences from:" + tagText + "\n");
                                }
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Removes the referenced image from the references of the presentationstate
        /// and of its aspects.
        /// </summary>
        /// <param name="imageReferenceObject"></param>
        public virtual void RemoveImageReference(IDataObject imageReferenceObject)
        {
            if (imageReferenceObject == null)
                return;
            PresentationCodec pCodec = new PresentationCodec(imageReferenceObject);
            // Reads the reference the object already holds (ImageReference), unlike the
            // CreateImageReference used elsewhere; an object without one is an invalid operation.
            DICOM.ImageReference imageRef = pCodec.ImageReference;
            if (imageRef == null)
            {
                throw new System.InvalidOperationException("Error decoding imageReference");
            }

            // Without series references the object is treated as a sequence item: its own list is
            // pruned, and an emptied list removes the tag. The recursive call below takes this
            // branch for items that have no SeriesReferences.
            DICOM.SeriesReferences seriesReferences = SeriesReferences;
            if (seriesReferences == null)
            {
                DICOM.ImageReferences imageReferences = ImageReferences;
                if (imageReferences == null)
                    return;
                imageReferences = ReferenceUtils.ExcludeImageReference(imageReferences, imageRef);
                if (imageReferences == null)
                {
                    RemoveTag(ImageBrokerPublicTags.ReferencedImageSequence);
                    return;
                }
                ImageReferences = imageReferences;
                return;
            }

            // At state level the image is excluded from the series references; if none are left,
            // the state refers to no image and all its attributes are removed.
            seriesReferences = ReferenceUtils.ExcludeImageReference(seriesReferences, imageRef);
            if (seriesReferences == null)
            {
                RemoveAllAttributes();
                return;
            }
            SeriesReferences = seriesReferences;

            uint[] attrTags = DataObject.AttributeTags;
            if (attrTags == null || attrTags.Length == 0)
                return;
            for (int i = attrTags.Length, k = 0; k < i; k++)
            {
                uint attr = attrTags[k];
                int rep = DAIUtil.GetPMSValueRepresentation(DataObject, attr);
                if (rep == PMSValueRepresentation.ATTR_SQ &&
                    DICOMCodecUtils.SupportsImageReferences(attr))
                {
                    IDataObject[] aspects = DAIUtil.GetDataObjectArrayValue(DataObject, attr);
                    // A missing or empty image-reference sequence is removed outright.
                    if (aspects == null || aspects.Length == 0)
                        RemoveTag(attr);
                    else
                    {
                        for (int j = 0; j < aspects.Length; j++)
                        {
                            PresentationCodec aspectCodec = new PresentationCodec(aspects[j]);
                            // Only items with explicit references can name the image; items
                            // without them apply to all remaining images and stay.
                            if (aspectCodec.HasAttribute(ImageBrokerPublicTags.ReferencedImageSequence))
                            {
                                aspectCodec.RemoveImageReference(imageReferenceObject);
                                // if referenced image no longer exists, remove the aspect
                                if (!aspectCodec.HasAttribute(ImageBrokerPublicTags.ReferencedImageSequence))
                                {
                                    // An item whose references became empty is removed.
                                    // ArrayFactory.RemoveElement returns a new array, so aspects
                                    // is reassigned and j is stepped back to visit the element
                                    // that moved into slot j. Example: [a, b, c] with b removed at
                                    // j = 1 becomes [a, c], and c is checked next at j = 1.
                                    aspects = (IDataObject[])ArrayFactory.RemoveElement(aspects, j);
                                    j--;
                                }
                            }
                        }
                        // The edited array is written back, or the tag is removed when no item
                        // remains.
                        if (aspects.Length == 0)
                            RemoveTag(attr);
                        else
                            SetObjectArray(attr, aspects);
                    }
                }
            }
        }

        /// <summary>
        /// Join this presentation with another presentation object (image element). The
        /// want_* attributes remain versions on this presentation. The other presentation
        /// can be the same kind, pipelined or a kind_call.
        /// </summary>
        /// <param name="presentation">
        /// IDataObject.
        /// </param>
        /// 
        public virtual void Join(IDataObject presentation)
        {
            // Both states are made explicit first, so items of both carry explicit image
            // references when DICOMMerger compares them.
            SetExplicitImageReferences();
            // The other object is wrapped in an object array for the codec constructor;
            // presentation is then reassigned to the codec's DataObject, which is what
            // SetExplicitImageReferences changed.
            PresentationCodec pCodec = new PresentationCodec(new object[] { presentation });
            pCodec.SetExplicitImageReferences();
            presentation = pCodec.DataObject;
            uint[] attrTags = presentation.AttributeTags;
            if (attrTags == null || attrTags.Length == 0)
                return;
            for (int i = attrTags.Length, k = 0; k < i; k++)
            {
                uint attr = attrTags[k];
                int rep = DAIUtil.GetPMSValueRepresentation(presentation, attr);
                // Only sequence attributes are taken from the other state; its other attributes
                // are ignored, and this state's own values stay.
                if (rep == PMSValueRepresentation.ATTR_SQ)
                {
                    IDataAttribute otherAttribute = presentation.GetAttribute(attr);
                    IDataAttribute ownAttribute = GetAttribute(attr);
                    // A sequence both states have is merged by DICOMMerger.Merge with this state's
                    // attribute passed first; a sequence only the other has is added as it is. A
                    // null merge result adds nothing.
                    if (ownAttribute != null)
                        otherAttribute = DICOMMerger.Merge(ownAttribute, otherAttribute);
                    if (otherAttribute != null)
                        AddAttribute(otherAttribute);
                }
            }
        }

        private DICOM.SeriesReferences GetSeriesReferencesWithExplicitFrames()
        {
            // Used by Split for frame-level splitting; without series references there is nothing
            // to enrich.
            DICOM.SeriesReferences seriesReferences = SeriesReferences;
            if (seriesReferences == null)
                return null;
            // Map SOPIstanceUID -> ImageReference, where references include explicit image frames
            Dictionary<string, DICOM.ImageReference> sopMap = new Dictionary<string, DICOM.ImageReference>();
            // No attributes means no items can name frames, so the references are returned
            // unchanged.
            uint[] attrTags = DataObject.AttributeTags;
            if (attrTags == null || attrTags.Length == 0)
                return seriesReferences;
            for (int i = attrTags.Length, k = 0; k < i; k++)
            {
                uint attr = attrTags[k];
                int rep = DAIUtil.GetPMSValueRepresentation(DataObject, attr);
                // Every sequence except SeriesReferences is scanned here, not only those flagged
                // by SupportsImageReferences.
                if (rep == PMSValueRepresentation.ATTR_SQ 
                    && attr != ImageBrokerPublicTags.SeriesReferences)
                {
                    IDataObject[] aspects = DAIUtil.GetDataObjectArrayValue(DataObject, attr);
                    if (aspects != null)
                        for (int j = aspects.Length, l = 0; l < j; l++)
                        {
                            IDataObject aspectElement = aspects[l];
                            PresentationCodec aspectCodec = new PresentationCodec(aspectElement);
                            DICOM.ImageReferences imageRefs = aspectCodec.ImageReferences;
                            if (imageRefs != null)
                            {
                                DICOM.ImageReference[] aspectRefArray = imageRefs.AsArray;
                                if (aspectRefArray != null)
                                    for (int m = 0; m < aspectRefArray.Length; m++)
                                    {
                                        DICOM.ImageReference singleRef = aspectRefArray[m];
                                        // Item references are gathered per SOPInstanceUID: the
                                        // first reference for a SOP is stored itself, and frames
                                        // of later ones are added to it with AddFrames. Example:
                                        // item 1 names X frame {1} and item 2 names X frames {3,
                                        // 4}, so the map holds X with {1, 3, 4}.
                                        string uid = singleRef.SOPInstanceUID;
                                        DICOM.ImageReference combinedRef = null;
                                        sopMap.TryGetValue(uid, out combinedRef);
                                        if (combinedRef == null)
                                        {
                                            sopMap.Add(uid, singleRef);
                                        }
                                        else
                                        {
                                            int[] frames = singleRef.Frames;
                                            if (frames != null)
                                                combinedRef.AddFrames(frames);
                                        }
                                    }
                            }
                        }
                }
            }
            // add all frames in the sopMap to SR
            DICOM.SeriesReference[] seriesRefArray = seriesReferences.AsArray;
            // Each series image reference with the same SOPInstanceUID receives the gathered
            // frames; images that no item names with frames keep their frames as they were.
            if (seriesRefArray != null)
                for (int i = 0; i < seriesRefArray.Length; i++)
                {
                    DICOM.SeriesReference seriesRef = seriesRefArray[i];
                    DICOM.ImageReferences imageRefs = seriesRef.ImageReferences;
                    if (imageRefs != null)
                    {
                        DICOM.ImageReference[] imageRefArray = imageRefs.AsArray;
                        if (imageRefArray != null)
                            for (int j = 0; j < imageRefArray.Length; j++)
                            {
                                DICOM.ImageReference imageRef = imageRefArray[j];
                                string uid = imageRef.SOPInstanceUID;
                                DICOM.ImageReference combinedRef = null;
                                sopMap.TryGetValue(uid, out combinedRef);
                                if (combinedRef != null)
                                {
                                    int[] frames = combinedRef.Frames;
                                    if (frames != null)
                                        imageRef.AddFrames(frames);
                                }
                            }
                    }
                }

            // The same SeriesReferences object is returned after these changes, not a new one.
            return seriesReferences;
        }

        /// <summary>
        /// This can be speeded up significantly if needed.
        /// 
        /// </summary>
        /// <returns>
        /// bool.
        /// </returns>
        public virtual bool HasExplicitFrameReferences()
        {
            // Returns true at the first frame found: first any series-level image reference
            // carrying frames, then any ReferencedImageSequence item with a ReferencedFrameNumber
            // in any sequence other than SeriesReferences.
            DICOM.SeriesReferences seriesReferences = SeriesReferences;
            if (seriesReferences != null)
            {
                DICOM.SeriesReference[] seriesRefArray = seriesReferences.AsArray;
                if (seriesRefArray != null)
                    for (int i = 0; i < seriesRefArray.Length; i++)
                    {
                        DICOM.SeriesReference sr = seriesRefArray[i];
                        DICOM.ImageReferences imageRefs = sr.ImageReferences;
                        if (imageRefs != null)
                        {
                            DICOM.ImageReference[] imageRefArray = imageRefs.AsArray;
                            if (imageRefArray != null)
                                for (int j = 0; j < imageRefArray.Length; j++)
                                {
                                    DICOM.ImageReference singleRef = imageRefArray[j];
                                    int[] frames = singleRef.Frames;
                                    if (frames != null)
                                        return true;
                                }
                        }
                    }
            }

            uint[] attrTags = DataObject.AttributeTags;
            if (attrTags == null || attrTags.Length == 0)
                return false;
            for (int i = attrTags.Length, k = 0; k < i; k++)
            {
                uint attr = attrTags[k];
                int rep = DAIUtil.GetPMSValueRepresentation(DataObject, attr);
                if (rep == PMSValueRepresentation.ATTR_SQ
                    && attr != ImageBrokerPublicTags.SeriesReferences)
                {
                    IDataObject[] aspects = DAIUtil.GetDataObjectArrayValue(DataObject, attr);
                    if (aspects != null)
                        for (int j = aspects.Length, l = 0; l < j; l++)
                        {
                            IDataObject aspectElement = aspects[l];
                            // Items are read through IDataObjectReadAccess, so each item must
                            // implement it or the cast throws.
                            IDataObject[] imageSops = ((IDataObjectReadAccess)aspectElement).GetDataObject(
                                ImageBrokerPublicTags.ReferencedImageSequence);
                            if (imageSops != null)
                                for (int n = imageSops.Length, ik = 0; ik < n; ik++)
                                {
                                    IDataObject imageSop = imageSops[ik];
                                    if (imageSop.HasAttribute(ImageBrokerPublicTags.ReferencedFrameNumber))
                                        return true;
                                }
                        }
                }
            }
            // False when neither level names a frame, including a state with no attributes.
            return false;
        }

        /// <summary>
        /// Checks if a presentation state tells applies to all images
        /// </summary>

        public virtual bool AppliesToAllImages(IDataObject aspect)
        {
            PresentationCodec codec = new PresentationCodec(aspect);
            DICOM.ImageReferences refs = codec.ImageReferences;
            // An item with no image references applies to all images; otherwise
            // ReferenceUtils.AppliesToAllSeriesImages decides whether its list covers the images
            // this state's series references name.
            if (refs == null)
                return true;
            DICOM.SeriesReferences seriesReferences = SeriesReferences;
            return ReferenceUtils.AppliesToAllSeriesImages(refs, seriesReferences);
        }


        public bool References(IDataObject picture)
        {
            // The picture's reference is built with CreateImageReference and checked against the
            // combined list of all series. A state with no SeriesReferences gives false here,
            // whereas AppliesTo and ExtractPresentation treat such a state as applying to every
            // image.
            DICOM.ImageReference imageRef = new PIIMCodec(picture).CreateImageReference();
            DICOM.SeriesReferences seriesReferences = SeriesReferences;
            if (seriesReferences != null)
            {
                DICOM.ImageReferences imageRefs = seriesReferences.ImageReferences;
                return imageRefs.References(imageRef);
            }
            return false;
        }

        public DICOM.ImageReference[] GetAllImageReferences()
        {
            DICOM.SeriesReferences seriesReferences = SeriesReferences;
            // Null, not an empty array, when the state has no series references or no image list.
            if (seriesReferences == null)
                return null;
            DICOM.ImageReferences imageRefs = seriesReferences.ImageReferences;
            if (imageRefs == null)
                return null;
            return imageRefs.AsArray;
        }



        /// <summary>
        /// Checks if a presentation state applies to the image element referred
        /// </summary>
        /// <param name="imageReferenceObject"></param>
        /// <returns></returns>
        public virtual bool AppliesTo(IDataObject imageReferenceObject)
        {
            PresentationCodec codec = new PresentationCodec(imageReferenceObject);
            // Reads the reference the object already holds; an object without one gives false.
            DICOM.ImageReference imageRef = codec.ImageReference;
            if (imageRef == null)
                return false;

            DICOM.SeriesReferences seriesReferences = SeriesReferences;
            // At state level the combined series list decides.
            if (seriesReferences != null)
                return seriesReferences.ImageReferences.References(imageRef);

            DICOM.ImageReferences imageRefs = ImageReferences;
            // Without series references the object is treated as a sequence item: no
            // ReferencedImageSequence means it applies to every image.
            if (imageRefs == null)
                return true;
            return imageRefs.References(imageRef);
        }


        /// <summary>
        /// Replaces non standardized attributes than can be represented in DICOM
        /// by standard attributes.
        /// </summary>
        /// <param name="compute">Force a recomputation of gtraffo's etc <br/>Suggested forced recomputation for those states that are not recalculated afterwards</param>
        public virtual void ToDICOM(bool compute)
        {
            if (compute)
                ComputeToDICOM();

            // A DICOMCodec on the same DataObject writes the standard form while this codec reads
            // and removes the private form. Each value is held in a local before its private
            // attributes are removed, so it survives the removal and is then written through
            // codec.
            DICOMCodec codec = new DICOMCodec(DataObject);

            // Modality and presentation grey-level transforms are moved one at a time: read,
            // private attributes removed, standard attributes written.
            DICOM.ModalityGLTrafo[] modalityTrafos = ModalityGLTrafos;
            if (modalityTrafos != null)
            {
                RemoveModalityGLTrafos();
                codec.ModalityGLTrafos = modalityTrafos;
            }

            DICOM.PresentationGLTrafo presentationTrafo = PresentationGLTrafo;
            if (presentationTrafo != null)
            {
                RemovePresentationGLTrafo();
                codec.PresentationGLTrafo = presentationTrafo;
            }

            // Overlay planes
            if (HasOverlays())
            {
                // Up to 16 overlays are read with the "G" qualifier, absent ones skipped, and
                // written back under compact indices. Example: overlays found at 2 and 9 are
                // written as 0 and 1.
                List<DICOM.Overlay> overlays = new List<DICOM.Overlay>();
                for (int i = 0; i < 16; i++)
                {
                    DICOM.Overlay groupOverlay = GetOverlay(i, "G");
                    if (groupOverlay != null)
                        overlays.Add(groupOverlay);
                }
                RemoveOverlays();
                for (int ik = 0; ik < overlays.Count; ik++)
                {
                    DICOM.Overlay overlay = overlays[ik];
                    codec.SetOverlay(overlay, ik, 0);
                }
            }

            // Shutters
            if (HasShutters())
            {
                // Shutters are read and their private attributes removed before the merge; a null
                // value simply leaves them removed.
                DICOM.Shutters shutters = Shutters;
                RemoveShutters();
                if (shutters != null)
                {
                    // The standard form holds one shutter, so the shapes of all private shutters
                    // go into the first; a shape kind it already has cannot be written twice.
                    DICOM.Shutter[] all = shutters.AsArray;
                    for (int s = 1; s < all.Length; s++)
                    {
                        foreach (string shape in all[s].Shapes)
                        {
                            if (all[0].GetCoordinates(shape) == null)
                                all[0].SetCoordinates(all[s].GetCoordinates(shape), shape);
                            else
                                JLog.Error = "Shutter shape dropped, already present: " + shape;
                        }
                    }
                    // Only the first shutter, which now holds the merged shapes, is written in
                    // standard form.
                    codec.Shutter = all[0];
                }
            }

            Purify(false);
        }

        private void ComputeToDICOM()
        {
        }

        /// <summary>
        /// Assigns sequential overlay IDs to the annotation instances.
        /// </summary>
        public virtual void AssureUniqueSequencialOverlayIDs()
        {
            // A missing attribute or a null array ends the call without changes.
            if (!HasAttribute(ImageBrokerPublicTags.AnnotationInstanceSequence))
                return;
            IDataObject[] overlays = GetObjectArray(ImageBrokerPublicTags.AnnotationInstanceSequence);
            if (overlays == null)
                return;
            for (int i = overlays.Length, k = 0; k < i; k++)
            {
                IDataObject overlay = overlays[k];
                PIIMCodec overlayCodec = new PIIMCodec(overlay);
                // IDs follow item order and are doubled: items 0, 1 and 2 get overlay IDs 0, 2 and
                // 4. ExtractPresentation calls this on each extracted state after items have been
                // filtered out.
                overlayCodec.OverlayID = (k << 1);
            }
        }

        /// <summary>
        /// Returns a reference object object that only refers to foreign frames in
        /// the presentationstate and primary object
        /// to be applied to this specific image.
        /// </summary>
        /// <param name="imageReferObject">
        /// The image reference object.
        /// </param>
        /// <returns>
        /// IDataObject.
        /// </returns>
        public virtual IDataObject GetCommonReference(IDataObject imageReferObject)
        {
            IDataObject ret = null;
            PresentationCodec codec = new PresentationCodec(imageReferObject);
            DICOM.ImageReference imageRef = codec.ImageReference;
            // This state's own single ImageReference is compared with the passed object's; without
            // one the result is null.
            DICOM.ImageReference commonPSRef = ImageReference;
            if (commonPSRef != null)
            {
                // GetCommonFrameReference gives the frames both references share. The copy, made
                // with the passed object's dictionary and "DEFAULT", gets those frames as
                // ReferencedFrameNumber; when the result is null, the copy keeps whatever frame
                // attribute it had.
                int[] commonFrames = commonPSRef.GetCommonFrameReference(imageRef);
                IDataDictionary dictionary = codec.Dictionary;
                ret = DataItemsFactoryUtil.CopyDataObject(imageReferObject, dictionary, "DEFAULT");
                if (commonFrames != null)
                    DataItemsFactoryUtil.SetIInt32Array((IDataObjectWriteAccess)ret, ImageBrokerPublicTags.ReferencedFrameNumber, commonFrames);
            }
            return ret;
        }

        public bool HasScene()
        {
            // Each Has* check needs the attribute present and its sequence non-empty; an attribute
            // holding zero items counts as absent.
            if (!HasAttribute(ImageBrokerPublicTags.SceneSequence))
                return false;
            IDataObject[] scenes = GetObjectArray(ImageBrokerPublicTags.SceneSequence);
            return scenes != null && scenes.Length > 0;
        }

        public bool HasBlending()
        {
            if (!HasAttribute(ImageBrokerPublicTags.BlendingSequence))
                return false;
            IDataObject[] blending = GetObjectArray(ImageBrokerPublicTags.BlendingSequence);
            return blending != null && blending.Length > 0;
        }

        public bool HasMixing()
        {
            // ExtractPresentation uses this to decide whether mixing mask images must be added to
            // the explicit reference.
            if (!HasAttribute(ImageBrokerPublicTags.MixingSequence))
                return false;
            IDataObject[] mixing = GetObjectArray(ImageBrokerPublicTags.MixingSequence);
            return mixing != null && mixing.Length > 0;
        }

        public bool HasColorScale()
        {
            if (!HasAttribute(ImageBrokerPublicTags.ColorScaleSequence))
                return false;
            IDataObject[] colorScale = GetObjectArray(ImageBrokerPublicTags.ColorScaleSequence);
            return colorScale != null && colorScale.Length > 0;
        }

        public virtual DICOM.Scene Scene
        {
            get
            {
                // A Scene is created even when none of these attributes exist, so the getter never
                // returns null; each optional part is filled only when its attribute is present.
                DICOM.Scene scene = new DICOM.Scene();
                if (HasAttribute(VizRenderPresentationStatePublicTags.ViewGeometrySequence))
                {
                    IDataObject[] geometrySeq = GetObjectArray(VizRenderPresentationStatePublicTags.ViewGeometrySequence);
                    // Only the first ViewGeometrySequence item is decoded, through a fresh codec
                    // whose ViewGeometry getter picks the geometry kind.
                    PresentationCodec geomCodec = new PresentationCodec(geometrySeq[0]);
                    scene.Geometry = geomCodec.ViewGeometry;
                }

                if (HasAttribute(VizRenderPresentationStatePublicTags.VisualSequence))
                {
                    // Each visual item, and below each light item, gets its own codec, whose
                    // Visual or LightSource getter decodes it.
                    foreach (IDataObject visualItem in GetObjectArray(VizRenderPresentationStatePublicTags.VisualSequence))
                    {
                        PresentationCodec visCodec = new PresentationCodec(visualItem);
                        scene.AddVisual(visCodec.Visual);
                    }
                }

                // Display rows and columns and the render policy and depth-cue values are read
                // without a presence check, so they take whatever the base getters return for a
                // missing attribute.
                scene.DisplayRows = GetUInt16(VizRenderPresentationStatePublicTags.DisplayRows);

                scene.DisplayColumns = GetUInt16(VizRenderPresentationStatePublicTags.DisplayColumns);

                if (HasAttribute(VizRenderPresentationStatePublicTags.DisplayBackgroundValue))
                {
                    scene.DisplayBackgroundValue = GetDouble(VizRenderPresentationStatePublicTags.DisplayBackgroundValue);
                }

                if (HasAttribute(VizRenderPresentationStatePublicTags.DisplayBackgroundColor))
                {
                    // The colour is stored as an unsigned 32-bit value and cast to int for
                    // Color.FromArgb, which reads it as packed 0xAARRGGBB; with the default
                    // unchecked cast, 0xFF808080 becomes a negative int and still gives opaque
                    // grey.
                    scene.DisplayBackgroundColor = System.Drawing.Color.FromArgb((int)GetUInt32(
                        VizRenderPresentationStatePublicTags.DisplayBackgroundColor));
                }

                scene.RenderPolicy = GetString(VizRenderPresentationStatePublicTags.RenderPolicy);

                scene.DepthCueFunction = GetString(VizRenderPresentationStatePublicTags.DepthCueFunction);

                scene.DepthCueBegin = GetDouble(VizRenderPresentationStatePublicTags.DepthCueBegin);

                scene.DepthCueLambda = GetDouble(VizRenderPresentationStatePublicTags.DepthCueLambda);

                if (HasAttribute(VizRenderPresentationStatePublicTags.LightSourceSequence))
                {
                    foreach (IDataObject lightItem in GetObjectArray(VizRenderPresentationStatePublicTags.LightSourceSequence))
                    {
                        PresentationCodec lightCodec = new PresentationCodec(lightItem);
                        scene.AddLight(lightCodec.LightSource);
                    }
                }

                // The scene keeps the data object it was decoded from.
                scene.DataObject = this.DataObject;

                return scene;
            }
        }

        public virtual DICOM.Scene[] Scenes
        {
            get
            {
                DICOM.Scene[] scenes = null;
                if (HasAttribute(VizRenderPresentationStatePublicTags.SceneSequence))
                {
                    // At most one scene is decoded: more than one item is logged and only the
                    // first is used. The result is null when the attribute is absent or the
                    // sequence is empty.
                    IDataObject[] seq = GetObjectArray(VizRenderPresentationStatePublicTags.SceneSequence);
                    if (seq.Length > 1)
                    {
                        JLog.Error = "Only one scene definition allowed. Sequence contains: " + seq.Length;
                    }
                    if (seq.Length > 0)
                    {
                        scenes = new DICOM.Scene[1];
                        PresentationCodec pCodec = new PresentationCodec(seq[0]);
                        scenes[0] = pCodec.Scene;
                    }
                }
                return scenes;
            }
        }


        public virtual DICOM.ViewGeometry ViewGeometry
        {
            get
            {
                // The kind of the data object picks the geometry subclass; unsupported kinds are
                // logged and give null.
                DICOM.ViewGeometry geom = null;
                if (DataObject.IsKindOfType("FrameGeometry"))
                {
                    geom = new DICOM.FrameGeometry();
                    DICOM.FrameGeometry frameGeom = (DICOM.FrameGeometry)geom;
                    if (HasAttribute(VizRenderPresentationStatePublicTags.FrameType))
                        frameGeom.FrameType = GetString(VizRenderPresentationStatePublicTags.FrameType);
                    if (HasAttribute(VizRenderPresentationStatePublicTags.FrameOrigin))
                    {
                        // Vector attributes are read by position: origin as x, y, z; extent as
                        // width, height; slab as lower then upper.
                        double[] values = GetDoubleArray(VizRenderPresentationStatePublicTags.FrameOrigin);
                        frameGeom.Origin = new Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom.Point3F((float)values[0], (float)values[1], (float)values[2]);
                    }
                    if (HasAttribute(VizRenderPresentationStatePublicTags.FrameExtent))
                    {
                        double[] values = GetDoubleArray(VizRenderPresentationStatePublicTags.FrameExtent);
                        frameGeom.Extent = new System.Drawing.SizeF((float)values[0], (float)values[1]);
                    }
                    if (HasAttribute(VizRenderPresentationStatePublicTags.FrameAxes))
                    {
                        // Axes hold six values: the first three give the X axis and the next three
                        // the Y axis. Example: {1,0,0, 0,1,0} gives AxisX (1,0,0) and AxisY
                        // (0,1,0).
                        double[] values = GetDoubleArray(VizRenderPresentationStatePublicTags.FrameAxes);
                        frameGeom.AxisX = new Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom.Point3F((float)values[0], (float)values[1], (float)values[2]);
                        frameGeom.AxisY = new Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom.Point3F((float)values[3], (float)values[4], (float)values[5]);
                    }
                    if (HasAttribute(VizRenderPresentationStatePublicTags.FrameSlab))
                    {
                        double[] values = GetDoubleArray(VizRenderPresentationStatePublicTags.FrameSlab);
                        frameGeom.SlabLower = (float)values[0];
                        frameGeom.SlabUpper = (float)values[1];
                    }
                }
                else if (DataObject.IsKindOfType("ConeGeometry"))
                {
                    // Cone geometry uses the same layouts, plus a two-value field of view and a
                    // single view distance.
                    geom = new DICOM.ConeGeometry();
                    DICOM.ConeGeometry cone = (DICOM.ConeGeometry)geom;

                    if (HasAttribute(VizRenderPresentationStatePublicTags.ConeOrigin))
                    {
                        double[] values = GetDoubleArray(VizRenderPresentationStatePublicTags.ConeOrigin);
                        cone.Origin = new Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom.Point3F(
                            (float)values[0], (float)values[1], (float)values[2]);
                    }
                    if (HasAttribute(VizRenderPresentationStatePublicTags.ConeFieldOfView))
                    {
                        double[] values = GetDoubleArray(VizRenderPresentationStatePublicTags.ConeFieldOfView);
                        cone.FieldOfView = new System.Drawing.SizeF((float)values[0], (float)values[1]);
                    }
                    if (HasAttribute(VizRenderPresentationStatePublicTags.ConeAxes))
                    {
                        double[] values = GetDoubleArray(VizRenderPresentationStatePublicTags.ConeAxes);
                        cone.AxisX = new Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom.Point3F((float)values[0], (float)values[1], (float)values[2]);
                        cone.AxisY = new Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom.Point3F((float)values[3], (float)values[4], (float)values[5]);
                    }
                    if (HasAttribute(VizRenderPresentationStatePublicTags.ConeSlab))
                    {
                        double[] values = GetDoubleArray(VizRenderPresentationStatePublicTags.ConeSlab);
                        cone.SlabLower = (float)values[0];
                        cone.SlabUpper = (float)values[1];
                    }
                    if (HasAttribute(VizRenderPresentationStatePublicTags.ConeViewDistance))
                    {
                        double value = GetDouble(VizRenderPresentationStatePublicTags.ConeViewDistance);
                        cone.ViewDistance = (float)value;
                    }
                }
                else if (DataObject.IsKindOfType("RibbonGeometry"))
                {
                    geom = new DICOM.RibbonGeometry();
                    DICOM.RibbonGeometry ribbon = (DICOM.RibbonGeometry)geom;

                    if (HasAttribute(VizRenderPresentationStatePublicTags.RibbonCenterline))
                    {
                        double[] values = GetDoubleArray(VizRenderPresentationStatePublicTags.RibbonCenterline);
                        // The centerline is a flat list of x, y, z triples, and integer division
                        // drops a trailing partial point. Example: 7 values give 2 points, from
                        // values 0 to 5.
                        Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom.Point3F[] pts = new Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom.Point3F[values.Length / 3];
                        for (int i = 0; i < pts.Length; i++)
                        {
                            pts[i] = new Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom.Point3F((float)values[3 * i], (float)values[3 * i + 1], (float)values[3 * i + 2]);
                        }
                        ribbon.Centerline = pts;
                    }
                    if (HasAttribute(VizRenderPresentationStatePublicTags.RibbonLinearDirection))
                    {
                        double[] values = GetDoubleArray(VizRenderPresentationStatePublicTags.RibbonLinearDirection);
                        ribbon.LinearDirection = new Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom.Point3F((float)values[0], (float)values[1], (float)values[2]);
                    }
                    if (HasAttribute(VizRenderPresentationStatePublicTags.RibbonSlab))
                    {
                        double[] values = GetDoubleArray(VizRenderPresentationStatePublicTags.RibbonSlab);
                        ribbon.SlabLower = (float)values[0];
                        ribbon.SlabUpper = (float)values[1];
                    }
                    if (HasAttribute(VizRenderPresentationStatePublicTags.RibbonXExtent))
                    {
                        // XExtent is a single value, while YExtent holds two, a lower then an
                        // upper bound.
                        double value = GetDouble(VizRenderPresentationStatePublicTags.RibbonXExtent);
                        ribbon.XExtent = (float)value;
                    }
                    if (HasAttribute(VizRenderPresentationStatePublicTags.RibbonYExtent))
                    {
                        double[] values = GetDoubleArray(VizRenderPresentationStatePublicTags.RibbonYExtent);
                        ribbon.YLower = (float)values[0];
                        ribbon.YUpper = (float)values[1];
                    }
                }
                else
                {
                    JLog.Info = "Unsupported view geometry found.";
                }
                return geom;
            }
        }




        public virtual DICOM.Visual Visual
        {
            get
            {
                DICOM.Visual vis = new DICOM.Visual();
                // The visual type comes from the object's ObjectType; each other field is set only
                // when its attribute is present.
                vis.Type = ObjectType;


                if (HasAttribute(VizRenderPresentationStatePublicTags.VisualThreshold))
                    vis.Threshold = GetDouble(VizRenderPresentationStatePublicTags.VisualThreshold);

                if (HasAttribute(VizRenderPresentationStatePublicTags.VisualOpacity))
                    vis.Opacity = GetDouble(VizRenderPresentationStatePublicTags.VisualOpacity);

                if (HasAttribute(VizRenderPresentationStatePublicTags.VisualColor))
                {
                    vis.Color = GetUInt32(VizRenderPresentationStatePublicTags.VisualColor);
                }

                if (HasAttribute(VizRenderPresentationStatePublicTags.VisualIlluminationAmbient))
                {
                    vis.IlluminationAmbient = GetDouble(VizRenderPresentationStatePublicTags.VisualIlluminationAmbient);
                }
                if (HasAttribute(VizRenderPresentationStatePublicTags.VisualIlluminationDiffuse))
                {
                    vis.IlluminationDiffuse = GetDouble(VizRenderPresentationStatePublicTags.VisualIlluminationDiffuse);
                }
                if (HasAttribute(VizRenderPresentationStatePublicTags.VisualIlluminationSpecular))
                {
                    vis.IlluminationSpecular = GetDouble(VizRenderPresentationStatePublicTags.VisualIlluminationSpecular);
                }
                if (HasAttribute(VizRenderPresentationStatePublicTags.VisualIlluminationSpecularPower))
                {
                    vis.IlluminationSpecularPower = GetDouble(VizRenderPresentationStatePublicTags.VisualIlluminationSpecularPower);
                }



                if (HasAttribute(VizRenderPresentationStatePublicTags.OpacityMapSequence))
                {
                    IDataObject[] seq = GetObjectArray(VizRenderPresentationStatePublicTags.OpacityMapSequence);
                    // For each map, mask, cut and mesh sequence, only the first item is decoded,
                    // by a fresh codec on that item.
                    PresentationCodec opCodec = new PresentationCodec(seq[0]);
                    vis.OpacityMap = opCodec.OpacityMap;
                }

                if (HasAttribute(VizRenderPresentationStatePublicTags.IntensityMapSequence))
                {
                    IDataObject[] seq = GetObjectArray(VizRenderPresentationStatePublicTags.IntensityMapSequence);
                    PresentationCodec opCodec = new PresentationCodec(seq[0]);
                    vis.IntensityMap = opCodec.IntensityMap;
                }

                if (HasAttribute(VizRenderPresentationStatePublicTags.ColorMapSequence))
                {
                    IDataObject[] seq = GetObjectArray(VizRenderPresentationStatePublicTags.ColorMapSequence);
                    PresentationCodec colCodec = new PresentationCodec(seq[0]);
                    vis.ColorMap = colCodec.ColorMap;
                }

                if (HasAttribute(VizRenderPresentationStatePublicTags.VolumeMaskSequence))
                {
                    IDataObject[] seq = GetObjectArray(VizRenderPresentationStatePublicTags.VolumeMaskSequence);
                    PresentationCodec opCodec = new PresentationCodec(seq[0]);
                    vis.VolumeMask = opCodec.VolumeMask;
                }

                if (HasAttribute(VizRenderPresentationStatePublicTags.CutSequence))
                {
                    IDataObject[] seq = GetObjectArray(VizRenderPresentationStatePublicTags.CutSequence);
                    PresentationCodec opCodec = new PresentationCodec(seq[0]);
                    vis.VolumeCut = opCodec.Cut;
                }


                if (HasAttribute(VizRenderPresentationStatePublicTags.MeshSequence))
                {
                    IDataObject[] seq = GetObjectArray(VizRenderPresentationStatePublicTags.MeshSequence);
                    PresentationCodec opCodec = new PresentationCodec(seq[0]);
                    vis.VolumeMesh = opCodec.VolumeMesh;
                }


                if (HasAttribute(VizRenderPresentationStatePublicTags.VisualOverlaid))
                {
                    // Any non-zero stored value means overlaid.
                    vis.Overlaid = GetUInt16(VizRenderPresentationStatePublicTags.VisualOverlaid) != 0;
                }

                if (HasAttribute(VizRenderPresentationStatePublicTags.VisualInterpolationMode))
                {
                    vis.InterpolationMode = GetString(VizRenderPresentationStatePublicTags.VisualInterpolationMode);
                }



                return vis;
            }
        }


        public virtual DICOM.LightSource LightSource
        {
            get
            {
                // The kind of the object selects the subclass; an unsupported kind returns null
                // before the shared fields are read.
                DICOM.LightSource light = null;
                if (DataObject.IsKindOfType("ParallelLight"))
                {
                    light = new DICOM.ParallelLightSource();
                    if (HasAttribute(VizRenderPresentationStatePublicTags.Direction))
                    {
                        double[] values = GetDoubleArray(VizRenderPresentationStatePublicTags.Direction);
                        // A parallel light's direction is set only from exactly three values; any
                        // other count leaves it unset.
                        if (values != null && values.Length == 3)
                            ((DICOM.ParallelLightSource)light).Direction =
                                new Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom.Point3F((float)values[0], (float)values[1], (float)values[2]);
                    }
                }
                else if (DataObject.IsKindOfType("DivergingLight"))
                {
                    light = new DICOM.DivergingLightSource();
                    if (HasAttribute(VizRenderPresentationStatePublicTags.Origin))
                    {
                        // The diverging light's origin is taken from the first three values.
                        double[] values = GetDoubleArray(VizRenderPresentationStatePublicTags.Origin);
                        ((DICOM.DivergingLightSource)light).Origin =
                            new Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom.Point3F((float)values[0], (float)values[1], (float)values[2]);
                    }
                }
                else if (DataObject.IsKindOfType("AmbientLight"))
                {
                    light = new DICOM.AmbientLightSource();
                }
                else
                {
                    JLog.Info = "Unsupported LightSource type found.";
                    return null;
                }

                // Intensity, anchor and colour are read for all three kinds, each only when
                // present.
                if (HasAttribute(VizRenderPresentationStatePublicTags.Intensity))
                {
                    light.Intensity = GetDouble(VizRenderPresentationStatePublicTags.Intensity);
                }
                if (HasAttribute(VizRenderPresentationStatePublicTags.LightAnchor))
                    light.LightAnchor = GetString(VizRenderPresentationStatePublicTags.LightAnchor);

                if (HasAttribute(VizRenderPresentationStatePublicTags.LightColor))
                {
                    light.Color = GetUInt32(VizRenderPresentationStatePublicTags.LightColor);
                }

                return light;
            }

        }

        public virtual DICOM.Cut Cut
        {
            get
            {
                DICOM.Cut cut = null;

                // A SceneCodec on the same object tells a plane from a set; anything else is
                // logged and gives null.
                SceneCodec cutCodec = new SceneCodec(DataObject);
                if (cutCodec.IsCutPlane)
                {
                    DICOM.CutPlane plane = new DICOM.CutPlane();
                    double[] origin = cutCodec.CutPlaneOrigin;
                    // Origin and normal are each x, y, z triples.
                    plane.Origin = new Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom.Point3F((float)origin[0], (float)origin[1], (float)origin[2]);
                    double[] normal = cutCodec.CutPlaneNormal;
                    plane.Normal = new Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom.Point3F((float)normal[0], (float)normal[1], (float)normal[2]);
                    cut = plane;
                }
                else if (cutCodec.IsCutSet)
                {
                    DICOM.CutSet set = new DICOM.CutSet();
                    set.Type = cutCodec.CutSetType;
                    IDataObject[] seq = cutCodec.Cuts;
                    DICOM.Cut[] cuts = new DICOM.Cut[seq.Length];
                    for (int i = 0; i < seq.Length; i++)
                    {
                        // Each member of a set is decoded by a fresh codec, so sets can nest; a
                        // member of unsupported kind becomes a null entry.
                        PresentationCodec pCodec = new PresentationCodec(seq[i]);
                        cuts[i] = pCodec.Cut;
                    }
                    set.Cuts = cuts;
                    cut = set;
                }
                else
                {
                    JLog.Info = "Unsupported Cut type found.";
                }
                return cut;
            }
        }


        public virtual double[] OpacityMap
        {
            get
            {
                // Null when the attribute is absent; the intensity and colour maps below follow
                // the same rule.
                double[] om = null;
                if (HasAttribute(VizRenderPresentationStatePublicTags.OpacityMapData))
                {
                    om = GetDoubleArray(VizRenderPresentationStatePublicTags.OpacityMapData);
                }
                return om;
            }
        }

        public virtual double[] IntensityMap
        {
            get
            {
                double[] im = null;
                if (HasAttribute(VizRenderPresentationStatePublicTags.IntensityMapData))
                {
                    im = GetDoubleArray(VizRenderPresentationStatePublicTags.IntensityMapData);
                }
                return im;
            }
        }

        public virtual double[] ColorMap
        {
            get
            {
                double[] cm = null;
                if (HasAttribute(VizRenderPresentationStatePublicTags.ColorMapData))
                {
                    cm = GetDoubleArray(VizRenderPresentationStatePublicTags.ColorMapData);
                }
                return cm;
            }
        }

        public virtual DICOM.Mask VolumeMask
        {
            get
            {
                // Ok is reset before the reads and checked after them; if it is false by then, the
                // getter returns null instead of a partly filled mask.
                base.Ok = true;
                DICOM.Mask mask = new DICOM.Mask();
                if (HasAttribute(VizRenderPresentationStatePublicTags.VolumeAlignment))
                {
                    // Alignment holds two values, row then plane; size and offset hold three each.
                    int[] alignment = GetInt32Array(VizRenderPresentationStatePublicTags.VolumeAlignment);
                    mask.RowAlignment = alignment[0];
                    mask.PlaneAlignment = alignment[1];
                }
                if (HasAttribute(VizRenderPresentationStatePublicTags.VolumeSize))
                {
                    int[] size = GetInt32Array(VizRenderPresentationStatePublicTags.VolumeSize);
                    mask.Size = new Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom.Size3(size[0], size[1], size[2]);
                }
                if (HasAttribute(VizRenderPresentationStatePublicTags.VolumeOffset))
                {
                    int[] offset = GetInt32Array(VizRenderPresentationStatePublicTags.VolumeOffset);
                    mask.Offset = new Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom.Point3(offset[0], offset[1], offset[2]);
                }

                if (HasAttribute(VizRenderPresentationStatePublicTags.VolumeData))
                {
                    mask.Data = GetPrimitiveArray(VizRenderPresentationStatePublicTags.VolumeData);
                }

                // Uid, time and date are read without a presence check.
                mask.Uid = GetString(VizRenderPresentationStatePublicTags.VolumeUid);

                mask.Time = GetString(VizRenderPresentationStatePublicTags.VolumeTime);

                mask.Date = GetString(VizRenderPresentationStatePublicTags.VolumeDate);

                if (!base.Ok)
                {
                    mask = null;
                }
                return mask;
            }
        }

        public virtual DICOM.Mesh VolumeMesh
        {
            get
            {
                // Decoding, including child meshes, is done recursively by DecodeMesh.
                return DecodeMesh(DataObject);
            }
        }

        public static IDataObject CreatePresentationstate()
        {
            // Create Presentation Object
            IDataObject p = DICOMCodec.CreateHierarchicalDataObject("PresentationState",
                PIIMCodec.DEFAULT_BROKER_CONTEXT);
            // Update instance UID, SOP class
            PIIMCodec codec = new PIIMCodec(p);
            // Each new state gets a newly created SOP Instance UID and a fixed SOP Class UID.
            codec.CreateSOPInstanceUID();
            codec.SOPClassUID = "1.2.840.10008.5.1.4.1.1.11.1";
            return p;
        }

        public static IDataObject CreatePresentationstate(IDataObject[] pictures)
        {
            // Display settings come from the first picture only, so pictures must be non-null and
            // non-empty. That picture's single-image series reference is then removed and rebuilt
            // from all the pictures.
            IDataObject p = CreatePresentationstate(pictures[0]);
            PresentationCodec pCodec = new PresentationCodec(p);
            pCodec.RemoveTag(ImageBrokerPublicTags.SeriesReferences);
            pCodec.AddSeriesReferences(pictures);
            return p;
        }

        public static IDataObject CreatePresentationstate(IDataObject picture)
        {
            IDataObject p = CreatePresentationstate();
            // A null picture gives a bare state that holds only its UIDs.
            if (picture != null)
            {
                PresentationCodec pCodec = new PresentationCodec(p);
                PIIMCodec picCodec = new PIIMCodec(picture);
                // Series References
                pCodec.AddSeriesReferences(new IDataObject[] { picture });
                // Displayed area
                DICOM.DisplayedArea displayedArea = new DICOM.DisplayedArea(picture);
                // The displayed area is built from the picture, as a single entry.
                pCodec.DisplayedAreas = new DICOM.DisplayedArea[] { displayedArea };

                // Negatives must get inverse gtraffos in the
                // presentation state. Positives get standard gtraffos.
                DICOM.PresentationGLTrafo gTraffo = new DICOM.PresentationGLTrafo();
                // MONOCHROME1 pictures (compared ignoring case) get an inverse presentation
                // transform; all others get the default one.
                if (Zentevik.EvvaVex.Private.Viewing.Display.Basic.Compare.EqualsIgnoreCase(picCodec.PhotometricInterpretation, "MONOCHROME1"))
                    gTraffo.Inverse = true;
                // The picture's modality and VOI transforms are copied below only when it has
                // them.
                pCodec.PresentationGLTrafo = gTraffo;

                // Modality Lut/transform?
                if (picCodec.HasModalityGLTrafos())
                    pCodec.ModalityGLTrafos = picCodec.ModalityGLTrafos;

                // XA image
                if (picCodec.HasVOIGLTrafos())
                    pCodec.VOIGLTrafos = picCodec.VOIGLTrafos;
            }
            return p;
        }

        private DICOM.Mesh DecodeMesh(IDataObject meshObject)
        {
            DICOM.Mesh mesh = null;
            SceneCodec meshCodec = new SceneCodec(meshObject);
            // A non-mesh object gives null, which for a child mesh means a null entry in
            // ChildMeshes.
            if (meshCodec.IsMesh)
            {
                mesh = new DICOM.Mesh();
                mesh.Id = meshCodec.MeshId;
                mesh.Color = meshCodec.MeshColor;
                // The five illumination and material values are read as a group, gated only on the
                // ambient attribute.
                if (meshCodec.HasAttribute(VizRenderPresentationStatePublicTags.VisualIlluminationAmbient))
                {
                    mesh.IlluminationAmbient = meshCodec.IlluminationAmbient;
                    mesh.IlluminationDiffuse = meshCodec.IlluminationDiffuse;
                    mesh.IlluminationSpecular = meshCodec.IlluminationSpecular;
                    mesh.IlluminationSpecularPower = meshCodec.IlluminationSpecularPower;
                    mesh.MaterialOpacity = meshCodec.MaterialOpacity;
                }
                if (meshCodec.HasAttribute(VizRenderPresentationStatePublicTags.MeshDrawStyle))
                {
                    mesh.DrawStyle = meshCodec.DrawStyle;
                }
                IDataObject[] subMeshes = meshCodec.MeshChildMeshes;
                // Child meshes and sections exclude each other: with children the sections are not
                // read, and without them the sections (or null) become the mesh's sections.
                if (subMeshes != null && subMeshes.Length > 0)
                {
                    DICOM.Mesh[] children = new DICOM.Mesh[subMeshes.Length];
                    for (int i = 0; i < subMeshes.Length; i++)
                    {
                        IDataObject childMesh = subMeshes[i];
                        // Each child is decoded by this method recursively.
                        children[i] = DecodeMesh(childMesh);
                    }
                    mesh.ChildMeshes = children;
                }
                else
                {
                    IDataObject[] sections = meshCodec.MeshSections;
                    DICOM.MeshSection[] dicomSec = null;
                    if (sections != null)
                    {
                        dicomSec = new DICOM.MeshSection[sections.Length];
                        for (int i = 0; i < sections.Length; i++)
                        {
                            // Each section gets its own SceneCodec, and its fields are copied one
                            // for one.
                            SceneCodec subCodec = new SceneCodec(sections[i]);
                            dicomSec[i] = new DICOM.MeshSection();
                            dicomSec[i].Id = subCodec.MeshSectionId;
                            dicomSec[i].VertexConnectivity = subCodec.MeshSectionVertexConnectivity;
                            dicomSec[i].VertexFormat = subCodec.MeshSectionVertexFormat;
                            dicomSec[i].VertexSize = subCodec.MeshSectionVertexSize;
                            dicomSec[i].VertexData = subCodec.MeshSectionVertexData;
                            dicomSec[i].IndexSize = subCodec.MeshSectionIndexSize;
                            dicomSec[i].IndexData = subCodec.MeshSectionIndexData;
                        }
                    }
                    mesh.Sections = dicomSec;
                }
            }
            return mesh;
        }
    }
}
