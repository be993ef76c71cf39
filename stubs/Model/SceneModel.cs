// Stand-in for the framework's volume rendering scene model (Display.Model.Scene): the view
// geometry, the visuals, the display frame, depth cueing, render policy and lights of a scene.
using System;
using System.Collections.Generic;
using System.Drawing;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Function;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Scene;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Model.Scene {
	public class SceneModel : AbstractModel, ISceneModel {
		private readonly List<Visual> visuals = new List<Visual>();
		private readonly List<LightSource> lights = new List<LightSource>();

		public SceneModel() {
			DepthCueFunction = DepthCueFunction.Off;
			RenderPolicy = RenderPolicy.Opaque;
		}

		/// <summary>The scene item the model was read from.</summary>
		public IDataObject DataObject { get; set; }

		/// <summary>Frame, cone or ribbon geometry of the view, or null.</summary>
		public IViewGeometry ViewGeometry { get; set; }

		public void AddVisual(Visual visual) {
			if (visual == null) {
				throw new ArgumentNullException("visual");
			}
			lock (visuals) {
				visuals.Add(visual);
			}
			NotifyChange(null);
		}

		public int DisplayRows { get; set; }

		public int DisplayColumns { get; set; }

		public double DisplayBackgroundValue { get; set; }

		public Color DisplayBackgroundColor { get; set; }

		public DepthCueFunction DepthCueFunction { get; set; }

		public double DepthCueBegin { get; set; }

		public double DepthCueLambda { get; set; }

		public RenderPolicy RenderPolicy { get; set; }

		public void AddLight(LightSource light) {
			if (light == null) {
				throw new ArgumentNullException("light");
			}
			lock (lights) {
				lights.Add(light);
			}
			NotifyChange(null);
		}

		public LightSource AmbientLight { get; set; }
	}

	/// <summary>One way of rendering the volume: the type with its maps, material and clipping.</summary>
	public class Visual {
		public Visual() {
			Type = VisualType.Generic;
			Opacity = 1.0;
			InterpolationMode = InterpolationMode.Nearest;
		}

		public VisualType Type { get; set; }

		/// <summary>Colour over raw pixel value.</summary>
		public ColorScale ColorMap { get; set; }

		/// <summary>Opacity over raw pixel value.</summary>
		public SampledFunction OpacityMap { get; set; }

		/// <summary>Intensity weight over raw pixel value.</summary>
		public SampledFunction IntensityMap { get; set; }

		public Illumination Illumination { get; set; }

		/// <summary>Surface colour of an iso-surface.</summary>
		public Color Color { get; set; }

		public double Opacity { get; set; }

		/// <summary>Raw pixel value of an iso-surface.</summary>
		public float Threshold { get; set; }

		public VolumeMask VolumeMask { get; set; }

		public Cut Cut { get; set; }

		public Mesh Mesh { get; set; }

		/// <summary>True when the visual is drawn over the others.</summary>
		public bool Overlaid { get; set; }

		public InterpolationMode InterpolationMode { get; set; }
	}
}
