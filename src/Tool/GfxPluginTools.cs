/*
 * Helpers that let a graphics plugin control find what it is attached to: typed wires on a named
 * port of its viewer, its annotator, its pictures and presentation states, the viewer's rendering
 * flags and the gamma correction of an ancestor. Most lookups start from CellTools.GetViewer and
 * CellTools.GetCell, so a plugin's results depend on the viewer and cell it currently sits in.
 * Where no viewer is found, the picture and presentation-state lookups fall back to the plugin's
 * IGfxPlugin owner. DrawString combines the flag lookups to render text with an optional one-unit
 * outline.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Forms;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Function;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.View;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using static Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Viewing.Foundation.Types;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Interfaces.Services;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.IPDC;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool {
	public static class GfxPluginTools {
		/// <summary>
		/// Four one-unit shifts (up, right, down, left) used by DrawString to paint the outline
		/// copies around the text.
		/// </summary>
		private static readonly System.Drawing.PointF[] OutlineOffsets = {
		               			new System.Drawing.PointF(0, -1),
		               			new System.Drawing.PointF(1,  0),
		               			new System.Drawing.PointF(0,  1),
		               			new System.Drawing.PointF(-1,  0)
		               		};

		/// <summary>
		/// Resolves through the plugin's own viewer and cell, unlike the container overload, which
		/// ignores cells.
		/// </summary>
		public static Accessory GetAccessory<Accessory>(Control plugin) where Accessory : class {
			return GetWire<Accessory>(plugin, "#Role.Accessory");
		}

		public static Accessory GetAccessory<Accessory>(IAttachmentContainer container) where Accessory : class {
			return GetWire<Accessory>(container, "#Role.Accessory");
		}

		public static Annotator GetAnnotator<Annotator>(IAttachmentContainer container) where Annotator : class {
			return GetWire<Annotator>(container, "#Role.Annotator");
		}

		/// <summary>
		/// Returns null when the control is not an IGfxPlugin or has no owner; callers use the null
		/// to choose their fallback path.
		/// </summary>
		private static IGfxPluginOwner GetGfxPluginOwner(Control plugin) {
			IGfxPlugin gfxPlugin = plugin as IGfxPlugin;
			if (gfxPlugin != null) {
				IGfxPluginOwner owner = gfxPlugin.Owner;
				if (owner != null) {
					return owner;
				}
			}
			return null;
		}

		/// <summary>
		/// An owner, when present, always takes precedence; the wire lookup on the annotator port
		/// is used only for plugins without one.
		/// </summary>
		public static Annotator GetAnnotator<Annotator>(Control plugin) where Annotator : class {
			IGfxPluginOwner gfxPluginOwner = GetGfxPluginOwner(plugin);
			Annotator result;
			if (gfxPluginOwner != null) {
				result = gfxPluginOwner.GetAnnotator<Annotator>();
			} else {
				result = GetWire<Annotator>(plugin, "#Role.Annotator");
			}
			return result;
		}

		public static Pipeline GetPipeline<Pipeline>(Control plugin) where Pipeline : class {
			return GetWire<Pipeline>(plugin, "ProcessingPipeline");
		}

		/// <summary>
		/// Returns the first wire on the port whose runtime type is exactly Wire (subtypes do not
		/// match) and which is either unpinned or pinned to the plugin's cell. For example, a
		/// plugin in cell 2 gets a wire whose pins resolve to cells 0 and 2, matched on the second
		/// pin. It returns null if the plugin has no attachment-container viewer or nothing
		/// matches.
		/// </summary>
		public static Wire GetWire<Wire>(Control plugin, string port) where Wire : class {
			IAttachmentContainer attachmentContainer = CellTools.GetViewer(plugin) as IAttachmentContainer;
			if (attachmentContainer == null) {
				return default(Wire);
			}
			object[] wires = attachmentContainer.get_Wires(port, null);
			if (wires != null) {
				int cell = CellTools.GetCell(plugin);
				foreach (object current in wires) {
					Wire wire = ((current.GetType() != typeof(Wire)) ? default(Wire) : (current as Wire));
					if (wire != null) {
						string[] pins = attachmentContainer.GetPins(current, port);
						// A wire without pins, or whose first pin is empty, is not bound to any
						// cell and is accepted for every plugin.
						if (pins == null || pins.Length == 0 || string.IsNullOrEmpty(pins[0])) {
							return wire;
						}
						foreach (string pin in pins) {
							int cellIndex = CellTools.GetCell(pin);
							// A pin that CellTools.GetCell cannot map to a cell (-1) also counts
							// as a match.
							if (cellIndex == -1) {
								return wire;
							}
							if (cell == cellIndex) {
								return wire;
							}
						}
					}
				}
			}
			return default(Wire);
		}

		/// <summary>
		/// Collects every wire of exactly type Wire on the port and returns the first. More than
		/// one match is logged as an error but does not fail the call; none yields null.
		/// </summary>
		public static Wire GetWire<Wire>(IAttachmentContainer container, string port) where Wire : class {
			if (container == null) {
				return default(Wire);
			}
			object[] wires = container.get_Wires(port, null);
			IList<Wire> list = new List<Wire>();
			if (wires != null) {
				foreach (object current in wires) {
					Wire wire = ((current.GetType() != typeof(Wire)) ? default(Wire) : (current as Wire));
					if (wire != null) {
						list.Add(wire);
					}
				}
			}
			if (list.Count > 1) {
				JLog.Error = "More than one matching wire found";
			}
			if (list.Count <= 0) {
				return default(Wire);
			}
			return list[0];
		}

		/// <summary>
		/// Returns the port's raw wires without type or cell filtering, or null when the plugin has
		/// no attachment-container viewer.
		/// </summary>
		public static object[] GetWires(Control plugin, string port) {
			IAttachmentContainer attachmentContainer = CellTools.GetViewer(plugin) as IAttachmentContainer;
			if (attachmentContainer == null) {
				return null;
			}
			return attachmentContainer.get_Wires(port, null);
		}

		public static IDataObject[] GetPresentationStates(Control plugin) {
			IViewerInteraction viewer = CellTools.GetViewer(plugin);
			if (viewer != null) {
				int cell = CellTools.GetCell(plugin);
				// A plugin inside a viewer but not placed in a cell gets null rather than another
				// cell's data.
				if (cell < 0) {
					return null;
				}
				return CellTools.GetPresentationStates(viewer, cell);
			} else {
				if (plugin is IGfxPlugin) {
					IGfxPluginOwner owner = ((IGfxPlugin)plugin).Owner;
					if (owner != null) {
						// The as-cast gives null if the owner's data is not an IDataObject array.
						return owner.PresentationData as IDataObject[];
					}
				}
				return null;
			}
		}

		public static IDataObject[] GetPictures(Control plugin) {
			IViewerInteraction viewer = CellTools.GetViewer(plugin);
			if (viewer != null) {
				int cell = CellTools.GetCell(plugin);
				if (cell < 0) {
					return null;
				}
				return CellTools.GetPictures(viewer, cell);
			} else {
				if (plugin is IGfxPlugin) {
					IGfxPluginOwner owner = ((IGfxPlugin)plugin).Owner;
					if (owner != null) {
						return owner.ImageData as IDataObject[];
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Each of these flag queries decodes the viewer's ControlModel with a fresh
		/// ViewerControlCodec per call and reports false when the viewer is not an IInitialize.
		/// </summary>
		public static bool HasContrastedGfx(Control plugin) {
			IInitialize initialize = CellTools.GetViewer(plugin) as IInitialize;
			if (initialize == null) {
				return false;
			}
			ViewerControlCodec viewerControlCodec = new ViewerControlCodec(initialize.ControlModel);
			return viewerControlCodec.ContrastedGfx;
		}

		public static bool HasOutlinedGfx(Control plugin) {
			IInitialize initialize = CellTools.GetViewer(plugin) as IInitialize;
			if (initialize == null) {
				 return false;
			}
			ViewerControlCodec viewerControlCodec = new ViewerControlCodec(initialize.ControlModel);
			return viewerControlCodec.OutlinedGfx;
		}

		public static bool HasSmoothenedGfx(Control plugin) {
			IInitialize initialize = CellTools.GetViewer(plugin) as IInitialize;
			if (initialize == null) {
				return false;
			}
			ViewerControlCodec viewerControlCodec = new ViewerControlCodec(initialize.ControlModel);
			return viewerControlCodec.SmoothenedGfx;
		}

		public static GammaCorrection GetGammaCorrection(Control plugin) {
			// Returns null when FormUtil.FindParent finds no IGammaCorrection for the plugin.
			IGammaCorrection gammaCorrection = (IGammaCorrection)FormUtil.FindParent(plugin, typeof(IGammaCorrection));
			if (gammaCorrection != null) {
				return gammaCorrection.GammaCorrection;
			}
			return null;
		}

        /// <summary>
        /// With outlining on, the text is first painted four times, shifted by one unit in each
        /// direction in the outline colour, and then once at its real position in the main brush so
        /// it sits on top. The brushes are disposed at the end of the method by the using
        /// declarations.
        /// </summary>
        public static void DrawString(Control plugin, RenderEventArgs ev, System.Drawing.Color color, System.Drawing.Font font, string str, System.Drawing.RectangleF area, System.Drawing.StringFormat stringFormat, System.Drawing.Color shadowColor, System.Drawing.Color background) {
			using System.Drawing.Brush brush = DrawUtil.CreateBrush(color, HasContrastedGfx(plugin));
			if (GfxPluginTools.HasOutlinedGfx(plugin)) {
				// An explicitly given shadow colour is reused as the outline colour; otherwise the
				// contrast of the text colour is used.
				System.Drawing.Color outlineColor = shadowColor.IsEmpty ? ColorUtils.Contrast(color) : shadowColor;
				using System.Drawing.Brush outlinedTextColorBrush = DrawUtil.CreateBrush(outlineColor, false);
				// Clearing the shadow here also affects the final pass below, so outlined text is
				// never drawn with a shadow.
				shadowColor = System.Drawing.Color.Empty;
				for (int i = 0; i < OutlineOffsets.Length; i++) {
					System.Drawing.RectangleF layoutRectangle = area;
					layoutRectangle.X += OutlineOffsets[i].X;
					layoutRectangle.Y += OutlineOffsets[i].Y;
					GraphicsUtil.DrawString(ev, outlinedTextColorBrush, font, str, layoutRectangle, stringFormat, shadowColor, background);
				}
			}
			GraphicsUtil.DrawString(ev, brush, font, str, area, stringFormat, shadowColor, background);
		}
	}
}
