using System;
using System.Collections.Generic;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.IPDC;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.Volume;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.DataSelection;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Forms;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.UserInterface.Model;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using System.Windows.Forms;
using static Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Interfaces.ProcessingService;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;



namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool
{
	/// <summary>
	/// Offers static util functions to make use of the viewer easier.
	/// </summary>
	public static class CellTools
	{


		/// <summary>
		/// Gets the picture that has been attached to the bottom pin of the specified cell
		/// </summary>
		/// <param name="viewer">Viewer control</param>
		/// <param name="cell">Cell index, zero-based</param>
		/// <returns>Picture object that has been attached. Null if none found.</returns>
		public static IDataObject GetBottomPicture(IViewerInteraction viewer, int cell)
		{
			// Index 0 is the bottom picture because GetPictures leaves the two-view case reordered
			// by blending, and otherwise keeps the wire order.
			IDataObject[] pictures = GetPictures(viewer, cell);
			if ((pictures != null) && (pictures.Length > 0))
				return pictures[0];
			return null;
		}

		/// <summary>
		/// Gets the pictures that have been attached to the specified cell
		/// </summary>
		/// <param name="viewer">Viewer control</param>
		/// <param name="cell">Cell index, zero-based</param>
		/// <returns>Picture objects that have been attached. Null if none found.</returns>
		public static IDataObject[] GetPictures(IViewerInteraction viewer, int cell)
		{
			// Each early return gives null rather than an empty array, so callers must test for
			// null before reading Length.
			if (viewer == null)
				return null;
			// A cell index that does not resolve to a Control counts as "no pictures", which also
			// covers indices outside the layout.
			Control cellControl = viewer.GetCell(cell) as Control;
			if (cellControl == null)
				return null;

			IPoint loc = viewer.CellToPoint(cell, null, null);
			if (loc == null)
				return null;

			// A null pin asks for every wire on the DEFAULT cluster, so one entry comes back per
			// attached data view.
			object[] dataViews = ((IAttachmentContainer)viewer).get_Wires("DEFAULT", null);
			if (dataViews == null || dataViews.Length == 0)
				return null;

			// Both arrays share the wire indexing, so index i in each belongs to the same data
			// view until the swap below.
			IDataObject[] pictures = new IDataObject[dataViews.Length];
			IDataObject[] presentationStates = new IDataObject[dataViews.Length];
			for (int dvIdx=0; dvIdx<dataViews.Length; dvIdx++)
			{
				object dv = dataViews[dvIdx];
				// A null wire leaves a null slot in place, so the array length always equals the
				// wire count.
				if (dv != null)
				{
					pictures[dvIdx] = GetPicture(dv, loc);
					presentationStates[dvIdx] = GetPresentationState(dv, loc);
				}
			}

			// sort pictures: alternate-foreground always first, alternate-background second 
			//process picture and presentation state
			if(presentationStates.Length == 2)
			{
				// Only the first presentation state's blending decides the order. If its first
				// blending entry is not underlying, the two pictures trade places.
				PIIMCodec codec	= new PIIMCodec(presentationStates[0]);
				Blending[] blending = codec.Blending;
                if (blending != null && blending.Length > 0 && !blending[0].Underlying)
				{
					IDataObject tempPict = pictures[0];
					pictures[0] = pictures[1];
					pictures[1] = tempPict;
				}
			}
			return pictures;
		}

		

		/// <summary>
		/// Gets the picture that has been attached to the specified pin of the specified cell.
		/// The returned picture is the original picture, optionally with images and overlays, but without design.
		/// If the cascaded graphic plugin strategy is in effect, the first display pipeline is used.
		/// </summary>
		/// <param name="viewer">Viewer control</param>
		/// <param name="cell">Cell index, zero-based</param>
		/// <param name="pin">Attachment pin name</param>
		/// <returns>Picture object that has been attached to the specified pin. Null if none found.</returns>
		public static IDataObject GetPicture(IViewerInteraction viewer, int cell, string pin)
		{
			// A null pin falls back to the bottom-pin lookup instead of asking for wires on a null
			// pin.
			if (pin == null)
				return GetBottomPicture(viewer, cell);

			if (viewer == null)
				return null;
			Control cellControl = viewer.GetCell(cell) as Control;
			if (cellControl == null)
				return null;

			IPoint loc = viewer.CellToPoint(cell, null, null);
			if (loc == null)
				return null;

			IDataObject picture = null;
			object[] dataViews = ((IAttachmentContainer)viewer).get_Wires("DEFAULT", pin);
			if (dataViews != null && dataViews.Length > 0)
			{
				// A named pin must carry at most one data view; any more ends the call with
				// NotSupportedException rather than picking one.
				if (dataViews.Length > 1)
					throw new NotSupportedException("only one dataview expected");
				picture = GetPicture(dataViews[0], loc);
			}
			return picture;
		}


		/// <summary>
		/// Gets the presentation state that has been attached to the bottom pin of the specified cell
		/// </summary>
		/// <param name="viewer">Viewer control</param>
		/// <param name="cell">Cell index, zero-based</param>
		/// <returns>Presentation state that has been attached. Null if none found.</returns>
		public static IDataObject GetBottomPresentationState(IViewerInteraction viewer, int cell)
		{
			// Index 0 is the bottom state after the blending-based reorder in
			// GetPresentationStates.
			IDataObject[] presentationStates = GetPresentationStates(viewer, cell);
			if ((presentationStates != null) && (presentationStates.Length > 0))
				return presentationStates[0];
			return null;
		}

		/// <summary>
		/// Gets the presentation states that have been attached to the specified cell
		/// </summary>
		/// <param name="viewer">Viewer control</param>
		/// <param name="cell">Cell index, zero-based</param>
		/// <returns>Presentation states that have been attached. Null if none found.</returns>
		public static IDataObject[] GetPresentationStates(IViewerInteraction viewer, int cell)
		{
			if (viewer == null)
				return null;
			Control cellControl = viewer.GetCell(cell) as Control;
			if (cellControl == null)
				return null;

			IPoint loc = viewer.CellToPoint(cell, null, null);
			if (loc == null)
				return null;

			object[] dataViews = ((IAttachmentContainer)viewer).get_Wires("DEFAULT", null);
			if (dataViews == null || dataViews.Length == 0)
				return null;

			IDataObject[] presentationStates = new IDataObject[dataViews.Length];
			for (int dvIdx=0; dvIdx<dataViews.Length; dvIdx++)
			{
				object dv = dataViews[dvIdx];
				// Null wires are handed on as well; GetPresentationState(object, IPoint) maps them
				// to null.
				presentationStates[dvIdx] = GetPresentationState(dv, loc);
			}

			// sort pictures: alternate-foreground always first, alternate-background second 
			if (presentationStates.Length == 2)
			{
				// This is the same blending test GetPictures uses, so picture i and presentation
				// state i stay paired for the same cell.
				PIIMCodec codec	= new PIIMCodec(presentationStates[0]);
				Blending[] blending = codec.Blending;
                if (blending != null && blending.Length > 0 && !blending[0].Underlying)
				{
					IDataObject tempPicState = presentationStates[0];
					presentationStates[0] = presentationStates[1];
					presentationStates[1] = tempPicState;
				}
			}

			return presentationStates;
		}

		/// <summary>
		/// Gets the presentation state that has been attached to the specified pin of the specified cell.
		/// If the cascaded graphic plugin strategy is in effect, the first display pipeline is used.
		/// </summary>
		/// <param name="viewer">Viewer control</param>
		/// <param name="cell">Cell index, zero-based</param>
		/// <param name="pin">Attachment pin name</param>
		/// <returns>Presentation state that has been attached to the specified pin. Null if none found.</returns>
		public static IDataObject GetPresentationState(IViewerInteraction viewer, int cell, string pin)
		{
			// A null pin delegates to the bottom-pin lookup.
			if (pin == null)
				return GetBottomPresentationState(viewer, cell);

			if (viewer == null)
				return null;
			Control cellControl = viewer.GetCell(cell) as Control;
			if (cellControl == null)
				return null;

			IPoint loc = viewer.CellToPoint(cell, null, null);
			if (loc == null)
				return null;

			IDataObject presentationState = null;
			object[] dataViews = ((IAttachmentContainer)viewer).get_Wires("DEFAULT", pin);
			if (dataViews != null && dataViews.Length > 0)
			{
				// More than one data view on the pin throws instead of choosing one.
				if (dataViews.Length > 1)
					throw new NotSupportedException("only one dataview expected");
				presentationState = GetPresentationState(dataViews[0], loc);
			}
			return presentationState;
		}


		/// <summary>
		/// Gets the pin name the bottom picture is attached to
		/// </summary>
		/// <param name="viewer">Viewer control</param>
		/// <param name="cell">Cell index, zero-based</param>
		/// <returns>Cell name that has been attached. Null if none found.</returns>
		public static string GetBottomPin(IViewerInteraction viewer, int cell)
		{
			// Unlike the other lookups, this method does not check viewer for null.
			IViewArea viewArea = viewer.GetCell(cell) as IViewArea;
			// take the bottom cluster (if available)
			if (viewArea != null)
			{
				// The first cluster of the view area is taken as the bottom pin.
				string[] clusters = viewArea.Clusters;
				if (clusters != null && clusters.Length > 0)
				{
					return clusters[0];
				}
			}
			return null;
		}


		/// <summary>
		/// Returns the Presentation State of the given object with respect to the given point. 
		/// </summary>
		/// <param name="dataView">Data view object</param>
		/// <param name="point">The point of interest</param>
		/// <returns>Presentation State</returns>
		public static IDataObject GetPresentationState(object dataView, IPoint point)
		{
			IDataObject presentationState = null;
			if (dataView != null)
			{
				// Anything that is not an IDataView is cast to IVolumeDataView, so any other type
				// makes the cast throw.
				if (dataView is IDataView)
				{
					presentationState = ((IDataView)dataView).PresentationState(point);
				}
				else
				{
					//IVolumeDataView
					presentationState = ((IVolumeDataView)dataView).PresentationState(point);
				}
			}
			return presentationState;
		}


		/// <summary>
		/// Returns the data object (DataView) used to visualize the given point. 
		/// </summary>
		/// <param name="dataView">Data view object</param>
		/// <param name="point">The point of interest</param>
		/// <returns>Frame data object</returns>
		public static IDataObject GetPicture(object dataView, IPoint point)
		{
			IDataObject frame = null;
			if (dataView != null)
			{
				if (dataView is IDataView)
				{
					frame = ((IDataView)dataView).ImageFrame(point);
				}
				else
				{
					//IVolumeDataView
					IVolume[] volumes = ((IVolumeDataView)dataView).Volumes(point);
					if (volumes != null && volumes.Length > 0)
					{
						IVolume dataViewVolume = volumes[0];
						// The frame is read only once loading has started (LoadProgress > 0);
						// before that the method returns null, not a partial image.
						if (((Zentevik.EvvaVex.Private.Interfaces.Viewing.Volume.IVolumePartialLoad)dataViewVolume).LoadProgress > 0)
							frame = dataViewVolume.OriginalImages[0];
					}
				}
			}
			return frame;
		}


		/// <summary>
		/// Returns the a collection of volumes for the given point. 
		/// Returns null if the dataview is not a volume dataview!!! 
		/// </summary>
		/// <param name="dataView">Data view object</param>
		/// <param name="point">The point of interest</param>
		/// <returns>Volume object</returns>
		public static IVolume[] GetVolumes(object dataView, IPoint point)
		{
			// A plain IDataView gives null here, not an empty array.
			if (dataView != null && (dataView is IVolumeDataView))
			{
				return ((IVolumeDataView)dataView).Volumes(point);
			}
			return null;
		}


		/// <summary>
		/// Returns the a collection of volumes in the given cell. 
		/// Returns null if the dataview is not a volume dataview!!! 
		/// </summary>
		/// <param name="viewer">Viewer control</param>
		/// <param name="cell">Cell index, zero-based</param>
		/// <returns>Volume object</returns>
		public static IVolume[] GetVolumes(IViewerInteraction viewer, int cell)
		{
			if (viewer == null)
				return null;
			Control cellControl = viewer.GetCell(cell) as Control;
			if (cellControl == null)
				return null;

			IPoint loc = viewer.CellToPoint(cell, null, null);
			if (loc == null)
				return null;

			// Volumes come from the single data view on the DEFAULT cluster; two or more throw
			// NotSupportedException.
			object[] dataViews = ((IAttachmentContainer)viewer).get_Wires("DEFAULT", null);
			if (dataViews != null && dataViews.Length > 0)
			{
				if (dataViews.Length > 1)
					throw new NotSupportedException("only one dataview expected");
				return GetVolumes(dataViews[0], loc);
			}
			return null;
		}


		/// <summary>
		/// Returns the viewer (the nearest parent control implementing IViewerInteraction).
		/// </summary>
		/// <param name="child">Control to start search from</param>
		/// <returns>The viewer</returns>
		public static IViewerInteraction GetViewer(Control child)
		{
			Control parent = child;
			// The walk starts at child itself, so a viewer passed in returns itself.
			while (parent != null && !(parent is IViewerInteraction))
			{
				parent = parent.Parent;
			}
			return parent as IViewerInteraction;
		}

		/// <summary>
		/// Calculates the cell number for the given control/window
		/// </summary>
		/// <param name="child">Control to get cell number from (e.g. AnnotationPin)</param>
		/// <returns>Zero-baesed cell number of control. -1 if not available.</returns>
		public static int GetCell(Control child)
		{
			int cell = -1;

			IViewerInteraction viewer = GetViewer(child);
			if (viewer != null)
			{
				// The viewer itself has no position inside a cell, so the selected cell stands in.
				if (Object.ReferenceEquals(viewer, child))
				{
					return viewer.SelectedCell;
				}

				// Viewer-generated plugin types cannot be located by position, so the selected
				// cell is used for them.
				if (AbstractGfxPlugin.IsViewerBased(child.GetType()))  //pins & issue markers
				{
					// this is another gfx plugin because the gfx plugin type are
					// generated by the viewer, the main viewer type (for 
					// revisions) is not set to the child of the viewer.
					return viewer.SelectedCell;
				}
				else
				{
					// The child's centre is used so a control that overlaps a cell border lands in
					// the cell holding most of it. Example: Location (10,20) with size 40x30 gives
					// (30,35).
					System.Drawing.Point location = child.Location + new System.Drawing.Size(child.Width / 2, child.Height / 2);
					Control ancestor = child.Parent;
					// Each ancestor's Location shifts the point into viewer coordinates. A parent
					// at (100,0) turns (30,35) into (130,35).
					while ((ancestor != viewer))
					{
						// If the chain ends before reaching the viewer, no coordinate frame is
						// shared, so -1 is returned.
						if (ancestor == null)
						{
							//viewer not found...
							return -1;
						}
						else
						{
							location = location + (System.Drawing.Size)ancestor.Location;
							ancestor = ancestor.Parent;
						}
					}
					cell = viewer.GetCellIndex(location);
				}
			}
			return cell;
		}


		/// <summary>
		/// Annotation pins must be rebuild after changing visibility of annotations (after switching between default and compare series)
		/// </summary>
		/// <param name="container">Root form</param>
		public static void ReBuildAllCells(Control container)
		{
			// Every RetainedControl anywhere under container is rebuilt, not only those in one
			// viewer.
			System.Collections.IList retainChildren = FormUtil.FindChildren(container, typeof(RetainedControl));
			if (retainChildren != null)
			{
				foreach (RetainedControl retainCell in retainChildren)
				{
					if (retainCell != null)
					{
						retainCell.ReBuild();
					}
				}
			}
		}


		/// <summary>
		/// Gets the pipeline for the given cell.
		/// </summary>
		/// <param name="viewer">Viewer - root control of MUI tree.</param>
		/// <param name="cell">Number of cell (0 based).</param>
		/// <returns>Pipeline.</returns>
		public static Pipeline GetPipeline<Pipeline>(IAttachmentContainer viewer, int cell) where Pipeline : class
		{
			// The pin name follows the "cell/<n>" form that GetCell(string) parses back.
			string pinName = CreateCellPinName(cell);

			// No foreign clusters in cell pin, just one selected cluster at a time:
			object[] pipelines = viewer.get_Wires("ProcessingPipeline", pinName);
			if (pipelines != null && pipelines.Length > 0)
			{
				// Here a surplus pipeline is only logged and the first is used, whereas the
				// data-view lookups throw.
				if (pipelines.Length > 1)
				{
					JLog.Info = "only one pipeline expected.";
				}

				// If the first wire is not of type Pipeline, the result is null even when wires
				// exist.
				return pipelines[0] as Pipeline;
			}
			return null;
		}


		/// <summary>
		/// Gets the pipeline id for the given cell.
		/// </summary>
		/// <param name="viewer">Viewer - root control of MUI tree.</param>
		/// <param name="cell">Number of cell (0 based).</param>
		/// <returns>Pipeline.</returns>
		public static Guid GetPipelineGuid(IAttachmentContainer viewer, int cell)
		{
			string pinName = CreateCellPinName(cell);

			// No foreign clusters in cell pin, just one selected cluster at a time:
			object[] pipelines = viewer.get_Wires("ProcessingPipeline", pinName);
			// Guid.Empty is returned when no pipeline is wired or the first wire is not an
			// IProcessingNode.
			Guid id = Guid.Empty;
			if (pipelines != null && pipelines.Length > 0)
			{
				if (pipelines.Length > 1)
				{
					JLog.Info = "only one pipeline expected.";
				}

				IProcessingNode node = pipelines[0] as IProcessingNode;
				if (node != null)
					id = node.PipelineId;
			}
			return id;
		}


		/// <summary>
		/// Retrieves cell from annotation.
		/// </summary>
		/// <param name="pin">Attachment pin name</param>
		/// <returns>Zero-based cell number of, -1 if not found or if annotation pin is not assigned to cell.</returns>
		public static int GetCell(string pin)
		{
			int cell = -1;

			if (string.IsNullOrEmpty(pin) == false)
			{
				string[] split = pin.Split(new char []{'/'});
				// Only names starting with the "cell" segment count. Example: "cell/3" and
				// "cell/3/x" both give 3.
				if (split.Length >= 2 && split[0] == "cell")
				{
					// A failed parse leaves -1, so "cell/abc" has no cell.
					if (!int.TryParse(split[1], out cell))
						cell = -1;
				}
			}

			return cell;
		}


		/// <summary>
		/// Creates a cell pin name for attachment container.
		/// </summary>
		/// <param name="cell">Zero based cell.</param>
		/// <returns>Cell pin name.</returns>
		public static string CreateCellPinName(int cell)
		{
			char splitBy = '/';

			// Example: cell 2 gives "cell/2", which GetCell(string) turns back into 2.
			return string.Join(splitBy.ToString(), new string[]{"cell", cell.ToString()});
		}
	}
}
