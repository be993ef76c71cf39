/*
 * Builds a pixmap's pixel array from a DICOM-style codec by trying three sources in turn: a shared
 * bulk-data ticket mapped to native memory, a managed array borrowed from the data object's bulk
 * value, and then the codec's own GetPixels for the selected frame. InitializeAttributes reads
 * size, sample count, bit depths and spacing from the codec and chooses a preprocessing mode, and
 * ReadPixels applies it to convert palette color, YBR and non-8-bit three-sample data into 8-bit
 * RGB. Access and DeAccess bracket use: the first access references the data object and creates
 * the bulk ticket, and the last one releases the ticket, any borrowed array and the reference.
 * Dispose releases what is left of the ticket and the bulk service.
 */
using System;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory;
using Zentevik.EvvaVex.Private.Viewing.Display.Pixmap;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using static Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Applications.Services;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Display;
using Zentevik.EvvaVex.Public.Applications.ServiceToolkit;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager;
using Constants = Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel
{
    /**
     * A DICOMImagePixMap. 
     *
     */

    public class DICOMImagePixMap : PersistentPixMap
    {
        /// <summary>
        /// Preprocessing modes held in preProcessing. NONE returns pixels as read, and each other
        /// value names the conversion ReadPixels applies afterwards.
        /// </summary>
        private const int NONE = 0;

        private const int RGBN_TO_RGB8 = 1;

        private const int PALETTECOLOR_TO_RGB8 = 2;

        private const int YBR_FULL_TO_RGB8 = 3;

        private const int YBR_FULL_422_TO_RGB8 = 4;

        /// <summary>
        /// A static switch shared by every instance. While it is false, BulkDataService builds no
        /// new toolkit, so Access creates no ticket and PixelsPtr stays zero.
        /// </summary>
        private static bool useBulkDataService = false;

        public static bool UseBulkDataService
        {
            get => useBulkDataService;
            set => useBulkDataService = value;
        }

        /// <summary>
        /// The frame index passed to Codec.GetPixels. The bulk-data paths do not use it.
        /// </summary>
        private int frame;

        private int preProcessing;

        /// <summary>
        /// Created on the first Access when the data object has a bulk value at the chosen tag.
        /// PixelsPtr maps it to bulkPtr.
        /// </summary>
        private ISharedBulkDataTicket bulkTicket;

        private BulkDataServiceToolkit bulkDataService;

        /// <summary>
        /// The object that lends the array returned by ReadFromBulkData. While it is non-null the
        /// pixels count as shared, and ReleaseFromBulkData must hand the array back.
        /// </summary>
        private object bulkDataOwner;

        public BulkDataServiceToolkit BulkDataService
        {
            // Creates the toolkit lazily, on the first read after the switch is on. It stays null
            // for a codec that is not a PIIMCodec, or a multi-frame image that is not a single
            // frame, or when neither the data object nor its parent is storable.
            get
            {
                var piimCodec = Codec as PIIMCodec;
                if (UseBulkDataService &&
                    bulkDataService == null && piimCodec != null)
                {
                    if (piimCodec.IsFrame() ||
                        !new DICOMCodec(piimCodec).IsMultiFrame())
                    {
                        // The codec's own data object is preferred, and its parent is the
                        // fallback.
                        IStorableObject storable = piimCodec.DataObject as IStorableObject;
                        if (storable == null)
                        {
                            storable = piimCodec.ParentDataObject as IStorableObject;
                        }
                        if (storable != null)
                        {
                            bulkDataService = new BulkDataServiceToolkit(
                            storable.RepositoryClient, this);
                        }
                    }
                }
                return bulkDataService;
            }
        }

        public virtual int Frame
        {
            set
            {
                // Initialize runs before the comparison, even when the frame does not change.
                Initialize();

                if (value != frame)
                {
                    frame = value;
                    // Dropping the cached pixels makes them read again for the new frame.
                    Pixels = null;
                }
            }
        }

        /*
        * Constructor
        */
        public DICOMImagePixMap(ICodec aCodec)
            : base(aCodec)
        {

            CacheEnabled = true;
            // No preprocessing until InitializeAttributes picks a mode from the photometric
            // interpretation.
            preProcessing = NONE;
        }

        protected override bool HasSharedPixels()
        {
            return (bulkDataOwner != null);
        }

        protected override void InitializeAttributes()
        {
            // Each attribute read follows the same pattern: set Ok, read the value, then check Ok.
            // A failure is logged and Ok is reset, so a missing attribute leaves whatever the
            // codec returned and does not flag the reads that come after it.
            Codec.Ok = true;
            Size = Codec.Size;
            if (!Codec.Ok)
            {
                JLog.Error = "size attributes missing";
                Codec.Ok = true;
            }
            NrOfSamples = Codec.SamplesPerPixel;
            if (!Codec.Ok)
            {
                JLog.Error = "nrOfSamples attribute missing";
                Codec.Ok = true;
            }
            BitsAllocated = Codec.BitsAllocated;
            if (!Codec.Ok)
            {
                JLog.Error = "bitsAllocated attribute missing";
                Codec.Ok = true;
            }
            BitsStored = Codec.BitsStored;
            if (!Codec.Ok)
            {
                JLog.Error = "bitsStored attribute missing";
                Codec.Ok = true;
            }

            // One sample gives no sample mode. With several samples, a band-interleaved codec maps
            // to pixel mode and any other codec maps to band mode.
            if (NrOfSamples == 1)
            {
                SampleMode = Constants.SampleMode.none;
            }
            else if (Codec.BandInterleaved)
            {
                SampleMode = Constants.SampleMode.pixel;
            }
            else
            {
                SampleMode = Constants.SampleMode.band;
            }

            if (Codec is DICOMCodec)
            {
                string photometricInterpretation = ((DICOMCodec)Codec).PhotometricInterpretation;

                if (photometricInterpretation != null)
                {
                    if (NrOfSamples == 1)
                    {
                        // A single palette index is described as the RGB result the converter will
                        // produce: three 8-bit samples in band mode. The stored indices keep their
                        // own depth, which ReadPixels reads from the codec again.
                        if (Compare.EqualsIgnoreCase(photometricInterpretation, "PALETTE COLOR"))
                        {
                            preProcessing = PALETTECOLOR_TO_RGB8;
                            NrOfSamples = 3;
                            BitsAllocated = 8;
                            BitsStored = 8;
                            SampleMode = Constants.SampleMode.band;
                        }
                    }
                    else if (NrOfSamples == 3)
                    {
                        // YBR data keeps its declared depth, because the converter receives the
                        // codec's depths. Any other three-sample interpretation with a depth other
                        // than 8 (for example 16 allocated and 12 stored) is marked for
                        // RGBN_TO_RGB8 and redeclared as 8 bits.
                        if (Compare.EqualsIgnoreCase(photometricInterpretation, "YBR_FULL"))
                        {
                            preProcessing = YBR_FULL_TO_RGB8;
                        }
                        else if (Compare.EqualsIgnoreCase(photometricInterpretation, "YBR_FULL_422"))
                        {
                            preProcessing = YBR_FULL_422_TO_RGB8;
                        }
                        else if (BitsAllocated != 8 ||
                            BitsStored != 8)
                        {
                            preProcessing = RGBN_TO_RGB8;
                            BitsAllocated = 8;
                            BitsStored = 8;
                        }
                    }
                }
            }
            // When spacing is missing, the cell width is zero and the ratio comes from the pixel
            // aspect ratio, falling back to 1 if that is missing too.
            Codec.Ok = true;
            double[] spacing = Codec.Spacing;
            if (!Codec.Ok)
            {
                CellWidth = 0f;
                Codec.Ok =
                    true;
                CellSizeRatio = (float)Codec.PixelAspectRatio;
                if (!Codec.Ok)
                {
                    CellSizeRatio = 1;
                }
            }
            else
            {
                // spacing[1] gives the cell width and a negative value becomes zero. For spacing
                // {0.5, 0.25}, CellWidth is 0.25 and CellSizeRatio is 0.5 / 0.25 = 2.
                if (spacing[1] < 0)
                {
                    CellWidth = 0f;
                }
                else
                {
                    CellWidth = (float)spacing[1];
                }
                if (Compare.Equals(
            spacing[0], spacing[1]))
                {
                    CellSizeRatio = 1;
                }
                else
                {
                    // A ratio needs both spacings positive. A zero or negative value is logged and
                    // the ratio is set to 1.
                    if (spacing[0] > 0.0 && spacing[1] > 0.0)
                    {
                        CellSizeRatio = (float)(spacing[0] / spacing[1]);
                    }
                    else
                    {
                        JLog.Error = "cellSizeRatio cannot be computed";
                        CellSizeRatio = 1;
                    }
                }
            }
        }

        public override void Access()
        {
            base.Access();
            var piimCodec = Codec as PIIMCodec;
            // The check is made after base.Access, so this block runs when AccessCount reads 1,
            // that is, for the first outstanding access only.
            if (AccessCount == 1 && piimCodec != null)
            {
                if (piimCodec.DataObject is IReferenceCount)
                {
                    // A failure to reference the data object is logged and does not stop the bulk
                    // setup.
                    try
                    {
                        ((IReferenceCount)piimCodec.DataObject).Reference("");
                    }
                    catch (Exception e)
                    {
                        JLog.Error = e;
                    }
                }
                if (BulkDataService != null)
                {
                    // A frame codec keeps its pixels under the per-frame bulk tag, and any other
                    // codec under the whole-image tag.
                    uint bulkAttributeTag = DicomNodesConstants.BulkPixelDataTag;

                    if (piimCodec.IsFrame())
                    {
                        bulkAttributeTag = DicomNodesConstants.BulkPerFramePixelDataTag;
                    }
                    // The ticket is created once and only when a bulk value exists at the tag. Its
                    // Size becomes bulkSize, the byte count later copied out of native memory.
                    if (bulkTicket == null)
                    {
                        IBulkData bulkValue = DAIUtil.GetBulkDataValue(piimCodec.DataObject, bulkAttributeTag);
                        if (bulkValue != null)
                        {
                            bulkTicket = BulkDataService.CreateSharedBulkDataTicket(piimCodec.DataObject, bulkAttributeTag);
                            bulkSize = bulkValue.Size;
                        }
                    }
                }
            }
        }

        public override void DeAccess()
        {
            base.DeAccess();
            // When the last access ends, the steps run in the reverse order of Access: the mapped
            // ticket is released, then the borrowed array, then the data object's reference. A
            // ticket that was never mapped is kept.
            if (AccessCount == 0)
            {
                if (bulkTicket != null && bulkPtr != IntPtr.Zero)
                {
                    BulkDataService.Release(bulkTicket);
                    bulkTicket = null;
                    bulkPtr = IntPtr.Zero;
                }
                ReleaseFromBulkData();

                var piimCodec = Codec as PIIMCodec;
                if (piimCodec != null && piimCodec.DataObject is IReferenceCount)
                {
                    ((IReferenceCount)piimCodec.DataObject).Dereference("");
                }
            }
        }

        /// <summary>
        /// Stays -1 until a ticket is created in Access.
        /// </summary>
        private long bulkSize = -1;

        /// <summary>
        /// The native address of the mapped ticket. It stays zero until PixelsPtr maps it, and
        /// DeAccess and Dispose reset it.
        /// </summary>
        private IntPtr bulkPtr = IntPtr.Zero;

        public IntPtr PixelsPtr
        {
            get
            {
                // The unlocked test avoids the lock once mapped, and the ticket is checked again
                // inside the lock because DeAccess or Dispose may have cleared it.
                if (bulkPtr == IntPtr.Zero && BulkDataService != null && bulkTicket != null)
                {
                    lock (this)
                    {
                        if (bulkTicket != null)
                        {
                            bulkPtr = BulkDataService.Access(bulkTicket);
                            // Compose runs on every first access inside the lock, unless another
                            // thread has already cleared the ticket.
                            BulkDataService.Compose(bulkTicket);
                        }
                    }
                }
                return bulkPtr;
            }
        }

        /// <summary>
        /// Returns null when no ticket is mapped. Otherwise it copies bulkSize bytes into a new
        /// managed array shaped by the codec's depths, not by the 8-bit values preprocessing may
        /// have set on this pixmap.
        /// </summary>
        private Array ReadFromBulkDataService()
        {
            Array pixels = null;

            var codec = Codec as PIIMCodec;
            IntPtr pixelsPtr = PixelsPtr;
            if (codec != null && pixelsPtr != IntPtr.Zero)
            {
                pixels = ConvertToUnsignedPixels(pixelsPtr, bulkSize,
                            codec.BitsAllocated, codec.BitsStored, codec.SignedPixels);
            }
            return pixels;
        }

        private Array ReadFromBulkData()
        {
            Array pixels = null;

            var codec = Codec as PIIMCodec;
            // A multi-frame image's bulk holds every frame, so only a frame or a single-frame
            // image is read from it.
            if (codec != null && (codec.IsFrame() || !new DICOMCodec(codec).IsMultiFrame()))
            {
                // Only 8- and 16-bit allocations can be borrowed directly. Other depths fall
                // through to the codec.
                if ((codec.BitsAllocated != 8) &&
                    (codec.BitsAllocated != 16))
                {
                    return null;
                }

                IDataAttributeValue value;
                if (codec.IsFrame())
                {
                    value = codec.GetAttributeValue(DicomNodesConstants.BulkPerFramePixelDataTag);
                }
                else if (codec.IsImage())
                {
                    value = codec.GetAttributeValue(DicomNodesConstants.BulkPixelDataTag);
                }
                else
                {
                    return null;
                }

                // Managed memory is tried first, then plain memory. Either is used only when it
                // starts at offset 0 and its element type matches the allocated depth: byte[] for
                // 8 bits, ushort[] for 16.
                var randomBulk = value as IBulkDataRandom;
                if (randomBulk != null)
                {
                    long offset, length;
                    var primitive = randomBulk.GetManagedMemoryBulk(out offset, out length);
                    if (primitive != null &&
                        offset == 0)
                    {
                        var array = primitive.ObtainArray();
                        if (array != null)
                        {
                            // Signed pixels are not borrowed here, and the array is released at
                            // once. The codec read then supplies them.
                            if (!codec.SignedPixels)
                            {
                                if ((codec.BitsAllocated == 8 && array.GetType() == typeof(byte[])) ||
                                    (codec.BitsAllocated == 16 && array.GetType() == typeof(ushort[])))
                                {
                                    pixels = array;
                                    // The primitive keeps the array on loan until
                                    // ReleaseFromBulkData returns it.
                                    bulkDataOwner = primitive;
                                }
                                else
                                {
                                    primitive.ReleaseArray();
                                }
                            }
                            else
                            {
                                primitive.ReleaseArray();
                            }
                        }
                    }

                    if (pixels == null)
                    {
                        // Here the bulk value itself becomes the owner. ReleaseFromBulkData only
                        // forgets it and releases nothing.
                        var array = randomBulk.GetPlainMemoryBulk(ref offset, ref length);
                        if (array != null &&
                            offset == 0)
                        {
                            if ((codec.BitsAllocated == 8 && array.GetType() == typeof(byte[])) ||
                                (codec.BitsAllocated == 16 && array.GetType() == typeof(ushort[])))
                            {
                                pixels = array;
                                bulkDataOwner = randomBulk;
                            }
                        }
                    }
                }
            }

            return pixels;
        }

        protected override Array ReadPixels()
        {
            try
            {
                Array pixels = ReadFromBulkDataService();
                // The borrowed-array path is tried only without preprocessing, so an array owned
                // by the bulk value is never handed to a conversion.
                if (pixels == null &&
                    preProcessing == NONE)
                {
                    pixels = ReadFromBulkData();
                }
                if (pixels == null)
                {                
                    pixels = Codec.GetPixels(frame);
                }
                if (pixels == null)
                {
                    JLog.Error = "Cannot read pixel-data";
                }
                else if (preProcessing != NONE)
                {
                    // The depths are read from the codec again, because InitializeAttributes may
                    // have overwritten the pixmap's own BitsAllocated and BitsStored with 8. The
                    // conversions need the stored depths.
                    Codec.Ok = true;
                    int bitsAllocated = Codec.BitsAllocated;

                    int bitsStored = Codec.BitsStored;

                    bool bandInterleaved = Codec.BandInterleaved;
                    if (!Codec.Ok)
                    {
                        throw new Exception("Unexpected: attributes missing");
                    }

                    if (preProcessing == RGBN_TO_RGB8)
                    {
                        // The shift is 8 - bitsStored. For 12 stored bits it is -4, and for 16 it
                        // is -8.
                        int shift = 8 - bitsStored;
                        int length = pixels.Length;
                        byte[] newPixels = (byte[])ArrayFactory.Create(typeof(byte), length);
                        DataConverter.Shift(pixels, 0, newPixels, 0, pixels.Length, shift);
                        // The source array is handed back to ArrayFactory once its values are
                        // copied.
                        ArrayFactory.ReUse(pixels);
                        pixels = newPixels;
                    }
                    else if (preProcessing == PALETTECOLOR_TO_RGB8)
                    {
                        // Without a palette, or when a conversion fails, the pixels are returned
                        // as read and not converted.
                        ColorPalette palette = ((DICOMCodec)Codec).ColorPalette;
                        if (palette != null)
                        {
                            PixelData data = new PixelData(pixels, bitsAllocated,
                                bitsStored,
                                1,
                                false,
                                Size, "PALETTE COLOR", palette);
                            PhotometricConverter converter = new PhotometricConverter(data);
                            if (converter.ConvertTo("RGB"))
                            {
                                pixels = data.Pixels;
                            }
                        }
                    }
                    else if (preProcessing == YBR_FULL_TO_RGB8)
                    {
                        PixelData data = new PixelData(pixels, bitsAllocated,
                            bitsStored,
                            3,
                            bandInterleaved,
                            Size, "YBR_FULL", null);
                        PhotometricConverter converter = new PhotometricConverter(data);
                        if (converter.ConvertTo("RGB"))
                        {
                            pixels = data.Pixels;
                        }
                    }
                    else if (preProcessing == YBR_FULL_422_TO_RGB8)
                    {
                        // YBR_FULL_422 is always passed as not band-interleaved, whatever the
                        // codec reports.
                        PixelData data = new PixelData(pixels, bitsAllocated,
                            bitsStored,
                            3,
                            false,
                            Size, "YBR_FULL_422", null);
                        PhotometricConverter converter = new PhotometricConverter(data);
                        if (converter.ConvertTo("RGB"))
                        {
                            pixels = data.Pixels;
                        }
                    }
                }
                return pixels;
            }
            catch (Exception e)
            {
                // Any exception, including the missing-attribute one above and an invalid depth
                // from ConvertToUnsignedPixels, is logged, and the method returns null.
                JLog.Error = e;
            }
            return null;
        }

        /// <summary>
        /// A borrowed primitive array is returned to its owner. A random-access bulk owner needs no
        /// release. Any other owner type throws before the field is cleared.
        /// </summary>
        private void ReleaseFromBulkData()
        {
            if (bulkDataOwner != null)
            {
                if (bulkDataOwner is IPrimitiveArray)
                {
                ((IPrimitiveArray)bulkDataOwner).ReleaseArray();
                }
                else if (!(bulkDataOwner is IBulkDataRandom))
                {
                    throw new Exception("Unknown bulk data provider.");
                }
                bulkDataOwner = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The ticket is released only if it was mapped. Then the toolkit is disposed and
                // cleared, so a later BulkDataService read could build a new one.
                if (bulkDataService != null)
                {
                    if (bulkTicket != null)
                    {
                        if (bulkPtr != IntPtr.Zero)
                        {
                            bulkDataService.Release(bulkTicket);
                        }
                        bulkTicket = null;
                        bulkPtr = IntPtr.Zero;
                    }
                    bulkDataService.Dispose();
                    bulkDataService = null;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The new array is pinned with fixed so the native copy can write into it directly.
        /// nrOfBytes sets both the array length and the number of bytes copied.
        /// </summary>
        private static unsafe byte[] ConvertToManaged(IntPtr bulkPtr, long nrOfBytes)
        {
            byte[] managed = (byte[])ArrayFactory.Create(typeof(byte), nrOfBytes);
            fixed (byte* target = managed)
            {
                ArrayFactory.Copy(bulkPtr, new IntPtr(target), nrOfBytes);
            }
            return managed;
        }

        private static unsafe Array ConvertToUnsignedPixels(IntPtr bulkPtr, long nrOfBytes,
            int bitsAllocated, int bitsStored, bool isSigned)
        {
            Array pixels;
            // One-bit data is copied byte for byte and then passed through DataConverter.Flip.
            if (bitsAllocated == 1)
            {
                byte[] bits = ConvertToManaged(bulkPtr, nrOfBytes);
                DataConverter.Flip(bits);
                pixels = bits;
            }
            else if (bitsAllocated <= 8)
            {
                byte[] bytes = ConvertToManaged(bulkPtr, nrOfBytes);
                if (isSigned)
                {
                    // Adding half the range moves two's-complement values into unsigned order. For
                    // 8 stored bits, -128 (0x80) becomes 0 and -1 (0xFF) becomes 127.
                    byte signOffset = (byte)(1 << (bitsStored - 1));
                    byte mask = (byte)((1 << bitsStored) - 1);
                    for (int i = 0; i < nrOfBytes; i++)
                    {
                        bytes[i] = (byte)((bytes[i] + signOffset) & mask);
                    }
                }
                pixels = bytes;
            }
            else if (bitsAllocated <= 16)
            {
                // An odd byte count drops its last byte, so only whole words are copied into the
                // word array.
                long count = nrOfBytes / 2;
                ushort[] words = (ushort[])ArrayFactory.Create(typeof(ushort), count);
                fixed (ushort* target = words)
                {
                    ArrayFactory.Copy(bulkPtr, new IntPtr(target), count * 2);
                }
                if (isSigned)
                {
                    // For 12 stored bits the offset is 2048 and the mask is 4095, so -1 (0xFFFF)
                    // becomes (65535 + 2048) & 4095 = 2047.
                    ushort signOffset = (ushort)(1 << (bitsStored - 1));
                    ushort mask = (ushort)((1 << bitsStored) - 1);
                    for (int i = 0; i < count; i++)
                    {
                        words[i] = (ushort)((words[i] + signOffset) & mask);
                    }
                }
                pixels = words;
            }
            else
            {
                // Depths above 16 are rejected. ReadPixels catches the exception and logs it.
                throw new Exception("Invalid Allocated Depth: " + bitsAllocated);
            }
            return pixels;
        }
    }
}
