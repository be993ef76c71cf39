using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool
{
   /// <summary>
   /// Helper encoder base class.
   /// </summary>
   public abstract class AbstractModelEncoder
   {
      /// <summary>
      /// Gets the DICOMCodec.
      /// </summary>
      protected internal virtual DICOMCodec DICOMCodec
      {
         get
         {
            // Created on first use and then reused, so every caller on this encoder shares one
            // codec for the model.
            if (dicomCodec == null)
            {
               dicomCodec = new DICOMCodec(dataObject);
            }

            return dicomCodec;
         }
      }

      /// <summary>
      /// Gets the PIIMCodec.
      /// </summary>
      protected internal virtual PIIMCodec PIIMCodec
      {
         get
         {
            if (piimCodec == null)
            {
               piimCodec = new PIIMCodec(dataObject);
            }

            return piimCodec;
         }
      }

      /// <summary>
      /// Converts to DICOM.
      /// </summary>
      /// <param name="repair">boolean indicating whether to repair or not</param>
      public abstract void ToDICOM(bool repair);

      /// <summary>
      /// Converts to PIIM.
      /// </summary>
      /// <param name="repair">boolean indicating whether to repair or not</param>
      public abstract void ToPIIM(bool repair);

      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="aDataObject">model to encode</param>
      protected AbstractModelEncoder(IDataObject aDataObject)
      {
         this.dataObject = aDataObject;
      }

      private IDataObject dataObject;
      private PIIMCodec piimCodec;
      private DICOMCodec dicomCodec;
   }
}
