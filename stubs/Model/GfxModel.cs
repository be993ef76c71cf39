// Stand-in for the framework's graphics model (Display.Model.GfxModel): named graphics layers
// kept in level order (lowest level first, equal levels in insertion order).
using System;
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Model {
	public class GfxModel : AbstractModel, IGfxModel {
		private List<KeyValuePair<int, IGfxLayerModel>> layers = new List<KeyValuePair<int, IGfxLayerModel>>();

		public GfxModel() {
		}

		/// <summary>Adds the layer above every layer of a lower or equal level.</summary>
		public void Put(IGfxLayerModel layer, int level) {
			if (layer == null) {
				throw new ArgumentNullException("layer");
			}
			lock (layers) {
				int index = layers.Count;
				while (index > 0 && layers[index - 1].Key > level) {
					index--;
				}
				layers.Insert(index, new KeyValuePair<int, IGfxLayerModel>(level, layer));
			}
			NotifyChange(null);
		}

		/// <summary>Removes every layer of that name; false when there was none.</summary>
		public bool Remove(string name) {
			int removed;
			lock (layers) {
				removed = layers.RemoveAll(entry => string.Equals(entry.Value.Name, name, StringComparison.Ordinal));
			}
			if (removed > 0) {
				NotifyChange(null);
			}
			return removed > 0;
		}

		/// <summary>The layer of that name, or null.</summary>
		public IGfxLayerModel this[string name] {
			get {
				lock (layers) {
					int index = IndexOf(name);
					return index < 0 ? null : layers[index].Value;
				}
			}
		}

		/// <summary>The level of the named layer, or -1 when there is no such layer.</summary>
		public int GetLevel(string name) {
			lock (layers) {
				int index = IndexOf(name);
				return index < 0 ? -1 : layers[index].Key;
			}
		}

		private int IndexOf(string name) {
			for (int i = 0; i < layers.Count; i++) {
				if (string.Equals(layers[i].Value.Name, name, StringComparison.Ordinal)) {
					return i;
				}
			}
			return -1;
		}

		/// <summary>The clone has its own layer list holding the same layers.</summary>
		public override object Clone() {
			GfxModel clone = (GfxModel)base.Clone();
			lock (layers) {
				clone.layers = new List<KeyValuePair<int, IGfxLayerModel>>(layers);
			}
			return clone;
		}
	}
}
