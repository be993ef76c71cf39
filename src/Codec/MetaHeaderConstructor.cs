/*
 * Builds and strips DICOM file meta information (group 0x0002) for a data object.
 * ConstructMetaHeader creates an empty header object through the "DICOM_MEDIA" broker and fills it
 * with six group-0002 elements. Each is copied from the source object when present, and otherwise
 * derived from the dataset or given a default. The two private helpers build those default
 * attributes through the same broker. RemoveMetaHeader does the reverse, deleting every group-0002
 * tag from an object in place, and both public methods log exceptions instead of throwing.
 */
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;

using Keys = Zentevik.EvvaVex.Private.Viewing.Display.IHE.Keys;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
  public class MetaHeaderConstructor
  {
    /// <summary>
    /// Fetched once in the constructor and used for every header and attribute object this instance
    /// creates.
    /// </summary>
    private IBroker contextBroker;

    public MetaHeaderConstructor()
    {
      this.contextBroker = Broker.GetBroker("DICOM_MEDIA");
    }

    /// <summary>
    /// If any step throws, the exception is logged and null is returned rather than a partial
    /// header, so callers must check for null.
    /// </summary>
    public virtual IDataObject ConstructMetaHeader(IDataObject dataObject)
    {
      IDataObject metaHeader = (IDataObject) this.contextBroker.CreateInstance(PMSValueRepresentationStrings.pmsVRInterfaceStrings[19]);
      metaHeader.Init(dataObject.Type);
      try
      {
        IDataAttribute attribute;
        if (dataObject.HasAttribute(131073U))
        {
          attribute = dataObject.GetAttribute(131073U);
        }
        else
        {
          // The default File Meta Information Version (0002,0001) is the two bytes 00 01.
          byte[] version = new byte[2];
          version[1] = 1;
          attribute = this.NewByteArrayAttribute(131073U, version);
        }
        if (attribute != null)
          ((IDataObjectModify) metaHeader).AddAttribute(attribute);
        if (dataObject.HasAttribute(131074U))
        {
          attribute = dataObject.GetAttribute(131074U);
          if (attribute != null)
            ((IDataObjectModify) metaHeader).AddAttribute(attribute);
        }
        else
        {
          // Without a Media Storage SOP Class UID (0002,0002), the dataset's SOP Class UID
          // (0008,0016) is copied instead; if that is also missing, the element is left out.
          string[] sopClassUID = ((IDataObjectReadAccess) dataObject).GetString(524310U);
          if (sopClassUID != null && sopClassUID.Length > 0)
            ((IDataObjectWriteAccess) metaHeader).SetString(131074U, (byte) 15, (byte) 21, sopClassUID);
        }
        if (dataObject.HasAttribute(131075U))
        {
          attribute = dataObject.GetAttribute(131075U);
          if (attribute != null)
            ((IDataObjectModify) metaHeader).AddAttribute(attribute);
        }
        else
        {
          // Uses the same fallback for (0002,0003), taking the SOP Instance UID, and omits the
          // element when that is absent.
          string[] sopInstanceUID = ((IDataObjectReadAccess) dataObject).GetString(Keys.SOP_INSTANCE_UID);
          if (sopInstanceUID != null && sopInstanceUID.Length > 0)
            ((IDataObjectWriteAccess) metaHeader).SetString(131075U, (byte) 15, (byte) 21, sopInstanceUID);
        }
        if (dataObject.HasAttribute(131088U))
        {
          attribute = dataObject.GetAttribute(131088U);
        }
        else
        {
          // The Transfer Syntax UID (0002,0010) defaults to Explicit VR Little Endian.
          attribute = this.NewStringAttribute(131088U, "1.2.840.10008.1.2.1");
        }
        if (attribute != null)
          ((IDataObjectModify) metaHeader).AddAttribute(attribute);
        if (dataObject.HasAttribute(131090U))
        {
          attribute = dataObject.GetAttribute(131090U);
        }
        else
        {
          // The Implementation Class UID (0002,0012) here and the Version Name (0002,0013) below
          // default to fixed literals.
          attribute = this.NewStringAttribute(131090U, "1234567");
        }
        if (attribute != null)
          ((IDataObjectModify) metaHeader).AddAttribute(attribute);
        if (dataObject.HasAttribute(131091U))
        {
          attribute = dataObject.GetAttribute(131091U);
        }
        else
        {
          attribute = this.NewStringAttribute(131091U, "VCS4.2");
        }
        if (attribute != null)
          ((IDataObjectModify) metaHeader).AddAttribute(attribute);
      }
      catch (System.Exception ex)
      {
        JLog.Error = ex;
        metaHeader = null;
      }
      return metaHeader;
    }

    public void RemoveMetaHeader(IDataObject dataObject)
    {
      try
      {
        // The count and the tags are read before the loop, so removing tags does not change the
        // bounds being iterated.
        int numberOfAttributes = dataObject.NumberOfAttributes;
        uint[] attributeTags = dataObject.AttributeTags;
        for (int index = 0; index < numberOfAttributes; ++index)
        {
          uint tag = attributeTags[index];
          // Shift binds tighter than &, so the mask is 0xFFFF0000 and only the group is compared;
          // for example 0x00020010 gives 0x00020000 and is removed, while 0x00080016 is kept.
          if (((int) tag & ushort.MaxValue << 16) == 131072 /*0x020000*/)
          {
            ((IDataObjectWriteAccess) dataObject).RemoveTag(tag);
            JLog.Info = "removed:" + tag.ToString("X8");
          }
        }
      }
      catch (System.Exception ex)
      {
        // An exception ends the loop early, and tags already removed stay removed.
        JLog.Error = ex;
      }
    }

    private IDataAttribute NewStringAttribute(uint tag, string val)
    {
      // The attribute is bound to its tag and the DICOM dictionary before its value is set, and it
      // holds a single string.
      IDataAttribute dataAttribute = (IDataAttribute) this.contextBroker.CreateInstance(DataAccessAliases.IDataAttributeAlias);
      ((IPkgDataAttribute) dataAttribute).Init(tag, DAIDictionaryUtil.DICOMDictionary);
      ((IDataAttributeWriteAccess) dataAttribute).String = new string[1]{ val };
      return dataAttribute;
    }

    private IDataAttribute NewByteArrayAttribute(uint tag, byte[] val)
    {
      IDataAttribute dataAttribute = (IDataAttribute) this.contextBroker.CreateInstance(DataAccessAliases.IDataAttributeAlias);
      ((IPkgDataAttribute) dataAttribute).Init(tag, DAIDictionaryUtil.DICOMDictionary);
      ((IDataAttributeWriteAccess) dataAttribute).Byte = val;
      return dataAttribute;
    }
  }
}
