// Stand-in for the framework's graphic object models (Display.Model.Gfx): generic 2D/3D objects,
// points, rectangles, circles, ellipses, polylines, images, texts, arrows and layers.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Model.Gfx {
	/// <summary>How the points of a polyline are joined: 0 straight segments, 1 a Bezier curve.</summary>
	public class GfxShape {
		public const int POLYLINE = 0;

		private readonly int kind;

		public GfxShape(int kind) {
			this.kind = kind;
		}

		public override bool Equals(object obj) {
			GfxShape other = obj as GfxShape;
			return other != null && other.kind == kind;
		}

		public override int GetHashCode() {
			return kind;
		}
	}

	/// <summary>
	/// The common attributes of a graphic object. An empty Color means "use the layer colour", an
	/// empty FillColor means "not filled".
	/// </summary>
	public abstract class GfxGenericModel : IGfxGenericModel {
		protected GfxGenericModel() {
			Color = Color.Empty;
			FillColor = Color.Empty;
			LineStyle = DashStyle.Solid;
			LineWidth = 1f;
			Visible = true;
		}

		public bool Closed { get; set; }

		public Color Color { get; set; }

		public DashStyle LineStyle { get; set; }

		public Marker BeginPointStyle { get; set; }

		public Marker EndPointStyle { get; set; }

		public Marker ControlMarker { get; set; }

		public float LineWidth { get; set; }

		public Color FillColor { get; set; }

		public bool Visible { get; set; }
	}

	/// <summary>
	/// A 2D object: its points (image pixels, or [0..1] of the image when ImageRelative) and the
	/// child objects drawn with it. Writing a point past the end grows the point list.
	/// </summary>
	public abstract class GfxGeneric2DModel : GfxGenericModel, IGfxGeneric2DModel {
		private PointF[] coords;
		private readonly List<IGfxGenericModel> children = new List<IGfxGenericModel>();

		protected GfxGeneric2DModel() : this(0) {
		}

		protected GfxGeneric2DModel(int nrOfPoints) {
			coords = new PointF[Math.Max(0, nrOfPoints)];
		}

		public bool ImageRelative { get; set; }

		public PointF[] Coords {
			get { return coords; }
			set { coords = value ?? new PointF[0]; }
		}

		public PointF this[int index] {
			get { return coords[index]; }
			set {
				if (index >= coords.Length) {
					Array.Resize(ref coords, index + 1);
				}
				coords[index] = value;
			}
		}

		public void AddChild(IGfxGenericModel child) {
			if (child == null) {
				throw new ArgumentNullException("child");
			}
			children.Add(child);
		}
	}

	/// <summary>A 3D object in patient coordinates, projected through the view geometry.</summary>
	public abstract class GfxGeneric3DModel : GfxGenericModel {
		private Point3F[] coords;

		protected GfxGeneric3DModel(int nrOfPoints) {
			coords = new Point3F[Math.Max(0, nrOfPoints)];
		}

		public Point3F[] Coords {
			get { return coords; }
			set { coords = value ?? new Point3F[0]; }
		}

		/// <summary>The scene geometry that maps the points to the view, or null.</summary>
		public IViewGeometry ViewGeometry { get; set; }
	}

	public class GfxPointModel : GfxGeneric2DModel {
		public GfxPointModel() : base(1) {
		}
	}

	public class GfxPoint3DModel : GfxGeneric3DModel {
		public GfxPoint3DModel() : base(1) {
		}
	}

	/// <summary>A rectangle given by two opposite corners.</summary>
	public class GfxRectangleModel : GfxGeneric2DModel {
		public GfxRectangleModel() : base(2) {
			Closed = true;
		}
	}

	/// <summary>A circle given by its centre and a point on it.</summary>
	public class GfxCircleModel : GfxGeneric2DModel {
		public GfxCircleModel() : base(2) {
			Closed = true;
		}
	}

	/// <summary>An ellipse given by the end points of its major and minor axes.</summary>
	public class GfxEllipseModel : GfxGeneric2DModel {
		public GfxEllipseModel() : base(4) {
			Closed = true;
		}
	}

	public class GfxPolyLineModel : GfxGeneric2DModel {
		public GfxPolyLineModel(int nrOfPoints) : base(nrOfPoints) {
		}

		public virtual GfxShape Shape {
			get { return new GfxShape(GfxShape.POLYLINE); }
		}
	}

	public class GfxPolyLine3DModel : GfxGeneric3DModel {
		public GfxPolyLine3DModel(int nrOfPoints) : base(nrOfPoints) {
		}

		public virtual GfxShape Shape {
			get { return new GfxShape(GfxShape.POLYLINE); }
		}
	}

	/// <summary>A grey-scale picture stretched over the rectangle given by the two corner points.</summary>
	public class GfxImageModel : GfxGeneric2DModel {
		public GfxImageModel() : base(2) {
		}

		/// <summary>8-bit pixels, row by row.</summary>
		public byte[] ImageData { get; private set; }

		public Size ImageSize { get; private set; }

		public bool PreserveAspectRatio { get; set; }

		public bool Interpolated { get; set; }

		public void SetImage(byte[] data, Size size) {
			if (data != null && data.Length < size.Width * size.Height) {
				throw new ArgumentException("image data smaller than " + size);
			}
			ImageData = data;
			ImageSize = size;
		}
	}

	/// <summary>A text placed at an anchor point.</summary>
	public class GfxStringModel : GfxGeneric2DModel, IGfxStringModel {
		public GfxStringModel(PointF anchor) : base(1) {
			this[0] = anchor;
		}

		public string Text { get; set; }

		public Font Font { get; set; }

		public Color TextBackColor { get; set; }

		public Color TextShadowColor { get; set; }
	}

	/// <summary>A text anchored at a 3D point.</summary>
	public class GfxString3DModel : GfxGeneric3DModel, IGfxStringModel {
		public GfxString3DModel(Point3F anchor) : base(1) {
			Coords[0] = anchor;
		}

		public string Text { get; set; }

		public Font Font { get; set; }

		public Color TextBackColor { get; set; }

		public Color TextShadowColor { get; set; }
	}

	/// <summary>A text laid out in the box between the top-left and bottom-right corner.</summary>
	public class GfxTextBoxModel : GfxGeneric2DModel, IGfxStringModel {
		private static bool allowRotationByDefault;

		public GfxTextBoxModel(PointF topLeft, PointF bottomRight) : base(2) {
			this[0] = topLeft;
			this[1] = bottomRight;
			AllowRotation = allowRotationByDefault;
			TextDirection = TextDirection.Normal;
			Alignment = ContentAlignment.MiddleCenter;
		}

		/// <summary>Whether new boxes turn their text with the image.</summary>
		public static bool AllowRotationByDefault {
			get { return allowRotationByDefault; }
			set { allowRotationByDefault = value; }
		}

		public bool AllowRotation { get; set; }

		public TextDirection TextDirection { get; set; }

		public ContentAlignment Alignment { get; set; }

		public string Text { get; set; }

		public Font Font { get; set; }

		public Color TextBackColor { get; set; }

		public Color TextShadowColor { get; set; }
	}

	/// <summary>An arrow from the first point (the head) to the second.</summary>
	public class GfxArrowModel : GfxGeneric2DModel {
		public GfxArrowModel(PointF head, PointF tail) : base(2) {
			this[0] = head;
			this[1] = tail;
		}
	}

	/// <summary>An arrow whose tail carries a text.</summary>
	public class GfxTextArrowModel : GfxArrowModel, IGfxStringModel {
		public GfxTextArrowModel(PointF head, PointF tail) : base(head, tail) {
		}

		public string Text { get; set; }

		public Font Font { get; set; }

		public Color TextBackColor { get; set; }

		public Color TextShadowColor { get; set; }
	}

	/// <summary>A named layer of graphic objects, drawn over its optional overlay bitmap.</summary>
	public class GfxLayerModel : GfxGeneric2DModel, IGfxLayerModel {
		public GfxLayerModel() {
		}

		public string Name { get; set; }

		public OverlayBitMap BackBitMap { get; set; }
	}
}
