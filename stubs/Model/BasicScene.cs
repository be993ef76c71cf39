// Stand-in for the framework's scene building blocks (Display.Basic.Scene): view geometries,
// illumination, volume mask, cuts, light sources and meshes.
using System;
using System.Drawing;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager;
using SceneVisual = Zentevik.EvvaVex.Private.Viewing.Display.Model.Scene.Visual;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Scene {
	/// <summary>The part of a view geometry every kind has: the slab in front of and behind the view plane.</summary>
	public abstract class SlabGeometry : IViewGeometry {
		public float SlabLower { get; set; }

		public float SlabUpper { get; set; }
	}

	/// <summary>A planar (parallel projection) view: origin, in-plane axes and extent in mm.</summary>
	public class FrameGeometry : SlabGeometry {
		public string FrameType { get; set; }

		public Point3F Origin { get; set; }

		public Point3F AxisX { get; set; }

		public Point3F AxisY { get; set; }

		public SizeF Extent { get; set; }
	}

	/// <summary>A perspective view: eye origin, axes, field of view and distance to the view plane.</summary>
	public class ConeGeometry : SlabGeometry {
		public Point3F Origin { get; set; }

		public Point3F AxisX { get; set; }

		public Point3F AxisY { get; set; }

		public SizeF FieldOfView { get; set; }

		public float ViewDistance { get; set; }
	}

	/// <summary>A curved (ribbon) view along a centre line.</summary>
	public class RibbonGeometry : SlabGeometry {
		public Point3F[] Centerline { get; set; }

		public Point3F LinearDirection { get; set; }

		public float XExtent { get; set; }

		public float YLower { get; set; }

		public float YUpper { get; set; }
	}

	/// <summary>Phong material coefficients.</summary>
	public class Illumination {
		public Illumination(double ambient, double diffuse, double specular, double specularPower, double opacity) {
			Ambient = ambient;
			Diffuse = diffuse;
			Specular = specular;
			SpecularPower = specularPower;
			Opacity = opacity;
		}

		public double Ambient { get; private set; }

		public double Diffuse { get; private set; }

		public double Specular { get; private set; }

		public double SpecularPower { get; private set; }

		public double Opacity { get; private set; }
	}

	/// <summary>A voxel mask: its alignment, size, offset in the volume and bit data.</summary>
	public class VolumeMask {
		public VolumeMask(int rowAlignment, int planeAlignment, Size3 size, Point3 offset, IPrimitiveArray data,
			string uid, string date, string time) {
			RowAlignment = rowAlignment;
			PlaneAlignment = planeAlignment;
			Size = size;
			Offset = offset;
			Data = data;
			Uid = uid;
			Date = date;
			Time = time;
		}

		public int RowAlignment { get; private set; }

		public int PlaneAlignment { get; private set; }

		public Size3 Size { get; private set; }

		public Point3 Offset { get; private set; }

		public IPrimitiveArray Data { get; private set; }

		public string Uid { get; private set; }

		public string Date { get; private set; }

		public string Time { get; private set; }
	}

	/// <summary>A clipping of the volume.</summary>
	public abstract class Cut {
	}

	/// <summary>Clips away the half space the normal points into; the cut face shows CutVisual.</summary>
	public class CutPlane : Cut {
		public CutPlane(Point3F origin, Point3F normal, SceneVisual cutVisual) {
			Origin = origin;
			Normal = normal;
			CutVisual = cutVisual;
		}

		public Point3F Origin { get; private set; }

		public Point3F Normal { get; private set; }

		public SceneVisual CutVisual { get; private set; }
	}

	/// <summary>Cuts combined as Type says (e.g. union or intersection).</summary>
	public class CutSet : Cut {
		public CutSet(string type, Cut[] cuts) {
			Type = type;
			Cuts = cuts ?? new Cut[0];
		}

		public string Type { get; private set; }

		public Cut[] Cuts { get; private set; }
	}

	/// <summary>An (ambient) light: colour and intensity.</summary>
	public class LightSource {
		public LightSource(Color color, double intensity) {
			Color = color;
			Intensity = intensity;
		}

		public Color Color { get; private set; }

		public double Intensity { get; private set; }
	}

	/// <summary>A light from infinitely far away along a direction (patient coordinates).</summary>
	public class ParallelLightSource : LightSource {
		public ParallelLightSource(Color color, double intensity, Point3F direction) : base(color, intensity) {
			Direction = direction;
		}

		public Point3F Direction { get; private set; }
	}

	/// <summary>A point light at an origin (patient coordinates).</summary>
	public class DivergingLightSource : LightSource {
		public DivergingLightSource(Color color, double intensity, Point3F origin) : base(color, intensity) {
			Origin = origin;
		}

		public Point3F Origin { get; private set; }
	}

	/// <summary>A surface mesh: either a group of child meshes or sections with a material.</summary>
	public class Mesh {
		public Mesh(string id, Mesh[] children) {
			Id = id;
			Children = children ?? new Mesh[0];
			Sections = new MeshSection[0];
		}

		public Mesh(string id, Color color, Illumination illumination, string drawStyle, MeshSection[] sections) {
			Id = id;
			Color = color;
			Illumination = illumination;
			DrawStyle = drawStyle;
			Children = new Mesh[0];
			Sections = sections ?? new MeshSection[0];
		}

		public string Id { get; private set; }

		public Mesh[] Children { get; private set; }

		public Color Color { get; private set; }

		public Illumination Illumination { get; private set; }

		public string DrawStyle { get; private set; }

		public MeshSection[] Sections { get; private set; }
	}

	/// <summary>Vertex and index buffers of a mesh part, with their layout.</summary>
	public class MeshSection {
		public MeshSection(string id, IPrimitiveArray vertexData, IPrimitiveArray indexData, string vertexConnectivity,
			string vertexFormat, int vertexSize, int indexSize) {
			Id = id;
			VertexData = vertexData;
			IndexData = indexData;
			VertexConnectivity = vertexConnectivity;
			VertexFormat = vertexFormat;
			VertexSize = vertexSize;
			IndexSize = indexSize;
		}

		public string Id { get; private set; }

		public IPrimitiveArray VertexData { get; private set; }

		public IPrimitiveArray IndexData { get; private set; }

		public string VertexConnectivity { get; private set; }

		public string VertexFormat { get; private set; }

		public int VertexSize { get; private set; }

		public int IndexSize { get; private set; }
	}
}
