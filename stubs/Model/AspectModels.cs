// Stand-in for the framework's presentation aspect models (Display.Model): TransformationModel
// (displayed area, zoom, orientation), MixingModel (subtraction), BlendModel and
// SpatialEnhancementModel (edge enhancement / harmonization filter).
using System;
using System.Drawing;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Model {
	/// <summary>
	/// Where and how large the image is shown: the centre of the displayed area relative to the
	/// image size, the scale mode with zoom factor or fit size, the calibrated source pixel size,
	/// the interpolation and the orientation (rotation, flip).
	/// </summary>
	public class TransformationModel : AbstractModel, ITransformationModel {
		private static readonly TransformationModel defaultModel = new TransformationModel();

		private InterpolationMethod interpolationMethod = InterpolationMethod.Default;
		private PointF center = new PointF(0.5f, 0.5f);
		private float calibratedSrcPixelWidth;
		private float calibratedSrcPixelSizeRatio = 1f;
		private SizeF fitSize = new SizeF(1f, 1f);
		private TransformationMode scaleMode = TransformationMode.SCALE_TO_FIT;
		private float zoomFactor = 1f;
		private Orientation orientation = new Orientation(0f, false);

		public TransformationModel() {
		}

		/// <summary>The whole image, centred and scaled to fit, unrotated.</summary>
		public static TransformationModel Default {
			get { return defaultModel; }
		}

		public InterpolationMethod InterpolationMethod {
			get { return interpolationMethod; }
			set { SetField(ref interpolationMethod, value); }
		}

		/// <summary>Centre of the displayed area, relative to the image size.</summary>
		public PointF Center {
			get { return center; }
			set { SetField(ref center, value); }
		}

		/// <summary>Width of a source pixel in mm; 0 when uncalibrated.</summary>
		public float CalibratedSrcPixelWidth {
			get { return calibratedSrcPixelWidth; }
			set { SetField(ref calibratedSrcPixelWidth, value); }
		}

		/// <summary>Height over width of a source pixel.</summary>
		public float CalibratedSrcPixelSizeRatio {
			get { return calibratedSrcPixelSizeRatio; }
			set { SetField(ref calibratedSrcPixelSizeRatio, value); }
		}

		/// <summary>The displayed area as a fraction of the image, used by SCALE_TO_FIT.</summary>
		public SizeF FitSize {
			get { return fitSize; }
			set { SetField(ref fitSize, value); }
		}

		public TransformationMode ScaleMode {
			get { return scaleMode; }
			set { SetField(ref scaleMode, value); }
		}

		/// <summary>Display pixels per image pixel, used by MAGNIFY.</summary>
		public float ZoomFactor {
			get { return zoomFactor; }
			set { SetField(ref zoomFactor, value); }
		}

		public Orientation Orientation {
			get { return orientation; }
			set { SetField(ref orientation, value); }
		}

		/// <summary>Equal when every transformation setting is equal (the resource is not compared).</summary>
		public override bool Equals(object obj) {
			TransformationModel other = obj as TransformationModel;
			if (other == null) {
				return false;
			}
			if (ReferenceEquals(this, other)) {
				return true;
			}
			return Equals(interpolationMethod, other.interpolationMethod) &&
				center == other.center &&
				calibratedSrcPixelWidth.Equals(other.calibratedSrcPixelWidth) &&
				calibratedSrcPixelSizeRatio.Equals(other.calibratedSrcPixelSizeRatio) &&
				fitSize == other.fitSize &&
				scaleMode == other.scaleMode &&
				zoomFactor.Equals(other.zoomFactor) &&
				Equals(orientation, other.orientation);
		}

		public override int GetHashCode() {
			return center.GetHashCode() ^ (zoomFactor.GetHashCode() * 31) ^ ((int)scaleMode << 8);
		}
	}

	/// <summary>
	/// Subtraction of a mask image from the contrast image: the masks ("uid#frame"), the
	/// operations, the pixel-shading tables, offset, rescale and landmark factors and the pixel
	/// shift of the mask.
	/// </summary>
	public class MixingModel : AbstractModel, IMixingModel {
		private static readonly MixingModel emptyModel = new MixingModel();

		private bool enabled;
		private string[] maskUids;
		private SubtractionType subtractionType;
		private MaskOperation maskOperation;
		private MixOperation mixOperation;
		private Array contrastImageLutData;
		private Array maskImageLutData;
		private Array gainLutData;
		private uint offset;
		private double rescaleFactor = 1;
		private float landMarkFactor;
		private SizeF shiftA;

		/// <summary>No mixing.</summary>
		public static MixingModel Empty {
			get { return emptyModel; }
		}

		/// <summary>True when mixing is off.</summary>
		public bool IsEmpty {
			get { return !enabled; }
		}

		public bool Enabled {
			get { return enabled; }
			set { SetField(ref enabled, value); }
		}

		public string[] MaskUids {
			get { return maskUids; }
			set { SetField(ref maskUids, value); }
		}

		public SubtractionType SubtractionType {
			get { return subtractionType; }
			set { SetField(ref subtractionType, value); }
		}

		public MaskOperation MaskOperation {
			get { return maskOperation; }
			set { SetField(ref maskOperation, value); }
		}

		public MixOperation MixOperation {
			get { return mixOperation; }
			set { SetField(ref mixOperation, value); }
		}

		public Array ContrastImageLutData {
			get { return contrastImageLutData; }
			set { SetField(ref contrastImageLutData, value); }
		}

		public Array MaskImageLutData {
			get { return maskImageLutData; }
			set { SetField(ref maskImageLutData, value); }
		}

		public Array GainLutData {
			get { return gainLutData; }
			set { SetField(ref gainLutData, value); }
		}

		public uint Offset {
			get { return offset; }
			set { SetField(ref offset, value); }
		}

		public double RescaleFactor {
			get { return rescaleFactor; }
			set { SetField(ref rescaleFactor, value); }
		}

		public float LandMarkFactor {
			get { return landMarkFactor; }
			set { SetField(ref landMarkFactor, value); }
		}

		/// <summary>Pixel shift of the mask (width = x, height = y).</summary>
		public SizeF ShiftA {
			get { return shiftA; }
			set { SetField(ref shiftA, value); }
		}
	}

	/// <summary>Blending of a presentation with the one beneath it.</summary>
	public class BlendModel : AbstractModel, IBlendModel {
		private static readonly BlendModel emptyModel = new BlendModel();

		private float alpha = 1f;
		private ThreeState underlying = ThreeState.Undefined;
		private Color colorKey = Color.Empty;

		public BlendModel() {
		}

		/// <summary>No blending.</summary>
		public static BlendModel Empty {
			get { return emptyModel; }
		}

		/// <summary>Opacity of the blended presentation in [0..1].</summary>
		public float Alpha {
			get { return alpha; }
			set { SetField(ref alpha, value); }
		}

		public ThreeState Underlying {
			get { return underlying; }
			set { SetField(ref underlying, value); }
		}

		/// <summary>Colour shown as transparent, or Color.Empty.</summary>
		public Color ColorKey {
			get { return colorKey; }
			set { SetField(ref colorKey, value); }
		}
	}

	/// <summary>
	/// A convolution filter: type, gain, kernel size, convolution factor and offset. Filters
	/// chain through Predecessor, which is applied first.
	/// </summary>
	public class SpatialEnhancementModel : AbstractModel, IFilterModel {
		private static readonly SpatialEnhancementModel emptyModel = new SpatialEnhancementModel();

		private float gain;
		private Size kernelSize;
		private FilterType filterType;
		private float convolutionFactor = 1f;
		private float offset;
		private IFilterModel predecessor;

		public SpatialEnhancementModel() {
		}

		/// <summary>No filtering (gain 0).</summary>
		public static SpatialEnhancementModel Empty {
			get { return emptyModel; }
		}

		public float Gain {
			get { return gain; }
			set { SetField(ref gain, value); }
		}

		public Size KernelSize {
			get { return kernelSize; }
			set { SetField(ref kernelSize, value); }
		}

		public FilterType FilterType {
			get { return filterType; }
			set { SetField(ref filterType, value); }
		}

		public float ConvolutionFactor {
			get { return convolutionFactor; }
			set { SetField(ref convolutionFactor, value); }
		}

		public float Offset {
			get { return offset; }
			set { SetField(ref offset, value); }
		}

		/// <summary>The filter applied before this one, or null.</summary>
		public IFilterModel Predecessor {
			get { return predecessor; }
			set { SetField(ref predecessor, value); }
		}
	}
}
