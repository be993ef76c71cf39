/*
 * Holds one byte array as a single bulk value and serves it through the bulk access interfaces.
 * The array is set once, by either Init overload through SetBulk, and stays until Dispose hands it
 * back to ArrayFactory for reuse and clears the field. GetBulk and GetBulkSegment copy out of that
 * array with ArrayFactory.Copy. Both throw FailException once the field is null, whether before
 * Init or after Dispose.
 */
using System;
using System.ComponentModel;
using System.Drawing;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
   public class BulkData : Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk.IBulkDataAccess, Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk.IBulkDataRandomAccess, Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk.IBulkData, Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataAttributeValue, Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk.IBulkDataMemory, IDisposable
   {
       /// <summary>
       /// The held bytes; null before Init and after Dispose, and that null is what both Init
       /// overloads and both read methods test.
       /// </summary>
       byte[] bulk;
       // to be called by subclass when bulk is set:
       protected void SetBulk(byte[] bytes)
       {
           this.bulk = bytes;
       }
       // copy a part of bulk to a buffer
       private void CopyInto(byte[] buffer, long offset, long targetOffset, long size)
       {
           // Copies size bytes starting at offset in the held array into buffer starting at
           // targetOffset.
           Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory.ArrayFactory.Copy(this.bulk, offset, buffer, targetOffset, size);
       }
       #region IBulkData Members
       /// <summary>
       /// Initialize a BulkData object given its total length.
       /// </summary>
       public virtual void Init(long length)
       {
           // A second Init, by either overload, throws instead of replacing the array; after
           // Dispose the field is null again, so Init is accepted once more.
           if (bulk != null)
           {
               throw new System.InvalidOperationException("BulkData already initialized");
           }
           SetBulk((byte[])Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory.ArrayFactory.Create(typeof(byte), length));
       }
       /// <summary>
       /// Initialize a BulkData by assigning it a bulk of data...
       /// </summary>
       public virtual void Init(byte[] aBulk)
       {
           if (bulk != null)
           {
               throw new System.InvalidOperationException("BulkData already initialized");
           }
           // The given array is held as it is, so later writes by the caller show up in this
           // value.
           SetBulk(aBulk);
       }
       /// <summary> Return the underlying bytearray</summary>
       public virtual byte[] BulkDataByReference
       {
           get
           {
               // Returns the held array itself, not a copy, so callers can read and write it in
               // place.
               return this.bulk;
           }
       }
       #endregion
       #region IDataAttributeValue Members
       /// <summary>
       /// lets current value depend on the conditions enabling this value
       /// </summary>
       public void InitFrom(Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataAttributeValue dataAttributeValue)
       {
           throw new NotImplementedException("Not implemented");
       }
       /// <summary>
       /// Returns the number of elements of this attribute (multi value)
       /// </summary>	
       public int NrOfElements
       {
           get { return 1; }
       }
       /// <summary>
       /// compares current value with value
       /// </summary>
       public Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.CompareResult Compare(
           Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataAttributeValue compareValue)
       {
           // Only another IBulkDataMemory can be compared, by handing both underlying arrays to
           // CompareUtil; any other value yields CouldNotBeCompared.
           if (compareValue is Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk.IBulkDataMemory)
           {
               return Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.CompareUtil.Compare(bulk,
                                                                                           ((Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk.IBulkDataMemory)compareValue).
                                                                                               BulkDataByReference);
           }
           return Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.CompareResult.CouldNotBeCompared;
       }
       #endregion
       #region IBulkDataAccess Members
       /// <summary>
       /// Return the size of the bulk inside the bulk data
       /// </summary>
       public virtual long Size
       {
           get
           {
               return bulk.Length;
           }
       }
       #endregion
       #region IBulkDataRandomAccess Members
       public virtual bool IsFixed
       {
           get { return true; }
       }
       public virtual long GetBulk(long max, ref byte[] buffer)
       {
           if (bulk == null)
           {
               throw new Zentevik.EvvaVex.Public.Exceptions.FailException("BulkData not initialized");
           }
           long sz = Size;
           // The whole array is copied to the start of buffer, so max must be at least Size; for
           // example Size 100 with max 64 throws.
           if (max < sz)
           {
               throw new Zentevik.EvvaVex.Public.Exceptions.FailException("buffer too small");
           }
           CopyInto(buffer, 0, 0, sz);
           return sz;
       }
       public virtual long GetBulkSegment(long offset, long length, ref byte[] buffer, long offsetInBulk)
       {
           if (bulk == null)
           {
               throw new Zentevik.EvvaVex.Public.Exceptions.FailException("BulkData not initialized");
           }
           if (offset < 0 || length < 0)
           {
               throw new Zentevik.EvvaVex.Public.Exceptions.FailException("Illegal argument (negative size)");
           }
           long count;
           long sz = Size;
           // The count is clamped to the bytes left after offset: with Size 100, offset 90 and
           // length 20 only 10 bytes are copied, and an offset of 120 gives 0 and copies nothing.
           if (sz - offset < length)
           {
               count = sz - offset;
               if (count < 0)
               {
                   count = 0;
               }
           }
           else
           {
               count = length;
           }
           if (count > 0)
           {
               // offsetInBulk is passed as the target position, so the bytes land in buffer
               // starting there.
               CopyInto(buffer, offset, offsetInBulk, count);
           }
           return count;
       }
       #endregion
       #region IDisposable Members
       public void Dispose()
       {
           Dispose(true);
       }
       /// <summary>
       /// releases the bulk for reuse
       /// </summary>
       protected virtual void Dispose(bool disposing)
       {
           // An explicit Dispose suppresses finalization; both paths return the array to
           // ArrayFactory for reuse and null the field, so a second call skips the return.
           lock (this)
           {
               if (disposing)
               {
                   System.GC.SuppressFinalize(this); // prevents finalization
               }
               if (bulk != null)
               {
                   Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory.ArrayFactory.ReUse(bulk);
               }
               bulk = null;
           }
       }
       ~BulkData()
       {
           Dispose(false);
       }
       #endregion
   }
}
