using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Render;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.IPDC;
using System;
using System.Drawing;
using System.Windows.Forms;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool
{
    public static class GeometryTools
    {
        /// <summary>
        /// Only the scale and orientation part of the cell transform is compared with the scene or
        /// image axes; the result should be close to identity. Returns null when there is no scene
        /// and no bottom picture.
        /// </summary>
        public static Matrix3D GetPatientToCellMatrix(IViewerInteraction viewer, int cell, string pin)
        {
            JLog.Info = "This method is deprecated. Use GetPatientToCell() instead!!!";
            Matrix3D cellMatrix = new Matrix3D(new Matrix2D(viewer.GetCell(cell).GetTransformationMatrix(pin)));
            // consider only scaling, ignore rotation
            cellMatrix[0, 3] = 0;
            cellMatrix[1, 3] = 0;
            cellMatrix[2, 3] = 0;

            Matrix3D iScene;
            Matrix3D scene = GetSceneMatrix(viewer, cell);
            if (scene != null)
            {
                // if perspective image -> consider Scene.0074.04xx
                iScene = scene.CreateInverse();
            }
            else
            {
                // if prj image -> consider image geometry information
                IDataObject bottomObject = Tool.CellTools.GetBottomPicture(viewer, cell);
                if (bottomObject == null)
                    return null;
                DICOMCodec codec = new DICOMCodec(bottomObject);
                ImagePlane refPlane = new ImagePlane(codec.Plane);
                // The origin is zeroed so WorldToPlane holds only the axis orientation and matches
                // the translation-free cell matrix.
                refPlane.Origin = Point3F.Empty;// do not consider the image position
                Matrix3D matrix = refPlane.WorldToPlane;
                // A plane without usable geometry gives no matrix, and then no result is returned.
                if (matrix == null) return null;
                iScene = matrix.CreateInverse();
            }
            // For orthonormal axes the inverse equals the transpose, so this should be about the
            // cell scaling alone; a deviation above 0.01 is only logged.
            Matrix3D patientToCell = cellMatrix * iScene.CreateTransposed();
            if (!patientToCell.IsUnity(0.01f)) // this really shouldn't happen!
                JLog.Info = "Not Unity:" + patientToCell;
            return patientToCell;
        }

        /// <summary>
        /// Builds a rotation from the scene frame axes, taking the third row as the cross product
        /// of the first two. Returns null when the bottom presentation state lacks the scene
        /// attribute.
        /// </summary>
        private static Matrix3D GetSceneMatrix(IViewerInteraction viewer, int cell)
        {
            IDataObject state = Tool.CellTools.GetBottomPresentationState(viewer, cell);
            if (state != null && state.HasAttribute(ImageBrokerPublicTags.SceneSequence))
            {
                SceneCodec stateCodec = new SceneCodec(state);
                SceneCodec sceneCodec = new SceneCodec(stateCodec.Scene);
                SceneCodec sceneViewCodec = new SceneCodec(sceneCodec.ViewGeometry);
                Point3F origin = sceneViewCodec.FrameOrigin;
                Point3F[] axes = sceneViewCodec.FrameAxes;
                // Assumes FrameAxes holds at least two entries; the normal follows the right-hand
                // rule from axis 0 to axis 1.
                Point3F thirdAxis = Point3F.CrossProduct(axes[0], axes[1]);
                return new Matrix3D(axes[0].X, axes[0].Y, axes[0].Z, 0,//xx, xy, xz, 0
                            axes[1].X, axes[1].Y, axes[1].Z, 0,//yx, yy, yz, 0
                            thirdAxis.X, thirdAxis.Y, thirdAxis.Z, 0);//zx, zy, zz, 0
            }
            return null;

        }

        /// <summary>
        /// Returns the geometric transformation from patient coordinate system to cell coordinate system.
        /// </summary>
        /// <param name="viewer">Viewer the cell is in</param>
        /// <param name="cell">Number of the cell</param>
        /// <param name="pin">Pin within the cluster.</param>
        /// <returns>Transformation matrix (3D).</returns>
        public static Matrix3D GetPatientToCell(IViewerInteraction viewer, int cell, string pin)
        {
            // A missing cell gives null. A cell that is not a Control fails when its Size is read.
            ICell iCell = viewer.GetCell(cell);
            if (iCell == null)
                return null;

            // Combines the input plane, the cell's 2D cluster-to-view matrix and the cell's pixel
            // size.
            return RenderMath.GetWorldToViewPixels(GetInputPlane(viewer, cell, pin),
                new Matrix2D(viewer.GetCell(cell).GetTransformationMatrix(pin)), (iCell as Control).Size);
        }

        /// <summary>
        /// Returns the geometric transformation from patient coordinate system to viewarea coordinate system.
        /// </summary>
        /// <param name="viewArea">ViewArea</param>
        /// <param name="pin">Pin within the cluster.</param>
        /// <returns>Transformation matrix (3D).</returns>
        public static Matrix3D GetPatientToViewArea(IViewArea viewArea, string pin)
        {
            if (viewArea == null)
                return null;

            // The view area has to be a Control for its Size to be read.
            return RenderMath.GetWorldToViewPixels(GetInputPlane(viewArea, pin),
                viewArea.GetMatrix(pin), (viewArea as Control).Size);
        }

        /// <summary>
        /// Returns the input grid of the parent cluster.
        /// </summary>
        /// <param name="viewer">Viewer the cell is in</param>
        /// <param name="cell">Number of the cell</param>
        /// <param name="pin">Pin within the cluster.</param>
        /// <returns>Input grid of parent cluster.</returns>
        public static IGrid GetInputGrid(IViewerInteraction viewer, int cell, string pin)
        {
            IDataObject presentationState = CellTools.GetPresentationState(viewer, cell, pin);
            SceneCodec stateCodec = new SceneCodec(presentationState);

            // A scene result grid on the presentation state takes precedence over the picture's
            // own grid.
            IGrid grid = stateCodec.SceneResultGrid;
            if (grid != null)
                return grid;

            IDataObject imageObject = CellTools.GetPicture(viewer, cell, pin);
            if (imageObject != null)
                return new Display.Basic.Grid(DICOMImageModel.Create(imageObject));

            return null;
        }

        /// <summary>
        /// Returns the output pixel grid of the view.
        /// </summary>
        /// <param name="viewer">Viewer the cell is in</param>
        /// <param name="cell">Number of the cell</param>
        /// <returns>Output pixel grid of the view.</returns>
        public static IGrid GetOutputGrid(IViewerInteraction viewer, int cell)
        {
            return RenderMath.GetOutputGrid(viewer.GetCell(cell) as Control);
        }


        /// <summary>
        /// Executes the intropolation flush of the display.
        /// </summary>
        /// <param name="viewer">Viewer for which the intropolation flush shall be execuated.</param>
        /// <param name="flushCells">Whether the cells shall flush too.</param>
        public static void Flush(IViewerInteraction viewer, bool flushCells)
        {
            // A null viewer is ignored.
            if (viewer != null)
            {
                // flush interpolation
                ((Zentevik.EvvaVex.Private.Interfaces.Viewing.IViewerInteractionExt)viewer).Flush();
                // flush cells
                if (flushCells)
                {
                    Size layout = new ViewerControlCodec(((IInitialize)viewer).ControlModel).Layout;
                    // The cell count is layout width times height; for example a 2x3 layout
                    // flushes cells 0 to 5. Cells that do not exist are skipped by FlushCell.
                    int numCells = layout.Width * layout.Height;
                    for (int i = 0; i < numCells; i++)
                        FlushCell(viewer, i);
                }
            }
        }

        /// <summary>
        /// Executes the flush the cell.
        /// </summary>
        /// <param name="viewer">Viewer.</param>
        /// <param name="cell">Number of the cell.</param>
        public static void FlushCell(IViewerInteraction viewer, int cell)
        {
            if (viewer != null)
            {
                ICell icell = viewer.GetCell(cell);
                if (icell != null)
                {
                    ((Zentevik.EvvaVex.Private.Interfaces.Viewing.ICellExt)icell).Flush();
                }
            }
        }

        /// <summary>
        /// Returns the upper left and lower right pixel of the visible area of the image of a cluster.
        /// </summary>
        /// <param name="viewer">Viewer the cell is in</param>
        /// <param name="cell">Number of the cell</param>
        /// <param name="pin">Pin within the cluster.</param>
        /// <returns>Point pair with upper left and lower right pixel.</returns>
        public static RectangleF GetVisibleImageRect(IViewerInteraction viewer, int cell, string pin)
        {
            // Empty is returned both for a null viewer and for a cell that is not a Control.
            RectangleF imageRect = RectangleF.Empty;
            if (viewer == null)
                return imageRect;
            ICell vcell = viewer.GetCell(cell);
            Control control = vcell as Control;
            if (control == null)
                return imageRect;

            Matrix2D clusterToView = new Matrix2D(vcell.GetTransformationMatrix(pin));
            return RenderMath.GetVisibleImageRect(clusterToView, control);
        }


        /// <summary>
        /// Determines the size in mm of a given image. This routine will return an empty SizeF if the size is undefined.
        /// It does also not make any defaultings if the depth value of the matrix is invalid.
        /// </summary>
        /// <param name="viewArea">View area of the cluster.</param>
        /// <param name="pin">Pin within the cluster.</param>
        /// <returns>Size in mm or SizeF.Empty</returns>
        public static SizeF GetCellSizeInImageMM(IViewArea viewArea, string pin)
        {
            if (viewArea != null)
            {
                // A projection plane gives the size directly; the pixel-spacing calculation is
                // only the fallback.
                IImagePlane projectionPlane = viewArea.GetProjectionPlane(pin);
                if (projectionPlane != null)
                {
                    ImagePlane plane = new ImagePlane(projectionPlane);
                    return plane.SizeInMM;
                }

                IImagePlane inputPlane = GetInputPlane(viewArea, pin);
                if (inputPlane != null)
                {
                    float cellWidth = inputPlane.CellWidth;
                    float cellHeight = inputPlane.CellHeight;

                    // Both spacings must be real numbers and greater than zero, otherwise the
                    // result is Empty.
                    if (!float.IsNaN(cellWidth) && !float.IsNaN(cellHeight) && Compare.Floats(cellWidth, 0f) > 0 && Compare.Floats(cellHeight, 0f) > 0)
                    {
						// calculate image size in viewport
						Matrix2D m = viewArea.GetMatrix(pin).CreateInverse();
						//  upper left corner
						PointF ptUpperLeft = PointF.Empty * m;
						//  upper right corner
						PointF ptUpperRight = (new PointF(((Control)viewArea).Width, 0)) * m;

						// The view's top edge is mapped back into image pixels and scaled by
						// spacing per axis. For example, a delta of (200, 0) pixels at 0.5 mm
						// gives a width of 100 mm.
						PointF upperRightDelta = Util2D.Subtract(ptUpperRight, ptUpperLeft);
						double dx = (upperRightDelta.X * cellWidth);
						double dy = (upperRightDelta.Y * cellHeight);
						double width = Math.Sqrt(dx * dx + dy * dy);
						//  lower left corner
						PointF ptLowerLeft = (new PointF(0, ((Control)viewArea).Height)) * m;

						// The left edge, from (0,0) to (0,Height), gives the height in the same
						// way; rotated views are covered because the full vector length is used.
						PointF lowerLeftDelta = Util2D.Subtract(ptLowerLeft, ptUpperLeft);
						dx = lowerLeftDelta.X * cellWidth;
						dy = lowerLeftDelta.Y * cellHeight;

						double height = Math.Sqrt(dx * dx + dy * dy);

						return new SizeF((float)width, (float)height);
					}
				}
			}
            return SizeF.Empty;
        }

        /// <summary>
        /// Determines the size in mm of a given image. This routine will return an empty SizeF if the size is undefined.
        /// It does also not make any defaultings if the depth value of the matrix is invalid.
        /// </summary>
        /// <param name="viewer">Viewer the cell is in</param>
        /// <param name="cell">Number of the cell</param>
        /// <returns>Size in mm or SizeF.Empty</returns>
        public static SizeF GetCellSizeInImageMM(IViewerInteraction viewer, int cell)
        {
            // Same as the view-area overload, but uses the bottom pin and reads the input plane
            // through the viewer's data objects.
            string pin = CellTools.GetBottomPin(viewer, cell);
            IViewArea viewArea = viewer.GetCell(cell) as IViewArea;
            if (viewArea != null)
            {
                IImagePlane projectionPlane = viewArea.GetProjectionPlane(pin);
                if (projectionPlane != null)
                {
                    ImagePlane plane = new ImagePlane(projectionPlane);
                    return plane.SizeInMM;
                }

                // The input plane comes from the cell's stored presentation state and picture, not
                // from the view area's models.
                IImagePlane inputPlane = GetInputPlane(viewer, cell, pin);
                if (inputPlane != null)
                {
                    float cellWidth = inputPlane.CellWidth;
                    float cellHeight = inputPlane.CellHeight;

                    if (!float.IsNaN(cellWidth) && !float.IsNaN(cellHeight) && Compare.Floats(cellWidth, 0f) > 0 && Compare.Floats(cellHeight, 0f) > 0)
                    {
                        // calculate image size in viewport
                        Matrix2D m = viewArea.GetMatrix(pin).CreateInverse();
                        //  upper left corner
                        PointF ptUpperLeft = PointF.Empty * m;
                        //  upper right corner
                        PointF ptUpperRight = (new PointF(((Control)viewArea).Width, 0)) * m;

                        PointF upperRightDelta = Util2D.Subtract(ptUpperRight, ptUpperLeft);
                        double dx = (upperRightDelta.X * cellWidth);
                        double dy = (upperRightDelta.Y * cellHeight);
                        double width = Math.Sqrt(dx * dx + dy * dy);
                        //  lower left corner
                        PointF ptLowerLeft = (new PointF(0, ((Control)viewArea).Height)) * m;

                        PointF lowerLeftDelta = Util2D.Subtract(ptLowerLeft, ptUpperLeft);
                        dx = lowerLeftDelta.X * cellWidth;
                        dy = lowerLeftDelta.Y * cellHeight;

                        double height = Math.Sqrt(dx * dx + dy * dy);

                        return new SizeF((float)width, (float)height);
                    }
                }
            }
            return SizeF.Empty;
        }

        /// <summary>
        /// Returns the projection plane of the parent cluster.
        /// Returns null if the parent cluster has no transformation matrix
        /// or if it has no projection plane.
        /// </summary>
        /// <param name="viewer">Viewer the cell is in</param>
        /// <param name="cell">Number of the cell</param>
        /// <param name="pin">Pin within the cluster.</param>
        /// <returns>Projection plane of parent state.</returns>
        private static IImagePlane GetInputPlane(IViewerInteraction viewer, int cell, string pin)
        {
            IDataObject stateObj = CellTools.GetPresentationState(viewer, cell, pin);
            IDataObject imgObj = CellTools.GetPicture(viewer, cell, pin);

            // Both models are built from the data objects for this pin; RenderMath decides what a
            // null state or image gives.
            IPresentationModel stateModel = DICOMPresentationModel.Create(stateObj, imgObj);
            IImageModel imageModel = DICOMImageModel.Create(imgObj);
            return RenderMath.GetInputPlane(stateModel, imageModel);
        }

        /// <summary>
        /// Returns the projection plane of the parent cluster.
        /// Returns null if the parent cluster has no transformation matrix
        /// or if it has no projection plane.
        /// </summary>
        /// <param name="viewArea">View area of the cluster.</param>
        /// <param name="cluster">Pin within the cluster.</param>
        /// <returns>Projection plane of parent state.</returns>
        private static IImagePlane GetInputPlane(IViewArea viewArea, string cluster)
        {
            if (viewArea == null)
                return null;

            IPresentationModel inputStateModel = viewArea.GetPresentationModel(cluster);
            IImageModel inputImageModelList = viewArea.GetImageModel(cluster);
            IImageModel inputImageModel = null;
            // For an image list only the first image defines the plane; an empty list gives null.
            if (inputImageModelList is IImageListModel)
            {
                if (((IImageListModel)inputImageModelList).Count > 0)
                    inputImageModel = ((IImageListModel)inputImageModelList)[0];
            }
            else
                inputImageModel = inputImageModelList;

            if (inputImageModel == null)
                return null;

            return RenderMath.GetInputPlane(inputStateModel, inputImageModel);
        }
    }
}
