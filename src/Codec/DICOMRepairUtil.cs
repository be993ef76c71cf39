/*
 * Fills in the DICOM attributes a data object lacks, so that it can be written as a valid image or
 * presentation state. AddMissingAttributes is reached through Repair or ModifyPatientInfo. It
 * first adds patient, study and series defaults, then takes an image path or a presentation-state
 * path by SOP class. On the image path it hands the object to one modality-specific Repair method;
 * it then stamps fixed attributes and calls RepairGroupSlots. Static fields carry the last series
 * UID, the last image SOP UIDs, a study ID to study UID map and an instance counter from call to
 * call, across all instances. So objects repaired in sequence share study and series, and a later
 * presentation state references the last repaired image.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Forms;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Public.Applications.ServiceToolkit;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using System;
using System.Collections;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	/// <summary>
	/// Every Get, Set and HasAttribute call here acts on the data object passed to the constructor.
	/// </summary>
	public class DICOMRepairUtil : DICOMCodec
	{
		/*
		 * This class is to be used to construct valid DICOM objects from
		 *  a generalized DICOM object encoded at some  place else ... 
		 */

		static string				currentStudyID			= Environment.CurrentDirectory;
		static string				currentPatient			= Environment.UserName;
		static string				currentPatientID		= "777";
		/// <summary>
		/// Static initializers run in textual order, so this call increments fakeUIDCount before
		/// its declaration is reached; that declaration has no initializer, so the count is not
		/// reset and the next generated UID ends in 2.
		/// </summary>
		static string				currentImageSeriesInstanceUID = CreateFakeSOPInstanceUID();
		static string				defaultModality			= "CT";
		static string				defaultImageSOPClassUID	= CTImageStorage;
		/// <summary>
		/// Both stay null until the first image is repaired; a presentation state repaired before
		/// any image then falls back to a generated UID and the default class.
		/// </summary>
		static string				lastKnownImageSopClassUID = null;
		static string				lastKnownImageSopInstanceUID = null;
		/// <summary>
		/// Maps a study ID to its study instance UID, so later objects with the same study ID but
		/// no UID get the same one.
		/// </summary>
		static Hashtable			knownStudies			= new Hashtable();

		/// <summary>
		/// Prefix of every UID this class generates, whether from the tick count or from a name
		/// hash.
		/// </summary>
		private const string UID_BASE = "7.7.7.7.7.7.7.";
		private const string DEFAULT_DATE = "19960729";

		/// <summary>
		/// Shared by all instances; each AddMissingAttributes call takes the next value.
		/// </summary>
		static int					instanceNr				= 0;
		static int					fakeUIDCount;

		/// <summary>
		/// Each tag is group &lt;&lt; 16 | element, e.g. 0x00100010 is group 0x0010, element
		/// 0x0010.
		/// </summary>
		private const uint PatientNameTag = 0x00100010;
		private const uint tagPatientId = 0x00100020;
		private const uint PatientBirthDateTag = 0x00100030;
		private const uint PatientSexTag = 0x00100040;
		private const uint StudyDateTag = 0x00080020;
		private const uint StudyTimeTag = 0x00080030;
		private const uint AccessionNumberTag = 0x00080050;
		private const uint ReferringPhysicianNameTag = 0x00080090;
		private const uint StationNameTag = 0x00081010;
		private const uint StudyDescriptionTag = 0x00081030;
		private const uint SeriesDescriptionTag = 0x0008103E;
		private const uint SeriesNumberTag = 0x00200011;
		private const uint ModalityTag = 0x00080060;
		private const uint SOPClassUIDTag = 0x00080016;
		private const uint SOPInstanceUIDTag = 0x00080018;
		private const uint ImageTypeTag = 0x00080008;
		private const uint ImageOrientationPatientTag = 0x00200037;
		private const uint ImagePositionPatientTag = 0x00200032;
		private const uint TagPatientOrientation = 0x00200020;
		private const uint tagFrameIncrementPointer = 0x00280009;
		private const uint TagPresentationLabel = 0x00700080;
		private const uint TagPresentationDescription = 0x00700081;
		private const uint TagPresentationCreationDate = 0x00700082;
		private const uint TagPresentationCreationTime = 0x00700083;
		private const uint tagConversionType = 0x00080064;
		private const uint tagLossyImageCompression = 0x00282110;
		private const uint tagTransferSyntaxUID = 0x00020010;
		private const uint tagSequenceOfUltrasoundRegions = 0x00186011;

		/// <summary>
		/// SOP Class UIDs used to choose a default class and, compared case-insensitively, to
		/// dispatch to a modality repair.
		/// </summary>
		private const string CTImageStorage = "1.2.840.10008.5.1.4.1.1.2";
		private const string MRImageStorage = "1.2.840.10008.5.1.4.1.1.4";
		private const string EnhancedMRImageStorage = "1.2.840.10008.5.1.4.1.1.4.1";
		private const string ComputedRadiographyImageStorage = "1.2.840.10008.5.1.4.1.1.1";
		private const string SecondaryCaptureImageStorage = "1.2.840.10008.5.1.4.1.1.7";
		private const string UltrasoundImageStorage = "1.2.840.10008.5.1.4.1.1.6.1";
		private const string UltrasoundMultiFrameImageStorage = "1.2.840.10008.5.1.4.1.1.3.1";
		private const string XRayAngiographicImageStorage = "1.2.840.10008.5.1.4.1.1.12.1";
		private const string XRayRadioFluoroscopicImageStorage = "1.2.840.10008.5.1.4.1.1.12.2";
		private const string GrayscaleSoftcopyPresentationStateStorage = "1.2.840.10008.5.1.4.1.1.11.1";

		public DICOMRepairUtil(IDataObject dataObject) : base(dataObject)
		{
		}
		public void Repair()
		{
			// Passing a null reference image means a presentation state refers to the last
			// repaired image. Passing false keeps a series UID the object already has.
			AddMissingAttributes(null, false);
		}


		/// <summary>
		/// refImage, when not null, supplies the image a presentation state refers to;
		/// assignLastKnownSeriesUIDS forces the series UID to the one shared across calls, even
		/// over an existing value.
		/// </summary>
		public void AddMissingAttributes(IDataObject refImage, bool assignLastKnownSeriesUIDS)
		{
			String dummyName = "John Doe";
			// Each attribute below is written only when absent, so existing values are never
			// replaced.
			if (!HasAttributeRecursive(PatientNameTag))
				PatientName = dummyName;
			if (!HasAttributeRecursive(tagPatientId))
				PatientID = dummyName;
			if (!HasAttributeRecursive(PatientSexTag))
				SetString(PatientSexTag, "M");
			if (!HasAttributeRecursive(PatientBirthDateTag))
				SetString(PatientBirthDateTag, "19540226");

			String studyid = StudyID;
			if (studyid == null)
			{
				// The derived ID is the current directory followed by the date text from Msg.Date
				// with the pattern yyyy-MMM-d, and it is written back into the object.
				studyid = Environment.CurrentDirectory + Msg.Date("yyyy-MMM-d");
				StudyID = studyid;
			}

			String studyinstanceuid = GetString(0x0020000DU);
			if (studyinstanceuid == null)
			{
				// A known UID for this study ID wins over a new one; otherwise the hash-based UID
				// gives the same value for the same study ID in any run.
				studyinstanceuid = (String)knownStudies[studyid];
				if (studyinstanceuid == null)
					studyinstanceuid = CreateFakeSOPInstanceUIDFrom(studyid);
				SetString(0x0020000DU, studyinstanceuid);
			}
			// Recorded even when the object had its own UID, so a later object with study ID S1
			// and no UID reuses it, and a different UID for S1 replaces the entry.
			knownStudies[studyid] = studyinstanceuid;

			if (!HasAttributeRecursive(StudyDateTag))
				SetString(StudyDateTag, DEFAULT_DATE);
			if (!HasAttributeRecursive(StudyTimeTag))
				SetString(StudyTimeTag, "150829.0000");
			if (!HasAttributeRecursive(AccessionNumberTag))
				SetString(AccessionNumberTag, "123");
			if (!HasAttributeRecursive(ReferringPhysicianNameTag))
				SetString(ReferringPhysicianNameTag, dummyName);
			if (!HasAttributeRecursive(0x00080070))
				SetString(0x00080070, "Zentevik");
			if (!HasAttributeRecursive(0x00080080))
				SetString(0x00080080, dummyName + " Institute");
			if (!HasAttributeRecursive(StationNameTag))
				SetString(StationNameTag, dummyName + " Station");
			if (!HasAttributeRecursive(StudyDescriptionTag))
				SetString(StudyDescriptionTag, dummyName + " Study");
			if (!HasAttributeRecursive(SeriesDescriptionTag))
				SetString(SeriesDescriptionTag, dummyName + " Series");
			if (!HasAttributeRecursive(0x00081060))
				SetString(0x00081060, dummyName);
			// With the flag false, an object that has its own series UID keeps it.
			if (assignLastKnownSeriesUIDS || !HasAttributeRecursive(0x0020000EU))
				SetString(0x0020000EU, currentImageSeriesInstanceUID, 21);
			// Read back after the write, so the next object joins this object's series unless it
			// has a series UID of its own.
			currentImageSeriesInstanceUID = GetString(0x0020000EU);

			if (!HasAttributeRecursive(SeriesNumberTag))
				SetInt32(SeriesNumberTag, 1);
			if (!HasAttributeRecursive(0x00080021))
				SetString(0x00080021, DEFAULT_DATE);
			if (!HasAttributeRecursive(0x00200052))
				SetString(0x00200052, CreateFakeSOPInstanceUID());
			if (!HasAttributeRecursive(0x00201040))
				SetString(0x00201040, "weet niet");

			// An object with no SOP class but with attribute 0x00280004 is also treated as an
			// image.
			if (IsImage() || (SOPClassUID == null && HasAttribute(0x00280004)))
			{
				// Image related attributes:
				// ----------------------------------------
				if (IsMultiFrame() && !HasAttribute(tagFrameIncrementPointer))
					FrameIncrement = new uint[]
						{
							0x00280008
						};
				// Only here is Modality overwritten without a presence check, so a multi-frame
				// image with no SOP class always becomes RF with X-Ray RF storage.
				if (!HasAttribute(SOPClassUIDTag))
				{
					if (IsMultiFrame())
					{
						SetString(ModalityTag, "RF");
						SOPClassUID			= XRayRadioFluoroscopicImageStorage;
					}
					else
					{
						SetString(ModalityTag, defaultModality);
						SOPClassUID			= defaultImageSOPClassUID;
					}
				}
				if (!HasAttribute(SOPInstanceUIDTag))
					SOPInstanceUID = CreateFakeSOPInstanceUID();
				// Stored after any default class has been set, so a later presentation state can
				// reference this image when no refImage is given.
				lastKnownImageSopClassUID = SOPClassUID;
				lastKnownImageSopInstanceUID = SOPInstanceUID;
				if (!HasAttributeRecursive(ImageTypeTag))
				{
					String[] imageType = new String[] {"ORIGINAL", "PRIMARY", "OTHER"};
					SetStringArray(ImageTypeTag, imageType);
				}
				// Patient orientation is added only when image orientation or image position is
				// missing, before the CT or MR repair sets defaults for those two.
				if (!HasAttributeRecursive(ImageOrientationPatientTag) || !HasAttributeRecursive(ImagePositionPatientTag))
				{
					if (!HasAttributeRecursive(TagPatientOrientation))
					{
						String[] patientOrientation = new String[] {"L", "P"};
						SetStringArray(TagPatientOrientation, patientOrientation);
					}
				}
				// SOP classes that match none of these branches get no modality-specific repair.
				if (Compare.EqualsIgnoreCase(lastKnownImageSopClassUID, MRImageStorage) || Compare.EqualsIgnoreCase(lastKnownImageSopClassUID, EnhancedMRImageStorage))
				{
					RepairMRImage();
				
				}
				else if (Compare.EqualsIgnoreCase(lastKnownImageSopClassUID, XRayAngiographicImageStorage) || Compare.EqualsIgnoreCase(lastKnownImageSopClassUID, XRayRadioFluoroscopicImageStorage))
				{
					RepairXRAYImage();
				}
				else if (Compare.EqualsIgnoreCase(lastKnownImageSopClassUID, UltrasoundMultiFrameImageStorage) || Compare.EqualsIgnoreCase(lastKnownImageSopClassUID, UltrasoundImageStorage))
				{
					RepairUSImage();
				}							   
				else if (Compare.EqualsIgnoreCase(lastKnownImageSopClassUID, CTImageStorage))
				{
					RepairCTImage();
				}
				else if (Compare.EqualsIgnoreCase(lastKnownImageSopClassUID, ComputedRadiographyImageStorage))
				{
					RepairCRImage();
				}
				else if (Compare.EqualsIgnoreCase(lastKnownImageSopClassUID, SecondaryCaptureImageStorage))
				{
					RepairSCImage();
				}
			}
			else if (IsPresentationState() || SOPClassUID == null ||
				Compare.EqualsIgnoreCase(GrayscaleSoftcopyPresentationStateStorage, SOPClassUID) ||
				Compare.EqualsIgnoreCase("1.3.46.670589.2.2.1.1", SOPClassUID))
			{
				// Presentation State related attributes:
				// ----------------------------------------
				if (!HasAttributeRecursive(ModalityTag))
					SetString(ModalityTag, "PR");
				if (!HasAttribute(SOPClassUIDTag))
					SOPClassUID			= GrayscaleSoftcopyPresentationStateStorage; // "1.2.840.10008.5.1.4.1.1.11.1"
				if (!HasAttribute(SOPInstanceUIDTag))
					SOPInstanceUID = CreateFakeSOPInstanceUID();
				// Creation time, date, label and description are overwritten on every call, even
				// when already present.
				SetString(TagPresentationCreationTime, "150829.0000");
				SetString(TagPresentationCreationDate, DEFAULT_DATE);
				String sopinstanceUID = SOPInstanceUID;
				// The label keeps the UID from a quarter of its length onward, e.g. a 22-character
				// UID gives start index 5 and keeps its last 17 characters.
				SetString(TagPresentationLabel, "No Label:" + sopinstanceUID.Substring(sopinstanceUID.Length/4));
				SetString(TagPresentationDescription, 
					"This presentation state was exported by " + Environment.UserName + 
					"\nMissing mandatory attributes where added by " + Utils.Id(this));
				if (!HasAttribute(0x00081115))
				{
					//-----Add some IMAGE information.----------
					String refSopUID = null;
					String refSopClassUID = null;
					String refImageSeriesInstanceUID = null;

					// A reference image takes priority; its three values are read only when
					// present in it, and each value it lacks falls back below.
					if (refImage != null)
					{
						DICOMCodec codec = new DICOMCodec(refImage);
						if (codec.HasAttribute(SOPInstanceUIDTag))
							refSopUID = codec.SOPInstanceUID;
						if (codec.HasAttribute(SOPClassUIDTag))
							refSopClassUID = codec.SOPClassUID;
						if (codec.HasAttribute(0x0020000EU))
							refImageSeriesInstanceUID = codec.GetString(0x0020000EU);
					}
					else
					{
						//-----Last know UID's from Image data.----------
						refSopUID = lastKnownImageSopInstanceUID;
						refSopClassUID = lastKnownImageSopClassUID;
						refImageSeriesInstanceUID = currentImageSeriesInstanceUID;
					}
					// Each still-missing reference value is replaced by a generated UID, the
					// default image class or the shared series UID.
					if (refSopUID == null)
						refSopUID = CreateFakeSOPInstanceUID();
					if (refSopClassUID == null)
						refSopClassUID = defaultImageSOPClassUID;
					if (refImageSeriesInstanceUID == null)
						refImageSeriesInstanceUID = currentImageSeriesInstanceUID;

					// Builds one image reference inside one series reference and stores it as the
					// object's series references.
					DICOM.ImageReference imageRef = new DICOM.ImageReference(refSopUID, refSopClassUID, null);
					DICOM.ImageReferences imageRefs = new DICOM.ImageReferences();
					imageRefs.Add(imageRef);
					DICOM.SeriesReference seriesRef = new DICOM.SeriesReference(refImageSeriesInstanceUID);
					seriesRef.ImageReferences = imageRefs;
					DICOM.SeriesReferences seriesRefs = new DICOM.SeriesReferences();
					seriesRefs.Add(seriesRef);
					SeriesReferences = seriesRefs;
				}
				if (HasAttribute(0x00700001))
					RepairGraphics();
			}
			else
			{
				// Objects that are neither image nor presentation state are only logged, but still
				// get the steps below.
				JLog.Info = "---------Repair Unknown dataObject-----------\n" + new Msg(this);
			}

			// Post-increment: the first call in the process gives 0 and the next gives 1, so an
			// object repaired again through ModifyPatientInfo gets a new number.
			InstanceNumber = instanceNr++;

			//----To all images we add some fixation attributes:
			SetString(tagConversionType, 	"WSD");
			// These four values are written on every call, replacing any existing ones.
			SetString(0x00180020,		"RM");
			SetString(tagLossyImageCompression, "DISP");
			String[] derivation = {"OTHER"};
			SetStringArray(0x00180021, derivation);
			// Only this one of the closing attributes keeps an existing value.
			if (!HasAttributeRecursive(tagTransferSyntaxUID))
			{
				SetString(tagTransferSyntaxUID, "1.2.840.10008.1.2.1");
			}

			// Runs last, so every attribute added above is also walked.
			RepairGroupSlots(DataObject);
		}

		private void RepairGraphics()
		{
		}

		/// <summary>
		/// Modality is set only when absent here, and the remaining defaults only when missing from
		/// this object itself.
		/// </summary>
		private void RepairXRAYImage()
		{
			if (!HasAttributeRecursive(ModalityTag))
				SetString(ModalityTag, "RF");
			if (!HasAttribute(0x00180060))
				SetDouble(0x00180060, 77);
			if (!HasAttribute(0x00181155))
				SetString(0x00181155, "GR");
			if (!HasAttribute(0x00181510))
				SetDouble(0x00181510, 0);
			if (!HasAttribute(0x00181511))
				SetDouble(0x00181511, 0);
		}

		private void RepairCTImage()
		{
			if (!HasAttributeRecursive(ModalityTag))
				SetString(ModalityTag, "CT");
			if (!HasAttribute(0x00281053))
				RescaleSlope = 1;
			if (!HasAttribute(0x00281052))
			{
				// A 12-bit image gets intercept -1024; any other bit depth gets 0. Slope is always
				// 1 when missing.
				if (BitsStored == 12)
					RescaleIntercept = -1024;
				else
					RescaleIntercept = 0;
			}

			if (!HasAttribute(0x00180060))
				SetDouble(0x00180060, 77);
			if (!HasAttribute(0x00181155))
				SetString(0x00181155, "GR");
			if (!HasAttribute(0x00180050))
				SetDoubleStringArray(0x00180050, new double[] {1.0});
			if (!HasAttribute(0x00201041))
				SetDoubleStringArray(0x00201041, new double[] {1.0});
			// Default orientation has rows along x and columns along y, with position (1, 1, 1).
			if (!HasAttribute(ImageOrientationPatientTag))
				SetDoubleStringArray(ImageOrientationPatientTag, new double[] {1.0, 0.0, 0.0, 0.0, 1.0, 0.0});
			if (!HasAttribute(ImagePositionPatientTag))
				SetDoubleStringArray(ImagePositionPatientTag, new double[] {1.0, 1.0, 1.0});
		}

		/// <summary>
		/// Sets only the modality and two fixed text values when they are missing.
		/// </summary>
		private void RepairCRImage()
		{
			if (!HasAttributeRecursive(ModalityTag))
				SetString(ModalityTag, "CR");
			if (!HasAttribute(0x00180015))
				SetString(0x00180015, "PELVIS");
			if (!HasAttribute(0x00185101))
				SetString(0x00185101, "AP");
		}

		private void RepairUSImage()
		{
			if (!HasAttributeRecursive(ModalityTag))
				SetString(ModalityTag, "US");
			// Set when missing even if the multi-frame step in AddMissingAttributes already ran,
			// in which case the attribute is present and this is skipped.
			if (!HasAttribute(tagFrameIncrementPointer))
			{
				JLog.Info = "setFrameIncrement for US";
				FrameIncrement = new uint[]
					{
						0x00280008
					};
			}
			// A missing region sequence is replaced by a single item with fixed values.
			if (!HasAttribute(tagSequenceOfUltrasoundRegions))
			{
				IDataObject[] regions = new IDataObject[1];
				// The item is created through the broker context and filled through its own codec
				// before being stored in the sequence.
				IDataObject destRegion = CreateDataObject("USRegionCallibration", BrokerContext);
				DICOMCodec regionCodec = new DICOMCodec(destRegion);

				regionCodec.SetUInt16(0x00186012, 1);
				regionCodec.SetUInt16(0x00186014, 2);
				regionCodec.SetUInt32(0x00186016, 2);
				regionCodec.SetUInt32(0x00186018, 40);
				regionCodec.SetUInt32(0x0018601A, 36);
				regionCodec.SetUInt32(0x0018601C, 599);
				regionCodec.SetUInt32(0x0018601E, 442);
				regionCodec.SetUInt16(0x00186024, 3);
				regionCodec.SetUInt16(0x00186026, 3);
				regionCodec.SetDouble(0x0018602C, 0.022);
				regionCodec.SetDouble(0x0018602E, 0.022);
				regionCodec.SetDouble(0x00186036, 0.0);

				regions[0] = destRegion;
				SetObjectArray(tagSequenceOfUltrasoundRegions, regions);
			}
		}


		/// <summary>
		/// Same pattern as RepairCTImage: modality only when absent, the other fixed defaults only
		/// when missing from this object.
		/// </summary>
		private void RepairMRImage()
		{
			if (!HasAttributeRecursive(ModalityTag))
				SetString(ModalityTag, "MR");
			if (!HasAttribute(0x00180091))
				SetInt32StringArray(0x00180091, new int[] {1});
			if (!HasAttribute(0x00180081))
				SetDoubleStringArray(0x00180081, new double[] {1.0});
			if (!HasAttribute(0x00180050))
				SetDoubleStringArray(0x00180050, new double[] {1.0});
			if (!HasAttribute(0x00180023))
				SetString(0x00180023, "unknown");
			if (!HasAttribute(0x00180022))
				SetString(0x00180022, "unknown");
			if (!HasAttribute(ImageOrientationPatientTag))
				SetDoubleStringArray(ImageOrientationPatientTag, new double[] {1.0, 0.0, 0.0, 0.0, 1.0, 0.0});
			if (!HasAttribute(ImagePositionPatientTag))
				SetDoubleStringArray(ImagePositionPatientTag, new double[] {1.0, 1.0, 1.0});
			if (!HasAttribute(0x00180060))
				SetDouble(0x00180060, 120);
			if (!HasAttribute(0x00181155))
				SetString(0x00181155, "GR");
		}

		/// <summary>
		/// Secondary capture needs only a modality, which defaults to OT.
		/// </summary>
		private void RepairSCImage()
		{
			if (!HasAttributeRecursive(ModalityTag))
				SetString(ModalityTag, "OT");
		}


		/// <summary>
		/// Returns true after writing the confirmed dialog values and repairing the object; returns
		/// false on cancel.
		/// </summary>
		public bool ModifyPatientInfo()
		{
			String s = PatientName;
			// Null or empty values leave the shared current value from an earlier object, so the
			// dialog is prefilled with that earlier object's value.
			if (s != null && !s.Equals(""))
				currentPatient = s;

			s = PatientID;
			if (s != null && !s.Equals(""))
				currentPatientID = s;

			s = StudyID;
			if (s != null && !s.Equals(""))
				currentStudyID = s;

			s = GetString(0x0020000EU);
			if (s != null && !s.Equals(""))
				currentImageSeriesInstanceUID = s;
			

			HashMap map = new HashMap();
			map["Patient"]					= currentPatient;
			map["Patient ID"]				= currentPatientID;
			map["Study ID"]					= currentStudyID;
			map["Series instance UID"]		= currentImageSeriesInstanceUID;
			map["convert to pure DICOM"]	= false;
			EasyDialog dialog				= new EasyDialog(map, "Patient Settings", true, "Confirm", null);
			// The dialog edits the map, and the confirmed values are read back from InputForm.
			if (!dialog.Canceled)
			{
				map = dialog.InputForm;
				currentPatient					= (String)map["Patient"];
				currentPatientID				= (String)map["Patient ID"];
				currentStudyID					= (String)map["Study ID"];
				currentImageSeriesInstanceUID	= (String)map["Series instance UID"];
				Boolean convertToPure			= (Boolean)map["convert to pure DICOM"]; 
				// Conversion runs before the dialog values and missing attributes are written, so
				// those are added to the converted object.
				if (convertToPure)
					ConvertToPureDICOM();

				PatientName = currentPatient;
				PatientID = currentPatientID;
				StudyID = currentStudyID;
				SetString(0x0020000EU, currentImageSeriesInstanceUID, 21);

				// The series UID was just written, so passing false keeps it.
				AddMissingAttributes(null, false);
				return true;
			}
			// On cancel the object is untouched, but the shared current fields already hold this
			// object's values from above.
			return false;
		}


		/// <summary>
		/// Presentation states are converted with true, every other object with false.
		/// </summary>
		public void ConvertToPureDICOM()
		{
			PresentationCodec c = new PresentationCodec(DataObject);
			if (IsPresentationState())
			{
				c.ToDICOM(true);
			}
			else
			{
				c.ToDICOM(false);
			}
		}


		/// <summary>
		/// Environment.TickCount is an int, and &amp; with 0xFFFFFFFF widens it to long, so a
		/// negative count such as -5 becomes 4294967291 and the UID has no minus sign.
		/// </summary>
		public static String CreateFakeSOPInstanceUID()
		{
			// The tick count and a running number, so every call returns a new UID.
			return UID_BASE + (Environment.TickCount & 0xFFFFFFFF) + "." + System.Threading.Interlocked.Increment(ref fakeUIDCount);
		}

		/// <summary>
		/// Used for study instance UIDs, so the same study ID gives the same UID even before
		/// knownStudies has an entry for it.
		/// </summary>
		public static String CreateFakeSOPInstanceUIDFrom(String name)
		{
			// The first 64 bits of the name's MD5 hash, so different names practically never map
			// to the same UID and a name gives the same UID in every run.
			using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
				return UID_BASE + BitConverter.ToUInt64(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(name)), 0);
		}

		/// <summary>
		/// A null attribute list counts as pure. Sequence items are checked recursively, and the
		/// first hit ends the walk.
		/// </summary>
		public static bool IsPureDicom(IDataObject aDataObject)
		{
			IList lst = aDataObject.Attributes;
			int size = (lst == null) ? 0 : lst.Count;
			for (int i = 0; i < size; i++)
			{
				IDataAttribute attr = (IDataAttribute)lst[i];
				uint tag = attr.Tag;
				// Bit 16 is the lowest bit of the group, so this tests for an odd group, e.g.
				// 0x2001107C (group 0x2001) fails and 0x00100010 (group 0x0010) passes.
				if ((tag & 0x00010000) != 0)
				{
					//Zentevik's GroupSlot element 
					return false;
				}
				IDataAttributeValue val = attr.Value;
				if (val is IDataObjectArray)
				{
					int subSize = val.NrOfElements;
					for (int j = 0; j < subSize; j++)
					{
						IDataObject dataObject = ((IDataObjectArray)val)[j];
						if (!IsPureDicom(dataObject))
							return false;
					}
				}
			}
			return true;
		}

		public static void RepairGroupSlots(IDataObject aDataObject)
		{
			IList lst = aDataObject.Attributes;
			int size = (lst == null) ? 0 : lst.Count;
			for (int i = 0; i < size; i++)
			{
				IDataAttribute attr = (IDataAttribute)lst[i];
				uint tag = attr.Tag;
				// The HasAttribute check stops repeat writes once the creator attribute is in
				// place.
				if ((tag & 0x00010000) != 0
					&& !aDataObject.HasAttribute(0x20010010) 
					&& !(IsPureDicom(aDataObject)))
				{
					// It is a Zentevik's DataSlot element,
					//insert privateCreatorID
					new PIIMCodec(aDataObject).SetString(0x20010010, "Zentevik Imaging DD 001");
				}
				// Only the sequence walk is guarded; a failure is logged with the tag as eight hex
				// digits, and the loop goes on with the next attribute.
				try
				{
					IDataAttributeValue val = attr.Value;
					if (val is IDataObjectArray)
					{
						int subSize = val.NrOfElements;
						for (int j = 0; j < subSize; j++)
						{
							IDataObject dataObject = ((IDataObjectArray)val)[j];
							RepairGroupSlots(dataObject);
						}
					}
				}
				catch(Exception e)
				{
					JLog.Error = new Msg("Error in attribute:" + tag.ToString("X8"), e);
				}
			}
		}

		public static void RemoveEmptySequences(IDataObject aDataObject)
		{
			// The tag list is read once before the loop. Only top-level sequences are checked, and
			// items inside sequences are not visited.
			uint[] tags = aDataObject.AttributeTags;
			int size = (tags == null) ? 0 : tags.Length;
			for (int i = 0; i < size; i++)
			{
				uint tag = tags[i];
				int vr = DAIUtil.GetPMSValueRepresentation(aDataObject,tag);
				// Only sequence attributes are checked for items.
				if (vr == PMSValueRepresentation.ATTR_SQ)
				{
					IDataAttributeValue val = aDataObject.GetAttributeValue(tag);
					int subSize = val.NrOfElements;
					if (subSize == 0)
					{
						// Removal goes through PIIMCodec on the same object, not through the list
						// being iterated.
						new PIIMCodec(aDataObject).RemoveTag(tag);
					}
				}
			}
		}
	}
}
