using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.IPDC;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Forms;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Interact
{
    /// <summary> Abstract implementation for generic behavior across interactors.
    /// The main responsibilities of an interactor are to
    /// provide solicit values for responses to JIEvents,
    /// handle specified JIEvents and optionally redraw themselves.
    /// </summary>
    public abstract class AbstractInteractor : IInitialize, IInteractor
    {
        /// <summary> 
        /// Being the least important indicator to a response.
        /// This supports a hierarchy of importance (or eagerness)
        /// as the default behavior of most interactors is probably
        /// either selection or navigation. While this value can be used
        /// for an interactor that is to be solicited randomly at most times. <br><br>
        /// useful for some seldom used kinds of interactions which try not to be
        /// in your way normally, but are an enhancement to a certain
        /// gesture if captured by another interactor.
        /// </summary>
        public const uint NotInterested = 0;

        /// <summary> Low importance indicator to a response.</summary>
        public const uint LowPriority = 10;
        /// <summary> Normal importance indicator to a response.</summary>
        public const uint NormalPriority = 50;
        /// <summary> High importance indicator to a response.</summary>
        public const uint HighPriority = 90;
        /// <summary> The maximum possible importance indicator to a response.</summary>
        public const uint MaxPriority = 100;

        private string name;
        private IDataObject controlModel;
        private Point viewerPickPoint = Point.Empty;
        private IViewerInteraction viewer;

        private System.Threading.Timer cursorTimer;
        protected IViewerInteraction InteractedViewer
        {
            [System.Diagnostics.DebuggerStepThrough()]
            get
            {
                return viewer;
            }
        }

        protected Point ViewerPickPoint
        {
            [System.Diagnostics.DebuggerStepThrough()]
            get
            {
                return viewerPickPoint;
            }
        }

        /// <summary> Answer the cursor name to be used for interaction with viewer.  
        /// The viewer is supposed to load the resource from IzentevikUta.Viewer.Presentation
        /// using the short name; note that the returned string must consist of
        /// a short name only - no path or .cur suffix, e.g. <code>slicer</code>
        /// rather than <code>cursors/slicer.cur</code>.
        /// </summary>
        public virtual string Cursor
        {
            get
            {
                return null;
            }
        }

        /// <summary> Returns the interactors name.</summary>
        public virtual string Name
        {
            [System.Diagnostics.DebuggerStepThrough()]
            get
            {
                return name;
            }
            [System.Diagnostics.DebuggerStepThrough()]
            set
            {
                name = value;
            }
        }

        /// <summary>Returns the model who is listener for this interactor.
        /// </summary>
        public virtual IDataObject ControlModel
        {
            [System.Diagnostics.DebuggerStepThrough()]
            get
            {
                return controlModel;
            }
            [System.Diagnostics.DebuggerStepThrough()]
            set
            {
                controlModel = value;
            }
        }

        /// <summary> Initializes and starts interaction;
        /// also answers action semantics.
        /// </summary>
        /// <param name="sender">
        /// the event provider, required to find the viewer
        /// to be interacted with.
        /// </param>
        /// <param name="aPickPoint">
        /// the Screen Pointer Position.
        /// </param>
        /// <param name="presStateRequired">
        /// true if presentation state required for presentation state interaction, else false.
        /// </param>
        protected virtual bool StartInteraction(object sender, Point aPickPoint, bool presStateRequired)
        {
            // A sender that neither is nor sits inside an IViewerInteraction leaves the interactor
            // not started, and false is returned.
            viewer = FindViewer(sender);
            viewerPickPoint = aPickPoint;
            if (viewer != null)
            {
                viewer.GrabInput(this);
                // The cursor change is delayed, so short interactions that stop within the delay
                // never change the cursor at all.
                PushCursor(Cursor);
            }
            return viewer != null;
        }

        /// <summary> stops interaction.
        /// </summary>
        public virtual void StopInteraction()
        {
            if (viewer != null)
            {
                // Must run before viewer is cleared, since popping uses InteractedViewer.
                PopCursor(Cursor);
                viewer.UngrabInput(this);
            }
            viewer = null;
            viewerPickPoint = Point.Empty;
        }

        /// <summary> Is interactor initialized?
        /// </summary>
        protected bool IsStarted()
        {
            return viewer != null;
        }

        /// <summary> Finds the interacted viewer, if any.
        /// </summary>
        /// <param name="sender">
        /// the event provider, required to find the viewer
        /// to be interacted with.
        /// </param>
        protected static IViewerInteraction FindViewer(object sender)
        {
            if (sender is IViewerInteraction)
            {
                return sender as IViewerInteraction;
            }
            else
            {
                // Searches the control's parent chain; a sender that is not a Control gives no
                // viewer.
                return (IViewerInteraction)FormUtil.FindParent(sender as Control, typeof(IViewerInteraction));
            }
        }

        /// <summary> Responds how likely it is that this interactor
        /// is going to perform an action for the specified event.
        /// <br>
        /// This method is synchronous and may not block.
        /// </summary>
        /// <param name="sender"> the eventprovider.</param> 
        /// <param name="eventInfo">the eventInfo is related to events fired on most of the common .NET components </param>
        /// <param name="args">the event to solicit response for.</param> 
        /// <param name="modifiers">the discrete modifier keys that are pressed.</param> 
        public virtual uint Solicit(object sender, EventInfo eventInfo, System.EventArgs args, Keys modifiers)
        {
            return NotInterested;
        }

        /// <summary> Perform the actions for a specific event.
        /// <br>
        /// This method is asynchronous and may block.
        /// </summary>
        /// <param name="sender"> the eventprovider.</param> 
        /// <param name="eventInfo">the eventInfo is related to events fired on most of the common .NET components </param>
        /// <param name="args">the event to solicit response for.</param> 
        /// <param name="modifiers">the discrete modifier keys that are pressed.</param> 
        public virtual bool Action(object sender, EventInfo eventInfo, System.EventArgs args, Keys modifiers)
        {
            return false;
        }

        /// <summary>   Schedules the cursor to be pushed on the viewer after a short delay. </summary>
        ///
        /// <param name="cursor">   The cursor. </param>
        private void PushCursor(string cursor)
        {
            lock (this)
            {
                if (cursorTimer != null)
                {
                    cursorTimer.Dispose();
                }
                // Fires once after 150 ms; any earlier pending push is replaced, so only the last
                // requested cursor is shown.
                cursorTimer = new System.Threading.Timer(CursorHandler, cursor, 150, Timeout.Infinite);
            }
        }

        /// <summary>   Cancels a pending cursor push, or pops the cursor from the viewer. </summary>
        ///
        /// <param name="cursor">   The cursor. </param>
        private void PopCursor(string cursor)
        {
            lock (this)
            {
                // A live timer means the cursor was never pushed, so cancelling it is enough and
                // nothing must be popped.
                if (cursorTimer != null)
                { // still waiting
                    cursorTimer.Dispose();
                    cursorTimer = null;
                }
                else
                {
                    InteractedViewer.PopCursor(this, cursor);
                }
            }
        }

        /// <summary>   Timer callback that pushes the cursor on the viewer's UI thread. </summary>
        ///
        /// <param name="cursor">   The cursor. </param>
        private void CursorHandler(object cursor)
        {
            MethodInvoker handler = null;
            {
                // A null timer means the push was already done or cancelled.
                if (cursorTimer == null)
                { // processed
                    return;
                }
                // The viewer is captured now because StopInteraction may clear it before the UI
                // thread runs the handler.
                IViewerInteraction currentViewer = InteractedViewer; // can change?
                if (currentViewer != null)
                {
                    Control viewerControl = currentViewer as Control;
                    if (handler == null)
                    {
                        handler =
                            delegate
                            {
                                // Rechecked under the lock on the UI thread, since PopCursor may
                                // have cancelled the push after the timer fired. Clearing the
                                // timer here is what makes a later PopCursor pop instead of
                                // cancel.
                                lock (this)
                                {
                                    if (cursorTimer == null)
                                    { // processed
                                        return;
                                    }
                                    cursorTimer.Dispose();
                                    cursorTimer = null;
                                    currentViewer.PushCursor(this, (string)cursor);
                                }
                            };
                    }
                    // The cursor push must run on the viewer's UI thread, so it is marshalled
                    // there from the timer thread.
                    viewerControl.BeginInvoke(handler);
                }
            }
        }
    } // End of class
}
