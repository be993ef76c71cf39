/*
 * Holds the parameters of a display presentation state as nested classes under the abstract DICOM
 * base, which gives every type a shallow Clone and a ToString built by ObjectInfo. Types derived
 * from Referenced carry an optional ImageReferences set that decides which images they apply to: a
 * null set matches every image for References but none for ExplicitlyReferences. The set is built
 * through ImageReferences.Add and ImageReference.AddFrame, which keep frame lists sorted and merge
 * entries for the same instance. Gray-level transforms compare their LUT lists element by element,
 * and the remaining types, from overlays and annotations to 3-D scenes, mostly store values for
 * other code to read.
 */
namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
    using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
    using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
    using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory;
    using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
    using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Text;

    /// <summary>
    /// A graphical presentation state is the result of applying graphical visualization parameters to
    /// a selection of referenced images. If a COI is contained in the parent of the visual info then it
    /// is applied to the specified images. It is object independent but requires the specification of an
    /// object from which the visualization parameters are derived. graphical presentation state information
    /// should be generally stored separately for each COI.
    /// </summary>
    public abstract class DICOM:
            ICloneable
    {
        /// <summary>
        /// Returns true only when type equals one of the five names POINT, POLYLINE, INTERPOLATED,
        /// CIRCLE or ELLIPSE, ignoring case through Compare.EqualsIgnoreCase. A null type returns
        /// false before any comparison runs. For example "Circle" gives true, while "TEXT" or an
        /// empty string gives false.
        /// </summary>
        public static bool IsDICOMGraphicType(string type)
        {
            return type != null && (Compare.EqualsIgnoreCase(type, "POINT") || Compare.EqualsIgnoreCase(type, "POLYLINE") ||
                                    Compare.EqualsIgnoreCase(type, "INTERPOLATED") ||
                                    Compare.EqualsIgnoreCase(type, "CIRCLE") || Compare.EqualsIgnoreCase(type, "ELLIPSE"));
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so arrays, lists and nested objects such as an
        /// ImageReferences set, a LUT array or a frame array are the same instances in the clone
        /// and the original. Methods that replace an array, such as AddLut, AddFrame or AddVisual,
        /// change only the object they are called on. ImageReferences.Add, however, appends to its
        /// list in place, so once that list exists both copies see the new entry.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }


        /// <summary>
        /// Subclasses that hold children call this first and then append each child's string on a
        /// new line, so the text shows the parent description above its members.
        /// </summary>
        public override string ToString()
        {
            return ObjectInfo.ToString(this);
        }


        #region Image Reference Structures

        /// <summary>
        /// This class is is the base class of all classes containing
        /// references to specific images.
        /// </summary>
        public abstract class Referenced : DICOM
        {
            /// <summary>
            /// Null means no image restriction at all; References and ExplicitlyReferences below
            /// treat that case in opposite ways.
            /// </summary>
            private ImageReferences imageReferences;

            public virtual ImageReferences ImageReferences
            {
                get
                {
                    return imageReferences;
                }
                set
                {
                    imageReferences = value;
                }
            }

            /// <summary>
            /// With no reference set the item applies to every image, so any argument gives true,
            /// even one whose UIDs match nothing. Otherwise the set decides, which in turn asks
            /// ImageReference.References of each of its entries.
            /// </summary>
            public virtual bool References(ImageReference aReference)
            {
                if (imageReferences != null)
                {
                    return imageReferences.References(aReference);
                }
                else
                {
                    return true;
                }
            }


            /// <summary>
            /// Unlike References, a missing reference set yields false here, so this tells whether
            /// the item names the image itself instead of applying to all images by default.
            /// </summary>
            public virtual bool ExplicitlyReferences(ImageReference aReference)
            {
                if (imageReferences != null)
                {
                    return imageReferences.ExplicitlyReferences(aReference);
                }
                return false;
            }

            /// <summary>
            /// The reference set follows the base string on its own line; nothing is appended when
            /// the set is null.
            /// </summary>
            public override string ToString()
            {
                StringBuilder rp = new StringBuilder();
                if (imageReferences != null)
                {
                    rp.Append("\n" + imageReferences);
                }
                return "" + base.ToString() + rp;
            }

            /// <summary>
            /// Only the reference sets are compared, through Compare.Equals, and any Referenced is
            /// accepted as the other side. Two items of different subclasses with equal sets
            /// therefore count as equal at this level; SeriesReference adds its series UID on top
            /// of this check.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (obj != null && obj is Referenced)
                {
                    Referenced other = (Referenced)obj;
                    return Compare.Equals(imageReferences, other.imageReferences);
                }
                return false;
            }
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }


            /// <summary>
            /// Avoid external instanitation
            /// </summary>
            protected Referenced()
            {
            }
        }

        //-------------------------------------------------

        public class ImageReferences : DICOM
        {
            /// <summary>
            /// Cache of the list below, built on demand by AsArray and set back to null whenever
            /// Add appends a new entry.
            /// </summary>
            private ImageReference[] imageReferenceArray;
            /// <summary>
            /// The list that holds the entries; it stays null until the first Add, and References
            /// and ExplicitlyReferences read null as "no restriction" and "nothing named"
            /// respectively.
            /// </summary>
            private List<ImageReference> imageReferenceList;

            /// <summary>
            /// Rebuilds the cache from the list only when the cache is null, so after an Add the
            /// next read pays for one ToArray and later reads return the same array instance.
            /// Returns null when nothing was ever added. Frame merges done by Add change entries in
            /// place, so they show through an already cached array without a rebuild.
            /// </summary>
            public virtual ImageReference[] AsArray
            {
                get
                {
                    if (imageReferenceArray == null)
                    {
                        if (imageReferenceList != null)
                        {
                            imageReferenceArray = imageReferenceList.ToArray();
                        }
                    }
                    return imageReferenceArray;
                }
            }

            /// <summary>
            /// Adds a reference while merging frame lists of the same instance. Example: with an
            /// entry for instance X with frames {1,3}, adding X with frames {2} changes that entry
            /// to {1,2,3} and appends nothing. Adding X with no frames appends a separate
            /// whole-image entry, and from then on the first check drops every later X reference of
            /// the same class, whatever its frames.
            /// </summary>
            public virtual void Add(ImageReference aReference)
            {
                // Anything already covered by a whole-image entry of the same instance is dropped.
                // Frames are merged below, so frames not listed yet are kept.
                if (imageReferenceList != null && imageReferenceList.Exists(r => r.Frames == null && r.References(aReference)))
                {
                    return;
                }
                // The first entry is stored directly; the cache needs no reset because AsArray
                // only fills it from an existing list.
                if (imageReferenceList == null)
                {
                    imageReferenceList = new List<ImageReference> { aReference };
                    return;
                }
                // Merging happens only when both the new reference and an existing entry carry
                // frames. The entry is matched by instance UID alone with string ==, which
                // compares contents, and the class UID is not checked. The first such entry
                // absorbs the frames through AddFrames, which keeps them sorted and unique.
                if (!Utils.IsNullOrEmpty(aReference.Frames))
                {
                    foreach (ImageReference currentReference in imageReferenceList)
                    {
                        if ((currentReference.SOPInstanceUID == aReference.SOPInstanceUID) &&
                            !Utils.IsNullOrEmpty(currentReference.Frames))
                        {
                            currentReference.AddFrames(aReference.Frames);
                            // Returning here skips the cache reset; the cached array holds the
                            // same entry object, so its merged frames are still visible through
                            // it.
                            return;
                        }
                    }
                }
                imageReferenceList.Add(aReference);
                // Drops the cache so the next AsArray read includes the entry just appended.
                imageReferenceArray = null;
            }


            /// <summary>
            /// No list means no restriction, so every reference matches. Otherwise the first entry
            /// whose References accepts aReference decides. For example an entry with frames {2,4}
            /// accepts a query for frame {4} of the same instance and class, and rejects one for
            /// {3}.
            /// </summary>
            public virtual bool References(ImageReference aReference)
            {
                if (imageReferenceList == null)
                {
                    return true;
                }
                for (int i = 0; i < imageReferenceList.Count; i++)
                {
                    if (imageReferenceList[i].References(aReference))
                    {
                        return true;
                    }
                }
                return false;
            }


            /// <summary>
            /// Runs the same per-entry test as References; the only difference is the empty case,
            /// where a set without a list names no image and returns false.
            /// </summary>
            public virtual bool ExplicitlyReferences(ImageReference aReference)
            {
                if (imageReferenceList == null)
                {
                    return false;
                }
                for (int i = 0; i < imageReferenceList.Count; i++)
                {
                    if (imageReferenceList[i].References(aReference))
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Each entry follows the base text on its own line, in the order the entries were
            /// added.
            /// </summary>
            public override string ToString()
            {
                StringBuilder rp = new StringBuilder();
                if (imageReferenceList != null)
                {
                    for (int i = 0; i < imageReferenceList.Count; i++)
                    {
                        rp.Append("\n" + imageReferenceList[i]);
                    }
                }
                return "" + base.ToString() + rp;
            }

            /// <summary>
            /// The lists are compared through the three-argument Compare.Equals overload; the
            /// cached arrays play no part, so two sets that differ only in whether AsArray was read
            /// still compare equal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (obj != null && obj is ImageReferences)
                {
                    ImageReferences other = (ImageReferences)obj;
                    return Compare.Equals(imageReferenceList, other.imageReferenceList, true);
                }
                return false;
            }
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        /// <summary>
        /// Pairs a series instance UID with the inherited image reference set, so a query can be
        /// restricted to one series and then to images within it.
        /// </summary>
        public class SeriesReference : Referenced
        {
            private readonly string seriesInstanceUID;
            public virtual string SeriesInstanceUID
            {
                get
                {
                    return seriesInstanceUID;
                }
            }

            /// <summary>
            /// The UID is fixed here for the lifetime of the object, since the field is readonly
            /// and has no setter.
            /// </summary>
            public SeriesReference(string aSeriesInstanceUID)
            {
                seriesInstanceUID = aSeriesInstanceUID;
            }

            /// <summary>
            /// A null seriesUID skips the series test; otherwise the UIDs must be equal first.
            /// Because the inherited References returns true when no image set exists, a series
            /// without image references matches every image of that series. Example: series "A"
            /// with no image set matches (image, "A") and (image, null) but never (image, "B").
            /// </summary>
            public virtual bool References(ImageReference aReference, string seriesUID)
            {
                return (seriesUID == null || Compare.Equals(seriesInstanceUID, seriesUID))
                       && References(aReference);
            }


            /// <summary>
            /// Same series test, but the image test uses ExplicitlyReferences, so a series with no
            /// image set never matches here.
            /// </summary>
            public virtual bool ExplicitlyReferences(ImageReference aReference, string seriesUID)
            {
                return (seriesUID == null || Compare.Equals(seriesInstanceUID, seriesUID))
                       && ExplicitlyReferences(aReference);
            }

            /// <summary>
            /// Requires an equal series UID and equal image reference sets; base.Equals contributes
            /// only the latter.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (obj != null && obj is SeriesReference)
                {
                    SeriesReference other = (SeriesReference)obj;
                    return (Compare.Equals(seriesInstanceUID, other.seriesInstanceUID) &&
                            base.Equals(obj));
                }
                return false;
            }
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        /// <summary>
        /// Collects series references in insertion order; the array stays null until the first Add.
        /// </summary>
        public class SeriesReferences : DICOM
        {
            private SeriesReference[] seriesReferenceArray;

            public virtual SeriesReference[] AsArray
            {
                get
                {
                    return seriesReferenceArray;
                }
            }


            /// <summary>
            /// The image references of all series, collected into a new ImageReferences, so the
            /// series' own lists are left unchanged. Null when no series has image references.
            /// </summary>
            public virtual ImageReferences ImageReferences
            {
                get
                {
                    ImageReferences allImages = null;
                    if (seriesReferenceArray != null)
                    {
                        for (int i = 0; i < seriesReferenceArray.Length; i++)
                        {
                            // Series without an image set contribute nothing, so the result is
                            // null only when no series has a set. A series whose set has no
                            // entries still makes the result non-null, just empty.
                            ImageReferences seriesImages = seriesReferenceArray[i].ImageReferences;
                            if (seriesImages != null)
                            {
                                if (allImages == null)
                                {
                                    allImages = new ImageReferences();
                                }
                                ImageReference[] images = seriesImages.AsArray;
                                if (images != null)
                                {
                                    for (int j = 0; j < images.Length; j++)
                                    {
                                        // Going through Add means its merge rules apply across
                                        // series: frame lists of the same instance are combined,
                                        // and once a whole-image entry for an instance exists,
                                        // later references to that instance from other series are
                                        // dropped.
                                        allImages.Add(images[j]);
                                    }
                                }
                            }
                        }
                    }
                    return allImages;
                }
            }

            /// <summary>
            /// Appends without checking for duplicates, so the same series UID can appear twice;
            /// the field is replaced by the array ArrayFactory.AddElement returns.
            /// </summary>
            public virtual void Add(SeriesReference aReference)
            {
                if (seriesReferenceArray == null)
                {
                    seriesReferenceArray = new[] { aReference };
                }
                else
                {
                    seriesReferenceArray = (SeriesReference[])ArrayFactory.AddElement(seriesReferenceArray, aReference);
                }
            }


            /// <summary>
            /// An empty collection restricts nothing and returns true; otherwise any series that
            /// matches both the series UID and the image decides. With series A and B, a query
            /// naming series B can only match through B.
            /// </summary>
            public virtual bool References(ImageReference aReference, string seriesUID)
            {
                if (seriesReferenceArray == null)
                {
                    return true;
                }
                for (int i = 0; i < seriesReferenceArray.Length; i++)
                {
                    if (seriesReferenceArray[i].References(aReference, seriesUID))
                    {
                        return true;
                    }
                }
                return false;
            }


            /// <summary>
            /// An empty collection names no image and returns false; otherwise a match needs a
            /// series whose explicit image set contains the image.
            /// </summary>
            public virtual bool ExplicitlyReferences(ImageReference aReference, string seriesUID)
            {
                if (seriesReferenceArray == null)
                {
                    return false;
                }
                for (int i = 0; i < seriesReferenceArray.Length; i++)
                {
                    if (seriesReferenceArray[i].ExplicitlyReferences(aReference, seriesUID))
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Each series follows the base text on its own line, in insertion order.
            /// </summary>
            public override string ToString()
            {
                StringBuilder rp = new StringBuilder();
                if (seriesReferenceArray != null)
                {
                    for (int i = 0; i < seriesReferenceArray.Length; i++)
                    {
                        rp.Append("\n" + seriesReferenceArray[i]);
                    }
                }
                return "" + base.ToString() + rp;
            }

            /// <summary>
            /// Compares the series arrays through the three-argument Compare.Equals overload; the
            /// array is the only state this class holds.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (obj != null && obj is SeriesReferences)
                {
                    SeriesReferences other = (SeriesReferences)obj;
                    return Compare.Equals(seriesReferenceArray, other.seriesReferenceArray, true);
                }
                return false;
            }
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        /// <summary>
        /// Identifies one image by SOP instance and class UID, optionally narrowed to frame
        /// numbers; a null frame list stands for the whole image.
        /// </summary>
        public class ImageReference : DICOM
        {
            /// <summary>
            /// Unique Identifier for the SOP instance of the
            /// referenced image.
            /// </summary>
            private readonly string sopInstanceUID;

            /// <summary>
            /// SOP class of the reference image.
            /// </summary>
            private readonly string sopClassUID;

            /// <summary>
            /// hashcode computed by xor from sopInstanceUID and sopClassUID.
            /// </summary>
            private readonly int hashCode;

            /// <summary>
            /// List of frame numbers, which are referenced in the reference. May be null, if complete
            /// image is referenced or Include/ExcludeFrameList is set.
            /// </summary>
            private int[] frames;

            public virtual string SOPInstanceUID
            {
                get
                {
                    return sopInstanceUID;
                }
            }

            public virtual string SOPClassUID
            {
                get
                {
                    return sopClassUID;
                }
            }

            /// <summary>
            /// The setter stores the array as given, without the sorting and duplicate removal
            /// AddFrame performs; the hash code is unaffected because it covers only the UIDs.
            /// </summary>
            public virtual int[] Frames
            {
                get
                {
                    return frames;
                }
                set
                {
                    frames = value;
                }
            }

            /// <summary>
            /// The hash is fixed here from the two UIDs and never includes frames, so it stays
            /// valid when frames are added later, and references to different frames of one image
            /// share a hash. The frames array is stored by reference, not copied or sorted.
            /// </summary>
            public ImageReference(string aSopInstanceUID, string aSopClassUID, int[] aFrames)
            {
                sopInstanceUID = aSopInstanceUID;
                sopClassUID = aSopClassUID;
                frames = aFrames;

                // Null UIDs are skipped, so two null UIDs give a hash of 0; XOR makes the order of
                // the two terms irrelevant.
                hashCode = 0;
                if (sopInstanceUID != null)
                {
                    hashCode = hashCode ^ sopInstanceUID.GetHashCode();
                }
                if (sopClassUID != null)
                {
                    hashCode = hashCode ^ sopClassUID.GetHashCode();
                }
            }

            /// <summary>
            /// When this reference has no frames, the given array itself is adopted, unsorted, and
            /// the reference narrows from the whole image to those frames. Otherwise each new frame
            /// goes through AddFrame, so the list stays sorted without duplicates, and a null
            /// argument adds nothing. Example: {1,4} plus {4,2} gives {1,2,4}.
            /// </summary>
            public virtual void AddFrames(int[] newFrames)
            {
                if (frames == null)
                {
                    frames = newFrames;
                    return;
                }
                int n = newFrames != null ? newFrames.Length : 0;
                for (int i = 0; i < n; i++)
                {
                    AddFrame(newFrames[i]);
                }
            }


            /// <summary>
            /// Adds a frame to the reference. Frames are added in ascending order. A frame especified several times
            /// is added only once. A frame number below 1 is logged as invalid.
            /// </summary>
            /// <param name="frame"></param>
            public virtual void AddFrame(int frame)
            {
                // A frame below 1 is only reported through JLog.Trace; it is still stored like any
                // other value.
                if (frame < 1)
                {
                    JLog.Trace = "Invalid frame number:" + frame;
                }
                // First frame: a one-element array is trivially sorted.
                if (frames == null)
                {
                    frames = new[] { frame };
                    return;
                }
                int i;
                // Linear scan for a duplicate; a frame already present leaves the array untouched.
                for (i = 0; i < frames.Length; i++)
                {
                    if (frames[i] == frame)
                    {
                        return;
                    }
                }
                // Inserts into a new array one longer: copy the frames smaller than the new one,
                // place it, then copy the rest shifted by one. This relies on the existing frames
                // being sorted. Example: {2,5,9} plus 6 copies 2 and 5, stops at index 2, writes 6
                // there, and moves 9 to index 3, giving {2,5,6,9}.
                int[] extendedFrames = new int[frames.Length + 1];
                for (i = 0; i < frames.Length && frames[i] < frame; i++)
                {
                    extendedFrames[i] = frames[i];
                }
                extendedFrames[i] = frame;
                int j = i + 1;
                while (i < frames.Length)
                {
                    extendedFrames[j++] = frames[i++];
                }
                frames = extendedFrames;

            }

            /// <summary>
            /// References must have equal SOPInstanceUID and SOPClassUID.
            /// If the reference specifies frames then the parameter has specify at least
            /// one frame common with the frames of this object.
            /// </summary>
            /// <param name="aReference"></param>
            /// <returns></returns>
            public virtual bool References(ImageReference aReference)
            {
                // A null argument is rejected with ArgumentException instead of counting as no
                // match, so callers that pass through ImageReferences must not hold null entries.
                if (aReference == null)
                {
                    throw new ArgumentException("ImageReference == null");
                }
                // The cached hash is compared first as a quick reject; equal hashes still need
                // both UIDs to be equal under Compare.Equals.
                if (aReference.hashCode == this.hashCode
                    && Compare.Equals(aReference.sopInstanceUID, this.sopInstanceUID)
                    && Compare.Equals(aReference.sopClassUID, this.sopClassUID))
                {
                    // This reference covers the whole image, so any frame request for the same
                    // image matches.
                    if (frames == null)
                    {
                        return true;
                    }
                    // The query asks for the whole image, which matches any frame-limited entry of
                    // that image as well.
                    if (aReference.frames == null)
                    {
                        return true;
                    }
                    // Otherwise at least one frame must be shared. Example: this {1,3} and query
                    // {3,4} match on 3, while query {2} does not. The cost is the product of the
                    // two lengths.
                    int n1 = frames.Length;
                    for (int i = 0; i < n1; i++)
                    {
                        int n2 = aReference.frames.Length;
                        for (int j = 0; j < n2; j++)
                        {
                            if (aReference.frames[j] == frames[i])
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }



            /// <summary>
            /// Requires equal UIDs and equal frame arrays under Compare.Equals, so X with frames
            /// {1} and X with frames {2} are unequal though they share a hash code, and X with
            /// frames {1} is unequal to X with no frames even though References accepts that pair.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (obj != null && obj is ImageReference)
                {
                    ImageReference other = (ImageReference)obj;
                    return (Compare.Equals(sopInstanceUID, other.sopInstanceUID)
                            && Compare.Equals(sopClassUID, other.sopClassUID)
                            && Compare.Equals(frames, other.frames));
                }
                return false;
            }
            public override int GetHashCode()
            {
                return hashCode;
            }

            /// <summary>
            /// Returns the frames present in both references, in this reference's order. Example:
            /// this {1,3,5} and source {5,3} give {3,5}. Null is returned both when either side has
            /// no frames and when the lists share nothing, so the result alone cannot tell a
            /// whole-image reference from a disjoint one. A null sourceReference throws
            /// NullReferenceException.
            /// </summary>
            public virtual int[] GetCommonFrameReference(ImageReference sourceReference)
            {
                var commonFrames = new List<int>();
                var srcFrames = sourceReference.Frames;
                if (frames != null && srcFrames != null)
                {
                    for (var i = 0; i < frames.Length; i++)
                    {
                        for (var j = 0; j < srcFrames.Length; j++)
                        {
                            if (frames[i] == srcFrames[j])
                                commonFrames.Add(frames[i]);
                        }
                    }
                }
                return commonFrames.Count == 0 ? null : commonFrames.ToArray();
            }
        }
        #endregion

        #region Images

        /// <summary>
        /// Parsed pixel data of an image.
        /// The data is stored in column major order. Rows are stored
        /// consecutively and data values are assigned ascending coordinate indices.
        /// </summary>
        public class PixelData : DICOM
        {

            /// <summary>
            /// Untyped array; nothing in this class checks its element type or length against the
            /// bit depths, sample count or size.
            /// </summary>
            internal Array pixels;


            internal int bitsAllocated;

            internal int bitsStored;

            internal int samplesPerPixel;

            internal bool bandInterleaved;


            /// <summary>
            /// Width and height in pixels, stored as given.
            /// </summary>
            internal Size size;


            internal string photometricInterpretation;

            internal ColorPalette palette;

            public virtual Array Pixels
            {
                get
                {
                    return pixels;
                }
                set
                {
                    pixels = value;
                }
            }


            public virtual int BitsAllocated
            {
                get
                {
                    return bitsAllocated;
                }
                set
                {
                    bitsAllocated = value;
                }
            }

            public virtual int BitsStored
            {
                get
                {
                    return bitsStored;
                }
                set
                {
                    bitsStored = value;
                }
            }

            public virtual int SamplesPerPixel
            {
                get
                {
                    return samplesPerPixel;
                }
                set
                {
                    samplesPerPixel = value;
                }
            }

            public virtual bool BandInterleaved
            {
                get
                {
                    return bandInterleaved;
                }
                set
                {
                    bandInterleaved = value;
                }
            }


            /// <summary>
            /// returns Width X Height of image
            /// </summary>
            public virtual Size Size
            {
                get
                {
                    return size;
                }
                set
                {
                    size = value;
                }
            }


            public virtual string PhotometricInterpretation
            {
                get
                {
                    return photometricInterpretation;
                }
                set
                {
                    photometricInterpretation = value;
                }
            }

            public virtual ColorPalette Palette
            {
                get
                {
                    return palette;
                }
                set
                {
                    palette = value;
                }
            }


            /// <summary>
            /// All values are stored as given. The only check is that a photometric interpretation
            /// of PALETTE COLOR, matched ignoring case, comes with a palette; otherwise
            /// ArgumentException is thrown and no object is returned. Other interpretations accept
            /// a null palette.
            /// </summary>
            public PixelData(Array aPixels, int aBitsAllocated, int aBitsStored, int aSamplesPerPixel,
                             bool aBandInterleaved, Size aSize, string aPhotometricInterpretation,
                             ColorPalette aPalette)
            {
                pixels = aPixels;
                bitsAllocated = aBitsAllocated;
                bitsStored = aBitsStored;
                samplesPerPixel = aSamplesPerPixel;
                bandInterleaved = aBandInterleaved;
                size = aSize;
                photometricInterpretation = aPhotometricInterpretation;
                palette = aPalette;
                if (Compare.EqualsIgnoreCase(photometricInterpretation, "PALETTE COLOR") &&
                    palette == null)
                {
                    throw new ArgumentException("palette may not be null");
                }
            }
        }

        #endregion

        #region Look Up Tables

        /// <summary>
        /// A DISPLAY Color Lookup Table
        /// </summary>
        public class ColorPalette : DICOM
        {
            /// <summary>
            /// Jagged table with one ushort row per channel; this class checks neither the number
            /// of rows nor that they have equal length.
            /// </summary>
            private ushort[][] paletteData; //red, green, blue, alpha
            /// <summary>
            /// Starts at 0; stored as given.
            /// </summary>
            private int firstIndex;

            /// <summary>
            /// Bits starts at 16 and is independent of PaletteData; changing it leaves the table
            /// values as they are.
            /// </summary>
            private int bits = 16; //Default it passess 16 value

            public ColorPalette()
            {
            }
            /// <summary>
            /// Remapped Table Data
            /// Red,Blue,Green,Alpha.
            /// </summary>
            public virtual ushort[][] PaletteData
            {
                get
                {
                    return paletteData;
                }
                set
                {
                    paletteData = value;
                }
            }

            public virtual int FirstIndex
            {
                get
                {
                    return firstIndex;
                }
                set
                {
                    firstIndex = value;
                }
            }


            public virtual int Bits
            {
                get
                {
                    return bits;
                }
                set
                {
                    bits = value;
                }
            }
        }

        /// <summary>
        /// A lookup table holding untyped data with a value representation string, a first mapped
        /// index and a depth; it appears in GLTrafo lists and in Mixing.
        /// </summary>
        public class Lut : DICOM
        {
            private string type;
            private Array lutData;
            private int firstIndex;
            private int depth;

            /// <summary>
            /// Type starts as "US"; FirstIndex and Depth start at 0 and LutData is null.
            /// </summary>
            public Lut()
            {
                type = "US";
            }


            public virtual string Type
            {
                get
                {
                    return type;
                }
                set
                {
                    type = value;
                }
            }

            public virtual Array LutData
            {
                get
                {
                    return lutData;
                }
                set
                {
                    lutData = value;
                }
            }

            public virtual int FirstIndex
            {
                get
                {
                    return firstIndex;
                }
                set
                {
                    firstIndex = value;
                }
            }

            public virtual int Depth
            {
                get
                {
                    return depth;
                }
                set
                {
                    depth = value;
                }
            }

            /// <summary>
            /// Two LUTs are equal when the type (case-sensitive string ==), first index, depth and
            /// data under Compare.Equals all match. A null or non-Lut argument returns false
            /// through the as cast.
            /// </summary>
            public override bool Equals(object obj)
            {
                var other = obj as Lut;
                return (other != null && 
                        other.Type == type && other.FirstIndex == firstIndex && other.Depth == depth && Compare.Equals(lutData, other.LutData));
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        /// <summary>
        /// Base for gray-level transforms: an ordered LUT list appended through AddLut, plus the
        /// inherited image reference set.
        /// </summary>
        public abstract class GLTrafo : Referenced
        {
            /// <summary>
            /// Null until the first AddLut; the Luts getter returns this array itself.
            /// </summary>
            private Lut[] luts;

            public virtual Lut[] Luts
            {
                get
                {
                    return luts;
                }
            }

            /// <summary>
            /// Appends at the end, so the order of the calls is the order of the list, which Equals
            /// compares position by position; the same LUT may be added twice.
            /// </summary>
            public virtual void AddLut(Lut l)
            {
                if (luts == null)
                {
                    luts = new[] { l };
                    return;
                }
                luts = (Lut[])ArrayFactory.AddElement(luts, l);
            }

            /// <summary>
            /// Image reference sets are not compared here, so two transforms with the same LUTs but
            /// different image references are equal at this level.
            /// </summary>
            public override bool Equals(object obj)
            {
                var other = obj as GLTrafo;
                if (other == null)
                {
                    return false;
                }
                var otherLuts = other.Luts;
                // Two trafos with no LUTs are equal here, one with LUTs and one without are not.
                // Subclasses compare their own parameters as well.
                if (otherLuts == null || luts == null)
                {
                    return otherLuts == luts;
                }
                if (otherLuts.Length != luts.Length)
                {
                    return false;
                }
                // Position matters: lists [A, B] and [B, A] are unequal even with the same
                // members, since each pair is compared with Lut.Equals.
                for (int i = 0; i < luts.Length; i++)
                {
                    if (!luts[i].Equals(otherLuts[i]))
                    {
                        return false;
                    }
                }
                return true;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        /// <summary>
        /// Modality LUT transformation of a Gray Level Translation Operation.
        /// This class stores one or more LUTs, which are applied in sequence.
        /// The subsequent gray-level translation is working on the output values
        /// of the LUTs.
        /// Either a LUT or rescale parameters (or both) may be specified.
        /// </summary>
        public class ModalityGLTrafo : GLTrafo
        {
            /// <summary>
            /// Defaults of intercept 0 and slope 1 describe an identity rescale until values are
            /// set.
            /// </summary>
            private double intercept;
            private double slope = 1;
            /// <summary>
            /// Starts as "US" and is held apart from each Lut's own Type.
            /// </summary>
            private string type;

            public ModalityGLTrafo()
            {
                type = "US";
            }


            public virtual double RescaleIntercept
            {
                get
                {
                    return intercept;
                }
                set
                {
                    intercept = value;
                }
            }

            public virtual double RescaleSlope
            {
                get
                {
                    return slope;
                }
                set
                {
                    // The incoming value is stored and logged before the clamp below replaces it,
                    // so the error log shows the rejected slope.
                    slope = value;
                    // Slopes below 1e-4 in magnitude are forced to ±1e-4, so later division by the
                    // slope cannot hit zero. A slope of exactly 0 becomes +1e-4.
                    if (Math.Abs(slope) < 1e-4f)
                    {
                        JLog.Error = "Invalid RescaleSlope:" + slope;
                        slope = slope < 0 ? -1e-4f : 1e-4f;
                    }
                }
            }

            public virtual string RescaleType
            {
                get
                {
                    return type;
                }
                set
                {
                    type = value;
                }
            }

            public override bool Equals(object obj)
            {
                var other = obj as ModalityGLTrafo;
                if (other != null)
                {
                    // When neither side has LUTs, only rescale type, slope and intercept are
                    // compared. Otherwise only the LUT lists are.
                    if (other.Luts == null && Luts == null)
                    {
                        // Rescale type is compared ignoring case with the invariant culture, while
                        // slope and intercept must match exactly with ==; slope 1.0 and 0.9999999
                        // already differ.
                        if ((string.Compare(type, other.RescaleType, StringComparison.InvariantCultureIgnoreCase) == 0) &&
                            other.RescaleSlope == slope &&
                            other.RescaleIntercept == intercept)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        // With LUTs on either side, GLTrafo's comparison takes over and ignores
                        // slope, intercept and rescale type, so transforms with equal LUTs but
                        // different rescales are equal.
                        return base.Equals(obj);
                    }
                }
                return false;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        public class VOIGLTrafo : GLTrafo
        {
            /// <summary>
            /// Center and width start as one-element arrays holding 0 and their setters ignore
            /// null, so these two are never null; the Sub arrays have no default and may be null.
            /// </summary>
            private double[] windowCenter = { 0 };
            private double[] windowWidth = { 0 };
            private double[] windowCenterSub;
            private double[] windowWidthSub;
            /// <summary>
            /// Starts at 0; the flags below start false.
            /// </summary>
            private float windowRoundingFactor;
            private bool dynamicLinearVoi;
            private bool sigmoid;

            public virtual double[] WindowCenter
            {
                get
                {
                    return windowCenter;
                }
                set
                {
                    // A null assignment is ignored and keeps the previous array; a non-null array
                    // is stored by reference, so later changes made by the caller show here.
                    if (value != null)
                    {
                        windowCenter = value;
                    }
                }
            }

            public virtual double[] WindowWidth
            {
                get
                {
                    return windowWidth;
                }
                set
                {
                    if (value != null)
                    {
                        windowWidth = value;
                    }
                }
            }

            public virtual double[] WindowCenterSub
            {
                get
                {
                    return windowCenterSub;
                }
                set
                {
                    windowCenterSub = value;
                }
            }

            public virtual double[] WindowWidthSub
            {
                get
                {
                    return windowWidthSub;
                }
                set
                {
                    windowWidthSub = value;
                }
            }


            public virtual float WindowRoundingFactor
            {
                get
                {
                    return windowRoundingFactor;
                }
                set
                {
                    windowRoundingFactor = value;
                }
            }

            public virtual bool DynamicLinearVoi
            {
                get
                {
                    return dynamicLinearVoi;
                }
                set
                {
                    dynamicLinearVoi = value;
                }
            }

            public virtual bool Sigmoid
            {
                get
                {
                    return sigmoid;
                }
                set
                {
                    sigmoid = value;
                }
            }


            public override bool Equals(object obj)
            {
                var other = obj as VOIGLTrafo;
                if (other != null)
                {
                    // Without LUTs on either side, the window parameters are compared.
                    // Otherwise only the LUT lists are.
                    if (other.Luts == null && Luts == null)
                    {
                        // All window settings take part, so two transforms with the same center
                        // and width still differ when only Sigmoid, DynamicLinearVoi or the
                        // rounding factor differs.
                        return
                            Compare.Equals(other.WindowCenter, windowCenter) &&
                            Compare.Equals(other.WindowWidth, windowWidth) &&
                            Compare.Equals(other.WindowCenterSub, windowCenterSub) &&
                            Compare.Equals(other.WindowWidthSub, windowWidthSub) &&
                            Compare.Equals(other.windowRoundingFactor, windowRoundingFactor) &&
                            other.dynamicLinearVoi == dynamicLinearVoi &&
                            other.sigmoid == sigmoid;
                    }
                    else
                    {
                        // With LUTs present only the LUT lists count, so the window settings are
                        // ignored by equality in that case.
                        return base.Equals(obj);
                    }
                }
                return false;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }


        /// <summary>
        /// Presentation LUT transformation of a Gray Level Translation Operation.
        /// This class stores one or more LUTs, which are applied in sequence.
        /// One ore more of the LUTs may be the InverseLUT atttribute.
        /// The subsequent gray-level translation is working on the output values
        /// of the LUTs.
        /// Either a LUT or Logarithmic, Inverse (or all) attributes may be specified.
        /// </summary>
        public class PresentationGLTrafo : GLTrafo
        {
            /// <summary>
            /// Starts false; set only through the property.
            /// </summary>
            private bool inverse;


            public virtual bool Inverse
            {
                get
                {
                    return inverse;
                }
                set
                {
                    inverse = value;
                }
            }

            /// <summary>
            /// Specifies whether to apply the nested logarithmic inverse 
            /// transformation
            /// </summary>
            public virtual ThreeState InverseSub
            {
                get
                {
                    return inverseSub;
                }
                set
                {
                    inverseSub = value;
                }
            }

            /// <summary>
            /// Starts as ThreeState.Undefined, a state separate from true and false; like any field
            /// initializer it runs when the object is built, even though it is declared after its
            /// property.
            /// </summary>
            private ThreeState inverseSub = ThreeState.Undefined;

            /// <summary>
            /// Unlike the modality and VOI transforms, LUTs and flags are always both compared, so
            /// with no LUTs on either side only Inverse and InverseSub decide.
            /// </summary>
            public override bool Equals(object obj)
            {
                var other = obj as PresentationGLTrafo;
                // Base equality is required, so the LUT lists must match as well as the inverse
                // flags.
                return other != null && base.Equals(other) && inverse == other.inverse && inverseSub.Equals(other.inverseSub);
            }
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }


        /// <summary>
        /// Displayed area

        /// Specifies that a portion of an image has been selected for display. 
        /// </summary>
        public class DisplayedArea : Referenced
        {
            /// <summary>
            /// Corners are 1-based pixel positions; both start at (1,1) until the image constructor
            /// sets the bottom right to the image's columns and rows.
            /// </summary>
            private Point topLeftHandCorner;
            private Point bottomRightHandCorner;

            private string method;

            private string zoomMode;
            /// <summary>
            /// Starts at 1; stored as given.
            /// </summary>
            private float zoomFactor = 1;

            /// <summary>
            /// Both stay NaN unless the image constructor can derive them or a caller sets them, so
            /// NaN stands for an unknown value.
            /// </summary>
            private float pixelWidth = float.NaN;
            private float pixelSizeRatio = float.NaN;

            /// <summary>
            /// The parameterless form keeps both corners at (1,1), the pixel size unknown and
            /// INTERPOLATE with SCALE TO FIT.
            /// </summary>
            public DisplayedArea()
            {
                Init();
            }

            /// <summary>
            /// Shared by both constructors so the defaults are in place before the image
            /// constructor overrides some of them.
            /// </summary>
            private void Init()
            {
                topLeftHandCorner = new Point(1, 1);
                bottomRightHandCorner = new Point(1, 1);
                method = "INTERPOLATE";
                zoomMode = "SCALE TO FIT";
            }

            /// <summary>
            /// Fills the area from an image: the corners span the whole image, then pixel width and
            /// pixel size ratio come from pixel spacing, else from the Pixel Aspect Ratio
            /// attribute, else the ratio is 1. Example: spacing [0.5, 0.25] gives a pixel width of
            /// 0.25 and a ratio of 0.5 / 0.25 = 2.
            /// </summary>
            public DisplayedArea(IDataObject referencedImage)
            {
                Init();
                IDataObjectReadAccess img = FrameUtilities.FindImage(referencedImage) as IDataObjectReadAccess;
                // When FindImage gives no readable object, only the Init defaults remain.
                if (img != null)
                {
                    // The bottom right becomes (columns, rows), matching the top left of (1,1), so
                    // the area covers every pixel; the first value of each attribute is used.
                    bottomRightHandCorner = new Point((int) img.GetUInt16(0x00280011u)[0],  // Columns
                                                      (int) img.GetUInt16(0x00280010u)[0]); // Rows
                    // Spacing comes from a DICOMCodec over the found image; when that is empty and
                    // the input is a frame, the frame's own codec is tried.
                    double[] spacing = new DICOMCodec(img).Spacing;
                    if (Utils.IsNullOrEmpty(spacing) && FrameUtilities.IsFrame(referencedImage))
                    {
                        spacing = new DICOMCodec(referencedImage).Spacing;
                    }
                    if (!Utils.IsNullOrEmpty(spacing))
                    {
                        // Pixel width needs a second spacing value that is not 0. Then equal
                        // values give ratio 1, two positive values give their quotient, and any
                        // other pair, such as [0, 0.2] or [-0.1, 0.2], is logged and falls back to
                        // ratio 1.
                        if (spacing != null && spacing.Length > 1 && !Compare.Equals(spacing[1], 0))
                        {
                            pixelWidth = (float) spacing[1];
                            if (Compare.Equals(spacing[0], spacing[1]))
                            {
                                pixelSizeRatio = 1.0f;
                            }
                            else if (spacing[0] > 0 && spacing[1] > 0)
                            {
                                pixelSizeRatio = (float) (spacing[0]/spacing[1]);
                            }
                            else
                            {
                                JLog.Info = "pixelSizeRatio cannot be computed";
                                pixelSizeRatio = 1.0f;
                            }
                        }
                        else if (spacing != null && spacing.Length > 1 && Compare.Equals(spacing[0], spacing[1]))
                        {
                            pixelSizeRatio = 1.0f;
                        }
                    }
                    else if (img.HasAttribute(0x00280034u)) // Pixel Aspect Ratio
                    {
                        int[] aspectRatio = DAIUtil.GetInt32ArrayValue(img, 0x00280034u);
                        if (aspectRatio != null && aspectRatio.Length > 1 && aspectRatio[0] > 0 && aspectRatio[1] > 0)
                        {
                            // The float cast applies to aspectRatio[0] before the division, so the
                            // division is floating point and not integer. A non-positive or single
                            // value leaves the ratio NaN.
                            pixelSizeRatio = (float) aspectRatio[0]/aspectRatio[1];
                        }
                    }
                    else
                    {
                        // With neither spacing nor aspect ratio, square pixels are taken, while
                        // the pixel width stays NaN.
                        pixelSizeRatio = 1.0f;
                    }

                    // Secondary capture images from other manufacturers are shown with pixel replication.
                    string sopClassUid = DAIUtil.GetStringValue(img, 0x00080016u); // SOP Class UID
                    // Exact, case-sensitive string match; a missing SOP Class UID fails it and
                    // keeps INTERPOLATE.
                    if (sopClassUid == "1.2.840.10008.5.1.4.1.1.7")
                    {
                        string maker = DAIUtil.GetStringValue(img, 0x00080070u); // Manufacturer
                        // When the image has no Manufacturer, the object returned by
                        // DICOMCodecUtils.GetParent is asked instead.
                        if (maker == null)
                        {
                            IDataObject studyImage = DICOMCodecUtils.GetParent(img);
                            maker = DAIUtil.GetStringValue(studyImage, 0x00080070u);
                        }
                        // Contains is an ordinal, case-sensitive test; a manufacturer missing on
                        // both objects keeps INTERPOLATE.
                        if (maker != null && !maker.Contains("Zentevik"))
                        {
                            method = "REPLICATE";
                        }
                    }
                }
            }

            /// <summary>
            /// Location of the upper left hand corner of the displayed area in pixels.
            /// The coordinate of the center of the upper left pixel of the image is [1, 1].
            /// It is assumed that the display area defines part of the visual information of 
            /// the referenced object. If not specified explicitly, it is [1, 1].
            /// </summary>
            public virtual Point TopLeftHandCorner
            {
                get
                {
                    return topLeftHandCorner;
                }
                set
                {
                    topLeftHandCorner = value;
                }
            }

            /// <summary>
            /// Location of the lower right corner of the displayed area in pixels.
            /// The coordinate of the center of the upper left pixel of the image is [1, 1].
            /// It is assumed that the display area defines part of the visual information of 
            /// the referenced object. If not specified explicitly, it is [full image width, full image height].
            /// </summary>
            public virtual Point BottomRightHandCorner
            {
                get
                {
                    return bottomRightHandCorner;
                }
                set
                {
                    bottomRightHandCorner = value;
                }
            }

            /// <summary>
            /// Type of pixel value interpolation. The default value of the presentation state, if not specified
            /// is INTERPOLATE.
            /// </summary>
            public virtual string InterpolationMethod
            {
                get
                {
                    return method;
                }
                set
                {
                    method = value;
                }
            }


            /// <summary>
            /// Type of zoom operation to fit display area into viewport.
            /// A is REPLICATE and ET is SCALE TO FIT.
            /// </summary>
            public virtual string ZoomMode
            {
                get
                {
                    return zoomMode;
                }
                set
                {
                    zoomMode = value;
                }
            }


            /// <summary>
            /// Factor that displayed area has been zoomed by.
            /// </summary>
            public virtual float ZoomFactor
            {
                get
                {
                    return zoomFactor;
                }
                set
                {
                    zoomFactor = value;
                }
            }

            /// <summary>
            /// Pixel Spacing in x direction.
            /// </summary>
            public virtual float PixelWidth
            {
                get
                {
                    return pixelWidth;
                }
                set
                {
                    pixelWidth = value;
                }
            }

            /// <summary>
            /// Pixel size ratio = Column Pixel Spacing / Row Pixel spacing
            /// </summary>
            public virtual float PixelSizeRatio
            {
                get
                {
                    return pixelSizeRatio;
                }
                set
                {
                    pixelSizeRatio = value;
                }
            }
        }

        /// <summary>
        /// A spatial transformation of a graphic layer object. The items of 
        /// spatial transformation are applied in the following order:
        /// 1.) Flip
        /// 2.) Rotate
        /// </summary>
        public class SpatialTrafo : Referenced
        {
            /// <summary>
            /// Rotation starts at 0 and flip at false; both are stored as given, and rotation is
            /// not wrapped into any range.
            /// </summary>
            private float rotation;
            private bool flip;

            public virtual float Rotation
            {
                get
                {
                    return rotation;
                }
                set
                {
                    rotation = value;
                }
            }

            public virtual bool Flipped
            {
                get
                {
                    return flip;
                }
                set
                {
                    flip = value;
                }
            }
        }

        /// <summary>
        /// A color scale for pseudo coloring.
        /// </summary>
        public class ColorScale : Referenced
        {
            /// <summary>
            /// Samples stay null until set and Mode starts as "RGB"; this class does not check the
            /// sample count against the mode.
            /// </summary>
            private float[] samples;
            private string name;
            private string mode = "RGB";


            /// <summary>
            /// List of colors of the color scale.
            /// The syntax is as follows: 
            /// mode,
            /// colorspace-component1-binaryvalue%colorspace-component2-binaryvalue%[ ... ]
            /// colorspace-componentn-binaryvalue
            /// where each binaryvalue is represented as a decimal number in the 
            /// range () .. 1.
            /// The number of colorspace components is determined by the mode.
            /// The mode may be one of the following:
            ///      RGB (colspace = Red, Green, Blue)
            ///      HSV (colspace = Hue, Saturation, Value)
            ///      Grayscale
            /// </summary>
            public virtual float[] Samples
            {
                get
                {
                    return samples;
                }
                set
                {
                    samples = value;
                }
            }

            public virtual string Name
            {
                get
                {
                    return name;
                }
                set
                {
                    name = value;
                }
            }
            public virtual string Mode
            {
                get
                {
                    return mode;
                }
                set
                {
                    mode = value;
                }
            }
        }
        public class Blending : Referenced
        {
            /// <summary>
            /// Defaults: alpha 1, no color key (Color.Empty) and Underlying true.
            /// </summary>
            private float alpha = 1.0f;
            private Color colorKey = Color.Empty;
            private bool underlying = true;

            public virtual float Alpha
            {
                get
                {
                    return alpha;
                }
                set
                {
                    alpha = value;
                }
            }


            public virtual Color ColorKey
            {
                get
                {
                    return colorKey;
                }
                set
                {
                    colorKey = value;
                }
            }


            public virtual bool Underlying
            {
                get
                {
                    return underlying;
                }
                set
                {
                    underlying = value;
                }
            }
        }

        public class EdgeEnhancement : Referenced
        {
            /// <summary>
            /// Gain starts at 0 and the kernel at 3 × 3 with "NONADAPTIVE"; the Sub values start
            /// unset, with GainSub 0, KernelSizeSub Size.Empty and TasteAdaptSub null.
            /// </summary>
            private float gain;
            private float gainSub;
            private Size kernelSize = new Size(3, 3);
            private Size kernelSizeSub = Size.Empty;
            private string tasteAdapt = "NONADAPTIVE";
            private string tasteAdaptSub;

            public virtual float Gain
            {
                get
                {
                    return gain;
                }
                set
                {
                    gain = value;
                }
            }

            public virtual float GainSub
            {
                get
                {
                    return gainSub;
                }
                set
                {
                    gainSub = value;
                }
            }

            public virtual Size KernelSize
            {
                get
                {
                    return kernelSize;
                }
                set
                {
                    kernelSize = value;
                }
            }

            public virtual Size KernelSizeSub
            {
                get
                {
                    return kernelSizeSub;
                }
                set
                {
                    kernelSizeSub = value;
                }
            }

            public virtual string TasteAdapt
            {
                get
                {
                    return tasteAdapt;
                }
                set
                {
                    tasteAdapt = value;
                }
            }

            public virtual string TasteAdaptSub
            {
                get
                {
                    return tasteAdaptSub;
                }
                set
                {
                    tasteAdaptSub = value;
                }
            }
        }

        public class Harmonization : Referenced
        {
            /// <summary>
            /// Defaults: gain 0, factor 1, offset 0.5 and an empty kernel size; all are stored as
            /// given.
            /// </summary>
            private float gain;
            private float factor = 1;
            private double offset = 0.5;
            private Size kernelSize = Size.Empty;

            public virtual float Gain
            {
                get
                {
                    return gain;
                }
                set
                {
                    gain = value;
                }
            }

            public virtual float Factor
            {
                get
                {
                    return factor;
                }
                set
                {
                    factor = value;
                }
            }

            public virtual double Offset
            {
                get
                {
                    return offset;
                }
                set
                {
                    offset = value;
                }
            }

            public virtual Size KernelSize
            {
                get
                {
                    return kernelSize;
                }
                set
                {
                    kernelSize = value;
                }
            }
        }

        public class Mixing : Referenced
        {
            /// <summary>
            /// Rescale factor starts at 1; masks, shift and the three LUTs start null,
            /// LandMarkFactor and Offset at 0, and the three enums at their zero values.
            /// </summary>
            private double rescaleFactor = 1;
            /// <summary>
            /// A set of mask image references kept apart from the inherited set that selects the
            /// images this mixing applies to.
            /// </summary>
            private ImageReferences masks;
            private MaskOperation maskOperation;
            private MixOperation mixOperation;
            private SubtractionType subtractionType;
            private float[] shiftA;
            private Lut gainLut;
            private Lut contrastImageLut;
            private Lut maskImageLut;
            private float landMarkFactor;
            private uint offset;

            /// <summary>
            /// Starts false, like any auto-property of type bool.
            /// </summary>
            public bool Enabled { get; set; }

            public ImageReferences Masks
            {
                get
                {
                    return masks;
                }
                set
                {
                    masks = value;
                }
            }

            public MaskOperation MaskOperation
            {
                get
                {
                    return maskOperation;
                }
                set
                {
                    maskOperation = value;
                }
            }

            public MixOperation MixOperation
            {
                get
                {
                    return mixOperation;
                }
                set
                {
                    mixOperation = value;
                }
            }

            public SubtractionType SubtractionType
            {
                get
                {
                    return subtractionType;
                }
                set
                {
                    subtractionType = value;
                }
            }

            public virtual float[] ShiftA
            {
                get
                {
                    return shiftA;
                }
                set
                {
                    shiftA = value;
                }
            }

            public virtual Lut GainLut
            {
                get
                {
                    return gainLut;
                }
                set
                {
                    gainLut = value;
                }
            }

            public virtual Lut ContrastImageLut
            {
                get
                {
                    return contrastImageLut;
                }
                set
                {
                    contrastImageLut = value;
                }
            }

            public virtual Lut MaskImageLut
            {
                get
                {
                    return maskImageLut;
                }
                set
                {
                    maskImageLut = value;
                }
            }

            public virtual float LandMarkFactor
            {
                get
                {
                    return landMarkFactor;
                }
                set
                {
                    landMarkFactor = value;
                }
            }


            public virtual double RescaleFactor
            {
                get
                {
                    return rescaleFactor;
                }
                set
                {
                    rescaleFactor = value;
                }
            }


            public virtual uint Offset
            {
                get
                {
                    return offset;
                }
                set
                {
                    offset = value;
                }
            }
        }

        public class Overlay : Referenced
        {
            /// <summary>
            /// Layer starts as "bitmap" and Graphics as true; description, subtype and label start
            /// null.
            /// </summary>
            private string layer = "bitmap";

            private OverlayBitMap bitmap;
            private Point location;

            private bool graphics = true;

            private string description;

            private string subtype;

            private string label;

            /// <summary>
            /// The three ROI statistics start as NaN, which stands for "no value" until a caller
            /// sets them.
            /// </summary>
            private double roiArea = double.NaN;

            private double roiMean = double.NaN;

            private double roiStandardDeviation = double.NaN;

            /// <summary>
            /// Creates an empty Overlay.
            /// </summary>
            public Overlay()
            {
                // Location starts at (1,1); every other member keeps its field default.
                location = new Point(1, 1);
            }

            public virtual string Subtype
            {
                get
                {
                    return subtype;
                }
                set
                {
                    subtype = value;
                }
            }

            public virtual string Label
            {
                get
                {
                    return label;
                }
                set
                {
                    label = value;
                }
            }

            public virtual double RoiArea
            {
                get
                {
                    return roiArea;
                }
                set
                {
                    roiArea = value;
                }
            }

            public virtual double RoiMean
            {
                get
                {
                    return roiMean;
                }
                set
                {
                    roiMean = value;
                }
            }

            public virtual double RoiStandardDeviation
            {
                get
                {
                    return roiStandardDeviation;
                }
                set
                {
                    roiStandardDeviation = value;
                }
            }

            public virtual string Description
            {
                get
                {
                    return description;
                }
                set
                {
                    description = value;
                }
            }

            public virtual OverlayBitMap Bitmap
            {
                get
                {
                    return bitmap;
                }
                set
                {
                    bitmap = value;
                }
            }

            public virtual string Layer
            {
                get
                {
                    return layer;
                }
                set
                {
                    layer = value;
                }
            }

            public virtual Point Location
            {
                get
                {
                    return location;
                }
                set
                {
                    location = value;
                }
            }

            public virtual bool Graphics
            {
                get
                {
                    return graphics;
                }
                set
                {
                    graphics = value;
                }
            }
        }

        public class Shutters : DICOM
        {
            private Shutter[] shutters;

            public virtual Shutter[] AsArray
            {
                get
                {
                    return shutters;
                }
            }

            /// <summary>
            /// Appends in call order; the field is null until the first Add and is then replaced by
            /// the array ArrayFactory.AddElement returns.
            /// </summary>
            public virtual void Add(Shutter s)
            {
                if (shutters == null)
                {
                    shutters = new[] { s };
                    return;
                }
                shutters = (Shutter[])ArrayFactory.AddElement(shutters, s);
            }
            /// <summary>
            /// Each shutter follows the base text on its own line.
            /// </summary>
            public override string ToString()
            {
                StringBuilder rp = new StringBuilder();
                if (shutters != null)
                {
                    for (int i = 0; i < shutters.Length; i++)
                    {
                        rp.Append("\n" + shutters[i]);
                    }
                }
                return "" + base.ToString() + rp;
            }
        }

        public class Shutter : Referenced
        {
            /// <summary>
            /// Coordinates keyed by shape name; null until the first SetCoordinates.
            /// </summary>
            private Dictionary<string, float[]> coords;
            private Color shutterColor = Color.Empty;


            /// <summary>
            /// Copies the keys into a new array in the dictionary's enumeration order; null when no
            /// shape was ever set.
            /// </summary>
            public virtual string[] Shapes
            {

                get
                {
                    if (coords != null)
                    {
                        var shapes = new string[coords.Count];
                        var keys = coords.Keys;
                        var i = 0;
                        foreach (var key in keys)
                            shapes[i++] = key;
                        return shapes;
                    }
                    return null;
                }
            }

            public Color ShutterColor
            {
                get
                {
                    return shutterColor;
                }
                set
                {
                    shutterColor = value;
                }
            }


            /// <summary>
            /// Dictionary.Add throws ArgumentException when the shape is already present and
            /// ArgumentNullException for a null shape, so each shape can be set only once per
            /// shutter. The coordinate array is stored by reference.
            /// </summary>
            public virtual void SetCoordinates(float[] c, string aShape)
            {
                if (coords == null)
                {
                    coords = new Dictionary<string, float[]>();                    
                }
                coords.Add(aShape, c);
            }

            /// <summary>
            /// An unknown shape gives null through TryGetValue's default; when no shape was ever
            /// set, any name, even null, also gives null.
            /// </summary>
            public virtual float[] GetCoordinates(string aShape)
            {
                if (coords != null)
                {
                    float[] points = null;
                    coords.TryGetValue(aShape, out points);
                    return points;                  
                }
                return null;
            }
        }

        public class GfxAnnotations : DICOM
        {
            private GfxLayer[] layers;

            public virtual GfxLayer[] Layers
            {
                get
                {
                    return layers;
                }
            }

            /// <summary>
            /// Layers with the same name under Compare.Equals are combined: the incoming layer's
            /// objects and texts are appended to the first existing layer of that name, and the
            /// incoming layer with its id, level, color and image references is dropped. Example:
            /// adding "A" with two objects to an existing "A" with one leaves one layer "A" holding
            /// three. New names go at the end.
            /// </summary>
            public virtual void Add(GfxLayer g)
            {
                if (layers != null)
                {
                    for (int i = 0; i < layers.Length; i++)
                    {
                        if (Compare.Equals(layers[i].Name, g.Name))
                        {
                            layers[i].Merge(g);
                            return;
                        }
                    }
                }
                if (layers == null)
                {
                    layers = new[] { g };
                    return;
                }
                layers = (GfxLayer[])ArrayFactory.AddElement(layers, g);
            }

            public override string ToString()
            {
                StringBuilder rp = new StringBuilder();
                if (layers != null)
                {
                    for (int i = 0; i < layers.Length; i++)
                    {
                        rp.Append("\n" + layers[i]);
                    }
                }
                return "" + base.ToString() + rp;
            }
        }

        public class GfxLayer : Referenced
        {
            private string name;
            private int level;
            private GfxObject[] gfxObjects;
            private GfxText[] gfxTexts;
            /// <summary>
            /// Id and ParentId start at 0 and are stored as given; ToString prints the id.
            /// </summary>
            private int id;
            private int parentId;
            private Color color = Color.Empty;


            public virtual int Id
            {
                get
                {
                    return id;
                }
                set
                {
                    id = value;
                }
            }

            public virtual int ParentId
            {
                get
                {
                    return parentId;
                }
                set
                {
                    parentId = value;
                }
            }

            public virtual string Name
            {
                get
                {
                    return name;
                }
                set
                {
                    name = value;
                }
            }

            public virtual int Level
            {
                get
                {
                    return level;
                }
                set
                {
                    level = value;
                }
            }

            public virtual Color Color
            {
                get
                {
                    return color;
                }
                set
                {
                    color = value;
                }
            }

            public virtual GfxObject[] GfxObjects
            {
                get
                {
                    return gfxObjects;
                }
            }

            public virtual GfxText[] GfxTexts
            {
                get
                {
                    return gfxTexts;
                }
            }

            /// <summary>
            /// Appends in call order without checking for duplicates.
            /// </summary>
            public virtual void Add(GfxObject g)
            {
                if (gfxObjects == null)
                {
                    gfxObjects = new[] { g };
                    return;
                }
                gfxObjects = (GfxObject[])ArrayFactory.AddElement(gfxObjects, g);
            }

            public virtual void AddText(GfxText g)
            {
                if (gfxTexts == null)
                {
                    gfxTexts = new[] { g };
                    return;
                }
                gfxTexts = (GfxText[])ArrayFactory.AddElement(gfxTexts, g);
            }

            /// <summary>
            /// Appends the other layer's objects and texts, the same instances and not copies, so
            /// both layers then share them; the other layer itself is left unchanged. A null
            /// argument throws NullReferenceException.
            /// </summary>
            public virtual void Merge(GfxLayer g)
            {
                GfxObject[] gos = g.GfxObjects;
                if (gos != null)
                {
                    for (int i = 0; i < gos.Length; i++)
                    {
                        Add(gos[i]);
                    }
                }
                GfxText[] gts = g.GfxTexts;
                if (gts != null)
                {
                    for (int i = 0; i < gts.Length; i++)
                    {
                        AddText(gts[i]);
                    }
                }
            }

            /// <summary>
            /// Prints the id on its own line after the base text, then every object and every text
            /// on lines of their own.
            /// </summary>
            public override string ToString()
            {
                StringBuilder rp = new StringBuilder();
                rp.Append("\n" + id);
                if (gfxObjects != null)
                {
                    for (int i = 0; i < gfxObjects.Length; i++)
                    {
                        rp.Append("\n" + gfxObjects[i]);
                    }
                }
                if (gfxTexts != null)
                {
                    for (int i = 0; i < gfxTexts.Length; i++)
                    {
                        rp.Append("\n" + gfxTexts[i]);
                    }
                }
                return "" + base.ToString() + rp;
            }
        }

        public class GfxObject : DICOM
        {
            /// <summary>
            /// Defaults: image-relative, two dimensions, line width 1, ARROWHEAD at both ends,
            /// visible, with type POLYLINE, SOLID lines and LINEAR interpolation set in the
            /// constructor.
            /// </summary>
            private bool imageRelative = true;

            private int dimensions = 2;

            /// <summary>
            /// Flat float array; its length is not checked against Dimensions.
            /// </summary>
            private float[] coords;

            private float lineWidth = 1f;

            private string type;

            private string constraint;

            private string lineStyle;

            private Marker beginPointStyle = Marker.ARROWHEAD;

            private Marker endPointStyle = Marker.ARROWHEAD;

            private string interpolationMethod;

            private Marker marker;

            private Color color = Color.Empty;

            private bool filled;

            private Color fillColor = Color.Empty;

            private bool visible = true;

            public GfxObject()
            {
                type = "POLYLINE";
                lineStyle = "SOLID";
                interpolationMethod = "LINEAR";

            }

            /// <summary>
            /// PreserveImageAspectRatio and ImageInterpolated start false; ImageSize starts as an
            /// empty size.
            /// </summary>
            public virtual bool PreserveImageAspectRatio { get; set; }

            public virtual bool Visible
            {
                get
                {
                    return visible;
                }
                set
                {
                    visible = value;
                }
            }

            /// <summary>
            /// If data is null but size is not empty, it is available somewhere else.
            /// The text is rendered relative to the current view size rounded to an integer. 
            /// If size is empty, the actual image size is used to render the text.
            /// </summary>
            public virtual byte[] ImageData { get; set; }

            public virtual Size ImageSize { get; set; }

            public virtual bool ImageInterpolated { get; set; }

            public virtual bool ImageRelative
            {
                get
                {
                    return imageRelative;
                }
                set
                {
                    imageRelative = value;
                }
            }

            public virtual int Dimensions
            {
                get
                {
                    return dimensions;
                }
                set
                {
                    dimensions = value;
                }
            }

            public virtual float[] Coordinates
            {
                get
                {
                    return coords;
                }
                set
                {
                    coords = value;
                }
            }

            public virtual string Type
            {
                get
                {
                    return type;
                }
                set
                {
                    type = value;
                }
            }

            public virtual string Constraint
            {
                get
                {
                    return constraint;
                }
                set
                {
                    constraint = value;
                }
            }

            public virtual string LineStyle
            {
                get
                {
                    return lineStyle;
                }
                set
                {
                    lineStyle = value;
                }
            }

            public virtual Marker BeginPointStyle
            {
                get
                {
                    return beginPointStyle;
                }
                set
                {
                    beginPointStyle = value;
                }
            }

            public virtual Marker EndPointStyle
            {
                get
                {
                    return endPointStyle;
                }
                set
                {
                    endPointStyle = value;
                }
            }

            public virtual Marker Marker
            {
                get
                {
                    return marker;
                }
                set
                {
                    marker = value;
                }
            }

            public virtual float LineWidth
            {
                get
                {
                    return lineWidth;
                }
                set
                {
                    lineWidth = value;
                }
            }

            public virtual string InterpolationMethod
            {
                get
                {
                    return interpolationMethod;
                }
                set
                {
                    interpolationMethod = value;
                }
            }

            public virtual bool Filled
            {
                get
                {
                    return filled;
                }
                set
                {
                    filled = value;
                }
            }

            public virtual Color Color
            {
                get
                {
                    return color;
                }
                set
                {
                    color = value;
                }
            }

            public virtual Color FillColor
            {
                get
                {
                    return fillColor;
                }
                set
                {
                    fillColor = value;
                }
            }

            /// <summary>
            /// Separate from BeginPointStyle and EndPointStyle and starts false; nothing here ties
            /// the three together.
            /// </summary>
            private bool isArrowHead;
            public virtual bool IsArrowHead
            {
                get { return isArrowHead; }
                set { isArrowHead = value; }
            }
        }

        public class GfxText : DICOM
        {
            private string text;
            private Font font;
            private Box box;
            private Anchor anchor;

            private Color foreColor = Color.Empty;
            private Color backColor = Color.Empty;
            private Color shadowColor = Color.Empty;

            /// <summary>
            /// Starts true; colors start as Color.Empty.
            /// </summary>
            private bool visible = true;

            public GfxText()
            {
            }

            /// <summary>
            /// Copies text, font, fore color, box, anchor and visibility, leaving back and shadow
            /// colors Empty. Box, anchor and font are reference types, so the copy shares those
            /// objects with the template and a change to the box through one shows in the other. A
            /// null template throws NullReferenceException.
            /// </summary>
            public GfxText(GfxText template)
            {
                text = template.Text;
                font = template.Font;
                foreColor = template.ForeColor;
                box = template.TextBox;
                anchor = template.TextAnchor;
                visible = template.Visible;
            }

            public virtual bool Visible
            {
                get
                {
                    return visible;
                }
                set
                {
                    visible = value;
                }
            }

            public virtual string Text
            {
                get
                {
                    return text;
                }
                set
                {
                    text = value;
                }
            }

            public virtual Anchor TextAnchor
            {
                get
                {
                    return anchor;
                }
                set
                {
                    anchor = value;
                }
            }

            public virtual Box TextBox
            {
                get
                {
                    return box;
                }
                set
                {
                    box = value;
                }
            }

            public virtual Font Font
            {
                get
                {
                    return font;
                }
                set
                {
                    font = value;
                }
            }

            public virtual Color ForeColor
            {
                get
                {
                    return foreColor;
                }
                set
                {
                    foreColor = value;
                }
            }

            public virtual Color BackColor
            {
                get
                {
                    return backColor;
                }
                set
                {
                    backColor = value;
                }
            }

            public virtual Color ShadowColor
            {
                get
                {
                    return shadowColor;
                }
                set
                {
                    shadowColor = value;
                }
            }
        }

        public class GfxMeasurementText : GfxText
        {
            public GfxMeasurementText()
            {                
            }

            /// <summary>
            /// Takes the template's fields through the base copy constructor; Type and Units start
            /// null in both constructors.
            /// </summary>
            public GfxMeasurementText(GfxText gfxText) : base(gfxText)
            {
            }           

            private string type;
            private string units;

            public virtual string Type
            {
                get
                {
                    return type;
                }
                set
                {
                    type = value;
                }
            }

            public virtual string Units
            {
                get
                {
                    return units;
                }
                set
                {
                    units = value;
                }
            }
        }

        public class Box : DICOM
        {
            private bool imageRelative = true;
            private bool visible = true;
            /// <summary>
            /// Both corners start as Util2D.NaNPointF until set; alignment is set to Center in the
            /// constructor.
            /// </summary>
            private PointF topLeftHandCorner = Util2D.NaNPointF;
            private PointF bottomRightHandCorner = Util2D.NaNPointF;
            private StringAlignment alignment;
            /// <summary>
            /// Starts as ThreeState.Undefined, distinct from an explicit true or false.
            /// </summary>
            private ThreeState rotatedTextAllowed = ThreeState.Undefined;

            public Box()
            {
                alignment = StringAlignment.Center;
            }


            /// <summary>
            /// When enabled, the line in the annotation box are automatically readjusted when the displayed area is rotated
            /// or zoomed by a value >= 1.
            /// </summary>
            public virtual ThreeState RotatedTextAllowed
            {
                get
                {
                    return rotatedTextAllowed;
                }
                set
                {
                    rotatedTextAllowed = value;
                }
            }

            public virtual bool ImageRelative
            {
                get
                {
                    return imageRelative;
                }
                set
                {
                    imageRelative = value;
                }
            }

            public virtual bool Visible
            {
                get
                {
                    return visible;
                }
                set
                {
                    visible = value;
                }
            }

            public virtual PointF TopLeftHandCorner
            {
                get
                {
                    return topLeftHandCorner;
                }
                set
                {
                    topLeftHandCorner = value;
                }
            }

            public virtual PointF BottomRightHandCorner
            {
                get
                {
                    return bottomRightHandCorner;
                }
                set
                {
                    bottomRightHandCorner = value;
                }
            }


            public virtual StringAlignment Alignment
            {
                get
                {
                    return alignment;
                }
                set
                {
                    alignment = value;
                }
            }
        }
        public class Anchor : DICOM
        {
            /// <summary>
            /// Unlike Box and GfxText, visibility starts false.
            /// </summary>
            private bool visible;

            private bool imageRelative = true;

            private int dimensions = 2;

            /// <summary>
            /// Null until set; Dimensions starts at 2 and is not checked against its length.
            /// </summary>
            private float[] point;

            public virtual int Dimensions
            {
                get
                {
                    return dimensions;
                }
                set
                {
                    dimensions = value;
                }
            }

            public virtual bool ImageRelative
            {
                get
                {
                    return imageRelative;
                }
                set
                {
                    imageRelative = value;
                }
            }

            /// <summary>
            /// True for the anchor point to be visible.
            /// Default is false, i.e. the anchor point of the text is not drawn.
            /// </summary>
            public virtual bool Visible
            {
                get
                {
                    return visible;
                }
                set
                {
                    visible = value;
                }
            }

            public virtual float[] Point
            {
                get
                {
                    return point;
                }
                set
                {
                    point = value;
                }
            }
        }

        /// <summary>
        /// Describes a rendered view: the data object, one view geometry, visuals and lights
        /// appended in call order, display size and background, depth cueing and a render policy
        /// string.
        /// </summary>
        public class Scene : DICOM
        {
            private IDataObject dataObject;
            private ViewGeometry viewGeometry;
            private Visual[] visuals;
            /// <summary>
            /// Display rows and columns start at 0 until set.
            /// </summary>
            private int displayRows;
            private int displayColumns;
            /// <summary>
            /// Background value starts as NaN and color as Color.Empty, so both read as unset.
            /// </summary>
            private double displayBackgroundValue = double.NaN;
            private Color displayBackgroundColor = Color.Empty;
            private string depthCueFunction;
            private double depthCueBegin;
            private double depthCueLambda;
            private LightSource[] lights;
            private string renderPolicy;


            public virtual IDataObject DataObject
            {
                get
                {
                    return dataObject;
                }
                set
                {
                    dataObject = value;
                }
            }

            public virtual ViewGeometry Geometry
            {
                get
                {
                    return viewGeometry;
                }
                set
                {
                    viewGeometry = value;
                }
            }

            public virtual Visual[] Visuals
            {
                get
                {
                    return visuals;
                }
            }

            /// <summary>
            /// Appends in call order; the field is null until the first call and then replaced by
            /// the array ArrayFactory.AddElement returns.
            /// </summary>
            public virtual void AddVisual(Visual v)
            {
                if (visuals == null)
                {
                    visuals = new[] { v };
                    return;
                }
                visuals = (Visual[])ArrayFactory.AddElement(visuals, v);
            }

            public LightSource[] Lights
            {
                get
                {
                    return lights;
                }
            }

            /// <summary>
            /// Same append rule as AddVisual; Lights returns the current array, null before the
            /// first call.
            /// </summary>
            public virtual void AddLight(LightSource source)
            {
                if (lights == null)
                {
                    lights = new[] { source };
                    return;
                }
                lights = (LightSource[])ArrayFactory.AddElement(lights, source);
            }

            public virtual int DisplayRows
            {
                get
                {
                    return displayRows;
                }
                set
                {
                    displayRows = value;
                }
            }

            public virtual int DisplayColumns
            {
                get
                {
                    return displayColumns;
                }
                set
                {
                    displayColumns = value;
                }
            }

            public virtual double DisplayBackgroundValue
            {
                get
                {
                    return displayBackgroundValue;
                }
                set
                {
                    displayBackgroundValue = value;
                }
            }

            public virtual Color DisplayBackgroundColor
            {
                get
                {
                    return displayBackgroundColor;
                }
                set
                {
                    displayBackgroundColor = value;
                }
            }

            public virtual string RenderPolicy
            {
                get
                {
                    return renderPolicy;
                }
                set
                {
                    renderPolicy = value;
                }
            }

            public virtual string DepthCueFunction
            {
                get
                {
                    return depthCueFunction;
                }
                set
                {
                    depthCueFunction = value;
                }
            }

            public virtual double DepthCueBegin
            {
                get
                {
                    return depthCueBegin;
                }
                set
                {
                    depthCueBegin = value;
                }
            }

            public virtual double DepthCueLambda
            {
                get
                {
                    return depthCueLambda;
                }
                set
                {
                    depthCueLambda = value;
                }
            }
        }

        public class Visual : DICOM
        {
            /// <summary>
            /// Scalar parameters start as NaN, the maps, mask, cut and mesh as null, color as 0 and
            /// Overlaid as false.
            /// </summary>
            private string type;
            private double threshold = double.NaN;
            private double opacity = double.NaN;
            /// <summary>
            /// Packed into a uint, unlike Mesh, which uses a System.Drawing.Color.
            /// </summary>
            private uint color = 0;
            private double[] opacityMap = null;
            private double[] intensityMap = null;
            private double[] colorMap = null;
            private double illuminationAmbient = double.NaN;
            private double illuminationDiffuse = double.NaN;
            private double illuminationSpecular = double.NaN;
            private double illuminationSpecularPower = double.NaN;
            private Mask mask = null;
            /// <summary>
            /// Holds either a CutPlane or a CutSet, since both derive from Cut.
            /// </summary>
            private Cut cut = null;
            private Mesh mesh = null;
            private bool overlaid = false;
            private string interpolationMode;


            public string Type
            {
                get
                {
                    return type;
                }
                set
                {
                    type = value;
                }
            }

            public double Threshold
            {
                get
                {
                    return threshold;
                }
                set
                {
                    threshold = value;
                }
            }

            public double Opacity
            {
                get
                {
                    return opacity;
                }
                set
                {
                    opacity = value;
                }
            }

            public uint Color
            {
                get
                {
                    return color;
                }
                set
                {
                    color = value;
                }
            }

            public double[] OpacityMap
            {
                get
                {
                    return opacityMap;
                }
                set
                {
                    opacityMap = value;
                }
            }

            public double[] IntensityMap
            {
                get
                {
                    return intensityMap;
                }
                set
                {
                    intensityMap = value;
                }
            }

            public double[] ColorMap
            {
                get
                {
                    return colorMap;
                }
                set
                {
                    colorMap = value;
                }
            }

            public double IlluminationAmbient
            {
                get
                {
                    return illuminationAmbient;
                }
                set
                {
                    illuminationAmbient = value;
                }
            }

            public double IlluminationDiffuse
            {
                get
                {
                    return illuminationDiffuse;
                }
                set
                {
                    illuminationDiffuse = value;
                }
            }

            public double IlluminationSpecular
            {
                get
                {
                    return illuminationSpecular;
                }
                set
                {
                    illuminationSpecular = value;
                }
            }

            public double IlluminationSpecularPower
            {
                get
                {
                    return illuminationSpecularPower;
                }
                set
                {
                    illuminationSpecularPower = value;
                }
            }

            public Mask VolumeMask
            {
                get
                {
                    return mask;
                }
                set
                {
                    mask = value;
                }
            }

            public Cut VolumeCut
            {
                get
                {
                    return cut;
                }
                set
                {
                    cut = value;
                }
            }

            public Mesh VolumeMesh
            {
                get
                {
                    return mesh;
                }
                set
                {
                    mesh = value;
                }
            }

            public bool Overlaid
            {
                get
                {
                    return overlaid;
                }
                set
                {
                    overlaid = value;
                }
            }


            public string InterpolationMode
            {
                get
                {
                    return interpolationMode;
                }
                set
                {
                    interpolationMode = value;
                }
            }
        }
        public class Mask : DICOM
        {
            /// <summary>
            /// All members are stored as given; Date and Time stay strings and are not parsed.
            /// </summary>
            private Size3 size;
            private Point3 offset;
            private int rowAlignment;
            private int planeAlignment;
            private IPrimitiveArray data;
            private string uid;
            private string time;
            private string date;

            public Size3 Size
            {
                get
                {
                    return size;
                }
                set
                {
                    size = value;
                }
            }

            public Point3 Offset
            {
                get
                {
                    return offset;
                }
                set
                {
                    offset = value;
                }
            }

            public int RowAlignment
            {
                get
                {
                    return rowAlignment;
                }
                set
                {
                    rowAlignment = value;
                }
            }

            public int PlaneAlignment
            {
                get
                {
                    return planeAlignment;
                }
                set
                {
                    planeAlignment = value;
                }
            }

            public IPrimitiveArray Data
            {
                get
                {
                    return data;
                }
                set
                {
                    data = value;
                }
            }

            public string Uid
            {
                get
                {
                    return uid;
                }
                set
                {
                    uid = value;
                }
            }

            public string Time
            {
                get
                {
                    return time;
                }
                set
                {
                    time = value;
                }
            }

            public string Date
            {
                get
                {
                    return date;
                }
                set
                {
                    date = value;
                }
            }
        }

        /// <summary>
        /// Vertex and index buffers with their sizes and format strings, stored as given and not
        /// checked against buffer lengths.
        /// </summary>
        public class MeshSection : DICOM
        {
            private string id;
            private IPrimitiveArray vertexData;
            private IPrimitiveArray indexData;
            private string vertexConnectivity;
            private string vertexFormat;
            private int vertexSize;
            private int indexSize;

            public string Id
            {
                get
                {
                    return id;
                }
                set
                {
                    id = value;
                }
            }

            public IPrimitiveArray VertexData
            {
                get
                {
                    return vertexData;
                }
                set
                {
                    vertexData = value;
                }
            }

            public IPrimitiveArray IndexData
            {
                get
                {
                    return indexData;
                }
                set
                {
                    indexData = value;
                }
            }

            public string VertexConnectivity
            {
                get
                {
                    return vertexConnectivity;
                }
                set
                {
                    vertexConnectivity = value;
                }
            }

            public string VertexFormat
            {
                get
                {
                    return vertexFormat;
                }
                set
                {
                    vertexFormat = value;
                }
            }

            public int VertexSize
            {
                get
                {
                    return vertexSize;
                }
                set
                {
                    vertexSize = value;
                }
            }

            public int IndexSize
            {
                get
                {
                    return indexSize;
                }
                set
                {
                    indexSize = value;
                }
            }
        }
        /// <summary>
        /// A mesh forms a tree: its own sections plus child meshes, each of which can hold further
        /// children.
        /// </summary>
        public class Mesh : DICOM
        {
            private MeshSection[] sections;
            private Mesh[] childMeshes;
            private string id;
            private string drawStyle;
            /// <summary>
            /// Color starts as Color.Empty and the illumination and material values as NaN.
            /// </summary>
            private Color color = Color.Empty;
            private double illuminationAmbient = double.NaN;
            private double illuminationDiffuse = double.NaN;
            private double illuminationSpecular = double.NaN;
            private double illuminationSpecularPower = double.NaN;
            private double materialOpacity = double.NaN;


            public string Id
            {
                get
                {
                    return id;
                }
                set
                {
                    id = value;
                }
            }

            public string DrawStyle
            {
                get
                {
                    return drawStyle;
                }
                set
                {
                    drawStyle = value;
                }
            }

            public Color Color
            {
                get
                {
                    return color;
                }
                set
                {
                    color = value;
                }
            }

            public MeshSection[] Sections
            {
                get
                {
                    return sections;
                }
                set
                {
                    sections = value;
                }
            }

            public Mesh[] ChildMeshes
            {
                get
                {
                    return childMeshes;
                }
                set
                {
                    childMeshes = value;
                }
            }

            public double IlluminationAmbient
            {
                get
                {
                    return illuminationAmbient;
                }
                set
                {
                    illuminationAmbient = value;
                }
            }

            public double IlluminationDiffuse
            {
                get
                {
                    return illuminationDiffuse;
                }
                set
                {
                    illuminationDiffuse = value;
                }
            }

            public double IlluminationSpecular
            {
                get
                {
                    return illuminationSpecular;
                }
                set
                {
                    illuminationSpecular = value;
                }
            }

            public double IlluminationSpecularPower
            {
                get
                {
                    return illuminationSpecularPower;
                }
                set
                {
                    illuminationSpecularPower = value;
                }
            }

            public double MaterialOpacity
            {
                get
                {
                    return materialOpacity;
                }
                set
                {
                    materialOpacity = value;
                }
            }
        }
        /// <summary>
        /// Empty abstract base so Scene.Geometry can hold a frame, cone or ribbon geometry.
        /// </summary>
        public abstract class ViewGeometry : DICOM
        {
        }

        /// <summary>
        /// Stores a planar view as origin, two axis vectors, a 2-D extent and lower and upper slab
        /// values, with no checks between them.
        /// </summary>
        public class FrameGeometry : ViewGeometry
        {
            private string type;

            private Point3F origin;

            private Point3F axisX;

            private Point3F axisY;

            private SizeF extent;

            private float slabLower;

            private float slabUpper;

            public string FrameType
            {
                get
                {
                    return type;
                }
                set
                {
                    type = value;
                }
            }

            public Point3F Origin
            {
                get
                {
                    return origin;
                }
                set
                {
                    origin = value;
                }
            }

            public Point3F AxisX
            {
                get
                {
                    return axisX;
                }
                set
                {
                    axisX = value;
                }
            }

            public Point3F AxisY
            {
                get
                {
                    return axisY;
                }
                set
                {
                    axisY = value;
                }
            }

            public SizeF Extent
            {
                get
                {
                    return extent;
                }
                set
                {
                    extent = value;
                }
            }

            public float SlabLower
            {
                get
                {
                    return slabLower;
                }
                set
                {
                    slabLower = value;
                }
            }

            public float SlabUpper
            {
                get
                {
                    return slabUpper;
                }
                set
                {
                    slabUpper = value;
                }
            }
        }

        /// <summary>
        /// Adds a view distance to the same origin, axes and slab values, with a field of view in
        /// place of an extent.
        /// </summary>
        public class ConeGeometry : ViewGeometry
        {
            private Point3F origin;

            private Point3F axisX;

            private Point3F axisY;

            private SizeF fieldOfView;

            private float slabLower;

            private float slabUpper;

            private float viewDistance;

            public Point3F Origin
            {
                get
                {
                    return origin;
                }
                set
                {
                    origin = value;
                }
            }

            public Point3F AxisX
            {
                get
                {
                    return axisX;
                }
                set
                {
                    axisX = value;
                }
            }

            public Point3F AxisY
            {
                get
                {
                    return axisY;
                }
                set
                {
                    axisY = value;
                }
            }

            public SizeF FieldOfView
            {
                get
                {
                    return fieldOfView;
                }
                set
                {
                    fieldOfView = value;
                }
            }

            public float SlabLower
            {
                get
                {
                    return slabLower;
                }
                set
                {
                    slabLower = value;
                }
            }

            public float SlabUpper
            {
                get
                {
                    return slabUpper;
                }
                set
                {
                    slabUpper = value;
                }
            }

            public float ViewDistance
            {
                get
                {
                    return viewDistance;
                }
                set
                {
                    viewDistance = value;
                }
            }
        }

        public class RibbonGeometry : ViewGeometry
        {
            /// <summary>
            /// Null until set; the remaining values start at 0.
            /// </summary>
            private Point3F[] centerline;

            private Point3F linearDirection;

            private float slabLower;

            private float slabUpper;

            private float xExtent;

            private float yLower;

            private float yUpper;

            public Point3F[] Centerline
            {
                get
                {
                    return centerline;
                }
                set
                {
                    centerline = value;
                }
            }

            public Point3F LinearDirection
            {
                get
                {
                    return linearDirection;
                }
                set
                {
                    linearDirection = value;
                }
            }

            public float SlabLower
            {
                get
                {
                    return slabLower;
                }
                set
                {
                    slabLower = value;
                }
            }

            public float SlabUpper
            {
                get
                {
                    return slabUpper;
                }
                set
                {
                    slabUpper = value;
                }
            }

            public float XExtent
            {
                get
                {
                    return xExtent;
                }
                set
                {
                    xExtent = value;
                }
            }

            public float YLower
            {
                get
                {
                    return yLower;
                }
                set
                {
                    yLower = value;
                }
            }

            public float YUpper
            {
                get
                {
                    return yUpper;
                }
                set
                {
                    yUpper = value;
                }
            }
        }
        /// <summary>
        /// Intensity starts as NaN, color as 0 and the anchor as "PATIENT".
        /// </summary>
        public class LightSource : DICOM
        {
            private double intensity = double.NaN;
            private uint color = 0;
            private string anchor = "PATIENT";

            public double Intensity
            {
                get
                {
                    return intensity;
                }
                set
                {
                    intensity = value;
                }
            }

            public uint Color
            {
                get
                {
                    return color;
                }
                set
                {
                    color = value;
                }
            }

            public string LightAnchor
            {
                get
                {
                    return anchor;
                }
                set
                {
                    anchor = value;
                }
            }
        }

        public class ParallelLightSource : LightSource
        {
            /// <summary>
            /// Starts as Point3F.Undefined until a direction is set.
            /// </summary>
            private Point3F direction = Point3F.Undefined;

            public Point3F Direction
            {
                get
                {
                    return direction;
                }
                set
                {
                    direction = value;
                }
            }
        }

        public class DivergingLightSource : LightSource
        {
            /// <summary>
            /// Starts as Point3F.Undefined until an origin is set.
            /// </summary>
            private Point3F origin = Point3F.Undefined;

            public Point3F Origin
            {
                get
                {
                    return origin;
                }
                set
                {
                    origin = value;
                }
            }
        }

        /// <summary>
        /// Adds nothing to the base; only the type marks the light as ambient.
        /// </summary>
        public class AmbientLightSource : LightSource
        {
        }

        /// <summary>
        /// Empty abstract base for CutPlane and CutSet.
        /// </summary>
        public abstract class Cut : DICOM
        {
        }

        public class CutPlane : Cut
        {
            /// <summary>
            /// Origin and normal start as Point3F.Undefined; the visual stays null until set.
            /// </summary>
            private Point3F origin = Point3F.Undefined;
            private Point3F normal = Point3F.Undefined;
            private Visual visual;

            public Point3F Origin
            {
                get
                {
                    return origin;
                }
                set
                {
                    origin = value;
                }
            }

            public Point3F Normal
            {
                get
                {
                    return normal;
                }
                set
                {
                    normal = value;
                }
            }

            public Visual CutVisual
            {
                get
                {
                    return visual;
                }
                set
                {
                    visual = value;
                }
            }
        }

        /// <summary>
        /// Groups cuts, which may be further CutSets, so cuts can nest; the type string is stored
        /// without interpretation.
        /// </summary>
        public class CutSet : Cut
        {
            private string type;
            private Cut[] cuts;

            public Cut[] Cuts
            {
                get
                {
                    return cuts;
                }
                set
                {
                    cuts = value;
                }
            }

            public string Type
            {
                get
                {
                    return type;
                }
                set
                {
                    type = value;
                }
            }
        }
        #endregion
    }
}
