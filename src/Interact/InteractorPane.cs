using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Forms;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.View;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.IPDC;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.Utilities;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Interact
{
   /// <summary>
   /// Extends the standard UIPane to dispatch UI events to interactors.
   /// </summary>
   public class InteractorPane : UIPane
   {
      /// <summary>
      /// Static, so switching the hit path drawing on or off affects every pane at once.
      /// </summary>
      private static bool showHitPath;
      private IList<IInteractor> firstInteractors;
      private IList<IInteractor> interactors;
      private IList<IInteractor> lastInteractors;
      private GraphicsPath hitPath;
      private int screenTolerance;

      /// <summary>
      /// Gets the value of the property denoting whether to display the hit path or not
      /// </summary>
      public static bool ShowHitPath { get => showHitPath; set => showHitPath = value; }

      /// <summary>
      /// Gets or sets the currently defined ordered list of Interact.Interactor objects to receive 
      /// event notifications before they are disseminating to the parent viewer.
      /// </summary>
      public IList<IInteractor> FirstInteractors
      {
         // Each list is created on first read, so callers can add handlers without checking for
         // null.
         get
         {
            if (firstInteractors == null)
            {
               firstInteractors = new List<IInteractor>();
            }

            return firstInteractors;
         }

         set => firstInteractors = value;
      }

      /// <summary>
      /// Gets or sets the currently defined interactor events of the pane.
      /// </summary>
      public IList<IInteractor> Interactors
      {
         get
         {
            if (interactors == null)
            {
               interactors = new List<IInteractor>();
            }

            return interactors;
         }

         set => interactors = value;
      }

      /// <summary>
      /// Gets or sets the currently defined ordered list of Interact.Interactor objects to receive 
      /// event notifications after the disseminating to the parent viewer.
      /// </summary>
      public IList<IInteractor> LastInteractors
      {
         get
         {
            if (lastInteractors == null)
            {
               lastInteractors = new List<IInteractor>();
            }

            return lastInteractors;
         }

         set => lastInteractors = value;
      }

      /// <summary>
      /// Retrieves the parent viewer of this pane.
      /// </summary>
      /// <returns>IViewer</returns>
      private IViewer ParentViewer => (IViewer)FormUtil.FindParent(this, typeof(IViewer));

      /// <summary>
      /// Grabs the input according to the supplied interactor to receive all events.
      /// </summary>
      /// <param name="ia">The interactor to send all events to.</param>
      public void GrabInput(IInteractor ia)
      {
         // The grabbing interactor gets each event before all the handler lists until released.
         EventHandler = ia;
      }

      /// <summary>
      /// Resumes normal event handler.
      /// </summary>
      /// <param name="ia">IInteractor to release.</param>
      public void UngrabInput(IInteractor ia)
      {
         // The argument is not checked; any release call clears whichever interactor currently
         // holds the grab.
         EventHandler = null;
      }

      /// <summary>
      /// Intercepts UI events for interactor analysis.
      /// </summary>
      /// <param name="info">event info</param>
      /// <param name="args">event args</param>
      /// <returns>boolean indicating it was consumed or not</returns>
      protected override bool HandleEvent(EventInfo info, EventArgs args)
      {
         bool consumed = false;
         IViewer view = ParentViewer;

         if (EventHandler is IInteractor)
         {
            try
            {
               consumed = ((IInteractor)EventHandler).Action(view, info, args, Control.ModifierKeys);
               // EventHandler can be cleared during Action, for example by UngrabInput, so it is
               // checked again before logging.
               if (!consumed && EventHandler != null)
               {
                  JLog.Info = "-Not Consumed-" + info.Name + " " + EventHandler;
               }
            }
            catch (Exception ex)
            {
               JLog.Error = ex;
               consumed = false;
               // An interactor that throws loses its grab, so one failing handler cannot keep
               // capturing all events.
               EventHandler = null;
            }
         }

         if (!consumed)
         {
            if (FirstInteractors.Count > 0)
            {
               // Iterating over a copy lets interactors change the list during Action without
               // breaking the loop.
               IList<IInteractor> candidates = new List<IInteractor>(firstInteractors);

               foreach (IInteractor interactor in candidates)
               {
                  try
                  {
                     consumed = interactor.Action(view, info, args, Control.ModifierKeys);
                     if (consumed)
                     {
                        return true;
                     }
                  }
                  catch (Exception ex)
                  {
                     JLog.Error = "Yet Another Interactor Exception:" + new Msg(ex);
                     consumed = false;
                     EventHandler = null;
                  }
               }
            }

            if (Interactors.Count > 0)
            {
               IList<IInteractor> candidates = new List<IInteractor>(interactors);

               // Each round asks every remaining interactor to bid with Solicit; the highest
               // nonzero bid acts and is removed. This repeats until one consumes the event or
               // none bids.
               while (!consumed && candidates.Count != 0)
               {
                  IInteractor bestBidder = null;
                  uint highestBid = 0;

                  foreach (IInteractor item in candidates)
                  {
                     try
                     {
                        uint bid = item.Solicit(view, info, args, Control.ModifierKeys);
                        // Ties keep the earliest interactor, and a bid of zero never selects one.
                        if (bid > highestBid)
                        {
                           highestBid = bid;
                           bestBidder = item;
                        }
                     }
                     catch (Exception ex)
                     {
                        JLog.Error = "Yet Another Interactor Exception:" + new Msg(ex);
                        EventHandler = null;
                     }
                  }

                  if (bestBidder != null)
                  {
                     candidates.Remove(bestBidder);

                     try
                     {
                        consumed = bestBidder.Action(view, info, args, Control.ModifierKeys);
                     }
                     catch (Exception ex)
                     {
                        JLog.Error = "Yet Another Interactor Exception:" + new Msg(ex);
                        consumed = false;
                        EventHandler = null;
                     }
                  }
                  else
                  {
                     // No interactor bid above zero, so the remaining ones are dropped and the
                     // loop ends.
                     candidates.Clear();
                  }
               }
            }

            if (LastInteractors.Count > 0)
            {
               IList<IInteractor> candidates = new List<IInteractor>(lastInteractors);

               foreach (IInteractor interactor in candidates)
               {
                  try
                  {
                     // Last interactors receive the Parent control rather than the viewer that the
                     // earlier groups got.
                     bool lastConsumed = interactor.Action(Parent, info, args, Control.ModifierKeys);
                     if (lastConsumed)
                     {
                        return true;
                     }
                  }
                  catch (Exception ex)
                  {
                     JLog.Error = "Yet Another Interactor Exception:" + new Msg(ex);
                     consumed = false;
                     EventHandler = null;
                  }
               }
            }
         }

         if (!consumed)
         {
            // Base handling runs only when PropagateEvents is set or no interactors are registered
            // at all.
            if (PropagateEvents || (FirstInteractors.Count == 0 && Interactors.Count == 0 && LastInteractors.Count == 0))
            {
               consumed = base.HandleEvent(info, args);
            }
         }

         return consumed;
      }

      /// <summary>
      /// Handles the paint event to draw a hit path for debug mode.
      /// </summary>
      /// <param name="ev">PaintEventArgs</param>
      protected override void OnPaint(PaintEventArgs ev)
      {
         // An empty clip has nothing to repaint; returning early also keeps the pending hit path
         // for a later paint.
         if (ev.ClipRectangle.Size.IsEmpty)
         {
            return;
         }

         base.OnPaint(ev);
         var g = ev.Graphics;

         if (hitPath != null)
         {
            // Hit paths are in view coordinates relative to ViewLocation, so the graphics are
            // shifted to match.
            g.TranslateTransform(ViewLocation.X, ViewLocation.Y);
            using Pen hitPathPen = DrawUtil.CreatePen(Color.FromArgb(119, Color.Blue), screenTolerance);
            g.DrawPath(hitPathPen, hitPath);
            // The path is drawn only once; later paints show it again only after a new probe
            // stores one.
            hitPath = null;
         }
      }

      /// <summary>
      /// Converts an image point to the current viewer c.s.
      /// </summary>
      /// <param name="dicomImageCoord">point in image c.s.</param>
      /// <param name="cluster">the cluster for the point</param>
      /// <returns>point in viewer c.s.</returns>
      public Point ImageToViewer(PointF dicomImageCoord, string cluster)
      {
         PointF point = DICOMCoordConverter.FromDICOM(dicomImageCoord);
         Point vl = ViewLocation;
         var m = GetViewMatrix(cluster);
         PointF vp = point * m;
         // Rounding rather than truncating keeps this close to the inverse conversion in
         // ViewerToImage.
         return new Point((int)Math.Round(vp.X + vl.X), (int)Math.Round(vp.Y + vl.Y));
      }

      /// <summary>
      /// Converts a viewer point to the current image c.s.
      /// </summary>
      /// <param name="viewerPoint">point in viewer c.s.</param>
      /// <param name="cluster">the cluster for the point</param>
      /// <returns>point in image c.s.</returns>
      public PointF ViewerToImage(Point viewerPoint, string cluster)
      {
         Point vl = ViewLocation;
         var m = GetViewMatrix(cluster);
         // This relies on the view matrix being invertible.
         var inv = m.CreateInverse();
         PointF point = new PointF(viewerPoint.X - vl.X, viewerPoint.Y - vl.Y) * inv;
         return DICOMCoordConverter.ToDICOM(point);
      }

      /// <summary>
      /// Probe.
      /// </summary>
      /// <param name="cluster">rendering cluster to consider.  May be null to ignore.</param>
      /// <param name="scope">spatial object scope relative to probe.</param>
      /// <param name="searchTypes">Valid search types.</param>
      /// <param name="p">point in view coordinates to probe.</param>
      /// <param name="probePolicy">HitTestProbePolicy to measure.</param>
      /// <param name="tolerance">distance in view units within which a point counts as a hit.</param>
      /// <returns>the data objects hit, or null if none.</returns>
      public IDataObject[] Probe(string cluster, IDataObject scope, string[] searchTypes, Point p,
                                 HitTestProbePolicy probePolicy, int tolerance)
      {
         Point vl = ViewLocation;
         // The tolerance is kept so OnPaint can draw the stored hit path with the same width used
         // for testing.
         screenTolerance = tolerance;
         HitTest hitTest = new HitTest(scope, this);
         // The point is made relative to ViewLocation because the hit shapes are built in view
         // coordinates.
         IDataObject[] hits = hitTest.Probe(searchTypes, new PointF(p.X - vl.X, p.Y - vl.Y), probePolicy,
                                            screenTolerance, GetViewMatrix(cluster), GetProjectionPlane(cluster));

         // A path is kept for drawing only when something was hit, so misses do not replace what
         // is shown.
         if (ShowHitPath && hits != null)
         {
            hitPath = hitTest.HitPath;
         }

         return hits;
      }

      protected override void Dispose(bool disposing)
      {
         base.Dispose(disposing);
         firstInteractors = null;
         interactors = null;
         lastInteractors = null;
      }
   }
}
