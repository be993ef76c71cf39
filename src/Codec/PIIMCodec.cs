using System;
using System.Collections.Generic;
using System.Drawing;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec {

	/// <summary>
	/// Codec of the private (PIIM) presentation model. Aspects are kept as sequences whose items
	/// hold the standard attributes of the aspect, its image references (0008,1140) and private
	/// fields. Reads fall back to the standard form of DICOMCodec when the private form is absent.
	/// </summary>
	public class PIIMCodec : DICOMCodec {

		// Graphic annotation attributes, standard (0070,xxxx).
		public const uint GRAPHIC_ANNOTATION_SEQUENCE = 0x00700001U;
		public const uint GRAPHIC_LAYER = 0x00700002U;
		public const uint COORDINATE_UNITS = 0x00700005U;
		public const uint UNFORMATTED_TEXT_VALUE = 0x00700006U;
		public const uint TEXT_OBJECT_SEQUENCE = 0x00700008U;
		public const uint GRAPHIC_OBJECT_SEQUENCE = 0x00700009U;
		public const uint BOUNDING_BOX_CORNER_0 = 0x00700010U;
		public const uint BOUNDING_BOX_CORNER_2 = 0x00700011U;
		public const uint BOUNDING_BOX_TEXT_ALIGNMENT = 0x00700012U;
		public const uint GRAPHIC_ANNOTATION_ANCHOR_POINT = 0x00700014U;
		public const uint NR_OF_COORDINATE_DIMENSIONS = 0x00700020U;
		public const uint NR_OF_COORDINATES = 0x00700021U;
		public const uint GRAPHIC_COORDINATES_DATA = 0x00700022U;
		public const uint GRAPHIC_TYPE = 0x00700023U;
		public const uint GFX_LAYER_SEQUENCE = 0x00700060U;
		public const uint LAYERED_CONTAINER_ORDER_NUMBER = 0x00700062U;
		// Graphic annotation attributes, private (2001,10Ax).
		public const uint WORKING_GFX_TYPE = 0x200110A0U;
		public const uint WORKING_TEXT_OBJECT = 0x200110A1U;
		public const uint GRAPHIC_LINE_WEIGHT = 0x200110A2U;
		public const uint GRAPHIC_LINE_STYLE = 0x200110A3U;
		public const uint GRAPHIC_START_LINE_CAP = 0x200110A4U;
		public const uint GRAPHIC_END_LINE_CAP = 0x200110A5U;
		public const uint PATH_TYPE = 0x200110A6U;
		public const uint FILL_ENABLED = 0x200110A7U;
		public const uint COORD_MARKER_TYPE = 0x200110A8U;
		public const uint BOUNDING_BOX_ALWAYS_DISPLAY = 0x200110A9U;
		public const uint GRAPHIC_ANNOTATION_FONT_NAME = 0x200110AAU;
		public const uint GRAPHIC_ANNOTATION_FONT_SYNTHESIS_MODE = 0x200110ABU;
		public const uint EXTENSION_TEXT_FONT_CAP_HEIGHT = 0x200110ACU;
		public const uint IMAGE_PART_PRESERVE_ASPECT_RATIO = 0x200110ADU;
		public const uint IMAGE_PART_INTERPOLATED = 0x200110AEU;
		public const uint MIX_IP_DATA = 0x200110AFU;

		// Colours of graphic and text items, ARGB as UL.
		private const uint LINE_COLOR = 0x200110B0U;
		private const uint FILL_COLOR = 0x200110B1U;
		private const uint TEXT_COLOR_FOREGROUND = 0x200110B2U;
		private const uint TEXT_COLOR_SHADOW = 0x200110B3U;
		private const uint TEXT_COLOR_BACKGROUND = 0x200110B4U;
		// Standard attributes read by the text decoder.
		private const uint BOUNDING_BOX_ANNOTATION_UNITS = 0x00700003U;
		private const uint ANCHOR_POINT_ANNOTATION_UNITS = 0x00700004U;
		private const uint ANCHOR_POINT_VISIBILITY = 0x00700015U;

		// Aspect sequences of a presentation state, as DICOMPresentationModel maps them.
		private const uint OVERLAY_SEQUENCE = 0x20011065U;
		private const uint PRESENTATION_LUT_SHAPE_SUB = 0x20011067U;
		private const uint MODALITY_GL_TRAFO_SEQUENCE = 0x20011068U;
		private const uint SHUTTER_SEQUENCE = 0x20011069U;
		private const uint SPATIAL_TRAFO_SEQUENCE = 0x2001106AU;
		private const uint EDGE_ENHANCEMENT_SEQUENCE = 0x2001106BU;
		private const uint MIXING_SEQUENCE = 0x2001106FU;
		private const uint HARMONIZATION_SEQUENCE = 0x20011079U;
		private const uint FRAME_NUMBER = 0x2001107CU;
		private const uint FRAME_PIXEL_DATA = 0x2001107DU;
		private const uint COLOR_SCALE_SEQUENCE = 0x20071F01U;
		private const uint SOFTCOPY_VOI_LUT_SEQUENCE = 0x00283110U;
		private const uint DISPLAYED_AREA_SEQUENCE = 0x0070005AU;
		private const uint BLENDING_SEQUENCE = 0x00700402U;
		private const uint REFERENCED_IMAGE_SEQUENCE = 0x00081140U;

		// Item attributes, standard.
		private const uint IMAGE_HORIZONTAL_FLIP = 0x00700041U;
		private const uint DISPLAYED_AREA_TOP_LEFT = 0x00700052U;
		private const uint DISPLAYED_AREA_BOTTOM_RIGHT = 0x00700053U;
		private const uint PRESENTATION_SIZE_MODE = 0x00700100U;
		private const uint PRESENTED_PIXEL_SPACING = 0x00700101U;
		private const uint PRESENTED_PIXEL_ASPECT_RATIO = 0x00700102U;
		private const uint PRESENTATION_PIXEL_MAGNIFICATION = 0x00700103U;
		private const uint RELATIVE_OPACITY = 0x00700403U;
		private const uint BLENDING_POSITION = 0x00700405U;
		// Item attributes, private (2001,10Cx and 2001,10Dx).
		private const uint OVERLAY_ID = 0x200110C0U;
		private const uint WINDOW_CENTER_SUB = 0x200110C1U;
		private const uint WINDOW_WIDTH_SUB = 0x200110C2U;
		private const uint WINDOW_ROUNDING_FACTOR = 0x200110C3U;
		private const uint DYNAMIC_LINEAR_VOI = 0x200110C4U;
		private const uint DISPLAYED_AREA_INTERPOLATION = 0x200110C5U;
		private const uint ROTATION_ANGLE = 0x200110C6U;
		private const uint COLOR_SCALE_NAME = 0x200110C7U;
		private const uint COLOR_SCALE_MODE = 0x200110C8U;
		private const uint COLOR_SCALE_SAMPLES = 0x200110C9U;
		private const uint BLENDING_COLOR_KEY = 0x200110CAU;
		private const uint FILTER_GAIN = 0x200110CBU;
		private const uint FILTER_GAIN_SUB = 0x200110CCU;
		private const uint FILTER_KERNEL_SIZE = 0x200110CDU;
		private const uint FILTER_KERNEL_SIZE_SUB = 0x200110CEU;
		private const uint EDGE_TASTE_ADAPT = 0x200110CFU;
		private const uint EDGE_TASTE_ADAPT_SUB = 0x200110D0U;
		private const uint HARMONIZATION_FACTOR = 0x200110D1U;
		private const uint HARMONIZATION_OFFSET = 0x200110D2U;
		private const uint MIXING_ENABLED = 0x200110D3U;
		private const uint MIXING_MASK_SEQUENCE = 0x200110D4U;
		private const uint MIXING_MASK_OPERATION = 0x200110D5U;
		private const uint MIXING_MIX_OPERATION = 0x200110D6U;
		private const uint MIXING_SUBTRACTION_TYPE = 0x200110D8U;
		private const uint MIXING_SHIFT = 0x200110D9U;
		private const uint MIXING_GAIN_LUT_SEQUENCE = 0x200110DAU;
		private const uint MIXING_CONTRAST_LUT_SEQUENCE = 0x200110DBU;
		private const uint MIXING_MASK_LUT_SEQUENCE = 0x200110DCU;
		private const uint MIXING_LANDMARK_FACTOR = 0x200110DDU;
		private const uint MIXING_RESCALE_FACTOR = 0x200110DEU;
		private const uint MIXING_OFFSET = 0x200110DFU;

		public PIIMCodec() {}
		public PIIMCodec(object source) : base(source) {}

		/// <summary>
		/// Same test as FrameUtilities.IsFrame.
		/// </summary>
		public static bool IsFrame(IDataObject dataObject) {
			return FrameUtilities.IsFrame(dataObject);
		}
		public virtual bool IsFrame() {
			return FrameUtilities.IsFrame(DataObject);
		}
		/// <summary>
		/// 1-based frame number of a frame object (2001,107C). A missing number clears Ok.
		/// </summary>
		public virtual int FrameNumber {
			get {
				return (int)GetUInt32(FRAME_NUMBER);
			}
			set {
				SetUInt32(FRAME_NUMBER, (uint)value);
			}
		}
		/// <summary>
		/// Appends the frame to the pixel data and keeps the frames as child objects: the object
		/// is made hierarchical (use DataObject afterwards) and frame n gets a "Frame" child with
		/// FrameNumber n holding its pixels in 2001,107D. Frame 1 may have been written through
		/// Pixels, as the converters do before adding the others, so its child is rewritten when
		/// the second frame is added; an existing child of the same number is rewritten too.
		/// </summary>
		public override void AddFrame(object frame) {
			lock (this) {
				base.AddFrame(frame);
				ConvertToHierarchicalDataObject();
				int nrFrames = NumberOfFrames;
				for (int i = nrFrames > 2 ? nrFrames - 1 : 0; i < nrFrames; i++) {
					IDataObject child = FrameUtilities.GetFrame(DataObject, i + 1);
					if (child == null) {
						PIIMCodec codecFrame = new PIIMCodec();
						codecFrame.ObjectType = "Frame";
						codecFrame.FrameNumber = i + 1;
						child = FrameUtilities.CreateHierarchicalFrame(codecFrame.DataObject, DataObject);
					}
					new PIIMCodec(child).SetRawPixels(GetRawPixels(i, DicomNodesConstants.BulkPixelDataTag), FRAME_PIXEL_DATA);
				}
			}
		}
		/// <summary>
		/// A frame object holds its one frame in 2001,107D; the pixel data it would find through
		/// its parent holds every frame of the image. So a frame's pixels are read from 2001,107D
		/// whatever frame is asked.
		/// </summary>
		public override Array GetPixels(int frame, int bitsAllocated, int bitsStored, int highBit, uint tag, bool alignHighbit, bool minimizeBitsAllocated) {
			if (tag == DicomNodesConstants.BulkPixelDataTag && IsFrame()) {
				return base.GetPixels(-1, bitsAllocated, bitsStored, highBit, FRAME_PIXEL_DATA, alignHighbit, minimizeBitsAllocated);
			}
			return base.GetPixels(frame, bitsAllocated, bitsStored, highBit, tag, alignHighbit, minimizeBitsAllocated);
		}
		/// <summary>
		/// Overlay group offset (0, 2, 4, ...) of an item of the overlay sequence (2001,1065). A
		/// missing id clears Ok.
		/// </summary>
		public virtual int OverlayID {
			get {
				return GetUInt16(OVERLAY_ID);
			}
			set {
				SetUInt16(OVERLAY_ID, (ushort)value);
			}
		}
		//
		// graphic and text items
		//
		/// <summary>
		/// Colours read as Color.Empty when absent; Color.Empty removes the attribute.
		/// </summary>
		public virtual Color LineColor {
			get {
				return GetColor(LINE_COLOR);
			}
			set {
				SetColor(LINE_COLOR, value);
			}
		}
		public virtual Color FillColor {
			get {
				return GetColor(FILL_COLOR);
			}
			set {
				SetColor(FILL_COLOR, value);
			}
		}
		public virtual Color TextColorForeground {
			get {
				return GetColor(TEXT_COLOR_FOREGROUND);
			}
			set {
				SetColor(TEXT_COLOR_FOREGROUND, value);
			}
		}
		public virtual Color TextColorShadow {
			get {
				return GetColor(TEXT_COLOR_SHADOW);
			}
			set {
				SetColor(TEXT_COLOR_SHADOW, value);
			}
		}
		public virtual Color TextColorBackground {
			get {
				return GetColor(TEXT_COLOR_BACKGROUND);
			}
			set {
				SetColor(TEXT_COLOR_BACKGROUND, value);
			}
		}
		/// <summary>
		/// The text of a text item (0070,0006); its presence makes the item a text.
		/// </summary>
		public virtual string UnformattedText {
			get {
				return GetOptionalString(UNFORMATTED_TEXT_VALUE);
			}
			set {
				SetString(UNFORMATTED_TEXT_VALUE, value, 19);
			}
		}
		/// <summary>
		/// Decodes a graphic object item, the reverse of GfxCodec's Draw methods. Null when the
		/// item has no graphic type.
		/// </summary>
		public virtual DICOM.GfxObject GfxObject {
			get {
				string type = GetOptionalString(WORKING_GFX_TYPE);
				if (type == null) {
					type = GetOptionalString(GRAPHIC_TYPE);
				}
				if (type == null) {
					return null;
				}
				DICOM.GfxObject gfx = new DICOM.GfxObject();
				gfx.Type = type;
				if (HasAttribute(NR_OF_COORDINATE_DIMENSIONS)) {
					gfx.Dimensions = GetUInt16(NR_OF_COORDINATE_DIMENSIONS);
				}
				// A copy, because the gfx model normalizes the coordinates in place.
				float[] coords = HasAttribute(GRAPHIC_COORDINATES_DATA) ? GetSingleArray(GRAPHIC_COORDINATES_DATA) : null;
				gfx.Coordinates = coords == null ? null : (float[])coords.Clone();
				gfx.ImageRelative = IsPixelUnits(COORDINATE_UNITS);
				if (HasAttribute(GRAPHIC_LINE_WEIGHT)) {
					gfx.LineWidth = GetSingle(GRAPHIC_LINE_WEIGHT);
				}
				string lineStyle = GetOptionalString(GRAPHIC_LINE_STYLE);
				if (lineStyle != null) {
					gfx.LineStyle = lineStyle;
				}
				string pathType = GetOptionalString(PATH_TYPE);
				if (pathType != null) {
					gfx.InterpolationMethod = pathType;
				}
				gfx.BeginPointStyle = ToCapMarker(GetOptionalString(GRAPHIC_START_LINE_CAP));
				gfx.EndPointStyle = ToCapMarker(GetOptionalString(GRAPHIC_END_LINE_CAP));
				gfx.Marker = ToCoordMarker(GetOptionalString(COORD_MARKER_TYPE));
				gfx.Filled = Compare.EqualsIgnoreCase(GetOptionalString(FILL_ENABLED), "YES");
				gfx.Color = LineColor;
				gfx.FillColor = FillColor;
				if (HasAttribute(MIX_IP_DATA)) {
					gfx.ImageData = GetRawPixels(-1, MIX_IP_DATA);
				}
				// GfxCodec writes the size of an image part as Rows and Columns of the item.
				if (HasAttribute(0x00280010U) && HasAttribute(0x00280011U)) {
					gfx.ImageSize = this.Size;
				}
				gfx.PreserveImageAspectRatio = Compare.EqualsIgnoreCase(GetOptionalString(IMAGE_PART_PRESERVE_ASPECT_RATIO), "YES");
				gfx.ImageInterpolated = Compare.EqualsIgnoreCase(GetOptionalString(IMAGE_PART_INTERPOLATED), "YES");
				return gfx;
			}
		}
		/// <summary>
		/// Decodes a text object item, the reverse of GfxCodec.DrawString. Null when the item has
		/// no text.
		/// </summary>
		public virtual DICOM.GfxText GfxText {
			get {
				if (!HasAttribute(UNFORMATTED_TEXT_VALUE)) {
					return null;
				}
				DICOM.GfxText text = new DICOM.GfxText();
				text.Text = UnformattedText;
				float[] corner0 = HasAttribute(BOUNDING_BOX_CORNER_0) ? GetSingleArray(BOUNDING_BOX_CORNER_0, 2) : null;
				float[] corner2 = HasAttribute(BOUNDING_BOX_CORNER_2) ? GetSingleArray(BOUNDING_BOX_CORNER_2, 2) : null;
				if (corner0 != null && corner2 != null) {
					DICOM.Box box = new DICOM.Box();
					box.TopLeftHandCorner = new PointF(corner0[0], corner0[1]);
					box.BottomRightHandCorner = new PointF(corner2[0], corner2[1]);
					box.ImageRelative = IsPixelUnits(BOUNDING_BOX_ANNOTATION_UNITS);
					string alignment = GetOptionalString(BOUNDING_BOX_TEXT_ALIGNMENT);
					if (Compare.EqualsIgnoreCase(alignment, "LEFT")) {
						box.Alignment = StringAlignment.Near;
					} else if (Compare.EqualsIgnoreCase(alignment, "RIGHT")) {
						box.Alignment = StringAlignment.Far;
					}
					text.TextBox = box;
				}
				float[] point = HasAttribute(GRAPHIC_ANNOTATION_ANCHOR_POINT) ? GetSingleArray(GRAPHIC_ANNOTATION_ANCHOR_POINT) : null;
				if (point != null) {
					DICOM.Anchor anchor = new DICOM.Anchor();
					anchor.Point = (float[])point.Clone();
					if (HasAttribute(NR_OF_COORDINATE_DIMENSIONS)) {
						anchor.Dimensions = GetUInt16(NR_OF_COORDINATE_DIMENSIONS);
					}
					anchor.ImageRelative = IsPixelUnits(ANCHOR_POINT_ANNOTATION_UNITS);
					string visibility = GetOptionalString(ANCHOR_POINT_VISIBILITY);
					anchor.Visible = Compare.EqualsIgnoreCase(visibility, "Y") || Compare.EqualsIgnoreCase(visibility, "YES");
					text.TextAnchor = anchor;
				}
				text.Font = TextFont;
				text.ForeColor = TextColorForeground;
				text.BackColor = TextColorBackground;
				text.ShadowColor = TextColorShadow;
				return text;
			}
		}
		/// <summary>
		/// Layers of the graphic layer sequence (0070,0060) in their order, each holding the
		/// objects and texts of the annotation items (0070,0001) on it. Null when there are none.
		/// </summary>
		public virtual DICOM.GfxAnnotations GfxAnnotations {
			get {
				IDataObject[] layerItems = GetItems(GFX_LAYER_SEQUENCE);
				IDataObject[] annotationItems = GetItems(GRAPHIC_ANNOTATION_SEQUENCE);
				if (layerItems == null && annotationItems == null) {
					return null;
				}
				DICOM.GfxAnnotations annotations = new DICOM.GfxAnnotations();
				if (layerItems != null) {
					foreach (IDataObject item in layerItems) {
						PIIMCodec codec = new PIIMCodec(item);
						DICOM.GfxLayer layer = new DICOM.GfxLayer();
						layer.Name = codec.GetOptionalString(GRAPHIC_LAYER);
						if (codec.HasAttribute(LAYERED_CONTAINER_ORDER_NUMBER)) {
							layer.Level = codec.GetInt32(LAYERED_CONTAINER_ORDER_NUMBER);
						}
						layer.Color = codec.LayerColor;
						annotations.Add(layer);
					}
				}
				if (annotationItems != null) {
					foreach (IDataObject item in annotationItems) {
						// Add merges this layer into the declared layer of the same name.
						annotations.Add(new PIIMCodec(item).AnnotationLayer);
					}
				}
				return annotations;
			}
		}
		//
		// aspects
		//
		public virtual DICOM.DisplayedArea[] DisplayedAreas {
			get {
				return DecodeItems(DISPLAYED_AREA_SEQUENCE, codec => codec.DisplayedAreaItem);
			}
			set {
				if (value == null || value.Length == 0) {
					RemoveTag(DISPLAYED_AREA_SEQUENCE);
				} else {
					SetObjectArray(DISPLAYED_AREA_SEQUENCE, EncodeItems(value, "DisplayedArea", (codec, area) => codec.DisplayedAreaItem = area));
				}
			}
		}
		public virtual DICOM.SpatialTrafo[] SpatialTrafos {
			get {
				return DecodeItems(SPATIAL_TRAFO_SEQUENCE, codec => codec.SpatialTrafoItem);
			}
		}
		public virtual DICOM.ColorScale[] ColorScales {
			get {
				return DecodeItems(COLOR_SCALE_SEQUENCE, codec => codec.ColorScaleItem);
			}
		}
		public virtual DICOM.Mixing[] Mixings {
			get {
				return DecodeItems(MIXING_SEQUENCE, codec => codec.MixingItem);
			}
		}
		/// <summary>
		/// True when the first mixing is enabled.
		/// </summary>
		public virtual bool MixingEnabled {
			get {
				DICOM.Mixing[] mixings = Mixings;
				return mixings != null && mixings[0].Enabled;
			}
		}
		/// <summary>
		/// Null when the presentation state has no blending.
		/// </summary>
		public virtual DICOM.Blending[] Blending {
			get {
				return DecodeItems(BLENDING_SEQUENCE, codec => codec.BlendingItem);
			}
		}
		/// <summary>
		/// The first item of the edge enhancement sequence, or null.
		/// </summary>
		public virtual DICOM.EdgeEnhancement EdgeEnhancement {
			get {
				DICOM.EdgeEnhancement[] items = DecodeItems(EDGE_ENHANCEMENT_SEQUENCE, codec => codec.EdgeEnhancementItem);
				return items == null ? null : items[0];
			}
		}
		/// <summary>
		/// The first item of the harmonization sequence, or null.
		/// </summary>
		public virtual DICOM.Harmonization Harmonization {
			get {
				DICOM.Harmonization[] items = DecodeItems(HARMONIZATION_SEQUENCE, codec => codec.HarmonizationItem);
				return items == null ? null : items[0];
			}
		}
		/// <summary>
		/// Private flag of a VOI item (an item of 0028,3110): the window is a live contrast
		/// stretch. Missing reads as false.
		/// </summary>
		public virtual bool DynamicLinearVoi {
			get {
				return Compare.EqualsIgnoreCase(GetOptionalString(DYNAMIC_LINEAR_VOI), "YES");
			}
			set {
				SetString(DYNAMIC_LINEAR_VOI, value ? "YES" : "NO");
			}
		}
		//
		// gray level transformations
		//
		/// <summary>
		/// One trafo per item of the Softcopy VOI LUT Sequence (0028,3110), with the Sub windows,
		/// rounding factor and dynamic flag. Without that sequence the window of the object
		/// itself is read. The setter always writes the sequence.
		/// </summary>
		public override DICOM.VOIGLTrafo[] VOIGLTrafos {
			get {
				if (!HasAttribute(SOFTCOPY_VOI_LUT_SEQUENCE)) {
					return base.VOIGLTrafos;
				}
				return DecodeItems(SOFTCOPY_VOI_LUT_SEQUENCE, codec => codec.VOIItem);
			}
			set {
				if (value == null || value.Length == 0) {
					RemoveTag(SOFTCOPY_VOI_LUT_SEQUENCE);
					base.VOIGLTrafos = null;
				} else {
					SetObjectArray(SOFTCOPY_VOI_LUT_SEQUENCE, EncodeItems(value, "SoftcopyVOILUT", (codec, trafo) => codec.VOIItem = trafo));
				}
			}
		}
		/// <summary>
		/// One trafo per item of the private modality sequence (2001,1068), else the standard
		/// form. The setter writes the private form.
		/// </summary>
		public override DICOM.ModalityGLTrafo[] ModalityGLTrafos {
			get {
				if (!HasAttribute(MODALITY_GL_TRAFO_SEQUENCE)) {
					return base.ModalityGLTrafos;
				}
				return DecodeItems(MODALITY_GL_TRAFO_SEQUENCE, codec => codec.ModalityItem);
			}
			set {
				if (value == null || value.Length == 0) {
					RemoveModalityGLTrafos();
				} else {
					SetObjectArray(MODALITY_GL_TRAFO_SEQUENCE, EncodeItems(value, "ModalityLUT", (codec, trafo) => codec.ModalityItem = trafo));
				}
			}
		}
		public override void RemoveModalityGLTrafos() {
			if (HasAttribute(MODALITY_GL_TRAFO_SEQUENCE)) {
				RemoveTag(MODALITY_GL_TRAFO_SEQUENCE);
			} else {
				base.RemoveModalityGLTrafos();
			}
		}
		/// <summary>
		/// The standard presentation LUT plus InverseSub, the inversion used when mixing is on
		/// (2001,1067: INVERSE or IDENTITY, absent is undefined).
		/// </summary>
		public override DICOM.PresentationGLTrafo PresentationGLTrafo {
			get {
				DICOM.PresentationGLTrafo trafo = base.PresentationGLTrafo;
				string shapeSub = GetOptionalString(PRESENTATION_LUT_SHAPE_SUB);
				if (shapeSub != null) {
					if (trafo == null) {
						trafo = new DICOM.PresentationGLTrafo();
					}
					trafo.InverseSub = new ThreeState(Compare.EqualsIgnoreCase(shapeSub, "INVERSE"));
				}
				return trafo;
			}
			set {
				base.PresentationGLTrafo = value;
				if (value != null && value.InverseSub.IsDefined) {
					SetString(PRESENTATION_LUT_SHAPE_SUB, value.InverseSub.IsTrue ? "INVERSE" : "IDENTITY");
				} else {
					RemoveTag(PRESENTATION_LUT_SHAPE_SUB);
				}
			}
		}
		public override void RemovePresentationGLTrafo() {
			base.RemovePresentationGLTrafo();
			RemoveTag(PRESENTATION_LUT_SHAPE_SUB);
		}
		//
		// overlays and shutters
		//
		/// <summary>
		/// Overlay index i is the item of the overlay sequence (2001,1065) with OverlayID 2i; the
		/// item holds the overlay in group 6000. Without such an item the standard groups are read.
		/// </summary>
		public override DICOM.Overlay GetOverlay(int index, string aType) {
			IDataObject item = FindOverlayItem(index);
			if (item == null) {
				return base.GetOverlay(index, aType);
			}
			DICOM.Overlay overlay = new PIIMCodec(item).OverlayItem(aType);
			if (overlay == null) {
				Ok = false;
			}
			return overlay;
		}
		public override bool HasOverlays() {
			IDataObject[] items = GetItems(OVERLAY_SEQUENCE);
			return (items != null && items.Length > 0) || base.HasOverlays();
		}
		public override void RemoveOverlays() {
			RemoveTag(OVERLAY_SEQUENCE);
			base.RemoveOverlays();
		}
		/// <summary>
		/// One shutter per item of the private shutter sequence (2001,1069), else the standard
		/// shutter of the object.
		/// </summary>
		public override DICOM.Shutters Shutters {
			get {
				IDataObject[] items = GetItems(SHUTTER_SEQUENCE);
				if (items == null) {
					return base.Shutters;
				}
				DICOM.Shutters shutters = null;
				foreach (IDataObject item in items) {
					PIIMCodec codec = new PIIMCodec(item);
					DICOM.Shutter shutter = codec.Shutter;
					if (shutter != null) {
						codec.ReadReferences(shutter);
						if (shutters == null) {
							shutters = new DICOM.Shutters();
						}
						shutters.Add(shutter);
					}
				}
				return shutters;
			}
		}
		public override bool HasShutters() {
			return HasAttribute(SHUTTER_SEQUENCE) || base.HasShutters();
		}
		public override void RemoveShutters() {
			RemoveTag(SHUTTER_SEQUENCE);
			base.RemoveShutters();
		}
		//
		// update transactions
		//
		/// <summary>
		/// Brackets a rebuild whose intermediate states are of no interest, such as a chart
		/// repaint. It is an update transaction on the data object, so it holds for every codec
		/// on that object, and it nests like BeginUpdate.
		/// </summary>
		public void EnterTransientState() {
			BeginUpdate();
		}
		public void LeaveTransientState() {
			EndUpdate();
		}
		//
		// item decoders and encoders, run on a codec over one item
		//
		private DICOM.GfxLayer AnnotationLayer {
			get {
				DICOM.GfxLayer layer = new DICOM.GfxLayer();
				layer.Name = GetOptionalString(GRAPHIC_LAYER);
				ReadReferences(layer);
				IDataObject[] gfxItems = GetItems(GRAPHIC_OBJECT_SEQUENCE);
				if (gfxItems != null) {
					foreach (IDataObject item in gfxItems) {
						DICOM.GfxObject gfx = new PIIMCodec(item).GfxObject;
						if (gfx != null) {
							layer.Add(gfx);
						}
					}
				}
				IDataObject[] textItems = GetItems(TEXT_OBJECT_SEQUENCE);
				if (textItems != null) {
					foreach (IDataObject item in textItems) {
						DICOM.GfxText text = new PIIMCodec(item).GfxText;
						if (text != null) {
							layer.AddText(text);
						}
					}
				}
				return layer;
			}
		}
		/// <summary>
		/// Font of a text item from name, size in points and synthesis mode; null without name or
		/// size.
		/// </summary>
		private Font TextFont {
			get {
				string name = GetOptionalString(GRAPHIC_ANNOTATION_FONT_NAME);
				if (name == null || !HasAttribute(EXTENSION_TEXT_FONT_CAP_HEIGHT)) {
					return null;
				}
				float size = GetSingle(EXTENSION_TEXT_FONT_CAP_HEIGHT);
				string mode = GetOptionalString(GRAPHIC_ANNOTATION_FONT_SYNTHESIS_MODE) ?? "";
				FontStyle style = FontStyle.Regular;
				if (mode.IndexOf("BOLD", StringComparison.OrdinalIgnoreCase) >= 0) {
					style |= FontStyle.Bold;
				}
				if (mode.IndexOf("ITALIC", StringComparison.OrdinalIgnoreCase) >= 0) {
					style |= FontStyle.Italic;
				}
				if (mode.IndexOf("UNDERLINE", StringComparison.OrdinalIgnoreCase) >= 0) {
					style |= FontStyle.Underline;
				}
				try {
					return new Font(name, size, style, GraphicsUnit.Point);
				} catch (Exception e) {
					JLog.Error = e;
					return null;
				}
			}
		}
		private DICOM.Overlay OverlayItem(string aType) {
			DICOM.Overlay overlay = base.GetOverlay(0, aType);
			if (overlay != null) {
				ReadReferences(overlay);
			}
			return overlay;
		}
		/// <summary>
		/// The standard window or VOI LUT of the item plus the private fields.
		/// </summary>
		private DICOM.VOIGLTrafo VOIItem {
			get {
				DICOM.VOIGLTrafo[] trafos = base.VOIGLTrafos;
				if (trafos == null) {
					return null;
				}
				DICOM.VOIGLTrafo trafo = trafos[0];
				if (HasAttribute(WINDOW_CENTER_SUB)) {
					trafo.WindowCenterSub = GetDoubleArray(WINDOW_CENTER_SUB);
				}
				if (HasAttribute(WINDOW_WIDTH_SUB)) {
					trafo.WindowWidthSub = GetDoubleArray(WINDOW_WIDTH_SUB);
				}
				if (HasAttribute(WINDOW_ROUNDING_FACTOR)) {
					trafo.WindowRoundingFactor = GetSingle(WINDOW_ROUNDING_FACTOR);
				}
				trafo.DynamicLinearVoi = DynamicLinearVoi;
				ReadReferences(trafo);
				return trafo;
			}
			set {
				base.VOIGLTrafos = new DICOM.VOIGLTrafo[] { value };
				if (value.WindowCenterSub != null) {
					SetDoubleStringArray(WINDOW_CENTER_SUB, value.WindowCenterSub);
				}
				if (value.WindowWidthSub != null) {
					SetDoubleStringArray(WINDOW_WIDTH_SUB, value.WindowWidthSub);
				}
				if (value.WindowRoundingFactor != 0f) {
					SetSingle(WINDOW_ROUNDING_FACTOR, value.WindowRoundingFactor);
				}
				if (value.DynamicLinearVoi) {
					DynamicLinearVoi = true;
				}
				WriteReferences(value);
			}
		}
		private DICOM.ModalityGLTrafo ModalityItem {
			get {
				DICOM.ModalityGLTrafo[] trafos = base.ModalityGLTrafos;
				if (trafos == null) {
					return null;
				}
				ReadReferences(trafos[0]);
				return trafos[0];
			}
			set {
				base.ModalityGLTrafos = new DICOM.ModalityGLTrafo[] { value };
				WriteReferences(value);
			}
		}
		/// <summary>
		/// Corners are column, row (0070,0052/53). Spacing is written as Presented Pixel Spacing
		/// (row, column), a ratio alone as Presented Pixel Aspect Ratio.
		/// </summary>
		private DICOM.DisplayedArea DisplayedAreaItem {
			get {
				DICOM.DisplayedArea area = new DICOM.DisplayedArea();
				int[] topLeft = HasAttribute(DISPLAYED_AREA_TOP_LEFT) ? GetInt32Array(DISPLAYED_AREA_TOP_LEFT, 2) : null;
				if (topLeft != null) {
					area.TopLeftHandCorner = new Point(topLeft[0], topLeft[1]);
				}
				int[] bottomRight = HasAttribute(DISPLAYED_AREA_BOTTOM_RIGHT) ? GetInt32Array(DISPLAYED_AREA_BOTTOM_RIGHT, 2) : null;
				if (bottomRight != null) {
					area.BottomRightHandCorner = new Point(bottomRight[0], bottomRight[1]);
				}
				string zoomMode = GetOptionalString(PRESENTATION_SIZE_MODE);
				if (zoomMode != null) {
					area.ZoomMode = zoomMode;
				}
				if (HasAttribute(PRESENTATION_PIXEL_MAGNIFICATION)) {
					area.ZoomFactor = GetSingle(PRESENTATION_PIXEL_MAGNIFICATION);
				}
				double[] spacing = HasAttribute(PRESENTED_PIXEL_SPACING) ? GetDoubleArray(PRESENTED_PIXEL_SPACING, 2) : null;
				int[] aspect = HasAttribute(PRESENTED_PIXEL_ASPECT_RATIO) ? GetInt32Array(PRESENTED_PIXEL_ASPECT_RATIO, 2) : null;
				if (spacing != null && spacing[1] != 0) {
					area.PixelWidth = (float)spacing[1];
					area.PixelSizeRatio = (float)(spacing[0] / spacing[1]);
				} else if (aspect != null && aspect[1] != 0) {
					area.PixelSizeRatio = (float)aspect[0] / aspect[1];
				}
				string interpolation = GetOptionalString(DISPLAYED_AREA_INTERPOLATION);
				if (interpolation != null) {
					area.InterpolationMethod = interpolation;
				}
				ReadReferences(area);
				return area;
			}
			set {
				SetInt32Array(DISPLAYED_AREA_TOP_LEFT, new int[] { value.TopLeftHandCorner.X, value.TopLeftHandCorner.Y });
				SetInt32Array(DISPLAYED_AREA_BOTTOM_RIGHT, new int[] { value.BottomRightHandCorner.X, value.BottomRightHandCorner.Y });
				if (value.ZoomMode != null) {
					SetString(PRESENTATION_SIZE_MODE, value.ZoomMode);
				}
				SetSingle(PRESENTATION_PIXEL_MAGNIFICATION, value.ZoomFactor);
				if (!float.IsNaN(value.PixelWidth)) {
					// A width without a ratio is taken as square pixels.
					float ratio = float.IsNaN(value.PixelSizeRatio) ? 1f : value.PixelSizeRatio;
					SetDoubleStringArray(PRESENTED_PIXEL_SPACING, new double[] { (double)value.PixelWidth * ratio, value.PixelWidth });
				} else if (!float.IsNaN(value.PixelSizeRatio)) {
					SetInt32StringArray(PRESENTED_PIXEL_ASPECT_RATIO, new int[] { (int)Math.Round(value.PixelSizeRatio * 1000), 1000 });
				}
				if (value.InterpolationMethod != null) {
					SetString(DISPLAYED_AREA_INTERPOLATION, value.InterpolationMethod);
				}
				WriteReferences(value);
			}
		}
		/// <summary>
		/// Clockwise rotation in degrees (private FL) and horizontal flip (0070,0041 Y/N).
		/// </summary>
		private DICOM.SpatialTrafo SpatialTrafoItem {
			get {
				DICOM.SpatialTrafo trafo = new DICOM.SpatialTrafo();
				if (HasAttribute(ROTATION_ANGLE)) {
					trafo.Rotation = GetSingle(ROTATION_ANGLE);
				}
				trafo.Flipped = Compare.EqualsIgnoreCase(GetOptionalString(IMAGE_HORIZONTAL_FLIP), "Y");
				ReadReferences(trafo);
				return trafo;
			}
		}
		/// <summary>
		/// Name, mode and samples (position and three channels in 0..1 per colour); null without
		/// samples.
		/// </summary>
		private DICOM.ColorScale ColorScaleItem {
			get {
				float[] samples = HasAttribute(COLOR_SCALE_SAMPLES) ? GetSingleArray(COLOR_SCALE_SAMPLES) : null;
				if (samples == null) {
					return null;
				}
				DICOM.ColorScale scale = new DICOM.ColorScale();
				scale.Samples = samples;
				scale.Name = GetOptionalString(COLOR_SCALE_NAME);
				string mode = GetOptionalString(COLOR_SCALE_MODE);
				if (mode != null) {
					scale.Mode = mode;
				}
				ReadReferences(scale);
				return scale;
			}
		}
		/// <summary>
		/// Opacity (0070,0403), position UNDERLYING or SUPERIMPOSED (0070,0405) and an optional
		/// colour key.
		/// </summary>
		private DICOM.Blending BlendingItem {
			get {
				DICOM.Blending blending = new DICOM.Blending();
				if (HasAttribute(RELATIVE_OPACITY)) {
					blending.Alpha = GetSingle(RELATIVE_OPACITY);
				}
				string position = GetOptionalString(BLENDING_POSITION);
				if (position != null) {
					blending.Underlying = !Compare.EqualsIgnoreCase(position, "SUPERIMPOSED");
				}
				blending.ColorKey = GetColor(BLENDING_COLOR_KEY);
				ReadReferences(blending);
				return blending;
			}
		}
		private DICOM.EdgeEnhancement EdgeEnhancementItem {
			get {
				DICOM.EdgeEnhancement enhancement = new DICOM.EdgeEnhancement();
				if (HasAttribute(FILTER_GAIN)) {
					enhancement.Gain = GetSingle(FILTER_GAIN);
				}
				if (HasAttribute(FILTER_GAIN_SUB)) {
					enhancement.GainSub = GetSingle(FILTER_GAIN_SUB);
				}
				enhancement.KernelSize = GetKernelSize(FILTER_KERNEL_SIZE, enhancement.KernelSize);
				enhancement.KernelSizeSub = GetKernelSize(FILTER_KERNEL_SIZE_SUB, enhancement.KernelSizeSub);
				string taste = GetOptionalString(EDGE_TASTE_ADAPT);
				if (taste != null) {
					enhancement.TasteAdapt = taste;
				}
				enhancement.TasteAdaptSub = GetOptionalString(EDGE_TASTE_ADAPT_SUB);
				ReadReferences(enhancement);
				return enhancement;
			}
		}
		private DICOM.Harmonization HarmonizationItem {
			get {
				DICOM.Harmonization harmonization = new DICOM.Harmonization();
				if (HasAttribute(FILTER_GAIN)) {
					harmonization.Gain = GetSingle(FILTER_GAIN);
				}
				if (HasAttribute(HARMONIZATION_FACTOR)) {
					harmonization.Factor = GetSingle(HARMONIZATION_FACTOR);
				}
				if (HasAttribute(HARMONIZATION_OFFSET)) {
					harmonization.Offset = GetDouble(HARMONIZATION_OFFSET);
				}
				harmonization.KernelSize = GetKernelSize(FILTER_KERNEL_SIZE, harmonization.KernelSize);
				ReadReferences(harmonization);
				return harmonization;
			}
		}
		/// <summary>
		/// A mixing item. Without the enabled flag the mixing is on. Masks are image reference
		/// items; the LUTs are one LUT item each.
		/// </summary>
		private DICOM.Mixing MixingItem {
			get {
				DICOM.Mixing mixing = new DICOM.Mixing();
				string enabled = GetOptionalString(MIXING_ENABLED);
				mixing.Enabled = enabled == null || Compare.EqualsIgnoreCase(enabled, "YES");
				IDataObject[] maskItems = GetItems(MIXING_MASK_SEQUENCE);
				if (maskItems != null) {
					DICOM.ImageReferences masks = new DICOM.ImageReferences();
					foreach (IDataObject item in maskItems) {
						DICOM.ImageReference mask = new DICOMCodec(item).ImageReference;
						if (mask != null) {
							masks.Add(mask);
						}
					}
					mixing.Masks = masks;
				}
				mixing.MaskOperation = ParseEnum(GetOptionalString(MIXING_MASK_OPERATION), mixing.MaskOperation);
				mixing.MixOperation = ParseEnum(GetOptionalString(MIXING_MIX_OPERATION), mixing.MixOperation);
				mixing.SubtractionType = ParseEnum(GetOptionalString(MIXING_SUBTRACTION_TYPE), mixing.SubtractionType);
				if (HasAttribute(MIXING_SHIFT)) {
					mixing.ShiftA = GetSingleArray(MIXING_SHIFT);
				}
				mixing.GainLut = GetLutItem(MIXING_GAIN_LUT_SEQUENCE);
				mixing.ContrastImageLut = GetLutItem(MIXING_CONTRAST_LUT_SEQUENCE);
				mixing.MaskImageLut = GetLutItem(MIXING_MASK_LUT_SEQUENCE);
				if (HasAttribute(MIXING_LANDMARK_FACTOR)) {
					mixing.LandMarkFactor = GetSingle(MIXING_LANDMARK_FACTOR);
				}
				if (HasAttribute(MIXING_RESCALE_FACTOR)) {
					mixing.RescaleFactor = GetDouble(MIXING_RESCALE_FACTOR);
				}
				if (HasAttribute(MIXING_OFFSET)) {
					mixing.Offset = GetUInt32(MIXING_OFFSET);
				}
				ReadReferences(mixing);
				return mixing;
			}
		}
		//
		// helpers
		//
		/// <summary>
		/// Decodes each item of a sequence; items that do not decode clear Ok and are skipped.
		/// Null when the sequence is absent or yields nothing.
		/// </summary>
		private T[] DecodeItems<T>(uint tag, Func<PIIMCodec, T> decode) where T : class {
			IDataObject[] items = GetItems(tag);
			if (items == null) {
				return null;
			}
			List<T> result = new List<T>();
			foreach (IDataObject item in items) {
				T value = decode(new PIIMCodec(item));
				if (value != null) {
					result.Add(value);
				} else {
					Ok = false;
				}
			}
			return result.Count > 0 ? result.ToArray() : null;
		}
		private IDataObject[] EncodeItems<T>(T[] values, string type, Action<PIIMCodec, T> encode) {
			IDataObject[] items = new IDataObject[values.Length];
			for (int i = 0; i < values.Length; i++) {
				PIIMCodec codec = new PIIMCodec(CreateDataObject(type, BrokerContext));
				encode(codec, values[i]);
				items[i] = codec.DataObject;
			}
			return items;
		}
		/// <summary>
		/// The items of a sequence of this object, or null when it is absent. Ok is left alone.
		/// </summary>
		private IDataObject[] GetItems(uint tag) {
			return HasAttribute(tag) ? GetObjectArray(tag) : null;
		}
		private string GetOptionalString(uint tag) {
			return HasAttribute(tag) ? GetString(tag) : null;
		}
		private Color GetColor(uint tag) {
			if (!HasAttribute(tag)) {
				return Color.Empty;
			}
			uint argb = GetUInt32(tag);
			return OpOk ? Color.FromArgb((int)argb) : Color.Empty;
		}
		private void SetColor(uint tag, Color color) {
			if (color.IsEmpty) {
				RemoveTag(tag);
			} else {
				SetUInt32(tag, (uint)color.ToArgb());
			}
		}
		private Size GetKernelSize(uint tag, Size fallback) {
			ushort[] size = HasAttribute(tag) ? GetUInt16Array(tag, 2) : null;
			return size == null ? fallback : new Size(size[0], size[1]);
		}
		private DICOM.Lut GetLutItem(uint tag) {
			IDataObject[] items = GetItems(tag);
			return items != null && items.Length > 0 ? new DICOMCodec(items[0]).Lut : null;
		}
		/// <summary>
		/// Coordinates are image pixels unless the units say DISPLAY.
		/// </summary>
		private bool IsPixelUnits(uint tag) {
			return !Compare.EqualsIgnoreCase(GetOptionalString(tag), "DISPLAY");
		}
		private void ReadReferences(DICOM.Referenced target) {
			if (HasAttribute(REFERENCED_IMAGE_SEQUENCE)) {
				target.ImageReferences = ImageReferences;
			}
		}
		private void WriteReferences(DICOM.Referenced source) {
			if (source.ImageReferences != null) {
				ImageReferences = source.ImageReferences;
			}
		}
		private IDataObject FindOverlayItem(int index) {
			IDataObject[] items = GetItems(OVERLAY_SEQUENCE);
			if (items == null || items.Length == 0) {
				return null;
			}
			if (index < 0) {
				return items[0];
			}
			foreach (IDataObject item in items) {
				PIIMCodec codec = new PIIMCodec(item);
				int id = codec.OverlayID;
				if (codec.Ok && id == 2 * index) {
					return item;
				}
			}
			return null;
		}
		private static Marker ToCapMarker(string cap) {
			if (Compare.EqualsIgnoreCase(cap, "ARROW")) {
				return Marker.Arrow;
			}
			if (Compare.EqualsIgnoreCase(cap, "DOT")) {
				return Marker.Dot;
			}
			return Marker.None;
		}
		/// <summary>
		/// The reverse of GfxCodec.SetCoordMarkers.
		/// </summary>
		private static Marker ToCoordMarker(string name) {
			switch (name) {
				case "Dot": return Marker.Dot;
				case "Triangle": return Marker.Triangle;
				case "Square": return Marker.FilledRectangle;
				case "Diamond": return Marker.FilledDiamond;
				case "Box": return Marker.FilledBox;
				case "Cross": return Marker.Cross;
				case "ClosedCross": return Marker.ClosedCross;
				case "Ring": return Marker.Ring;
				default: return Marker.None;
			}
		}
		private static T ParseEnum<T>(string name, T fallback) where T : struct {
			T value;
			if (name == null) {
				return fallback;
			}
			if (Enum.TryParse(name, true, out value)) {
				return value;
			}
			JLog.Error = "Unknown " + typeof(T).Name + ": " + name;
			return fallback;
		}
	}
}
