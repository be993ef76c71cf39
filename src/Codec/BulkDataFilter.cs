/*
 * Reshapes one buffer of pixel samples described by bits allocated, bits stored and high bit. It
 * can move the stored bits down so the high bit becomes bitsStored - 1, narrow 16-bit samples to 8
 * bits, mask bits above the high bit, or do any mix of these. The constructor only validates and
 * stores the description; GetBulk fills the converted fields, picks a conversion path by input
 * type and sizes, and then drops the input, so each filter yields one result. Multi-byte samples
 * in byte arrays are read and written low byte first.
 */
using System;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
   public class BulkDataFilter
   {
       #region members
       /// <summary>
       /// Either a UInt16[] or a byte[]; GetBulk treats any array that is not UInt16[] as byte[].
       /// Set to null after the one GetBulk call.
       /// </summary>
       private System.Array inputPixels;
       // Attributes defining the representation.
       private int bitsAllocated;
       private int bitsStored;
       private int highBit;
       // Attributes defining the conversion,
       // which can be different from the input (for example
       // 16 bits allocated but only 8 bits stored)		
       private int convertedBitsStored;
       private int convertedBitsAllocated;
       private int convertedHighBit;
       #endregion
       #region properties
       public virtual int BitsStored
       {
           get
           {
               return convertedBitsStored;
           }
       }
       public virtual int BitsAllocated
       {
           get
           {
               return convertedBitsAllocated;
           }
       }
       public virtual int HighBit
       {
           get
           {
               return convertedHighBit;
           }
       }

       private int Shift
       {
           get
           {
               // The number of bits each sample moves down so that its high bit lands on
               // convertedHighBit; for example highBit 15 with convertedHighBit 11 gives 4.
               int shift = highBit - convertedHighBit;
               if (shift < 0)
               {
                   string s = System.String.Format("highBit({0}) + 1 is lower than bitsStored({1})",
                                                   highBit, bitsStored);
                   throw new System.Exception(s);
               }
               return shift;
           }
       }
       #endregion
       #region public methods
       public BulkDataFilter(System.Array aInputPixels, int aBitsAllocated, int aBitsStored, int aHighBit)
       {
           Init(aInputPixels, aBitsAllocated, aBitsStored, aHighBit);
       }
       #endregion
       #region private methods
       private void Init(System.Array aInputPixels, int aBitsAllocated, int aBitsStored, int aHighBit)
       {
           inputPixels = aInputPixels;
           bitsAllocated = aBitsAllocated;
           bitsStored = aBitsStored;
           highBit = aHighBit;
           // Only 1, 8 and 16 bits allocated are accepted, and the high bit must lie between
           // bitsStored - 1 and bitsAllocated - 1: with 16 allocated and 12 stored, high bits 11
           // to 15 pass and 10 or 16 throw.
           if (bitsAllocated != 1 && bitsAllocated != 8 && bitsAllocated != 16)
           {
               string s = "bitsAllocated:" + bitsAllocated + " not supported";
               throw new System.Exception(s);
           }
           if (highBit < bitsStored - 1)
           {
               string s = "inconsistent highbit:" + highBit;
               throw new System.Exception(s);
           }
           if (highBit >= bitsAllocated)
           {
               string s = "inconsistent highbit:" + highBit;
               throw new System.Exception(s);
           }
           // convertedBits... will be calculated in GetBulk().
       }
       private static int NrOfBytesFor(int nrBits)
       {
           // Rounds up to whole bytes: 1 to 8 bits give 1, and 9 to 16 give 2.
           return (nrBits + 7) / 8;
       }
       // Convert into given bytePixels (no new buffer needed)
       //
       private byte[] ConvertInPlace(byte[] bytePixels, bool clearHighBits)
       {
           // Rewrites the caller's array and returns that same array; with no shift and no masking
           // it is returned untouched.
           int shift = Shift;
           if (shift > 0 || clearHighBits)
           {
               if (bitsAllocated == 8)
               {
                   if (shift > 0)
                   {
                       Zentevik.EvvaVex.Private.Viewing.Display.Basic.DataConverter.Shift(bytePixels, 0, bytePixels, 0, bytePixels.Length, -shift);
                   }
                   if (clearHighBits && convertedHighBit < 7)
                   {
                       // Keeps bits 0 to convertedHighBit: convertedHighBit 5 gives 255 >> 2 = 63.
                       byte mask = (byte)(255 >> (7 - convertedHighBit));
                       for (int i = 0; i < bytePixels.Length; ++i)
                       {
                           bytePixels[i] &= mask;
                       }
                   }
               }
               else if (bitsAllocated == 16)
               {
                   // Samples are read as little-endian pairs; with an odd length the last byte has
                   // no partner and is left as it is.
                   int length = bytePixels.Length - 1;
                   uint mask = 65535; // 0xffff
                   if (clearHighBits && convertedHighBit < 15)
                   {
                       // convertedHighBit 11 gives 0xffff >> 4 = 0x0fff, so bits 12 to 15 are
                       // cleared after the shift.
                       mask = mask >> (15 - convertedHighBit);
                   }
                   for (int i = 0; i < length; i = i + 2)
                   {
                       uint value = (uint)bytePixels[i] | ((uint)bytePixels[i + 1] << 8);
                       value = (mask & (value >> shift));
                       bytePixels[i] = (byte)(value & 255);
                       bytePixels[i + 1] = (byte)((value >> 8) & 255);
                   }
               }
               else
               {
                   // 1-bit data reaches this whenever shift is above 0 or clearHighBits is set.
                   string s = "bitsAllocated:" + bitsAllocated + " not supported";
                   throw new System.Exception(s);
               }
           }
           return bytePixels;
       }
       // Convert into newly allocated byte[] buffer
       //
       private byte[] ConvertIntoNewBuffer(byte[] bytePixels, bool clearHighBits)
       {
           // Only 16-bit input narrowed to 8 bits is handled here: each little-endian pair yields
           // one byte, shifted down and masked, so the result is half the input length.
           int nrOfSamples = bytePixels.Length / (bitsAllocated / 8);
           int convLength = nrOfSamples * (convertedBitsAllocated / 8);
           byte[] conv = (byte[])Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory.ArrayFactory.Create(typeof(byte), convLength);
           uint mask = 255; // 0xff
           // The mask starts at 255 because the output is one byte per sample; clearHighBits
           // narrows it further only when convertedHighBit is below 7.
           if (clearHighBits && convertedHighBit < 7)
           {
               mask = mask >> (7 - convertedHighBit);
           }
           if (bitsAllocated == 16 && convertedBitsAllocated == 8)
           {
               int shift = Shift;
               if (shift > 0)
               {
                   int s = 0, t = 0;
                   while (s + 1 < bytePixels.Length)
                   {
                       uint v = ((uint)bytePixels[s + 0]) | ((uint)(bytePixels[s + 1]) << 8);
                       // For example the bytes 0x34, 0x12 form 0x1234, and a shift of 8 gives 0x12
                       // for the output byte.
                       v = v >> shift;
                       conv[t] = (byte)(v & mask);
                       s = s + 2;
                       t = t + 1;
                   }
               }
               else
               {
                   int s = 0, t = 0;
                   while (s + 1 < bytePixels.Length)
                   { // Shortcut when no shift is required
                       // Without a shift the high byte of each pair is dropped, so only the low 8
                       // bits of the sample remain.
                       conv[t] = (byte)(bytePixels[s + 0] & mask);
                       s = s + 2;
                       t = t + 1;
                   }
               }
           }
           else
           {
               string s = "bitsAllocated:" + bitsAllocated + " convertedBitsAllocated:" +
                          convertedBitsAllocated + " not supported";
               throw new System.Exception(s);
           }
           return conv;
       }
       // Convert into newly allocated byte[] buffer
       //
       private byte[] ConvertIntoNewBuffer(System.UInt16[] shortPixels, bool clearHighBits)
       {
           // Always allocates a new buffer, even when the samples need no change, sized one or two
           // bytes per sample by convertedBitsAllocated.
           int nrOfSamples = shortPixels.Length;
           int convLength = nrOfSamples * (convertedBitsAllocated / 8);
           byte[] conv = (byte[])Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory.ArrayFactory.Create(typeof(byte), convLength);
           int shift = Shift;
           uint mask = 65535; // 0xffff
           if (clearHighBits && convertedHighBit < 15)
           {
               mask = mask >> (15 - convertedHighBit);
           }
           if (bitsAllocated == 16 && convertedBitsAllocated == 8)
           {
               // An 8-bit output keeps at most the low byte after shifting: 0x0ABC shifted by 4 is
               // 0x0AB, stored as 0xAB.
               mask = mask & 255;
               if (shift > 0)
               {
                   for (int i = 0; i < nrOfSamples; ++i)
                   {
                       uint value = (uint)shortPixels[i];
                       value >>= shift;
                       conv[i] = (byte)(value & mask);
                   }
               }
               else
               {  // Shortcut when no shift is required
                   for (int i = 0; i < nrOfSamples; ++i)
                   {
                       conv[i] = (byte)(shortPixels[i] & mask);
                   }
               }
           }
           else if (bitsAllocated == 16 && convertedBitsAllocated == 16)
           {
               if (shift > 0)
               {
                   int j = 0;
                   for (int i = 0; i < nrOfSamples; ++i)
                   {
                       uint value = (uint)shortPixels[i];
                       value = mask & (value >> shift);
                       byte lsb = (byte)(value & 255);
                       byte msb = (byte)((value >> 8) & 255);
                       // Each 16-bit result is written low byte first, matching the byte-array
                       // paths.
                       conv[j++] = lsb;
                       conv[j++] = msb;
                   }
               }
               else
               {
                   int j = 0;
                   for (int i = 0; i < nrOfSamples; ++i)
                   {
                       uint value = mask & shortPixels[i];
                       byte lsb = (byte)(value & 255);
                       byte msb = (byte)((value >> 8) & 255);
                       conv[j++] = lsb;
                       conv[j++] = msb;
                   }
               }
           }
           return conv;
       }
       #endregion
       public virtual byte[] GetBulk(bool alignHighbit, bool minimizeBitsAllocated, bool clearHighBits)
       {
           if (inputPixels == null)
           {
               throw new System.Exception("No (more) inputPixels present.");
           }
           // alignHighbit moves the high bit down to bitsStored - 1; otherwise it stays where the
           // input has it.
           if (alignHighbit)
           {
               convertedHighBit = bitsStored - 1;
           }
           else
           {
               convertedHighBit = highBit;
           }
           if (minimizeBitsAllocated)
           {
               // Example: 12 bits stored in 16 allocated stays 16; 8 stored in 16 allocated drops
               // to 8, and a high bit above the smaller allocation is aligned down into it.
               convertedBitsAllocated = (8 * NrOfBytesFor(bitsStored));
               if (convertedHighBit >= convertedBitsAllocated)
               {
                   convertedHighBit = bitsStored - 1;
               }
           }
           else
           {
               convertedBitsAllocated = bitsAllocated;
           }
           // Bits stored never change; only their position and the allocation do.
           convertedBitsStored = bitsStored;
           byte[] result;
           if (inputPixels.GetType() == typeof(System.UInt16[]))
           {
               result = ConvertIntoNewBuffer((System.UInt16[])inputPixels, clearHighBits);
           }
           else
           {
               // For byte input, a change of allocation needs a new buffer. With the same
               // allocation the array is rewritten in place when the high bit moves or masking is
               // asked for, and otherwise it is returned as it is.
               if (bitsAllocated != convertedBitsAllocated)
               {
                   result = ConvertIntoNewBuffer((byte[])inputPixels, clearHighBits);
               }
               else
               {
                   if (convertedHighBit != highBit || convertedBitsStored != bitsStored || clearHighBits)
                   {
                       result = ConvertInPlace((byte[])inputPixels, clearHighBits);
                   }
                   else
                   {
                       result = (byte[])inputPixels;
                   }
               }
           }
           // Dropping the input makes a second GetBulk call throw at the null check above.
           inputPixels = null; // Reclaim memory...
           return result;
       }
   }
}
