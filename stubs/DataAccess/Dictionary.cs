// Stand-in for the framework's data dictionaries: the standard DICOM tags the library uses (name,
// value representation, multiplicity) plus the private tags it names, and the lookup utility.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.Dictionary;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Dictionary {

	public class DataAttributeDefinition : IDataAttributeDefinition {
		private readonly string name;
		private readonly int pmsRepresentation;
		private readonly int dicomRepresentation;

		public DataAttributeDefinition(string name, int pmsRepresentation, int dicomRepresentation) {
			this.name = name;
			this.pmsRepresentation = pmsRepresentation;
			this.dicomRepresentation = dicomRepresentation;
		}

		public string Name { get { return name; } }
		public int PMSRepresentation { get { return pmsRepresentation; } }
		public int DICOMRepresentation { get { return dicomRepresentation; } }
	}

	/// <summary>
	/// A dictionary of attribute definitions by tag. Repeating groups (50xx, 60xx) are found under
	/// their first group (5000, 6000).
	/// </summary>
	public class DataDictionary : IDataDictionary {
		/// <summary>DICOM VR names in code order (AE = 0 ... UT = 25).</summary>
		private static readonly string[] vrNames = {
			"AE", "AS", "AT", "CS", "DA", "DS", "DT", "FL", "FD", "IS", "LO", "LT", "OB",
			"OW", "PN", "SH", "SL", "SQ", "SS", "ST", "TM", "UI", "UL", "UN", "US", "UT"
		};

		private readonly Dictionary<uint, IDataAttributeDefinition> definitions = new Dictionary<uint, IDataAttributeDefinition>();
		private readonly DataDictionary baseDictionary;

		public DataDictionary(DataDictionary baseDictionary) {
			this.baseDictionary = baseDictionary;
		}

		public IDataAttributeDefinition GetAttributeDefinition(uint tag) {
			IDataAttributeDefinition definition;
			if (definitions.TryGetValue(tag, out definition)) {
				return definition;
			}
			uint group = tag >> 16;
			if ((group & 0xFF01) == 0x6000 || (group & 0xFF01) == 0x5000) {
				if (definitions.TryGetValue((tag & 0xFF00FFFF), out definition)) {
					return definition;
				}
			}
			return baseDictionary == null ? null : baseDictionary.GetAttributeDefinition(tag);
		}

		public void Add(uint tag, string name, int pmsRepresentation, int dicomRepresentation) {
			definitions[tag] = new DataAttributeDefinition(name, pmsRepresentation, dicomRepresentation);
		}

		/// <summary>The DICOM VR code of a VR name (AE = 0 ... UT = 25), or -1.</summary>
		public static int VRCode(string vr) {
			return Array.IndexOf(vrNames, vr);
		}

		/// <summary>The pms code that holds values of a DICOM VR (multi: more than one value).</summary>
		public static int PmsCode(int dicomVR, bool multi) {
			int single;
			switch (vrNames[dicomVR]) {
				case "AT": case "UL": single = 7; break;
				case "DS": case "FD": single = 13; break;
				case "FL": single = 11; break;
				case "IS": case "SL": single = 5; break;
				case "SS": single = 1; break;
				case "US": single = 3; break;
				case "OB": case "OW": case "UN": return 21;
				case "SQ": return 20;
				default: single = 15; break;
			}
			return multi ? single + 1 : single;
		}

		/// <summary>Adds lines "GGGGEEEE VR VM Name" (VM "1" or more).</summary>
		public void AddAll(string[] lines) {
			foreach (string line in lines) {
				string[] parts = line.Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
				uint tag = uint.Parse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
				int vr = VRCode(parts[1]);
				Add(tag, parts[3], PmsCode(vr, parts[2] != "1"), vr);
			}
		}
	}
}

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess {

	public static class DAIDictionaryUtil {
		private static readonly string[] dicomTags = {
			"00020001 OB 1 FileMetaInformationVersion",
			"00020002 UI 1 MediaStorageSOPClassUID",
			"00020003 UI 1 MediaStorageSOPInstanceUID",
			"00020010 UI 1 TransferSyntaxUID",
			"00020012 UI 1 ImplementationClassUID",
			"00020013 SH 1 ImplementationVersionName",
			"00080008 CS n ImageType",
			"00080016 UI 1 SOPClassUID",
			"00080018 UI 1 SOPInstanceUID",
			"00080020 DA 1 StudyDate",
			"00080021 DA 1 SeriesDate",
			"00080023 DA 1 ContentDate",
			"00080030 TM 1 StudyTime",
			"00080031 TM 1 SeriesTime",
			"00080033 TM 1 ContentTime",
			"00080050 SH 1 AccessionNumber",
			"00080060 CS 1 Modality",
			"00080064 CS 1 ConversionType",
			"00080070 LO 1 Manufacturer",
			"00080080 LO 1 InstitutionName",
			"00080090 PN 1 ReferringPhysicianName",
			"00081010 SH 1 StationName",
			"00081030 LO 1 StudyDescription",
			"0008103E LO 1 SeriesDescription",
			"00081060 PN n NameOfPhysiciansReadingStudy",
			"00081115 SQ 1 ReferencedSeriesSequence",
			"00081140 SQ 1 ReferencedImageSequence",
			"00081150 UI 1 ReferencedSOPClassUID",
			"00081155 UI 1 ReferencedSOPInstanceUID",
			"00081160 IS n ReferencedFrameNumber",
			"00100010 PN 1 PatientName",
			"00100020 LO 1 PatientID",
			"00100030 DA 1 PatientBirthDate",
			"00100040 CS 1 PatientSex",
			"00180015 CS 1 BodyPartExamined",
			"00180020 CS n ScanningSequence",
			"00180021 CS n SequenceVariant",
			"00180022 CS n ScanOptions",
			"00180023 CS 1 MRAcquisitionType",
			"00180050 DS 1 SliceThickness",
			"00180060 DS 1 KVP",
			"00180081 DS 1 EchoTime",
			"00180088 DS 1 SpacingBetweenSlices",
			"00180091 IS 1 EchoTrainLength",
			"00181155 CS 1 RadiationSetting",
			"00181510 DS 1 PositionerPrimaryAngle",
			"00181511 DS 1 PositionerSecondaryAngle",
			"00181600 CS n ShutterShape",
			"00181602 IS 1 ShutterLeftVerticalEdge",
			"00181604 IS 1 ShutterRightVerticalEdge",
			"00181606 IS 1 ShutterUpperHorizontalEdge",
			"00181608 IS 1 ShutterLowerHorizontalEdge",
			"00181610 IS n CenterOfCircularShutter",
			"00181612 IS 1 RadiusOfCircularShutter",
			"00181620 IS n VerticesOfThePolygonalShutter",
			"00181622 US 1 ShutterPresentationValue",
			"00181623 US 1 ShutterOverlayGroup",
			"00185101 CS 1 ViewPosition",
			"00186011 SQ 1 SequenceOfUltrasoundRegions",
			"00186012 US 1 RegionSpatialFormat",
			"00186014 US 1 RegionDataType",
			"00186016 UL 1 RegionFlags",
			"00186018 UL 1 RegionLocationMinX0",
			"0018601A UL 1 RegionLocationMinY0",
			"0018601C UL 1 RegionLocationMaxX1",
			"0018601E UL 1 RegionLocationMaxY1",
			"00186024 US 1 PhysicalUnitsXDirection",
			"00186026 US 1 PhysicalUnitsYDirection",
			"0018602C FD 1 PhysicalDeltaX",
			"0018602E FD 1 PhysicalDeltaY",
			"00186036 FD 1 SteeringAngle",
			"0020000D UI 1 StudyInstanceUID",
			"0020000E UI 1 SeriesInstanceUID",
			"00200010 SH 1 StudyID",
			"00200011 IS 1 SeriesNumber",
			"00200013 IS 1 InstanceNumber",
			"00200020 CS n PatientOrientation",
			"00200032 DS n ImagePositionPatient",
			"00200035 DS n ImageOrientation",
			"00200037 DS n ImageOrientationPatient",
			"00200052 UI 1 FrameOfReferenceUID",
			"00201040 LO 1 PositionReferenceIndicator",
			"00201041 DS 1 SliceLocation",
			"00209113 SQ 1 PlanePositionSequence",
			"00209116 SQ 1 PlaneOrientationSequence",
			"00280000 UL 1 ImagePresentationGroupLength",
			"00280002 US 1 SamplesPerPixel",
			"00280004 CS 1 PhotometricInterpretation",
			"00280006 US 1 PlanarConfiguration",
			"00280008 IS 1 NumberOfFrames",
			"00280009 AT n FrameIncrementPointer",
			"00280010 US 1 Rows",
			"00280011 US 1 Columns",
			"00280030 DS n PixelSpacing",
			"00280034 IS n PixelAspectRatio",
			"00280100 US 1 BitsAllocated",
			"00280101 US 1 BitsStored",
			"00280102 US 1 HighBit",
			"00280103 US 1 PixelRepresentation",
			"00281050 DS n WindowCenter",
			"00281051 DS n WindowWidth",
			"00281052 DS 1 RescaleIntercept",
			"00281053 DS 1 RescaleSlope",
			"00281054 LO 1 RescaleType",
			"00281056 CS 1 VOILUTFunction",
			"00281101 US n RedPaletteColorLookupTableDescriptor",
			"00281102 US n GreenPaletteColorLookupTableDescriptor",
			"00281103 US n BluePaletteColorLookupTableDescriptor",
			"00281201 OW 1 RedPaletteColorLookupTableData",
			"00281202 OW 1 GreenPaletteColorLookupTableData",
			"00281203 OW 1 BluePaletteColorLookupTableData",
			"00282110 CS 1 LossyImageCompression",
			"00283000 SQ 1 ModalityLUTSequence",
			"00283002 US n LUTDescriptor",
			"00283003 LO 1 LUTExplanation",
			"00283004 LO 1 ModalityLUTType",
			"00283006 US n LUTData",
			"00283010 SQ 1 VOILUTSequence",
			"00283110 SQ 1 SoftcopyVOILUTSequence",
			"00289110 SQ 1 PixelMeasuresSequence",
			"00289132 SQ 1 FrameVOILUTSequence",
			"00289145 SQ 1 PixelValueTransformationSequence",
			"00540022 SQ 1 DetectorInformationSequence",
			"00540080 US n SliceVector",
			"00700001 SQ 1 GraphicAnnotationSequence",
			"00700002 CS 1 GraphicLayer",
			"00700003 CS 1 BoundingBoxAnnotationUnits",
			"00700004 CS 1 AnchorPointAnnotationUnits",
			"00700005 CS 1 GraphicAnnotationUnits",
			"00700006 ST 1 UnformattedTextValue",
			"00700008 SQ 1 TextObjectSequence",
			"00700009 SQ 1 GraphicObjectSequence",
			"00700010 FL n BoundingBoxTopLeftHandCorner",
			"00700011 FL n BoundingBoxBottomRightHandCorner",
			"00700012 CS 1 BoundingBoxTextHorizontalJustification",
			"00700014 FL n AnchorPoint",
			"00700015 CS 1 AnchorPointVisibility",
			"00700020 US 1 GraphicDimensions",
			"00700021 US 1 NumberOfGraphicPoints",
			"00700022 FL n GraphicData",
			"00700023 CS 1 GraphicType",
			"00700024 CS 1 GraphicFilled",
			"00700041 CS 1 ImageHorizontalFlip",
			"00700042 US 1 ImageRotation",
			"00700052 SL n DisplayedAreaTopLeftHandCorner",
			"00700053 SL n DisplayedAreaBottomRightHandCorner",
			"0070005A SQ 1 DisplayedAreaSelectionSequence",
			"00700060 SQ 1 GraphicLayerSequence",
			"00700062 IS 1 GraphicLayerOrder",
			"00700066 US 1 GraphicLayerRecommendedDisplayGrayscaleValue",
			"00700067 US n GraphicLayerRecommendedDisplayRGBValue",
			"00700068 LO 1 GraphicLayerDescription",
			"00700080 CS 1 ContentLabel",
			"00700081 LO 1 ContentDescription",
			"00700082 DA 1 PresentationCreationDate",
			"00700083 TM 1 PresentationCreationTime",
			"00700084 PN 1 ContentCreatorName",
			"00700100 CS 1 PresentationSizeMode",
			"00700101 DS n PresentationPixelSpacing",
			"00700102 IS n PresentationPixelAspectRatio",
			"00700103 FL 1 PresentationPixelMagnificationRatio",
			"00700402 SQ 1 BlendingSequence",
			"20500010 SQ 1 PresentationLUTSequence",
			"20500020 CS 1 PresentationLUTShape",
			"52009229 SQ 1 SharedFunctionalGroupsSequence",
			"52009230 SQ 1 PerFrameFunctionalGroupsSequence",
			"60000010 US 1 OverlayRows",
			"60000011 US 1 OverlayColumns",
			"60000022 LO 1 OverlayDescription",
			"60000040 CS 1 OverlayType",
			"60000045 LO 1 OverlaySubtype",
			"60000050 SS n OverlayOrigin",
			"60000051 US 1 ImageFrameOrigin",
			"60000100 US 1 OverlayBitsAllocated",
			"60000102 US 1 OverlayBitPosition",
			"60001001 CS 1 OverlayActivationLayer",
			"60001301 IS 1 ROIArea",
			"60001302 DS 1 ROIMean",
			"60001303 DS 1 ROIStandardDeviation",
			"60001500 LO 1 OverlayLabel",
			"60003000 OW 1 OverlayData",
			"7FE00010 OW 1 PixelData",
		};

		private static readonly DataDictionary dicom = CreateDicomDictionary();
		private static readonly DataDictionary complete = CreateCompleteDictionary();

		/// <summary>The standard DICOM tags.</summary>
		public static IDataDictionary DICOMDictionary {
			get { return dicom; }
		}

		/// <summary>The DICOM tags plus the named private tags (scene and presentation-state tables).</summary>
		public static IDataDictionary CompleteMultiDictionary {
			get { return complete; }
		}

		/// <summary>The definition of tag in dictionary (the complete dictionary when null); null for an unknown tag.</summary>
		public static IDataAttributeDefinition GetAttributeDefinition(uint tag, IDataDictionary dictionary) {
			if (dictionary == null) {
				dictionary = complete;
			}
			return dictionary.GetAttributeDefinition(tag);
		}

		private static DataDictionary CreateDicomDictionary() {
			DataDictionary d = new DataDictionary(null);
			d.AddAll(dicomTags);
			return d;
		}

		private static DataDictionary CreateCompleteDictionary() {
			DataDictionary d = new DataDictionary(dicom);
			Type[] tables = {
				typeof(Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.VizRenderPresentationStatePublicTags),
				typeof(Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.ImageBrokerPublicTags),
				typeof(Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DicomNodesConstants),
			};
			foreach (Type table in tables) {
				foreach (FieldInfo field in table.GetFields(BindingFlags.Public | BindingFlags.Static)) {
					if (field.IsLiteral && field.FieldType == typeof(uint)) {
						uint tag = (uint)field.GetRawConstantValue();
						if (dicom.GetAttributeDefinition(tag) == null && d.GetAttributeDefinition(tag) == null) {
							bool sequence = field.Name.EndsWith("Sequence", StringComparison.Ordinal);
							d.Add(tag, field.Name, sequence ? 20 : -1, sequence ? 17 : 23);
						}
					}
				}
			}
			return d;
		}
	}
}
