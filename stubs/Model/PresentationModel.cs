// Stand-in for the framework's presentation model base (Display.Model.PresentationModel): the
// nine presentation aspects, each a virtual property whose setter announces the aspect as changed
// unless the model is Busy.
using System;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Model {
	/// <summary>
	/// All aspects of an image presentation. Subclasses build the aspects lazily in overridden
	/// getters; the base getters return the stored aspect. Setting an aspect while State is Busy
	/// stores it silently, otherwise NotifyChange reports it as an AspectArgs.
	/// </summary>
	public abstract class PresentationModel : AbstractModel, IPresentationModel {
		protected IGfxModel gfx;
		protected IGfxModel shutters;
		protected ITransformationModel transformation;
		protected ILutModel lut;
		protected IModalityLutModel modalityLut;
		protected IFilterModel filter;
		protected IMixingModel mixing;
		protected ISceneModel scene;
		protected IBlendModel blending;

		/// <summary>Identifies the rendering pipeline the model was built for.</summary>
		public object PipelineCookie { get; set; }

		private void SetAspect<T>(ref T field, T value, Conditions condition) where T : class {
			if (ReferenceEquals(field, value)) {
				return;
			}
			field = value;
			if (State != NotifierState.Busy) {
				NotifyChange(new AspectArgs(condition));
			}
		}

		public virtual IGfxModel Gfx {
			get { return gfx; }
			set { SetAspect(ref gfx, value, Conditions.Gfx); }
		}

		public virtual IGfxModel Shutters {
			get { return shutters; }
			set { SetAspect(ref shutters, value, Conditions.Shutters); }
		}

		public virtual ITransformationModel Transformation {
			get { return transformation; }
			set { SetAspect(ref transformation, value, Conditions.Transformation); }
		}

		public virtual ILutModel Lut {
			get { return lut; }
			set { SetAspect(ref lut, value, Conditions.Lut); }
		}

		public virtual IModalityLutModel ModalityLut {
			get { return modalityLut; }
			set { SetAspect(ref modalityLut, value, Conditions.Lut); }
		}

		public virtual IFilterModel Filter {
			get { return filter; }
			set { SetAspect(ref filter, value, Conditions.Filter); }
		}

		public virtual IMixingModel Mixing {
			get { return mixing; }
			set { SetAspect(ref mixing, value, Conditions.Mixing); }
		}

		public virtual ISceneModel Scene {
			get { return scene; }
			set { SetAspect(ref scene, value, Conditions.Scene); }
		}

		public virtual IBlendModel Blending {
			get { return blending; }
			set { SetAspect(ref blending, value, Conditions.Blending); }
		}

		/// <summary>A clone shares the aspects and the resource but not the listeners.</summary>
		public override object Clone() {
			return base.Clone();
		}

		public override object DeepClone() {
			return Clone();
		}

		/// <summary>Drops the aspects; shared default aspects are not disposed.</summary>
		protected override void Dispose(bool disposing) {
			base.Dispose(disposing);
			if (IsDisposed) {
				gfx = null;
				shutters = null;
				transformation = null;
				lut = null;
				modalityLut = null;
				filter = null;
				mixing = null;
				scene = null;
				blending = null;
			}
		}
	}
}
