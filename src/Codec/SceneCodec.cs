/*
 * Exposes typed read and write access to the attributes of one IDataObject in a scene description
 * tree, using the tag get and set helpers and the OpOk flag that PIIMCodec supplies. A codec can
 * wrap any node of that tree: the scene root, a light, a view geometry, a visual, a mesh, a mesh
 * section or a cut, and the Is properties report which kind of node it holds. Child nodes come
 * back as IDataObject and are wrapped in a new SceneCodec to read their own attributes, as
 * SceneResultGrid does with the scene and its view geometry. Many scalar getters turn a failed
 * read into NaN, zero or an all-ones color instead of returning the raw value. The map width and
 * level properties read a flat sample array, change its level column in place and write the whole
 * array back. The bulk data properties keep arrays reference counted through ObtainArray and
 * ReleaseArray.
 */
using System;
using System.Drawing;
using System.Globalization;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Public.Applications.DataAccess.ImageInformationModel;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Base.DataAccess.Bulk;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	/// <summary>
	/// Has no state of its own beyond the wrapped object passed to the base constructor, so several
	/// codecs can wrap the same or nested objects at the same time.
	/// </summary>
	public class SceneCodec : PIIMCodec
	{
		/// <summary>
		/// Raw tag number read and written only by MeshColor, used directly instead of through
		/// TagFactory.
		/// </summary>
		private const uint TagMeshColor = 0x20017040u;
		/// <summary>
		/// Tag read and written by the Color property near the end of the class.
		/// </summary>
		private const uint TagVisualColor = VizRenderPresentationStatePublicTags.VisualColor;

		public SceneCodec(IDataObject resource) : base(resource) { }

		#region Scene attributes
		/// <summary>
		/// True when the wrapped object carries the scene sequence attribute, which is what the
		/// Scene getter reads.
		/// </summary>
		public bool IsScene
		{
			get { return HasAttribute(TagFactory.TagScene); }
		}
		/// <summary>
		/// Returns the first entry of the scene sequence, or null when the attribute is absent or
		/// the sequence is empty.
		/// </summary>
		public virtual IDataObject Scene
		{
			get
			{
				IDataObject result = null;
				if (HasAttribute(TagFactory.TagScene))
				{
					IDataObject[] objSeq = GetObjectArray(TagFactory.TagScene);
					// A sequence with more than one entry is still accepted; the count is logged
					// and only the first entry is used.
					if (objSeq.Length > 1)
						JLog.Error = "Only one scene definition allowed. Sequence contains: " + objSeq.Length;
					if (objSeq.Length > 0)
						result = objSeq[0];
				}
				return result;

			}
			// Always stores a one-element sequence, so a later get returns exactly this object.
			set { SetObjectArray(TagFactory.TagScene, new IDataObject[] { value }); }
		}
		/// <summary>
		/// Returns 0 when the read fails, and SceneResultGrid divides by this value.
		/// </summary>
		public int DisplayRows
		{
			get
			{
				int result = GetUInt16(TagFactory.TagSceneDisplayRows);
				return OpOk ? result : 0;
			}
			// The count is stored as a 16-bit unsigned value, so only values from 0 to 65535 can
			// be kept as given.
			set { SetUInt16(TagFactory.TagSceneDisplayRows, (ushort)value); }
		}

		public int DisplayColumns
		{
			get
			{
				int result = GetUInt16(TagFactory.TagSceneDisplayColumns);
				return OpOk ? result : 0;
			}
			set { SetUInt16(TagFactory.TagSceneDisplayColumns, (ushort)value); }
		}
		/// <summary>
		/// NaN marks a background value that could not be read.
		/// </summary>
		public double DisplayBackgroundValue
		{
			get
			{
				double result = GetDouble(TagFactory.TagSceneDisplayBackgroundValue);
				return OpOk ?  result : double.NaN;
			}
			set { SetDouble(TagFactory.TagSceneDisplayBackgroundValue, value); }
		}
		/// <summary>
		/// Builds the display grid from the scene's column and row counts and the size of its view
		/// geometry: each branch computes one cell's width in world units and the ratio of cell
		/// height to width. Returns null when there is no scene, no view geometry, or the geometry
		/// is not of the frame, cone or ribbon kind.
		/// </summary>
		public IGrid SceneResultGrid
		{
			get
			{
				IDataObject scene = Scene;
				if (scene == null)
					return null;
				// Treat scene codec locally as to not destroy attributes (we are backtracking only)
				SceneCodec sceneCodec = new SceneCodec(scene);
				// The view geometry belongs to the scene object, not to the object this codec
				// wraps, which is why a second codec around the scene is needed first.
				IDataObject viewGeometry = sceneCodec.ViewGeometry;
				if (viewGeometry == null)
					return null;
				SceneCodec geometryCodec = new SceneCodec(viewGeometry);
				if (geometryCodec.IsFrameGeometry)
				{
					// Example: a frame extent of 300 by 200 with 3 columns and 2 rows gives a
					// column width of 100, a row height of 100 and an aspect of 1.
					float columnWidth = (float)(geometryCodec.FrameExtent.Width / sceneCodec.DisplayColumns);
					float aspect = (float)(geometryCodec.FrameExtent.Height / sceneCodec.DisplayRows) / columnWidth;
					return new Grid(sceneCodec.DisplayColumns, sceneCodec.DisplayRows, columnWidth, aspect);
				}

				if (geometryCodec.IsConeGeometry)
				{
					// The visible width at the viewer distance is 2·|d|·tan(fov/2). Example:
					// distance 100 and a field of view of π/2 give tan(π/4) = 1 and an extent of
					// 200; with 4 columns each column is 50 wide.
					float xExtent = (float)(2.0f * Math.Abs(geometryCodec.ConeViewerDistance) * Math.Tan(geometryCodec.ConeFieldOfView.X / 2.0));
					float yExtent = (float)(2.0f * Math.Abs(geometryCodec.ConeViewerDistance) * Math.Tan(geometryCodec.ConeFieldOfView.Y / 2.0));
					float columnWidth = xExtent / sceneCodec.DisplayColumns;
					float rowHeight = yExtent / sceneCodec.DisplayRows;
					float aspect = rowHeight / columnWidth;
					return new Grid(sceneCodec.DisplayColumns, sceneCodec.DisplayRows, columnWidth, aspect);
				}
				if (geometryCodec.IsRibbonGeometry)
				{
					// RibbonYLowerUpper keeps the lower bound in Width and the upper bound in
					// Height, so this difference is the length of the selected Y range. Example:
					// -50 to 50 gives 100.
					double yLengthMm = geometryCodec.RibbonYLowerUpper.Height - geometryCodec.RibbonYLowerUpper.Width;
					// Example: an X extent of 200 over 4 columns and the Y length 100 over 4 rows
					// give a width of 50, a height of 25 and an aspect of 0.5.
					float columnWidth = (float)(geometryCodec.RibbonXExtent / sceneCodec.DisplayColumns);
					float rowHeight = (float)(yLengthMm / sceneCodec.DisplayRows);
					float aspect = rowHeight / columnWidth;
					return new Grid(sceneCodec.DisplayColumns, sceneCodec.DisplayRows, columnWidth, aspect);
				}
				return null;
			}
		}

		public string RenderPolicy
		{
			get { return GetString(TagFactory.TagSceneRenderPolicy); }
			set { SetString(TagFactory.TagSceneRenderPolicy, value); }
		}

		public string DepthCueFunction
		{
			get { return GetString(TagFactory.TagSceneDepthCueFunction); }
			set { SetString(TagFactory.TagSceneDepthCueFunction, value); }
		}
		public double DepthCueBegin
		{
			get
			{
				double result = GetDouble(TagFactory.TagSceneDepthCueBegin);
				return OpOk ? result : double.NaN;
			}
			set { SetDouble(TagFactory.TagSceneDepthCueBegin, value); }
		}
		public double DepthCueLambda
		{
			get
			{
				double result = GetDouble(TagFactory.TagSceneDepthCueLambda);
				return OpOk ? result : double.NaN;
			}
			set { SetDouble(TagFactory.TagSceneDepthCueLambda, value); }
		}
		#endregion

		#region Lights
		/// <summary>
		/// Returns null when no light sequence is stored, so callers must not treat null as an
		/// empty list.
		/// </summary>
		public IDataObject[] Lights
		{
			get
			{
				IDataObject[] result = null;
				if (HasAttribute(TagFactory.TagSceneLights))
				{
					result = GetObjectArray(TagFactory.TagSceneLights);
				}
				return result;
			}
			set { SetObjectArray(TagFactory.TagSceneLights, value); }
		}
		/// <summary>
		/// Appends to the stored light sequence by reading it, adding one element and writing the
		/// whole array back; a null light is ignored and nothing is written.
		/// </summary>
		public void AddLight(IDataObject newLight)
		{
			if (newLight != null)
			{
				IDataObject[] lightArray = GetObjectArray(TagFactory.TagSceneLights);
				// Lets the first added light create the sequence when nothing is stored yet.
				if (lightArray == null)
					lightArray = new IDataObject[0];
				SetObjectArray(TagFactory.TagSceneLights, (IDataObject[])ArrayFactory.AddElement(lightArray, newLight));

			}
		}
		/// <summary>
		/// The light kind properties test the wrapped object, so they are meant for a codec built
		/// around one light entry, not around the scene.
		/// </summary>
		public bool IsParallelLight
		{
			get { return DataObject.IsKindOfType("ParallelLight"); }
		}

		public bool IsDivergingLight
		{
			get { return DataObject.IsKindOfType("DivergingLight"); }
		}

		public bool IsAmbientLight
		{
			get { return DataObject.IsKindOfType("AmbientLight"); }
		}
		/// <summary>
		/// NaN marks an intensity that could not be read.
		/// </summary>
		public double LightIntensity
		{
			get
			{
				double result = GetDouble(TagFactory.TagSceneLightIntensity);
				return OpOk ? result : double.NaN;
			}
			set { SetDouble(TagFactory.TagSceneLightIntensity, value); }
		}
		public double[] LightDirection
		{
			get { return GetDoubleArray(TagFactory.TagSceneLightDirection); }
			set { SetDoubleArray(TagFactory.TagSceneLightDirection, value); }
		}
		public double[] LightOrigin
		{
			get { return GetDoubleArray(TagFactory.TagSceneLightOrigin); }
			set { SetDoubleArray(TagFactory.TagSceneLightOrigin, value); }
		}
		/// <summary>
		/// Returns the value the code names invalidColor, all 32 bits set, when the read fails.
		/// </summary>
		public uint LightColor
		{
			get
			{
				uint result = GetUInt32(TagFactory.TagSceneLightColor);
				uint invalidColor = 0xFFFFFFFF;
				return OpOk ? result  : invalidColor;
			}
			set { SetUInt32(TagFactory.TagSceneLightColor, value); }
		}
		public string LightAnchor
		{
			get { return GetString(TagFactory.TagSceneLightAnchor); }
			set { SetString(TagFactory.TagSceneLightAnchor, value); }
		}
		#endregion

		#region Views
		/// <summary>
		/// Returns the first entry of the geometry sequence or null; unlike Scene, extra entries
		/// are not logged.
		/// </summary>
		public IDataObject ViewGeometry
		{
			get
			{
				IDataObject result = null;
				if (HasAttribute(TagFactory.TagSceneViewGeometry))
				{
					IDataObject[] objSeq = GetObjectArray(TagFactory.TagSceneViewGeometry);
					if (objSeq.Length > 0)
						result = objSeq[0];
				}
				return result;
			}
		}
		public bool IsFrameGeometry
		{
			get { return DataObject.IsKindOfType("FrameGeometry"); }
		}
		/// <summary>
		/// The stored array holds the width first and the height second; each double is narrowed to
		/// float.
		/// </summary>
		public SizeF FrameExtent
		{
			get
			{
				double[] worldCoordinates = GetDoubleArray(TagFactory.TagSceneViewGeometryFrameExtent);
				return new SizeF((float)(worldCoordinates[0]), (float)(worldCoordinates[1]));
			}
			set
			{
				double[] worldCoordinates = new double[] { value.Width, value.Height };
				SetDoubleArray(TagFactory.TagSceneViewGeometryFrameExtent, worldCoordinates);
			}
		}
		/// <summary>
		/// Reads three stored values in x, y, z order into a Point3F.
		/// </summary>
		public Point3F FrameOrigin
		{
			get
			{
				double[] worldCoordinates = GetDoubleArray(TagFactory.TagSceneViewGeometryFrameOrigin);
				return new Point3F((float)(worldCoordinates[0]), (float)(worldCoordinates[1]), (float)(worldCoordinates[2]));
			}
			set
			{
				double[] worldCoordinates = new double[] { value.X, value.Y, value.Z };
				SetDoubleArray(TagFactory.TagSceneViewGeometryFrameOrigin, worldCoordinates);
			}
		}
		/// <summary>
		/// Array of 3 Point3dF: 0: viewerXAxis 1: viewerYAxis 2: viewerZAxis
		/// </summary>
		public Point3F[] FrameAxes
		{
			get
			{
				Point3F[] axes = null;
				// Only the viewer X and Y axes are stored, six values in total: X in the first
				// three and Y in the next three.
				double[] viewerXYAxes = GetDoubleArray(TagFactory.TagSceneViewGeometryFrameOrientation);
				if (viewerXYAxes != null)
				{
					Point3F viewerXAxis = new Point3F((float)(viewerXYAxes[0]), (float)(viewerXYAxes[1]), (float)(viewerXYAxes[2]));
					Point3F viewerYAxis = new Point3F((float)(viewerXYAxes[3]), (float)(viewerXYAxes[4]), (float)(viewerXYAxes[5]));
					// The Z axis is not stored; it is derived on every read from the stored X and
					// Y axes.
					Point3F viewerZAxis = Point3F.CrossProduct(viewerXAxis, viewerYAxis);
					axes = new Point3F[] { viewerXAxis, viewerYAxis, viewerZAxis };
				}
				return axes;
			}
			set
			{
				// Writes only value[0] and value[1]; the third axis is ignored, because the getter
				// derives it again.
				double[] viewerXYAxes = new double[] { value[0].X, value[0].Y, value[0].Z, value[1].X, value[1].Y, value[1].Z };
				SetDoubleArray(TagFactory.TagSceneViewGeometryFrameOrientation, viewerXYAxes);
			}
		}
		/// <summary>
		/// The first stored value goes into X and the second into Y.
		/// </summary>
		public PointF FrameSlabLowerUpper
		{
			get
			{
				double[] worldCoordinates = GetDoubleArray(TagFactory.TagSceneViewGeometryFrameSlabSelectionSize);
				return new PointF((float)(worldCoordinates[0]), (float)(worldCoordinates[1]));
			}
			set
			{
				double[] worldCoordinates = new double[] { value.X, value.Y };
				SetDoubleArray(TagFactory.TagSceneViewGeometryFrameSlabSelectionSize, worldCoordinates);
			}
		}
		public string FrameType
		{
			get { return GetString(TagFactory.TagSceneViewGeometryFrameType); }
			set { SetString(TagFactory.TagSceneViewGeometryFrameType, value); }
		}
		public bool IsConeGeometry
		{
			get { return DataObject.IsKindOfType("ConeGeometry"); }
		}
		/// <summary>
		/// SceneResultGrid passes half of each angle to Math.Tan, which takes radians; X holds the
		/// horizontal angle and Y the vertical one.
		/// </summary>
		public PointF ConeFieldOfView
		{
			get
			{
				double[] worldCoordinates = GetDoubleArray(TagFactory.TagSceneViewGeometryConeFieldOfView);
				return new PointF((float)(worldCoordinates[0]), (float)(worldCoordinates[1]));
			}
			set
			{
				double[] worldCoordinates = new double[] { value.X, value.Y };
				SetDoubleArray(TagFactory.TagSceneViewGeometryConeFieldOfView, worldCoordinates);
			}
		}
		/// <summary>
		/// Array of 3 Point3dF: 0: viewerXAxis 1: viewerYAxis 2: viewerZAxis
		/// </summary>
		public Point3F[] ConeAxes
		{
			get
			{
				Point3F[] axes = null;
				// Same six-value layout as the frame orientation, under the cone orientation tag.
				double[] viewerXYAxes = GetDoubleArray(TagFactory.TagSceneViewGeometryConeOrientation);
				if (viewerXYAxes != null)
				{
					Point3F viewerXAxis = new Point3F((float)(viewerXYAxes[0]), (float)(viewerXYAxes[1]), (float)(viewerXYAxes[2]));
					Point3F viewerYAxis = new Point3F((float)(viewerXYAxes[3]), (float)(viewerXYAxes[4]), (float)(viewerXYAxes[5]));
					Point3F viewerZAxis = Point3F.CrossProduct(viewerXAxis, viewerYAxis);
					axes = new Point3F[] { viewerXAxis, viewerYAxis, viewerZAxis };
				}
				return axes;
			}
			set
			{
				// As with FrameAxes, only the first two axes are written.
				double[] viewerXYAxes = new double[] { value[0].X, value[0].Y, value[0].Z, value[1].X, value[1].Y, value[1].Z };
				SetDoubleArray(TagFactory.TagSceneViewGeometryConeOrientation, viewerXYAxes);
			}
		}
		public PointF ConeSlabLowerUpper
		{
			get
			{
				double[] worldCoordinates = GetDoubleArray(TagFactory.TagSceneViewGeometryConeSlabSelectionSize);
				return new PointF((float)(worldCoordinates[0]), (float)(worldCoordinates[1]));
			}
			set
			{
				double[] worldCoordinates = new double[] { value.X, value.Y };
				SetDoubleArray(TagFactory.TagSceneViewGeometryConeSlabSelectionSize, worldCoordinates);
			}
		}
		/// <summary>
		/// Stored as a double but returned as a float, and as NaN when the read fails.
		/// </summary>
		public float ConeViewerDistance
		{
			get
			{
				float result = (float)GetDouble(TagFactory.TagSceneViewGeometryConeViewerDistance);
				return OpOk ? result : float.NaN;
			}
			set { SetDouble(TagFactory.TagSceneViewGeometryConeViewerDistance, value); }
		}
		public bool IsRibbonGeometry
		{
			get { return DataObject.IsKindOfType("RibbonGeometry"); }
		}
		/// <summary>
		/// The center line is stored as a flat array of x, y, z triples, one triple per point.
		/// </summary>
		public Point3F[] RibbonCenterLine
		{
			get
			{
				Point3F[] centerLine = null;
				double[] centerPoints = GetDoubleArray(TagFactory.TagSceneViewGeometryRibbonCenterLine);
				if (centerPoints != null)
				{
					// Integer division drops any incomplete triple. Example: 7 stored values give
					// 2 points and the last value is ignored.
					centerLine = new Point3F[centerPoints.Length / 3];
					for (int i = 0; i < centerLine.Length; i++)
					{
						centerLine[i] = new Point3F((float)(centerPoints[3 * i]), (float)(centerPoints[3 * i + 1]), (float)(centerPoints[3 * i + 2]));
					}
				}
				return centerLine;
			}
			set
			{
				// Setting null leaves the stored center line unchanged rather than removing it.
				if (value != null)
				{
					double[] linearizedCoordinates = new double[value.Length * 3];
					for (int i = 0; i < value.Length; i++)
					{
						linearizedCoordinates[i * 3] = value[i].X;
						linearizedCoordinates[i * 3 + 1] = value[i].Y;
						linearizedCoordinates[i * 3 + 2] = value[i].Z;
					}
					SetDoubleArray(TagFactory.TagSceneViewGeometryRibbonCenterLine, linearizedCoordinates);
				}
			}
		}

		/// <summary>
		/// Returns Point3F.Undefined unless exactly three values are stored.
		/// </summary>
		public Point3F RibbonLinearDirection
		{
			get
			{
				Point3F dir = Point3F.Undefined;
				double[] worldCoordinates = GetDoubleArray(TagFactory.TagSceneViewGeometryRibbonLinearDirection);
				if (worldCoordinates != null && worldCoordinates.Length == 3)
				{
					dir = new Point3F((float)(worldCoordinates[0]), (float)(worldCoordinates[1]), (float)(worldCoordinates[2]));
				}
				return dir;
			}
			set
			{
				double[] linearizedCoordinates = new double[3];
				linearizedCoordinates[0] = value.X;
				linearizedCoordinates[1] = value.Y;
				linearizedCoordinates[2] = value.Z;
				SetDoubleArray(TagFactory.TagSceneViewGeometryRibbonLinearDirection, linearizedCoordinates);
			}
		}
		public PointF RibbonSlabLowerUpper
		{
			get
			{
				double[] worldCoordinates = GetDoubleArray(TagFactory.TagSceneViewGeometryRibbonSlabSelectionSize);
				return new PointF((float)(worldCoordinates[0]), (float)(worldCoordinates[1]));
			}
			set
			{
				double[] worldCoordinates = new double[] { value.X, value.Y };
				SetDoubleArray(TagFactory.TagSceneViewGeometryRibbonSlabSelectionSize, worldCoordinates);
			}
		}
		/// <summary>
		/// The first stored value becomes Width and the second Height; SceneResultGrid reads them
		/// as the lower and upper Y bounds.
		/// </summary>
		public SizeF RibbonYLowerUpper
		{
			get
			{
				double[] worldCoordinates = GetDoubleArray(TagFactory.TagSceneViewGeometryRibbonYSelectionRange);
				return new SizeF((float)(worldCoordinates[0]), (float)(worldCoordinates[1]));
			}
			set
			{
				double[] worldCoordinates = new double[] { value.Width, value.Height };
				SetDoubleArray(TagFactory.TagSceneViewGeometryRibbonYSelectionRange, worldCoordinates);
			}
		}
		/// <summary>
		/// Unlike most scalar getters here, this one does not check OpOk, so a failed read is
		/// returned as whatever GetDouble yields.
		/// </summary>
		public float RibbonXExtent
		{
			get { return (float)(GetDouble(TagFactory.TagSceneViewGeometryRibbonXSelectionRange)); }
			set { SetDouble(TagFactory.TagSceneViewGeometryRibbonXSelectionRange, value); }
		}
		#endregion

		#region Volumes

		/// <summary>
		/// Returns null when no visual sequence is stored.
		/// </summary>
		public IDataObject[] Visuals
		{
			get
			{
				IDataObject[] result = null;
				if (HasAttribute(TagFactory.TagSceneVisuals))
				{
					result = GetObjectArray(TagFactory.TagSceneVisuals);
				}
				return result;
			}
			set { SetObjectArray(TagFactory.TagSceneVisuals, value); }
		}

		public IDataObject[] VolumeUids
		{
			get { return GetObjectArray(TagFactory.TagVolumeUid); }
			// Setting null removes the tag, so a later get no longer finds a stored sequence.
			set
			{
				if (value != null)
					SetObjectArray(TagFactory.TagVolumeUid, value);
				else
					RemoveTag(TagFactory.TagVolumeUid);
			}
		}
		/// <summary>
		/// These rendering kind checks test the wrapped object and are meant for a codec built
		/// around one visual entry.
		/// </summary>
		public bool IsMaximumIntensityProjection
		{
			get { return DataObject.IsKindOfType("MaximumIntensityProjection"); }
		}
		public bool IsMinimumIntensityProjection
		{
			get { return DataObject.IsKindOfType("MinimumIntensityProjection"); }
		}
		public bool IsAverageIntensityProjection
		{
			get { return DataObject.IsKindOfType("AverageIntensityProjection"); }
		}
		public bool IsShadedOpacityBlend
		{
			get { return DataObject.IsKindOfType("ShadedOpacityBlend"); }
		}

		public bool IsOpacityBlend
		{
			get{return DataObject.IsKindOfType("OpacityBlend");}
		}
		public bool IsIsoSurface
		{
			get { return DataObject.IsKindOfType("IsoSurface"); }
		}
		/// <summary>
		/// Tests only for the map object; the sample array is a separate attribute read by
		/// ColorMapSamples.
		/// </summary>
		public bool HasColorMap
		{
			get { return HasAttribute(TagFactory.TagSceneColorMap); }
		}
		/// <summary>
		/// Returns the first stored color map, or null when there is none.
		/// </summary>
		public IDataObject ColorMap
		{
			get
			{
				IDataObject result = null;
				if (HasAttribute(TagFactory.TagSceneColorMap))
				{
					IDataObject[] colorMaps = GetObjectArray(TagFactory.TagSceneColorMap); 
					if (colorMaps.Length > 0)
						result = colorMaps[0];
				}
				return result;
			}
			set
			{
				// A value of any other kind is ignored and the stored map stays as it was.
				if (value.IsKindOfType("ColorMap"))
				{
					SetObjectArray(TagFactory.TagSceneColorMap, new IDataObject[] { value });
				}
			}
		}

		/// <summary>
		/// Color map records hold 4 values each, and the first value of each record is its level.
		/// </summary>
		public double ColorMapWidth
		{
			get
			{
				const int FieldSize = 4;
				return GetMapWidth(ColorMapSamples, FieldSize);
			}
			set
			{
				const int FieldSize = 4;
				// The samples are changed in place and then written back through the property, so
				// the stored array changes only after the helper returns; with no stored samples
				// nothing happens.
				double[] samples = ColorMapSamples;
				if (samples != null)
				{
					SetMapWidth(samples, value, FieldSize);
					ColorMapSamples = samples;
				}
			}
		}

		/// <summary>
		/// The level is the midpoint between the first and the last record's level value.
		/// </summary>
		public double ColorMapLevel
		{
			get
			{
				const int FieldSize = 4;
				return GetMapLevel(ColorMapSamples, FieldSize);
			}
			set
			{
				const int FieldSize = 4;
				double[] samples = ColorMapSamples;
				if (samples != null)
				{
					SetMapLevel(samples, value, FieldSize);
					ColorMapSamples = samples;
				}
			}
		}
		/// <summary>
		/// Flat array of fixed-size records; the width and level properties work only on the first
		/// value of each record.
		/// </summary>
		public double[] ColorMapSamples
		{
			get { return GetDoubleArray(TagFactory.TagSceneColorMapSamples); }
            set { SetDoubleArray(TagFactory.TagSceneColorMapSamples, value); }
		}
		public bool HasOpacityMap
		{
			get { return HasAttribute(TagFactory.TagSceneOpacityMap); }
		}
		public IDataObject OpacityMap
		{
			get
			{
				IDataObject result = null;
				if (HasAttribute(TagFactory.TagSceneOpacityMap))
				{
					IDataObject[] opacityMaps = GetObjectArray(TagFactory.TagSceneOpacityMap);
					if (opacityMaps.Length > 0)
						result = opacityMaps[0];
				}
				return result;
			}
			set
			{
				if (value.IsKindOfType("OpacityMap"))
				{
					SetObjectArray(TagFactory.TagSceneOpacityMap, new IDataObject[] { value });
				}
			}
		}
		/// <summary>
		/// Opacity map records hold 2 values each, so every second value is a level.
		/// </summary>
		public double OpacityMapWidth
		{
			get
			{
				const int FieldSize = 2;
				return GetMapWidth(OpacityMapSamples, FieldSize);
			}
			set
			{
				const int FieldSize = 2;
				double[] samples = OpacityMapSamples;
				if (samples != null)
				{
					SetMapWidth(samples, value, FieldSize);
					OpacityMapSamples = samples;
				}
			}
		}

		/// <summary>
		/// Same read-modify-write as OpacityMapWidth, applied to the center instead of the spread.
		/// </summary>
		public double OpacityMapLevel
		{
			get
			{
				const int FieldSize = 2;
				return GetMapLevel(OpacityMapSamples, FieldSize);
			}
			set
			{
				const int FieldSize = 2;
				double[] samples = OpacityMapSamples;
				if (samples != null)
				{
					SetMapLevel(samples, value, FieldSize);
					OpacityMapSamples = samples;
				}
			}
		}
		public double[] OpacityMapSamples
		{
			get { return GetDoubleArray(TagFactory.TagSceneOpacityMapSamples); }
			set { SetDoubleArray(TagFactory.TagSceneOpacityMapSamples, value); }
		}
		public bool HasIntensityMap
		{
			get { return HasAttribute(TagFactory.TagSceneIntensityMap); }
		}
		/// <summary>
		/// Same first-entry read and kind-checked write as ColorMap, for intensity maps.
		/// </summary>
		public IDataObject IntensityMap
		{
			get
			{
				IDataObject result = null;
				if (HasAttribute(TagFactory.TagSceneIntensityMap))
				{
					IDataObject[] intensityMaps = GetObjectArray(TagFactory.TagSceneIntensityMap);
					if (intensityMaps.Length > 0)
						result = intensityMaps[0];
				}
				return result;
			}
			set
			{
				if (value.IsKindOfType("IntensityMap"))
				{
					SetObjectArray(TagFactory.TagSceneIntensityMap, new IDataObject[] { value });
				}
			}
		}
		/// <summary>
		/// Intensity map records also hold 2 values each.
		/// </summary>
		public double IntensityMapWidth
		{
			get
			{
				const int FieldSize = 2;
				return GetMapWidth(IntensityMapSamples, FieldSize);
			}
			set
			{
				const int FieldSize = 2;
				double[] samples = IntensityMapSamples;
				if (samples != null)
				{
					SetMapWidth(samples, value, FieldSize);
					IntensityMapSamples = samples;
				}
			}
		}
		public double IntensityMapLevel
		{
			get
			{
				const int FieldSize = 2;
				return GetMapLevel(IntensityMapSamples, FieldSize);
			}
			set
			{
				const int FieldSize = 2;
				double[] samples = IntensityMapSamples;
				if (samples != null)
				{
					SetMapLevel(samples, value, FieldSize);
					IntensityMapSamples = samples;
				}
			}
		}
		public double[] IntensityMapSamples
		{
			get { return GetDoubleArray(TagFactory.TagSceneIntensityMapSamples); }
			set { SetDoubleArray(TagFactory.TagSceneIntensityMapSamples, value); }
		}

		/// <summary>
		/// Returns the first stored mask, or null when there is none.
		/// </summary>
		public IDataObject VolumeMask
		{
			get
			{
				IDataObject result = null;
				if (HasAttribute(TagFactory.TagSceneVolumeMask))
				{
					IDataObject[] masks = GetObjectArray(TagFactory.TagSceneVolumeMask);
					if (masks.Length > 0)
						result = masks[0];
				}
                
				return result;
			}
			set
			{
                // A null mask removes the tag instead of storing a one-element sequence holding
                // null.
                if (value == null)
                {
                    RemoveTag(TagFactory.TagSceneVolumeMask);
                    return;
                }
				SetObjectArray(TagFactory.TagSceneVolumeMask, new IDataObject[] { value });
			}
		}
		/// <summary>
		/// Mask size, offset and alignment are each stored as a plain int array under their own
		/// tag.
		/// </summary>
		public int[] MaskSize
		{
			get { return GetInt32Array(TagFactory.TagSceneVolumeMaskSize); }
			set { SetInt32Array(TagFactory.TagSceneVolumeMaskSize, value); }
		}
		public int[] MaskOffset
		{
			get { return GetInt32Array(TagFactory.TagSceneVolumeMaskOffset); }
			set { SetInt32Array(TagFactory.TagSceneVolumeMaskOffset, value); }
		}
		public int[] MaskAlignment
		{
			get { return GetInt32Array(TagFactory.TagSceneVolumeMaskAlignment); }
			set { SetInt32Array(TagFactory.TagSceneVolumeMaskAlignment, value); }
		}
		/// <summary>
		/// Returns the managed array behind the mask bulk attribute, or null when the attribute is
		/// missing or is not random-access bulk data.
		/// </summary>
		public IPrimitiveArray MaskData
		{
			get
			{
				IPrimitiveArray result = null;
				IBulkDataRandom attributeValue = GetAttributeValue(TagFactory.TagSceneVolumeMaskBulk) as IBulkDataRandom;
				if (attributeValue != null)
				{
					long relOffset, relAvailable; // These size are relative to the start of the pixel data and have no use here.
					result = attributeValue.GetManagedMemoryBulk(out relOffset, out relAvailable);
				}
				return result;
			}
			set
			{
				// The current array is read first so that its reference can be released before it
				// is replaced.
				IPrimitiveArray oldValue = MaskData;
				// When both the old and the new value are null there is nothing to release or
				// store.
				if (oldValue != null || value != null)
				{
					// Setting the same array again does nothing, so its count is not released and
					// obtained again.
					if (value == null || !value.Equals(oldValue))
					{
						if (oldValue != null)
						{
							// Releases the reference taken when this array was stored.
							oldValue.ReleaseArray();
						}
	                                                
						if (value != null)
						{
							// Takes a reference for as long as the array stays in the attribute;
							// the matching release happens when a later set replaces or removes
							// it.
							value.ObtainArray();
							BulkDataRandom bulkData = new BulkDataRandom();
							// The bulk wrapper covers the whole array, from offset 0 to
							// value.Size, and is stored as OB bytes.
							bulkData.Init(0, value.Size, value);
							SetAttributeValue(TagFactory.TagSceneVolumeMaskBulk, VR.OB, DCTypes.UInt8, bulkData);
						}
						else
						{
							RemoveTag(TagFactory.TagSceneVolumeMaskBulk);
						}
					}
				}
			}
		}
		public string MaskUid
		{
			get { return GetString(TagFactory.TagSceneVolumeMaskUid); }
			set { SetString(TagFactory.TagSceneVolumeMaskUid, value); }
		}
		#endregion

		#region Meshes
		/// <summary>
		/// Shares its tag with MeshChildMeshes: this property reads the first entry and stores a
		/// single entry, which replaces any child mesh array set there.
		/// </summary>
		public IDataObject Mesh
		{
			get
			{
				IDataObject result = null;
				if (HasAttribute(TagFactory.TagSceneMesh))
				{
					IDataObject[] meshes = GetObjectArray(TagFactory.TagSceneMesh);
					if (meshes.Length > 0)
						result = meshes[0];
				}
				return result;
			}
			set
			{
                if (value == null)
                {
                    RemoveTag(TagFactory.TagSceneMesh);
                    return;
                }
				SetObjectArray(TagFactory.TagSceneMesh, new IDataObject[] { value });
			}
		}

		/// <summary>
		/// Color.Empty marks a missing tag; otherwise the stored uint is read as an ARGB value.
		/// </summary>
		public Color MeshColor
		{
			get
			{
				Color result = System.Drawing.Color.Empty;
				if (HasAttribute(TagMeshColor))
				{
					result = System.Drawing.Color.FromArgb((int)GetUInt32(TagMeshColor));
				}
				return result;
			}
			set
			{
				SetUInt32(TagMeshColor, (uint)value.ToArgb());
			}
		}
		public string DrawStyle
		{
			get { return GetString(TagFactory.TagDrawStyle); }
			// The style is upper-cased with the invariant culture before storing, so the getter
			// returns upper case whatever case was set.
			set { SetString(TagFactory.TagDrawStyle, value.ToUpper(CultureInfo.InvariantCulture)); }
		}	

		/// <summary>
		/// Returns null when no id attribute is stored; mesh sections keep their id under a
		/// different tag, read by MeshSectionId.
		/// </summary>
		public string MeshId
		{
			get
			{
				string result = null;
				if (HasAttribute(TagFactory.TagIdUid))
				{
					result = GetString(TagFactory.TagIdUid);
				}
				return result;
			}
			set { SetString(TagFactory.TagIdUid, value); }
		}
		public bool IsMesh
		{
			get { return DataObject.IsKindOfType("Mesh"); }
		}
		/// <summary>
		/// Returns null when the wrapped object has no section sequence.
		/// </summary>
		public IDataObject[] MeshSections
		{
			get
			{
				IDataObject[] result = null;
				if( HasAttribute(TagFactory.TagSceneMeshMeshSections) )
				{
					result = GetObjectArray(TagFactory.TagSceneMeshMeshSections);
				}
				return result;
			}
			set
			{
				// The setter writes only when the wrapped object is a mesh and the value is not
				// null; otherwise the call does nothing.
				if (value != null && IsMesh)
					SetObjectArray(TagFactory.TagSceneMeshMeshSections, value);
			}
		}
		/// <summary>
		/// Reads the same tag as Mesh, but returns the whole array instead of its first entry.
		/// </summary>
		public IDataObject[] MeshChildMeshes
		{
			get
			{
				IDataObject[] result = null;
				if (HasAttribute(TagFactory.TagSceneMesh))
				{
					result = GetObjectArray(TagFactory.TagSceneMesh);
				}
				return result;
			}
			set
			{
				// Like MeshSections, writes only for a non-null value on a mesh object.
				if (value != null && IsMesh)
					SetObjectArray(TagFactory.TagSceneMesh, value);
			}
		}
		public bool IsMeshSection
		{
			get { return DataObject.IsKindOfType("MeshSection"); }
		}

		public string MeshSectionId
		{
			get
			{
				string result = null;
				if (HasAttribute(TagFactory.TagUid))
				{
					result = GetString(TagFactory.TagUid);
				}
				return result;
			}
			set { SetString(TagFactory.TagUid, value); }
		}
		public string MeshSectionVertexConnectivity
		{
			get { return GetString(TagFactory.TagSceneMeshMeshSectionVertexConnectivity); }
			set { SetString(TagFactory.TagSceneMeshMeshSectionVertexConnectivity, value); }
		}
		/// <summary>
		/// Plain integer reads with no OpOk check, so a failed read is returned as whatever
		/// GetInt32 yields.
		/// </summary>
		public int MeshSectionVertexSize
		{
			get { return GetInt32(TagFactory.TagSceneMeshMeshSectionVertexSize); }
			set { SetInt32(TagFactory.TagSceneMeshMeshSectionVertexSize, value); }
		}
		public int MeshSectionIndexSize
		{
			get { return GetInt32(TagFactory.TagSceneMeshMeshSectionIndexSize); }
			set { SetInt32(TagFactory.TagSceneMeshMeshSectionIndexSize, value); }
		}
		public string MeshSectionVertexFormat
		{
			get { return GetString(TagFactory.TagSceneMeshMeshSectionVertexFormat); }
			set { SetString(TagFactory.TagSceneMeshMeshSectionVertexFormat, value); }
		}
		/// <summary>
		/// Vertex bytes of a mesh section, stored and reference counted exactly as MaskData is,
		/// under their own tag.
		/// </summary>
		public IPrimitiveArray MeshSectionVertexData
		{
			get
			{
				IPrimitiveArray result = null;
				IBulkDataRandom attributeValue = GetAttributeValue(TagFactory.TagSceneMeshMeshSectionVertexData) as IBulkDataRandom;
				if (attributeValue != null)
				{
					long relOffset, relAvailable; // These size are relative to the start of the pixel data and have no use here.
					result = attributeValue.GetManagedMemoryBulk(out relOffset, out relAvailable);
				}
				return result;
			}
			set
			{
				IPrimitiveArray oldValue = MeshSectionVertexData;
				if (oldValue != null || value != null)
				{
					if (value == null || !value.Equals(oldValue))
					{
						if (oldValue != null)
						{
							oldValue.ReleaseArray();
						}

						if (value != null)
						{
							value.ObtainArray();
							BulkDataRandom bulkData = new BulkDataRandom();
							bulkData.Init(0, value.Size, value);
							SetAttributeValue(TagFactory.TagSceneMeshMeshSectionVertexData, VR.OB, DCTypes.UInt8, bulkData);
						}
						else
						{
							RemoveTag(TagFactory.TagSceneMeshMeshSectionVertexData);
						}
					}
				}
			}
		}
		/// <summary>
		/// Index bytes of a mesh section, with the same get and set protocol as the vertex data.
		/// </summary>
		public IPrimitiveArray MeshSectionIndexData
		{
			get
			{
				IPrimitiveArray result = null;
				IBulkDataRandom attributeValue = GetAttributeValue(TagFactory.TagSceneMeshMeshSectionIndexData) as IBulkDataRandom;
				if (attributeValue != null)
				{
					long relOffset, relAvailable; // These size are relative to the start of the pixel data and have no use here.
					result = attributeValue.GetManagedMemoryBulk(out relOffset, out relAvailable);
				}
				return result;
			}
			set
			{
				IPrimitiveArray oldValue = MeshSectionIndexData;
				if (oldValue != null || value != null)
				{
					if (value == null || !value.Equals(oldValue))
					{
						if (oldValue != null)
						{
							oldValue.ReleaseArray();
						}

						if (value != null)
						{
							value.ObtainArray();
							BulkDataRandom bulkData = new BulkDataRandom();
							bulkData.Init(0, value.Size, value);
							SetAttributeValue(TagFactory.TagSceneMeshMeshSectionIndexData, VR.OB, DCTypes.UInt8, bulkData);
						}
						else
						{
							RemoveTag(TagFactory.TagSceneMeshMeshSectionIndexData);
						}
					}
				}
			}
		}
		#endregion
		#region Cut
		/// <summary>
		/// Returns null when no cut sequence is stored; setting null removes it.
		/// </summary>
		public IDataObject[] Cuts
		{
			get
			{
				IDataObject[] result = null;
				if (HasAttribute(TagFactory.TagSceneCuts))
				{
					result = GetObjectArray(TagFactory.TagSceneCuts);
				}
				return result;
			}
			set
			{
				if (value == null)
				{
					RemoveTag(TagFactory.TagSceneCuts);
					return;
				}
				SetObjectArray(TagFactory.TagSceneCuts, value);
			}
		}
		/// <summary>
		/// A node counts as a cut if it has either a plane origin or a cut type, so IsCut is true
		/// whenever IsCutPlane or IsCutSet is true.
		/// </summary>
		public bool IsCut
		{
			get { return DataObject.HasAttribute(TagFactory.TagSceneCutPlaneOrigin) || DataObject.HasAttribute(TagFactory.TagSceneCutType); }
		}
		public bool IsCutSet
		{
			// A cut set is recognized only by its type attribute.
			get { return DataObject.HasAttribute(TagFactory.TagSceneCutType); }
		}
		public bool IsCutPlane
		{
			get { return DataObject.HasAttribute(TagFactory.TagSceneCutPlaneOrigin); }
		}
		public string CutSetType
		{
			get { return GetString(TagFactory.TagSceneCutType); }
			set { SetString(TagFactory.TagSceneCutType, value); }
		}
		public double[] CutPlaneOrigin
		{
			get { return GetDoubleArray(TagFactory.TagSceneCutPlaneOrigin); }
			set { SetDoubleArray(TagFactory.TagSceneCutPlaneOrigin, value); }
		}
		public double[] CutPlaneNormal
		{
			get { return GetDoubleArray(TagFactory.TagSceneCutPlaneNormal); }
			set { SetDoubleArray(TagFactory.TagSceneCutPlaneNormal, value); }
		}

		#endregion
		#region Illumination
		/// <summary>
		/// The illumination and material getters return NaN when the read fails.
		/// </summary>
		public double IlluminationAmbient
		{
			get
			{
				double result = GetDouble(TagFactory.TagSceneIlluminationAmbient);
				return OpOk ? result : double.NaN;
			}
			set { SetDouble(TagFactory.TagSceneIlluminationAmbient, value); }
		}
		public double IlluminationDiffuse
		{
			get
			{
				double result = GetDouble(TagFactory.TagSceneIlluminationDiffuse);
				return OpOk ? result : double.NaN;
			}
			set { SetDouble(TagFactory.TagSceneIlluminationDiffuse, value); }
		}
		public double IlluminationSpecular
		{
			get
			{
				double result = GetDouble(TagFactory.TagSceneIlluminationSpecular);
				return OpOk ? result : double.NaN;
			}
			set { SetDouble(TagFactory.TagSceneIlluminationSpecular, value); }
		}
		public double IlluminationSpecularPower
		{
			get
			{
				double result = GetDouble(TagFactory.TagSceneIlluminationSpecularPower);
				return OpOk ? result : double.NaN;
			}
			set { SetDouble(TagFactory.TagSceneIlluminationSpecularPower, value); }
		}
		public double MaterialOpacity
		{
			get
			{
				double result = GetDouble(TagFactory.TagSceneMaterialOpacity);
				return OpOk ? result : double.NaN;
			}
			set { SetDouble(TagFactory.TagSceneMaterialOpacity, value); }
		}
		#endregion
		#region Visual attributes
		/// <summary>
		/// Opacity and Threshold likewise return NaN when the read fails.
		/// </summary>
		public double Opacity
		{
			get
			{
				double result = GetDouble(TagFactory.TagOpacity);
				return OpOk ? result : double.NaN;
			}
			set { SetDouble(TagFactory.TagOpacity, value); }
		}
		public double Threshold
		{
			get
			{
				double result = GetDouble(TagFactory.TagThreshold);
				return OpOk ? result : double.NaN;
			}
			set { SetDouble(TagFactory.TagThreshold, value); }
		}
		/// <summary>
		/// Returns the all-ones value the code names invalidColor when the read fails, as
		/// LightColor does.
		/// </summary>
		public uint Color
		{
			get
			{
				uint result = GetUInt32(TagVisualColor);
				uint invalidColor = 0xFFFFFFFF;
				return OpOk ? result  : invalidColor;
			}
			set { SetUInt32(TagVisualColor, value); }
		}
		#endregion

		#region helper methods
		/// <summary>
		/// Width is the last record's level minus the first's. Example with 2 values per record:
		/// samples {10, a, 20, b, 50, c} give 3 records, levels 10 and 50, width 40; null samples
		/// give NaN.
		/// </summary>
		private static double GetMapWidth(double[] samples, int fieldSize)
		{
			double result = double.NaN;
			if (samples != null)
			{
				// Integer division ignores any incomplete record at the end of the array.
				int recordCount = samples.Length / fieldSize;
				double firstLevel = samples[0];
				double lastLevel = samples[(recordCount - 1) * fieldSize];
				result = lastLevel - firstLevel;
			}
			return result;
		}

		/// <summary>
		/// Scales every level about the current midpoint so the first-to-last spread becomes
		/// newWidth while the midpoint stays put. Example: levels 10, 20, 50 with midpoint 30 and
		/// old width 40, set to width 80, become -10, 10, 70.
		/// </summary>
		private static void SetMapWidth(double[] samples, double newWidth, int fieldSize)
		{
			if (samples != null)
			{
				int recordCount = samples.Length / fieldSize;
				double firstLevel = samples[0];
				double lastLevel = samples[(recordCount - 1) * fieldSize];
				double oldWidth = lastLevel - firstLevel;
				double oldLevel = (firstLevel + lastLevel) / 2.0;
    
				// Only the level value of each record changes; the other values in a record stay
				// as they were.
				for (int i = 0; i < recordCount; i++)
					samples[i * fieldSize] = oldLevel + newWidth * (samples[i * fieldSize] - oldLevel) / oldWidth;
			}
		}

		/// <summary>
		/// Level is the midpoint of the first and last record's level value; for levels 10, 20, 50
		/// it is 30.
		/// </summary>
		private static double GetMapLevel(double[] samples, int fieldSize)
		{
			double result = double.NaN;
			if (samples != null)
			{
				int recordCount = samples.Length / fieldSize;
				double firstLevel = samples[0];
				double lastLevel = samples[(recordCount - 1) * fieldSize];
				result = (firstLevel + lastLevel) / 2.0;
			}
			return result;
            
		}
		/// <summary>
		/// Shifts every level by the same amount so the midpoint becomes newLevel and the width is
		/// kept. Example: levels 10, 20, 50 with midpoint 30, set to 40, become 20, 30, 60.
		/// </summary>
		private static void SetMapLevel(double[] samples, double newLevel, int fieldSize)
		{
			if (samples != null)
			{
				int recordCount = samples.Length / fieldSize;
				double firstLevel = samples[0];
				double lastLevel = samples[(recordCount - 1) * fieldSize];
				double oldLevel = (firstLevel + lastLevel) / 2.0;

				for (int i = 0; i < recordCount; i++)
					samples[i * fieldSize] = samples[i * fieldSize] + newLevel - oldLevel;
			}
		}
		#endregion
	}
}
