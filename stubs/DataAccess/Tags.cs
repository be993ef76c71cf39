// Stand-in for the framework's constant tables: broker aliases, value representation codes, public
// tag tables of the image broker and the volume-render presentation state, the scene tag factory,
// well-known DICOM tags and SOP classes.
using System;

namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess {

	/// <summary>Broker aliases of the data-access implementations.</summary>
	public static class DataAccessAliases {
		public const string IDataAttributeAlias = "IDataAttribute";
		public const string IDataObjectAlias = "IDataObject";
		public const string IHierarchicalDataObjectAlias = "IHierarchicalDataObject";
		public const string IPersistentDataObjectAlias = "IPersistentDataObject";
	}

	/// <summary>Broker aliases of the value interfaces, indexed by pms representation code.</summary>
	public static class PMSValueRepresentationStrings {
		public static readonly string[] pmsVRInterfaceStrings = {
			"IByteArray",       // 0 byte[]
			"IInt16",           // 1
			"IInt16Array",      // 2
			"IUInt16",          // 3
			"IUInt16Array",     // 4
			"IInt32",           // 5
			"IInt32Array",      // 6
			"IUInt32",          // 7
			"IUInt32Array",     // 8
			"IInt64",           // 9
			"IInt64Array",      // 10
			"ISingle",          // 11
			"ISingleArray",     // 12
			"IDouble",          // 13
			"IDoubleArray",     // 14
			"IString",          // 15
			"IStringArray",     // 16
			"IDate",            // 17
			"ITime",            // 18
			"IDataObject",      // 19
			"IDataObjectArray", // 20
			"IBulkData",        // 21
		};
	}
}

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels {

	/// <summary>pms representation codes.</summary>
	public static class PMSValueRepresentation {
		public const int ATTR_SQ = 20;
	}

	/// <summary>Public tags of the image broker.</summary>
	public static class ImageBrokerPublicTags {
		public const uint SeriesReferences = 0x00081115;          // Referenced Series Sequence
		public const uint ReferencedImageSequence = 0x00081140;
		public const uint ReferencedFrameNumber = 0x00081160;
		public const uint DicomSeriesInstanceUID = 0x0020000E;
		public const uint AnnotationInstanceSequence = 0x20011065;
		public const uint SceneSequence = VizRenderPresentationStatePublicTags.SceneSequence;
		public const uint BlendingSequence = 0x00700402;
		public const uint MixingSequence = 0x2001106F;
		public const uint ColorScaleSequence = 0x20071F01;
	}

	/// <summary>
	/// Public tags of the volume-render presentation state (private group 2001, elements 70xx).
	/// Each tag equals the TagFactory tag of the same attribute.
	/// </summary>
	public static class VizRenderPresentationStatePublicTags {
		public const uint DisplayRows = 0x20017001;
		public const uint DisplayColumns = 0x20017002;
		public const uint DisplayBackgroundValue = 0x20017003;
		public const uint DisplayBackgroundColor = 0x20017004;
		public const uint RenderPolicy = 0x20017005;
		public const uint DepthCueFunction = 0x20017006;
		public const uint DepthCueBegin = 0x20017007;
		public const uint DepthCueLambda = 0x20017008;
		public const uint ViewGeometrySequence = 0x2001700A;
		public const uint VisualSequence = 0x2001700B;
		public const uint LightSourceSequence = 0x2001700C;
		public const uint SceneSequence = 0x2001700E;
		public const uint FrameType = 0x20017010;
		public const uint FrameOrigin = 0x20017011;
		public const uint FrameExtent = 0x20017012;
		public const uint FrameAxes = 0x20017013;
		public const uint FrameSlab = 0x20017014;
		public const uint ConeOrigin = 0x20017015;
		public const uint ConeFieldOfView = 0x20017016;
		public const uint ConeAxes = 0x20017017;
		public const uint ConeSlab = 0x20017018;
		public const uint ConeViewDistance = 0x20017019;
		public const uint RibbonCenterline = 0x2001701A;
		public const uint RibbonLinearDirection = 0x2001701B;
		public const uint RibbonSlab = 0x2001701C;
		public const uint RibbonXExtent = 0x2001701D;
		public const uint RibbonYExtent = 0x2001701E;
		public const uint VisualThreshold = 0x20017020;
		public const uint VisualColor = 0x20017021;
		public const uint VisualOpacity = 0x20017022;
		public const uint VisualIlluminationAmbient = 0x20017023;
		public const uint VisualIlluminationDiffuse = 0x20017024;
		public const uint VisualIlluminationSpecular = 0x20017025;
		public const uint VisualIlluminationSpecularPower = 0x20017026;
		public const uint VisualOverlaid = 0x20017027;
		public const uint VisualInterpolationMode = 0x20017028;
		public const uint OpacityMapSequence = 0x2001702A;
		public const uint IntensityMapSequence = 0x2001702B;
		public const uint ColorMapSequence = 0x2001702C;
		public const uint VolumeMaskSequence = 0x2001702D;
		public const uint CutSequence = 0x2001702E;
		public const uint MeshSequence = 0x2001702F;
		public const uint Direction = 0x20017030;
		public const uint Origin = 0x20017031;
		public const uint Intensity = 0x20017032;
		public const uint LightAnchor = 0x20017033;
		public const uint LightColor = 0x20017034;
		public const uint OpacityMapData = 0x20017035;
		public const uint IntensityMapData = 0x20017036;
		public const uint ColorMapData = 0x20017037;
		public const uint VolumeAlignment = 0x20017038;
		public const uint VolumeSize = 0x20017039;
		public const uint VolumeOffset = 0x2001703A;
		public const uint VolumeData = 0x2001703B;
		public const uint VolumeUid = 0x2001703C;
		public const uint VolumeTime = 0x2001703D;
		public const uint VolumeDate = 0x2001703E;
		public const uint MeshDrawStyle = 0x20017041;
	}
}

