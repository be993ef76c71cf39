/*
 * Gives image and presentation-state data objects new instance UIDs according to a mode fixed at
 * construction, and updates the referenced-instance UIDs in related objects to match. In duplicate
 * mode, a set of UIDs seen so far lasts as long as the manager: the first object carrying a UID
 * keeps it, and any later one with the same UID gets a fresh UID, which is recorded too.
 * AssignInstanceUIDAlways skips the type and mode checks and always replaces the UID.
 */
using System;

using Zentevik.EvvaVex.Private.Base.Utilities.Collections;

using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

using Keys = Zentevik.EvvaVex.Private.Viewing.Display.IHE.Keys;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	public class UIDManager
	{
		public const int NEW_UID_ALWAYS = 0;
		public const int NEW_UID_NEVER = 1;
		public const int NEW_UID_WHEN_DUPLICATE = 3;
		
		/// <summary>
		/// Mode values other than NEW_UID_NEVER and NEW_UID_WHEN_DUPLICATE fall through to
		/// replacing the UID.
		/// </summary>
		private int mode;
		
		private GenericSet<string> knownUIDs;
		
		public virtual int Mode
		{
			get
			{
				return mode;
			}
		}

        #region constructor
		public UIDManager(int aMode)
		{
			mode = aMode;
			if (mode == NEW_UID_WHEN_DUPLICATE)
			{
				// The set exists only in duplicate mode and is only read there.
				knownUIDs = new GenericSet<string>();
			}
		}
		#endregion
		
        #region real methods
		public virtual bool AssignInstanceUID(IDataObject target)
		{
			return AssignInstanceUID(target, null);
		}
		
		public virtual bool AssignInstanceUID(IDataObject target, IDataObject [] relations)
		{
			if (target.IsKindOfType("Image") || target.IsKindOfType("PresentationState"))
			{
				DICOMCodec codec = new DICOMCodec(target);
				string imgUID = codec.SOPInstanceUID;
				
				// An object with no UID yet gets one in every mode, including NEW_UID_NEVER.
				if (imgUID != null)
				{
					if (mode == NEW_UID_NEVER)
					{
						return false;
					}
					
					if (mode == NEW_UID_WHEN_DUPLICATE)
					{
						// Example: two objects carry UID A; the first records A and returns false,
						// the second gets new UID B.
						if (!knownUIDs.Contains(imgUID))
						{
							knownUIDs.Add(imgUID);
							return false;
						}
					}
				}

                // Save the origional UID in case we have to update the references
				IDataAttributeValue originalUIDValue = null;
				if ((relations != null) && (relations.Length > 0))
				{
					// The old value is only read when there are relations whose references need
					// rewriting.
					originalUIDValue = codec.GetAttributeValue(Keys.SOP_INSTANCE_UID);
				}

                // Assign a unique ID to us
				string newImgUID = DICOMCodecUtils.GetDicomUID();
				codec.SOPInstanceUID = newImgUID;
				
				if (mode == NEW_UID_WHEN_DUPLICATE) 
				{
					knownUIDs.Add(newImgUID);
				}

                // Replace references to our origional UID with the new one assigned
				if ((relations != null) && (relations.Length > 0) && (originalUIDValue != null))
				{
					IDataAttributeValue newUIDValue = codec.GetAttributeValue(Keys.SOP_INSTANCE_UID);
					ReplaceReferenceUID(relations, originalUIDValue, newUIDValue);
				}
				// True means the object's UID was replaced; false means it was left alone.
				return true;
			}
			return false;
		}
		
		public virtual void AssignInstanceUIDAlways(IDataObject target, IDataObject[] relations)
		{
			DICOMCodec codec = new DICOMCodec(target);
			// Here knownUIDs is not updated, even in duplicate mode.
			IDataAttributeValue originalUIDValue = codec.GetAttributeValue(Keys.SOP_INSTANCE_UID);
			string newDICOMUID = DICOMCodecUtils.GetDicomUID();
			codec.SOPInstanceUID = newDICOMUID;
			IDataAttributeValue newUIDValue = codec.GetAttributeValue(Keys.SOP_INSTANCE_UID);
			if (relations != null && originalUIDValue != null)
			{
				ReplaceReferenceUID(relations, originalUIDValue, newUIDValue);
			}
		}
		
		private void ReplaceReferenceUID(IDataObject[] relations, IDataAttributeValue originalUIDValue, IDataAttributeValue newUIDValue)
		{
			for (int i = 0; i < relations.Length; i++)
			{
				IDataObject aRelation = relations[i];
				DICOMCodecUtils.ReplaceAll(aRelation, Keys.REFERENCED_SOP_INSTANCE_UID, originalUIDValue, newUIDValue);
			}
		}
		#endregion
		
        #region pure java methods
		public override string ToString()
		{
			return ObjectInfo.ToString(this) + ObjectInfo.ToString(knownUIDs);
		}
        #endregion
	}
}
