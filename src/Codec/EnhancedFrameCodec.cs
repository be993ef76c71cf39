/*
 * Reads geometry and grey-level transforms for one frame of an enhanced multi-frame object. Each
 * overridden property tries, in order, the first item of the frame's own per-frame functional
 * groups, the first item of the parent's shared functional groups (5200,9229), and finally the
 * parent's own attributes through a plain DICOMCodec. OpOk carries success from each step to the
 * next and out to the caller. ImagePosition also shifts the position for this frame using
 * orientation, slice spacing and frame index.
 */
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	internal class EnhancedFrameCodec : DICOMCodec
	{
		public EnhancedFrameCodec(object resource) : base(resource)
		{
		}

		/// <summary>
		/// The frame's own per-frame functional groups (5200,9230), not looked up in the parent,
		/// whose sequence holds the groups of every frame.
		/// </summary>
		private IDataObject[] GetOwnPerFrameGroups()
		{
			// Recursion is switched off only for this read.
			DisableRecursion();
			IDataObject[] ownGroups = GetObjectArray(0x52009230);
			// Turning recursion back on restores the normal lookup for every later read on this
			// codec.
			EnableRecursion();
			return ownGroups;
		}

		public override DICOM.ModalityGLTrafo[] ModalityGLTrafos 
		{ 
			get 
			{ 
				DICOM.ModalityGLTrafo[] val = null;
				IDataObject[] ownGroups = GetOwnPerFrameGroups();
				// Only the first item of the sequence is used.
				if (ownGroups != null && ownGroups.Length > 0)
				{
					FunctionalGroupsCodec fgc = new FunctionalGroupsCodec(ownGroups[0]);
					val = fgc.ModalityGLTrafos;
					// The functional group codec's OpOk decides whether the shared groups are
					// tried next.
					OpOk = fgc.OpOk;
					
				}
				DICOMCodec parentCodec = null;
				if (!OpOk)
				{
					parentCodec = new DICOMCodec(ParentDataObject);
					// Shared functional groups live on the parent, so a fresh codec over
					// ParentDataObject reads them.
					IDataObject[] sharedGroups = parentCodec.GetObjectArray(0x52009229);
					if (sharedGroups != null && sharedGroups.Length > 0)
					{
						FunctionalGroupsCodec fgc = new FunctionalGroupsCodec(sharedGroups[0]);
						val = fgc.ModalityGLTrafos;
						OpOk = fgc.OpOk;
					}
				}
				// If the first lookup failed parentCodec was created above, so it is not null here.
				if (!OpOk)
				{
					// The last resort reads the value from the parent's own attributes.
					val = parentCodec.ModalityGLTrafos;
					OpOk = parentCodec.OpOk;
				}
				
				return val; 
			}
		}

		/// <summary>
		/// Same three-step lookup as ModalityGLTrafos, for the VOI transforms.
		/// </summary>
		public override DICOM.VOIGLTrafo[] VOIGLTrafos 
		{ 
			get 
			{ 
				DICOM.VOIGLTrafo[] val = null;
				IDataObject[] ownGroups = GetOwnPerFrameGroups();
				if (ownGroups != null && ownGroups.Length > 0)
				{
					FunctionalGroupsCodec fgc = new FunctionalGroupsCodec(ownGroups[0]);
					val = fgc.VOIGLTrafos;
					OpOk = fgc.OpOk;
					
				}
				DICOMCodec parentCodec = null;
				if (!OpOk)
				{
					parentCodec = new DICOMCodec(ParentDataObject);
					IDataObject[] sharedGroups = parentCodec.GetObjectArray(0x52009229);
					if (sharedGroups != null && sharedGroups.Length > 0)
					{
						FunctionalGroupsCodec fgc = new FunctionalGroupsCodec(sharedGroups[0]);
						val = fgc.VOIGLTrafos;
						OpOk = fgc.OpOk;
					}
				}
				if (!OpOk)
				{
					val = parentCodec.VOIGLTrafos;
					OpOk = parentCodec.OpOk;
				}
				
				return val; 
			}
		}

		/// <summary>
		/// Same three-step lookup, for pixel spacing; null when no step succeeds.
		/// </summary>
		public override double[] Spacing
		{ 	
			get
			{
				double[] val = null;
				IDataObject[] ownGroups = GetOwnPerFrameGroups();
				if (ownGroups != null && ownGroups.Length > 0)
				{
					FunctionalGroupsCodec fgc = new FunctionalGroupsCodec(ownGroups[0]);
					val = fgc.Spacing;
					OpOk = fgc.OpOk;
					
				}
				DICOMCodec parentCodec = null;
				if (!OpOk)
				{
					parentCodec = new DICOMCodec(ParentDataObject);
					IDataObject[] sharedGroups = parentCodec.GetObjectArray(0x52009229);
					if (sharedGroups != null && sharedGroups.Length > 0)
					{
						FunctionalGroupsCodec fgc = new FunctionalGroupsCodec(sharedGroups[0]);
						val = fgc.Spacing;
						OpOk = fgc.OpOk;
					}
				}
				if (!OpOk)
				{
					val = parentCodec.Spacing;
					OpOk = parentCodec.OpOk;
				}
				
				return val; 
			}
		} 

		/// <summary>
		/// Same three-step lookup; 0 when no step sets a value.
		/// </summary>
		public override double SpacingBetweenSlices
		{ 	
			get
			{
				double val = 0;
				IDataObject[] ownGroups = GetOwnPerFrameGroups();
				if (ownGroups != null && ownGroups.Length > 0)
				{
					FunctionalGroupsCodec fgc = new FunctionalGroupsCodec(ownGroups[0]);
					val = fgc.SpacingBetweenSlices;
					OpOk = fgc.OpOk;
					
				}
				DICOMCodec parentCodec = null;
				if (!OpOk)
				{
					parentCodec = new DICOMCodec(ParentDataObject);
					IDataObject[] sharedGroups = parentCodec.GetObjectArray(0x52009229);
					if (sharedGroups != null && sharedGroups.Length > 0)
					{
						FunctionalGroupsCodec fgc = new FunctionalGroupsCodec(sharedGroups[0]);
						val = fgc.SpacingBetweenSlices;
						OpOk = fgc.OpOk;
					}
				}
				if (!OpOk)
				{
					val = parentCodec.SpacingBetweenSlices;
					OpOk = parentCodec.OpOk;
				}
		
				return val; 
			}
		} 

		/// <summary>
		/// Same three-step lookup for slice thickness; 0 when no step sets a value.
		/// </summary>
		public override double SliceThickness
		{ 	
			get
			{
				double val = 0;
				IDataObject[] ownGroups = GetOwnPerFrameGroups();
				if (ownGroups != null && ownGroups.Length > 0)
				{
					FunctionalGroupsCodec fgc = new FunctionalGroupsCodec(ownGroups[0]);
					val = fgc.SliceThickness;
					OpOk = fgc.OpOk;
				}
				DICOMCodec parentCodec = null;
				if (!OpOk)
				{
					parentCodec = new DICOMCodec(ParentDataObject);
					IDataObject[] sharedGroups = parentCodec.GetObjectArray(0x52009229);
					if (sharedGroups != null && sharedGroups.Length > 0)
					{
						FunctionalGroupsCodec fgc = new FunctionalGroupsCodec(sharedGroups[0]);
						val = fgc.SliceThickness;
						OpOk = fgc.OpOk;
					}
				}
				if (!OpOk)
				{
					val = parentCodec.SliceThickness;
					OpOk = parentCodec.OpOk;
				}
			
				return val; 
			}
		} 

		/// <summary>
		/// Same three-step lookup; ImagePosition calls this property to shift the position.
		/// </summary>
		public override double[] ImageOrientation
		{ 	
			get
			{
				double[] val = null;
				IDataObject[] ownGroups = GetOwnPerFrameGroups();
				if (ownGroups != null && ownGroups.Length > 0)
				{
					FunctionalGroupsCodec fgc = new FunctionalGroupsCodec(ownGroups[0]);
					val = fgc.ImageOrientation;
					OpOk = fgc.OpOk;
				}
				DICOMCodec parentCodec = null;
				if (!OpOk)
				{
					parentCodec = new DICOMCodec(ParentDataObject);
					IDataObject[] sharedGroups = parentCodec.GetObjectArray(0x52009229);
					if (sharedGroups != null && sharedGroups.Length > 0)
					{
						FunctionalGroupsCodec fgc = new FunctionalGroupsCodec(sharedGroups[0]);
						val = fgc.ImageOrientation;
						OpOk = fgc.OpOk;
					}
				}
				if (!OpOk)
				{
					val = parentCodec.ImageOrientation;
					OpOk = parentCodec.OpOk;
				}
				
				return val; 
			}
		} 

		public override double[] ImagePosition 
		{ 
			get 
			{ 
				double[] val = null;
				IDataObject[] ownGroups = GetOwnPerFrameGroups();
				if (ownGroups != null && ownGroups.Length > 0) 
				{ 
					FunctionalGroupsCodec fgc = new FunctionalGroupsCodec(ownGroups[0]); 
					val = fgc.ImagePosition; 
					OpOk = fgc.OpOk; 
					// A position from the frame's own group returns at once, without the shift
					// applied below.
					if (val != null) 
						return val; 
				} 
				DICOMCodec parentCodec = null;
				if (!OpOk) 
				{ 
					parentCodec = new DICOMCodec(ParentDataObject); 
					IDataObject[] sharedGroups = parentCodec.GetObjectArray(0x52009229); 
					if (sharedGroups != null && sharedGroups.Length > 0) 
					{ 
						FunctionalGroupsCodec fgc = new FunctionalGroupsCodec(sharedGroups[0]); 
						val = fgc.ImagePosition; 
						OpOk = fgc.OpOk; 
					} 
				} 
				if (!OpOk) 
				{ 
					val = parentCodec.ImagePosition; 
					OpOk = parentCodec.OpOk; 
				} 
				// Only positions taken from the shared groups or the parent are shifted for this
				// frame.
				if (val != null) 
				{ 
					// Ok takes the outcome of ImageOrientation (not its failed try of the frame's own group);
					// with the frame number and spacing reads after it, Ok decides whether the position is adjusted.
					double[] orientation = ImageOrientation;
					Ok = OpOk; 
					
					// Both values are read through the normal lookup, since recursion was
					// re-enabled after the own-group read.
					uint frameIndexNumber = GetUInt32(0x2001107C);
					double sliceSpacing = GetDouble(0x00180088);
					
					if (Ok) 
					{ 
						// The shared or parent position is shifted by frameIndexNumber and
						// sliceSpacing along orientation; when Ok is false, it is returned
						// unchanged.
						val = ComputeImagePositionForFrame(orientation, val, sliceSpacing, frameIndexNumber);
					} 
				} 
				
				return val; 
			}
		} 
	}
}
