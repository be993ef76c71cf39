/*
 * Tests the interactor pane inside a viewer cell. They cover the order in which it dispatches
 * mouse events to first, bidding and last interactors, input grabbing with its cursor, and
 * conversion between image and viewer coordinates. They also probe a presentation state for
 * graphics, texts and shutters near a point. Recorder logs each interactor that acts, Send fires
 * the control's non-public mouse handlers by reflection, and PaneInViewer and Pump give the form a
 * live message loop. The last two tests call HitTest directly on a plain control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.Display.View.Host;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Interact;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.Utilities;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tests {
	public class InteractTests {
		/// <summary>
		/// An interactor that bids a fixed value and logs its name and sender each time it acts. It
		/// starts an interaction on MouseDown, stops it on MouseUp, and returns consumes as its
		/// answer to whether it handled the event.
		/// </summary>
		class Recorder : AbstractInteractor {
			readonly List<string> log;
			readonly uint bid;
			readonly bool consumes;
			public object LastSender;

			public Recorder(string name, List<string> log, uint bid, bool consumes) {
				Name = name;
				this.log = log;
				this.bid = bid;
				this.consumes = consumes;
			}

			public override string Cursor {
				get { return "cross"; }
			}

			public override uint Solicit(object sender, EventInfo eventInfo, EventArgs args, Keys modifiers) {
				return bid;
			}

			public override bool Action(object sender, EventInfo eventInfo, EventArgs args, Keys modifiers) {
				log.Add(Name);
				LastSender = sender;
				if (eventInfo.Name == "MouseDown") {
					StartInteraction(sender, ((MouseEventArgs)args).Location, false);
				} else if (eventInfo.Name == "MouseUp") {
					StopInteraction();
				}
				return consumes;
			}
		}

		static void Send(Control pane, string handler, EventArgs args) {
			// Calls the non-public Control handler of the given name, such as OnMouseMove, so
			// events reach the pane without real mouse input.
			typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(pane, new object[] { args });
		}

		static InteractorPane PaneInViewer(Form form, out StandInViewer viewer, out StandInCell cell) {
			viewer = new StandInViewer();
			viewer.Dock = DockStyle.Fill;
			// The form is sized and shown, and pending messages are processed, so the viewer, its
			// first cell and the pane filling that cell are laid out before events are sent.
			form.ClientSize = new Size(600, 600);
			form.Controls.Add(viewer);
			cell = viewer[0];
			InteractorPane pane = new InteractorPane();
			pane.Dock = DockStyle.Fill;
			cell.Controls.Add(pane);
			form.Show();
			Application.DoEvents();
			return pane;
		}

		static void Pump(int milliseconds) {
			// Processes window messages for the given time in 10 ms steps, so work queued on the
			// UI thread, such as a cursor change, gets to run.
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while (DateTime.Now < end) {
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		[Fact]
		public void PaneDispatchesToGrabbingFirstBiddingAndLastInteractorsAndAnInteractorGrabsTheViewer() {
			List<string> log = new List<string>();
			using (Form form = new Form()) {
				StandInViewer viewer;
				StandInCell cell;
				InteractorPane pane = PaneInViewer(form, out viewer, out cell);
				Recorder first = new Recorder("first", log, 0, false);
				Recorder low = new Recorder("low", log, AbstractInteractor.LowPriority, false);
				Recorder high = new Recorder("high", log, AbstractInteractor.HighPriority, false);
				Recorder last = new Recorder("last", log, 0, false);
				// none bids NotInterested yet consumes; it must be skipped entirely rather than
				// stop the dispatch.
				Recorder none = new Recorder("none", log, AbstractInteractor.NotInterested, true);
				pane.FirstInteractors.Add(first);
				pane.Interactors.Add(low);
				pane.Interactors.Add(none);
				pane.Interactors.Add(high);
				pane.LastInteractors.Add(last);

				Send(pane, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 5, 5, 0));
				// First interactors run before any bidder, bidders run high before low whatever
				// their insertion order, and last interactors run at the end; nothing here
				// consumes, so all four are reached. First interactors receive the viewer as
				// sender and last interactors the cell.
				Assert.Equal("first high low last", string.Join(" ", log));
				Assert.Same(viewer, first.LastSender);
				Assert.Same(cell, last.LastSender);

				log.Clear();
				Recorder grabber = new Recorder("grabber", log, 0, true);
				// While a grabber holds the pane's input only it gets the event; its MouseDown
				// starts an interaction, which makes it the viewer's input grabber.
				pane.GrabInput(grabber);
				Send(pane, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
				Assert.Equal("grabber", string.Join(" ", log));
				Assert.Same(grabber, viewer.InputGrabber);
				// Pumping lets the viewer take up the grabber's cross cursor before it is checked.
				Pump(400);
				Assert.Equal("cross", viewer.CursorName);
				Send(pane, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
				// MouseUp stops the interaction, which clears both the viewer's grabber and its
				// cursor.
				Assert.Null(viewer.InputGrabber);
				Assert.Null(viewer.CursorName);
				pane.UngrabInput(grabber);
			}
		}

		[Fact]
		public void PaneConvertsBetweenImageAndViewerCoordinates() {
			using (Form form = new Form()) {
				StandInViewer viewer;
				StandInCell cell;
				InteractorPane pane = PaneInViewer(form, out viewer, out cell);
				cell.SetCluster("c", new float[] { 2, 0, 0, 2, 10, 20 }, null, null, null);
				pane.ViewLocation = new Point(5, 5);
				// DICOM (3, 4) is pixel centre (2.5, 3.5): times 2, plus (10, 20), plus the view location (5, 5).
				Point view = pane.ImageToViewer(new PointF(3, 4), "c");
				Assert.Equal(new Point(20, 32), view);
				// Going back: (20 - 5 - 10) / 2 = 2.5 and (32 - 5 - 20) / 2 = 3.5, plus half a
				// pixel, gives (3, 4).
				Assert.Equal(new PointF(3, 4), pane.ViewerToImage(view, "c"));
			}
		}
			static string Hits(IDataObject[] hits) {
			// Names each probe hit by its graphic type, TEXT for a text and SHUTTER otherwise, or
			// none when Probe gives null, so one string states both which objects were hit and in
			// what order.
			if (hits == null) {
				return "none";
			}
			List<string> types = new List<string>();
			foreach (IDataObject hit in hits) {
				PIIMCodec codec = new PIIMCodec(hit);
				types.Add(codec.GfxObject != null ? codec.GfxObject.Type : codec.GfxText != null ? "TEXT" : "SHUTTER");
			}
			return string.Join(" ", types);
		}

		[Fact]
		public void ProbeFindsGraphicsTextsAndShuttersWithinTheToleranceAndNothingElsewhere() {
			IDataObject ps = PresentationCodec.CreatePresentationstate(PIIMTestImageFactory.Create("GRADIENT"));
			GfxCodec gfx = new GfxCodec(ps);
			Pen pen = new Pen(Color.Red, 1);
			gfx.DrawLine(pen, 10, 10, 60, 10);
			gfx.DrawCircle(pen, 100, 100, 20, Color.Empty);
			gfx.DrawEllipse(pen, new PointF(140, 40), new PointF(180, 40), new PointF(160, 30), new PointF(160, 50), Color.Empty);
			gfx.DrawPoint(pen, 200, 200);
			gfx.DrawLine(pen, new Point3F(10, 150, 0), new Point3F(60, 150, 0));
			gfx.DrawString(Color.Yellow, "hello", new PointF(20, 220));
			new ShutterCodec(ps).DrawRectangle(5, 5, 240, 240);
			// An untilted plane at the origin with 1 mm cells maps a 3D point (x, y, 0) onto pixel
			// (x, y), which lets the 3D line be probed at its 2D place.
			ImagePlane plane = new ImagePlane();
			plane.Origin = new Point3F(0, 0, 0);
			plane.AxisX = new Point3F(1, 0, 0);
			plane.AxisY = new Point3F(0, 1, 0);
			plane.Size = new Size(256, 256);
			plane.CellWidth = 1;
			plane.CellHeight = 1;
			plane.Thickness = 1;
			string[] all = { "Graphic", "Text", "DisplayShutter" };
			using (Form form = new Form()) {
				StandInViewer viewer;
				StandInCell cell;
				InteractorPane pane = PaneInViewer(form, out viewer, out cell);
				cell.SetCluster("c", null, plane, null, null);
				// Every probe looks for all three kinds with a tolerance of 4 around the point.
				Func<int, int, HitTestProbePolicy, string> probe = (x, y, policy) => Hits(pane.Probe("c", ps, all, new Point(x, y), policy, 4));
				Assert.Equal("POLYLINE", probe(35, 11, HitTestProbePolicy.OutlineOnly));
				// The circle drawn with 20 at (100, 100) has its outline 10 from the centre, so
				// (110, 100) lies on it while the centre, 10 away, misses in outline mode.
				Assert.Equal("CIRCLE", probe(110, 100, HitTestProbePolicy.OutlineOnly));
				Assert.Equal("none", probe(100, 100, HitTestProbePolicy.OutlineOnly));
				// AddUnprioritized also reports objects whose inside holds the point: the circle,
				// and the shutter rectangle from (5, 5) to (245, 245).
				Assert.Equal("CIRCLE SHUTTER", probe(100, 100, HitTestProbePolicy.AddUnprioritized));
				Assert.Equal("ELLIPSE", probe(140, 40, HitTestProbePolicy.OutlineOnly));
				Assert.Equal("ELLIPSE", probe(160, 50, HitTestProbePolicy.OutlineOnly));
				Assert.Equal("POINT", probe(200, 200, HitTestProbePolicy.OutlineOnly));
				Assert.Equal("POLYLINE", probe(35, 150, HitTestProbePolicy.OutlineOnly));
				Assert.Equal("TEXT", probe(25, 225, HitTestProbePolicy.OutlineOnly));
				// (245, 120) lies on the right edge of the shutter, at 5 + 240.
				Assert.Equal("SHUTTER", probe(245, 120, HitTestProbePolicy.OutlineOnly));
				Assert.Equal("none", probe(80, 180, HitTestProbePolicy.OutlineOnly));
				cell.SetCluster("c", null, null, null, null);
				// Without the plane the 3D line has no place in the image, so the point that hit
				// it above now finds nothing.
				Assert.Equal("none", probe(35, 150, HitTestProbePolicy.OutlineOnly));
			}
		}
			[Fact]
		public void ProbeTreatsALowerCaseSmoothPathAsACurve() {
			IDataObject ps = PresentationCodec.CreatePresentationstate(PIIMTestImageFactory.Create("GRADIENT"));
			// A three-point path marked as smooth with a lower-case value.
			IDataObject path = new GfxCodec(ps).DrawPath(new Pen(Color.Red), new[] { new PointF(0, 0), new PointF(100, 100), new PointF(200, 0) }, LineCap.Flat, true);
			new GfxCodec(path).SetString(PIIMCodec.PATH_TYPE, "smooth");
			using (Control target = new Control()) {
				// With an identity matrix and a tolerance of 3, the point is found only when the
				// path is taken as a curve through its three points.
				HitTest ht = new HitTest(ps, target);
				// Halfway along the first curve segment, about 9 pixels off the straight line through the points.
				Assert.NotNull(ht.Probe(new[] { "Graphic" }, new PointF(43.25f, 55.75f), HitTestProbePolicy.OutlineOnly, 3, new Matrix2D(), null));
			}
		}

		[Fact]
		public void ProbeGivesATextTheToleranceMarginOnEverySide() {
			IDataObject ps = PresentationCodec.CreatePresentationstate(PIIMTestImageFactory.Create("GRADIENT"));
			new GfxCodec(ps).DrawString(Color.Yellow, "hello", new PointF(20, 20));
			string[] text = { "Text" };
			using (Control target = new Control()) {
				target.CreateControl();
				HitTest ht = new HitTest(ps, target);
				// This probe at the origin with tolerance 0 is made only to fill HitPath, whose
				// bounds give the text's box.
				ht.Probe(text, PointF.Empty, HitTestProbePolicy.OutlineOnly, 0, new Matrix2D(), null);
				RectangleF box = ht.HitPath.GetBounds();
				// With tolerance 10, points 4 past the top left and bottom right corners along
				// both axes still hit, while 6 past the bottom right misses; 4 along both axes is
				// about 5.7 diagonally.
				Assert.NotNull(ht.Probe(text, new PointF(box.Left - 4, box.Top - 4), HitTestProbePolicy.OutlineOnly, 10, new Matrix2D(), null));
				Assert.NotNull(ht.Probe(text, new PointF(box.Right + 4, box.Bottom + 4), HitTestProbePolicy.OutlineOnly, 10, new Matrix2D(), null));
				Assert.Null(ht.Probe(text, new PointF(box.Right + 6, box.Bottom + 6), HitTestProbePolicy.OutlineOnly, 10, new Matrix2D(), null));
			}
		}
	}
}
