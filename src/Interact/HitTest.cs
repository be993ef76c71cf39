using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Forms;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using static Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool;
using Anchor = Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM.Anchor;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.Utilities;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Interact
{
   /// <summary>
   /// This class computes a hit shape for a given GSPS data object used for point and click interactors.
   /// </summary>
   public class HitTest : IDisposable
   {
      //--CONSTRUCTOR------------------------------------------------------------------
      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="aScope">object</param>
      /// <param name="aTarget">target UI</param>
      public HitTest(IDataObject aScope, Control aTarget)
      {
         scope = aScope;
         target = aTarget;
      }

      /// <summary>
      /// Gets the hit path accumulated by the last probe.
      /// </summary>
      public GraphicsPath HitPath => totalHitPath;

      //--IDISPOSABLE------------------------------------------------------------------
      #region IDisposable Members

      /// <summary>
      /// Disposes of the resources (other than memory) used by the <see cref="HitTest" />.
      /// </summary>
      public void Dispose()
      {
         scope = null;
         totalHitPath = null;
         target = null;
      }

      #endregion

      /// <summary>
      /// Probes for a visible object within the tolerance of the given coordinate.
      /// </summary>
      /// <param name="searchTypes">a list of object types to treat as primitive for the probe event.
      /// Valid aspect types are: 'Graphic' for graphical annotations and 'Text' for text; priority
      /// is determined by the order within the index.</param>
      /// <param name="screenCoord">the view coordinates, generally obtained from a MouseEvent.</param>
      /// <param name="probePolicy">
      /// <code>AddUnprioritized</code> appends objects primitives to the end of the given list or
      /// <code>ObscureUnprioritized</code> ignore (filter out) all objects not in searchTypes.</param>
      /// <param name="screenTolerance">is in view units for 2D and pixels for 3D.  This determines
      /// the size of the outside path outline when probing for shapes or the size of the object when
      /// probing for points.</param>
      /// <param name="imageToScreen">is in view coordinates. e.g. Some 2D transform matrix
      /// depending on which transformation actually operates on the image like zoom size</param>
      /// <param name="projectionPlane">is used to transform the image plane to that of 3D points.
      /// A value of null ignores 3D points.</param>
      /// <returns>an array of prioritized parent spatial objects.  The index implies
      /// priority (descending).  Note: No object will share the same parent.</returns>
      public IDataObject[] Probe(string[] searchTypes, PointF screenCoord,
         HitTestProbePolicy probePolicy, float screenTolerance, Matrix2D imageToScreen, IImagePlane projectionPlane)
      {
         // Without an image transform no screen position can be computed, so the probe returns
         // null rather than an empty array; callers must treat null as "no hits".
         if (imageToScreen == null)
         {
            return null;
         }

         // Any policy other than AddUnprioritized or ObscureUnprioritized restricts filled shapes
         // to hits on their outline, widened by the tolerance.
         bool outlineOnly = (probePolicy != HitTestProbePolicy.AddUnprioritized) &&
                            (probePolicy != HitTestProbePolicy.ObscureUnprioritized);

         Matrix3D worldToScreen = null;

         // A null projection plane leaves worldToScreen null, which makes every 3D graphic and 3D
         // text anchor be skipped below.
         if (projectionPlane != null)
         {
            worldToScreen = new ImagePlane(projectionPlane).WorldToPlanePixels;
         }

         IDataObject[] graphic = null;
         IDataObject[] text = null;
         IDataObject[] shutter = null;

         // The hit path is rebuilt on every probe, so HitPath only ever shows the shapes tested by
         // the most recent call.
         totalHitPath = new GraphicsPath();

         // The per-type results stay null if the scope has no attributes, so such a scope yields
         // no hits at all.
         if (searchTypes != null && scope.NumberOfAttributes > 0)
         {
            // Each recognised type overwrites its own result, so listing a type twice repeats the
            // probe without adding duplicates; unknown types are only logged.
            foreach (string searchType in searchTypes)
            {
               if (Compare.EqualsIgnoreCase(searchType, "Graphic"))
               {
                  graphic = ProbeGraphics(screenCoord, screenTolerance, imageToScreen, worldToScreen, outlineOnly);
               }
               else if (Compare.EqualsIgnoreCase(searchType, "Text"))
               {
                  text = ProbeText(screenCoord, screenTolerance, imageToScreen, worldToScreen);
               }
               else if (Compare.EqualsIgnoreCase(searchType, "DisplayShutter"))
               {
                  shutter = ProbeShutters(screenCoord, screenTolerance, imageToScreen, outlineOnly);
               }
               else
               {
                  JLog.Info = "No HitTest implemented for: " + searchType;
               }
            }
         }

         // Results are concatenated in the fixed order graphics, text, shutters, whatever order
         // searchTypes lists them in.
         IDataObject[] all = graphic;

         if (text != null)
         {
            if (all == null)
            {
               all = text;
            }
            else
            {
               all = (IDataObject[])ArrayFactory.Concatenate(all, text);
            }
         }

         if (shutter != null)
         {
            if (all == null)
            {
               all = shutter;
            }
            else
            {
               all = (IDataObject[])ArrayFactory.Concatenate(all, shutter);
            }
         }

         return all;
      }


      /// <summary>
      /// Probe for graphic aspects
      /// </summary>
      /// <param name="screenCoord">view coord</param>
      /// <param name="screenTolerance">tolerance</param>
      /// <param name="imageToScreen">image transform</param>
      /// <param name="worldToScreen">world transform</param>
      /// <param name="outlineOnly">outline flag</param>
      /// <returns>a list of input data objects that are visible graphics</returns>
      private IDataObject[] ProbeGraphics(PointF screenCoord, float screenTolerance, Matrix2D imageToScreen,
         Matrix3D worldToScreen, bool outlineOnly)
      {
         IDataObject[] aspects = DAITools.GetAspects(scope, "Graphic");
         List<IDataObject> hits = new List<IDataObject>();

         if (aspects != null)
         {
            foreach (IDataObject aspect in aspects)
            {
               PIIMCodec codec = new PIIMCodec(aspect);
               GfxObject gfxObj = codec.GfxObject;

               if (gfxObj != null)
               {
                  int dim = gfxObj.Dimensions;

                  // Two-dimensional graphics not marked image relative are skipped and never reach
                  // the hit path.
                  if (dim == 2 && !gfxObj.ImageRelative)
                  {
                     continue;
                  }

                  float[] coords = gfxObj.Coordinates;
                  PointF[] points;


                  if (coords != null)
                  {
                     string graphicType = gfxObj.Type;

                     // Get the points for the graphic - DICOM points
                     if (dim == 3)
                     {
                        if (worldToScreen == null)
                        {
                           continue;
                        }

                        // Coordinates are read as x, y, z triples; a trailing partial triple is
                        // dropped by the integer division.
                        points = new PointF[coords.Length / 3];

                        for (int i = 0; i < points.Length; i++)
                        {
                           Point3F srcPt = new Point3F(coords[i * 3], coords[i * 3 + 1], coords[i * 3 + 2]);
                           Point3F vp = srcPt * worldToScreen;
                           points[i] = new PointF(vp.X, vp.Y);
                        }
                     }
                     else
                     {
                        // 2D coordinates go through the DICOM conversion before the view
                        // transform, so both paths end up in the same screen space as screenCoord.
                        points = DICOMCoordConverter.FromDICOM(coords);

                        for (int i = 0; i < points.Length; i++)
                        {
                           points[i] = points[i] * imageToScreen;
                        }
                     }

                     using GraphicsPath hitTestPath = new GraphicsPath();

                     // Open shapes such as lines and curves default to outline testing, because
                     // they enclose no area that IsVisible could hit.
                     bool testOutline = true;

                     // Switch on type - not all are implemented
                     if (Compare.EqualsIgnoreCase(graphicType, "ELLIPSE"))
                     {
                        // The ellipse and circle samplers take the first four or two converted
                        // points and return 27 samples, forming a closed polygon approximation.
                        points = GraphicSampler.SampleEllipse(points[0], points[1], points[2], points[3], 27);
                        hitTestPath.AddLines(points);
                        hitTestPath.CloseAllFigures();
                        testOutline = outlineOnly;
                     }
                     else if (Compare.EqualsIgnoreCase(graphicType, "CIRCLE"))
                     {
                        points = GraphicSampler.SampleCircle(points[0], points[1], 27);
                        hitTestPath.AddLines(points);
                        hitTestPath.CloseAllFigures();
                        testOutline = outlineOnly;
                     }
                     else if (Compare.EqualsIgnoreCase(graphicType, "POINT"))
                     {
                        RectangleF rect = new RectangleF(
                           points[0].X - screenTolerance / 2,
                           points[0].Y - screenTolerance / 2,
                           screenTolerance, screenTolerance);
                        hitTestPath.AddRectangle(rect);
                        // A point has no outline of its own, so the tolerance square around it is
                        // tested as a filled area.
                        testOutline = false; // Ignore tolerance and use as point
                     }
                     else if (Compare.EqualsIgnoreCase(graphicType, "POLYGON") ||
                              Compare.EqualsIgnoreCase(graphicType, "IMAGE_RECTANGLE"))
                     {
                        if (Compare.EqualsIgnoreCase(gfxObj.InterpolationMethod, "SMOOTH"))
                        {
                           hitTestPath.AddClosedCurve(points);
                        }
                        else
                        {
                           hitTestPath.AddLines(points);
                           hitTestPath.CloseAllFigures();
                        }

                        testOutline = outlineOnly;
                     }
                     else if (points.Length > 2 && (Compare.EqualsIgnoreCase(gfxObj.InterpolationMethod, "SMOOTH") ||
                                                    Compare.EqualsIgnoreCase(graphicType, "INTERPOLATED")))
                     {
                        // Arc or other line
                        bool closed = Compare.Equals(points[0], points[points.Length - 1], 0.5f);

                        if (closed)
                        {
                           points = (PointF[])ArrayFactory.Resize(points, points.Length - 1);
                           hitTestPath.AddClosedCurve(points);
                           testOutline = outlineOnly;
                        }
                        else
                        {
                           hitTestPath.AddCurve(points);
                        }
                     }
                     else
                     {
                        // Line or other polyline
                        hitTestPath.AddLines(points);
                     }


                     // The pen width equals the tolerance, so an outline hit means the click lies
                     // within about half the tolerance of the line; square caps extend that margin
                     // past open ends.
                     using Pen hitTestPen = DrawUtil.CreatePen(Color.Empty, screenTolerance);
                     hitTestPen.StartCap = LineCap.Square;
                     hitTestPen.EndCap = LineCap.Square;

                     if (testOutline)
                     {
                        if (hitTestPath.IsOutlineVisible(screenCoord, hitTestPen))
                        {
                           hits.Add(aspect);
                        }
                     }
                     else
                     {
                        if (hitTestPath.IsVisible(screenCoord))
                        {
                           hits.Add(aspect);
                        }
                     }

                     // Only actually care about the path if there is a path
                     if (hitTestPath.PointCount > 0)
                     {
                        totalHitPath.AddPath(hitTestPath, false);
                     }


                  }
               }
            }
         }

         // Null rather than an empty array lets Probe skip empty groups when concatenating.
         if (hits.Count == 0)
         {
            return null;
         }

         return hits.ToArray();
      }


      /// <summary>
      /// Probe for shutter interaction
      /// </summary>
      /// <param name="screenCoord">view coord</param>
      /// <param name="screenTolerance">tolerance</param>
      /// <param name="imageToScreen">image transform</param>
      /// <param name="outlineOnly">outline flag</param>
      /// <returns>aspect list</returns>
      private IDataObject[] ProbeShutters(PointF screenCoord, float screenTolerance, Matrix2D imageToScreen, bool outlineOnly)
      {
         IDataObject[] aspects = DAITools.GetAspects(scope, "DisplayShutter");
         List<IDataObject> hits = new List<IDataObject>();

         if (aspects != null)
         {
            foreach (IDataObject aspect in aspects)
            {
               PIIMCodec codec = new PIIMCodec(aspect);
               Shutter shutter = codec.Shutter;
               // Each shutter may have several shapes; only RECTANGULAR builds a path, so other
               // shapes produce an empty path that can never be hit.
               string[] shutterTypes = shutter.Shapes;

               foreach (string shutterType in shutterTypes)
               {
                  float[] coords = shutter.GetCoordinates(shutterType);

                  if (coords != null)
                  {
                     PointF[] points = DICOMCoordConverter.FromDICOM(coords);

                     for (int i = 0; i < points.Length; i++)
                     {
                        points[i] = points[i] * imageToScreen;
                     }

                     using GraphicsPath hitTestPath = new GraphicsPath();

                     // Switch on type - not all are implemented
                     if (Compare.EqualsIgnoreCase(shutterType, "RECTANGULAR"))
                     {
                        hitTestPath.AddLines(points);
                        hitTestPath.CloseAllFigures();
                     }

                     using Pen hitTestPen = DrawUtil.CreatePen(Color.Empty, screenTolerance);
                     hitTestPen.StartCap = LineCap.Square;
                     hitTestPen.EndCap = LineCap.Square;

                     if (outlineOnly)
                     {
                        if (hitTestPath.IsOutlineVisible(screenCoord, hitTestPen))
                        {
                           hits.Add(aspect);
                        }
                     }
                     else
                     {
                        if (hitTestPath.IsVisible(screenCoord))
                        {
                           hits.Add(aspect);
                           // In fill mode the first matching shape is enough for this shutter,
                           // which stops further shapes being added to the list or the hit path.
                           break;
                        }
                     }

                     // Only actually care about the path if there is a path
                     if (hitTestPath.PointCount > 0)
                     {
                        totalHitPath.AddPath(hitTestPath, false);
                     }
                  }
               }
            }
         }

         if (hits.Count == 0)
         {
            return null;
         }

         return hits.ToArray();
      }

      /// <summary>
      /// This method  will probe the 'text' aspects for hits.
      /// </summary>
      /// <param name="screenCoord">is in view units</param>
      /// <param name="screenTolerance">is in view units for 2D and pixels for 3D.  This determines
      ///    the size of the object for hit testing.</param>
      /// <param name="imageToScreen">is in view coordinates</param>
      /// <param name="worldToScreen">is in 3D coordinates</param>
      /// <returns>a list of input data objects that are visible text</returns>
      private IDataObject[] ProbeText(PointF screenCoord, float screenTolerance, Matrix2D imageToScreen, Matrix3D worldToScreen)
      {
         IDataObject[] aspects = DAITools.GetAspects(scope, "Text");
         List<IDataObject> hits = new List<IDataObject>();

         if (aspects != null)
         {
            foreach (IDataObject aspect in aspects)
            {
               PIIMCodec codec = new PIIMCodec(aspect);
               GfxText txt = codec.GfxText;

               if (txt != null)
               {
                  bool hit;

                  if (txt.TextBox == null)
                  {
                     // Text without a box is hit through its measured string rectangle; with a
                     // box, the anchor is tried first and the box only if the anchor misses.
                     hit = ProbeString(txt.TextAnchor, txt.Font, txt.Text,
                        screenCoord, screenTolerance, imageToScreen, worldToScreen);
                  }
                  else
                  {
                     hit = ProbeTextAnchor(txt.TextAnchor, screenCoord, screenTolerance, imageToScreen);

                     if (!hit)
                     {
                        hit = ProbeTextBox(txt.TextBox, screenCoord, imageToScreen);
                     }
                  }

                  if (hit)
                  {
                     hits.Add(aspect);
                  }
               }
            }
         }

         if (hits.Count == 0)
         {
            return null;
         }

         return hits.ToArray();
      }


      /// <summary>
      /// Probes for text strings ('GraphicText').
      /// </summary>
      /// <param name="anchor">is rooted by the subject of the annotation</param>
      /// <param name="font">font name for the text</param>
      /// <param name="text">text to display</param>
      /// <param name="screenCoord">is in view units</param>
      /// <param name="screenTolerance">is in view units for 2D and pixels for 3D.
      /// This determines the size of the object for hit testing.</param>
      /// <param name="imageToScreen">is in view coordinates</param>
      /// <param name="worldToScreen">is in 3D coordinates; may be null for 2D points</param>
      /// <returns>true or false indicating whether a string is probed or not</returns>
      private bool ProbeString(Anchor anchor, Font font, string text, PointF screenCoord,
         float screenTolerance, Matrix2D imageToScreen, Matrix3D worldToScreen)
      {
         if (anchor == null || font == null)
         {
            return false;
         }

         PointF point;

         if (anchor.Dimensions == 3)
         {
            if (worldToScreen == null)
            {
               return false;
            }

            Point3F src = new Point3F(anchor.Point[0], anchor.Point[1], anchor.Point[2]);
            Point3F vp = src * worldToScreen;
            point = new PointF(vp.X, vp.Y);
         }
         else
         {
            PointF p = new PointF(anchor.Point[0], anchor.Point[1]);
            point = DICOMCoordConverter.FromDICOM(p) * imageToScreen;
         }

         // Measuring needs a device context from the target control; it is disposed at once to
         // release the GDI handle.
         Graphics g = target.CreateGraphics();
         SizeF textSize = g.MeasureString(text, font);
         g.Dispose();

         using GraphicsPath hitTestPath = new GraphicsPath();

         // Example: tolerance 4 at anchor (100, 50) with text 30 by 12 gives a rectangle from (98,
         // 48), 34 wide and 16 high: a margin of half the tolerance on every side.
         RectangleF rect = new RectangleF(
            point.X - screenTolerance / 2,
            point.Y - screenTolerance / 2,
            textSize.Width + screenTolerance,
            textSize.Height + screenTolerance);
         hitTestPath.AddRectangle(rect);
         totalHitPath.AddPath(hitTestPath, false);

         return hitTestPath.IsVisible(screenCoord);
      }


      /// <summary>
      /// Probes a text anchor.
      /// </summary>
      /// <param name="anchor">dicom text anchor</param>
      /// <param name="screenCoord">location in view coordinates</param>
      /// <param name="screenTolerance">tolerance zone</param>
      /// <param name="imageToScreen">the transform</param>
      /// <returns>true or false if anchor is visible on the screen</returns>
      private bool ProbeTextAnchor(Anchor anchor, PointF screenCoord, float screenTolerance, Matrix2D imageToScreen)
      {
         if (anchor == null)
         {
            return false;
         }

         // Only 2D anchors are tested here, so a 3D anchor of a boxed text can hit only through
         // its box.
         if (anchor.Dimensions != 2)
         {
            return false;
         }

         PointF src = new PointF(anchor.Point[0], anchor.Point[1]);
         PointF vp = DICOMCoordConverter.FromDICOM(src) * imageToScreen;

         using GraphicsPath hitTestPath = new GraphicsPath();

         RectangleF rect = new RectangleF(vp.X - screenTolerance / 2, vp.Y - screenTolerance / 2, screenTolerance, screenTolerance);
         hitTestPath.AddRectangle(rect);
         totalHitPath.AddPath(hitTestPath, false);

         // The tolerance square is tested by its outline with a tolerance-wide pen, so the click
         // must land near the square's edge.
         using var pen = DrawUtil.CreatePen(Color.Empty, screenTolerance);
         return hitTestPath.IsOutlineVisible(screenCoord, pen);
      }


      /// <summary>
      /// Probes a text annotation box.
      /// </summary>
      /// <param name="box">annotation box</param>
      /// <param name="screenCoord">location in view coordinates</param>
      /// <param name="imageToScreen">the transform</param>
      /// <returns>true or false if the box is visible on the screen</returns>
      private bool ProbeTextBox(Box box, PointF screenCoord, Matrix2D imageToScreen)
      {
         if (box == null)
         {
            return false;
         }

         PointF topLeft = DICOMCoordConverter.FromDICOM(box.TopLeftHandCorner) * imageToScreen;
         PointF bottomRight = DICOMCoordConverter.FromDICOM(box.BottomRightHandCorner) * imageToScreen;
         // Min and Abs normalise the corners, since a transform such as a flip can swap them.
         float x = Math.Min(topLeft.X, bottomRight.X);
         float y = Math.Min(topLeft.Y, bottomRight.Y);
         float width = Math.Abs(bottomRight.X - topLeft.X);
         float height = Math.Abs(bottomRight.Y - topLeft.Y);

         // Boxes smaller than one unit in either direction after transformation are treated as not
         // hittable and are left out of the hit path.
         if (width < 1 || height < 1)
         {
            return false;
         }

         RectangleF rect = new RectangleF(x, y, width, height);

         using GraphicsPath hitTestPath = new GraphicsPath();
         hitTestPath.AddRectangle(rect);
         totalHitPath.AddPath(hitTestPath, false);

         return hitTestPath.IsVisible(screenCoord);
      }

      private IDataObject scope;
      private Control target;
      private GraphicsPath totalHitPath;
   }
}
