// Stand-in for the framework's grey-level models (Display.Model.LutModel, ModalityLutModel): an
// ordered chain of normalised sampled functions plus the linear window, inversion and colour scale.
using System;
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Function;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Model {
	/// <summary>
	/// VOI and presentation tables on [0..1], applied in list order, or a linear window given by
	/// a normalised centre and width. Contrast and brightness are another view of the window:
	/// width = 1 / tan((contrast + 1) * PI / 4), centre = (1 - brightness * (1 + width)) / 2, so
	/// contrast 0 and brightness 0 give the identity window (centre 0.5, width 1).
	/// </summary>
	public class LutModel : AbstractModel, ILutModel {
		private static readonly LutModel defaultModel = new LutModel();

		private List<SampledFunction> functions = new List<SampledFunction>();
		private float windowCenter = 0.5f;
		private float windowWidth = 1f;
		private float smoothFactor;
		private bool sigmoid;
		private bool contrastStretch;
		private bool invert;
		private ColorScale colorScale;

		/// <summary>The identity grey-level model.</summary>
		public static LutModel Default {
			get { return defaultModel; }
		}

		/// <summary>The tables in the order they are applied.</summary>
		public SampledFunction[] Functions {
			get {
				lock (functions) {
					return functions.ToArray();
				}
			}
		}

		public void AddFirst(SampledFunction function) {
			lock (functions) {
				functions.Insert(0, function);
			}
			NotifyChange(null);
		}

		public void AddLast(SampledFunction function) {
			lock (functions) {
				functions.Add(function);
			}
			NotifyChange(null);
		}

		/// <summary>Window centre on [0..1] of the stored pixel range.</summary>
		public float WindowCenter {
			get { return windowCenter; }
			set { SetField(ref windowCenter, value); }
		}

		/// <summary>Window width as a fraction of the stored pixel range.</summary>
		public float WindowWidth {
			get { return windowWidth; }
			set { SetField(ref windowWidth, value); }
		}

		/// <summary>Rounding of the window corners.</summary>
		public float SmoothFactor {
			get { return smoothFactor; }
			set { SetField(ref smoothFactor, value); }
		}

		/// <summary>True for an S-shaped instead of a linear window.</summary>
		public bool Sigmoid {
			get { return sigmoid; }
			set { SetField(ref sigmoid, value); }
		}

		/// <summary>True when the window follows the image content (live contrast stretch).</summary>
		public bool ContrastStretch {
			get { return contrastStretch; }
			set { SetField(ref contrastStretch, value); }
		}

		public bool Invert {
			get { return invert; }
			set { SetField(ref invert, value); }
		}

		/// <summary>Pseudo-colour scale applied to the output, or null for grey.</summary>
		public ColorScale ColorScale {
			get { return colorScale; }
			set { SetField(ref colorScale, value); }
		}

		/// <summary>Contrast in [-1..1] of the current window; setting it keeps the brightness.</summary>
		public float Contrast {
			get {
				if (windowWidth <= 0) {
					return 1f;
				}
				return (float)(4 / Math.PI * Math.Atan(1 / windowWidth) - 1);
			}
			set {
				float brightness = Brightness;
				double angle = Math.Max(0, Math.Min(Math.PI / 2, (value + 1) * Math.PI / 4));
				float width = (float)Math.Max(0.0000001, Math.Min(1000, 1 / Math.Tan(angle)));
				SetWindow(width, brightness);
			}
		}

		/// <summary>Brightness of the current window; setting it keeps the contrast.</summary>
		public float Brightness {
			get { return (1 - 2 * windowCenter) / (1 + windowWidth); }
			set { SetWindow(windowWidth, value); }
		}

		private void SetWindow(float width, float brightness) {
			float center = (1 - brightness * (1 + width)) / 2;
			if (width != windowWidth || center != windowCenter) {
				windowWidth = width;
				windowCenter = center;
				NotifyChange(null);
			}
		}

		/// <summary>
		/// Turns the contrast stretch off so the current window (Contrast, Brightness) stays;
		/// subclasses write it back to their resource as propagate asks.
		/// </summary>
		protected virtual void ConsolidateContrastStretchValues(Propagate propagate) {
			ContrastStretch = false;
		}

		public override object Clone() {
			LutModel clone = (LutModel)base.Clone();
			clone.functions = new List<SampledFunction>(Functions);
			return clone;
		}
	}

	/// <summary>
	/// The modality step: a rescale line or lookup tables, normalised to [0..1] and applied in
	/// list order before the grey-level model.
	/// </summary>
	public class ModalityLutModel : AbstractModel, IModalityLutModel {
		private static readonly ModalityLutModel defaultModel = new ModalityLutModel(ThreeState.True);

		private List<SampledFunction> functions = new List<SampledFunction>();
		private ThreeState linear = ThreeState.Undefined;

		public ModalityLutModel() {
		}

		private ModalityLutModel(ThreeState linear) {
			this.linear = linear;
		}

		/// <summary>The identity modality step.</summary>
		public static ModalityLutModel Default {
			get { return defaultModel; }
		}

		public ThreeState Linear {
			get { return linear; }
			set { SetField(ref linear, value); }
		}

		public void AddFirst(SampledFunction function) {
			lock (functions) {
				functions.Insert(0, function);
			}
			NotifyChange(null);
		}

		public override object Clone() {
			ModalityLutModel clone = (ModalityLutModel)base.Clone();
			lock (functions) {
				clone.functions = new List<SampledFunction>(functions);
			}
			return clone;
		}
	}
}