namespace Zentevik.EvvaVex.Public.Applications.DataAccess.ImageInformationModel {

	using Viz = Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.VizRenderPresentationStatePublicTags;

	/// <summary>Tags of the scene (volume-render) information model.</summary>
	public static class TagFactory {
		public const uint TagScene = Viz.SceneSequence;
		public const uint TagSceneDisplayRows = Viz.DisplayRows;
		public const uint TagSceneDisplayColumns = Viz.DisplayColumns;
		public const uint TagSceneDisplayBackgroundValue = Viz.DisplayBackgroundValue;
		public const uint TagSceneRenderPolicy = Viz.RenderPolicy;
		public const uint TagSceneDepthCueFunction = Viz.DepthCueFunction;
		public const uint TagSceneDepthCueBegin = Viz.DepthCueBegin;
		public const uint TagSceneDepthCueLambda = Viz.DepthCueLambda;
		public const uint TagSceneViewGeometry = Viz.ViewGeometrySequence;
		public const uint TagSceneVisuals = Viz.VisualSequence;
		public const uint TagSceneLights = Viz.LightSourceSequence;
		public const uint TagSceneViewGeometryFrameType = Viz.FrameType;
		public const uint TagSceneViewGeometryFrameOrigin = Viz.FrameOrigin;
		public const uint TagSceneViewGeometryFrameExtent = Viz.FrameExtent;
		public const uint TagSceneViewGeometryFrameOrientation = Viz.FrameAxes;
		public const uint TagSceneViewGeometryFrameSlabSelectionSize = Viz.FrameSlab;
		public const uint TagSceneViewGeometryConeFieldOfView = Viz.ConeFieldOfView;
		public const uint TagSceneViewGeometryConeOrientation = Viz.ConeAxes;
		public const uint TagSceneViewGeometryConeSlabSelectionSize = Viz.ConeSlab;
		public const uint TagSceneViewGeometryConeViewerDistance = Viz.ConeViewDistance;
		public const uint TagSceneViewGeometryRibbonCenterLine = Viz.RibbonCenterline;
		public const uint TagSceneViewGeometryRibbonLinearDirection = Viz.RibbonLinearDirection;
		public const uint TagSceneViewGeometryRibbonSlabSelectionSize = Viz.RibbonSlab;
		public const uint TagSceneViewGeometryRibbonXSelectionRange = Viz.RibbonXExtent;
		public const uint TagSceneViewGeometryRibbonYSelectionRange = Viz.RibbonYExtent;
		public const uint TagThreshold = Viz.VisualThreshold;
		public const uint TagOpacity = Viz.VisualOpacity;
		public const uint TagSceneIlluminationAmbient = Viz.VisualIlluminationAmbient;
		public const uint TagSceneIlluminationDiffuse = Viz.VisualIlluminationDiffuse;
		public const uint TagSceneIlluminationSpecular = Viz.VisualIlluminationSpecular;
		public const uint TagSceneIlluminationSpecularPower = Viz.VisualIlluminationSpecularPower;
		public const uint TagVolumeUid = 0x20017029;
		public const uint TagSceneOpacityMap = Viz.OpacityMapSequence;
		public const uint TagSceneIntensityMap = Viz.IntensityMapSequence;
		public const uint TagSceneColorMap = Viz.ColorMapSequence;
		public const uint TagSceneVolumeMask = Viz.VolumeMaskSequence;
		public const uint TagSceneCuts = Viz.CutSequence;
		public const uint TagSceneMesh = Viz.MeshSequence;
		public const uint TagSceneLightDirection = Viz.Direction;
		public const uint TagSceneLightOrigin = Viz.Origin;
		public const uint TagSceneLightIntensity = Viz.Intensity;
		public const uint TagSceneLightAnchor = Viz.LightAnchor;
		public const uint TagSceneLightColor = Viz.LightColor;
		public const uint TagSceneOpacityMapSamples = Viz.OpacityMapData;
		public const uint TagSceneIntensityMapSamples = Viz.IntensityMapData;
		public const uint TagSceneColorMapSamples = Viz.ColorMapData;
		public const uint TagSceneVolumeMaskAlignment = Viz.VolumeAlignment;
		public const uint TagSceneVolumeMaskSize = Viz.VolumeSize;
		public const uint TagSceneVolumeMaskOffset = Viz.VolumeOffset;
		public const uint TagSceneVolumeMaskBulk = Viz.VolumeData;
		public const uint TagSceneVolumeMaskUid = Viz.VolumeUid;
		// 0x20017040 is the mesh colour (SceneCodec).
		public const uint TagDrawStyle = Viz.MeshDrawStyle;
		public const uint TagIdUid = 0x20017042;
		public const uint TagSceneMaterialOpacity = 0x20017043;
		public const uint TagSceneMeshMeshSections = 0x20017044;
		public const uint TagSceneMeshMeshSectionVertexConnectivity = 0x20017045;
		public const uint TagSceneMeshMeshSectionVertexFormat = 0x20017046;
		public const uint TagSceneMeshMeshSectionVertexSize = 0x20017047;
		public const uint TagSceneMeshMeshSectionIndexSize = 0x20017048;
		public const uint TagSceneMeshMeshSectionVertexData = 0x20017049;
		public const uint TagSceneMeshMeshSectionIndexData = 0x2001704A;
		public const uint TagSceneCutType = 0x20017050;
		public const uint TagSceneCutPlaneOrigin = 0x20017051;
		public const uint TagSceneCutPlaneNormal = 0x20017052;
		public const uint TagUid = 0x20017053;
	}

	/// <summary>pms value representation codes used with SetAttributeValue.</summary>
	public static class VR {
		public const int OB = 21;
	}

	/// <summary>Element data types (passed as the DICOM representation of raw bulk).</summary>
	public static class DCTypes {
		public const int UInt8 = 13;
	}
}

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess {

	public static class DicomNodesConstants {
		public const uint BulkPixelDataTag = 0x7FE00010;
		public const uint BulkPerFramePixelDataTag = 0x2001107D;
	}
}

namespace Zentevik.EvvaVex.Private.Viewing.Display.IHE {

	public static class Keys {
		public const uint SOP_INSTANCE_UID = 0x00080018;
		public const uint REFERENCED_SOP_INSTANCE_UID = 0x00081155;
	}
}

namespace Zentevik.EvvaVex.Public.InformationModels.Dicom {

	public static class DICOMSOPConstants {
		/// <summary>Storage SOP classes that are not images (presentation states, reports, waveforms, ...).</summary>
		private static readonly string[] nonImagePrefixes = {
			"1.2.840.10008.5.1.4.1.1.11.",   // presentation states
			"1.2.840.10008.5.1.4.1.1.9.",    // waveforms
			"1.2.840.10008.5.1.4.1.1.88.",   // structured reports
			"1.2.840.10008.5.1.4.1.1.104.",  // encapsulated documents
			"1.2.840.10008.5.1.4.1.1.66",    // raw data, registration, segmentation, fiducials
			"1.2.840.10008.5.1.4.1.1.67",    // real world value mapping
			"1.2.840.10008.5.1.4.1.1.481.",  // radiotherapy objects
		};

		/// <summary>True for an image storage SOP class UID (1.2.840.10008.5.1.4.1.1.x that holds pixels).</summary>
		public static bool IsImage(string sopClassUid) {
			if (sopClassUid == null) {
				return false;
			}
			string uid = sopClassUid.Trim(' ', '\0');
			if (!uid.StartsWith("1.2.840.10008.5.1.4.1.1.", StringComparison.Ordinal)) {
				return false;
			}
			if (uid == "1.2.840.10008.5.1.4.1.1.481.1") {
				return true; // RT image
			}
			foreach (string prefix in nonImagePrefixes) {
				if (uid.StartsWith(prefix, StringComparison.Ordinal)) {
					return false;
				}
			}
			return true;
		}
	}
}
