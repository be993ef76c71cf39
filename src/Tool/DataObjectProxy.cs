/*
 * Forwards change notifications from one data object as a single Change event that carries only
 * the changed object and its tags. Activate subscribes to the source's attribute and nested-object
 * events, and DeActivate unsubscribes. A shared active flag makes repeated calls of either method
 * do nothing. Assigning a different Source first deactivates the old one, so the caller must call
 * Activate again to receive events from the new one. Errors raised while subscribing or
 * unsubscribing are logged, not thrown.
 */
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using System;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool
{
    public class DataObjectProxy : Display.Basic.Interfaces.IActivate
    {
        private IDataObject source;

        /// <summary>
        /// Set only in the constructor, so Activate and DeActivate always agree on whether the four
        /// transient events are part of the subscription.
        /// </summary>
        private bool allowTransientEvents;

        private bool active;

        public event ChangeHandler Change;

        public IDataObject Source
        {
            get
            {
                return this.source;
            }

            set
            {
                // Reference comparison: assigning the same object again neither deactivates nor
                // changes anything.
                if (!object.ReferenceEquals(this.source, value))
                {
                    this.DeActivate();
                    this.source = value;
                }
            }
        }

        public DataObjectProxy(bool doAllowTransientEvents)
        {
            this.allowTransientEvents = doAllowTransientEvents;
        }

        public delegate void ChangeHandler(IDataObject obj, uint[] tags);

        public bool IsActive()
        {
            return this.active;
        }

        public void Activate()
        {
            // With no source the proxy stays inactive, so a later Activate after Source is set
            // still subscribes.
            if (this.active || this.source == null)
            {
                return;
            }

            // The flag is set before the cast, so a source without IActiveDataObjectEvents still
            // counts as active. A later DeActivate then reaches the same cast and returns without
            // touching any events.
            this.active = true;
            try
            {
                IActiveDataObjectEvents events = this.source as IActiveDataObjectEvents;
                if (events == null)
                {
                    return;
                }

                events.DataAttributeAdded += new DataAttributeEventHandler(this.AttributeChanged);
                events.DataAttributeRemoved += new DataAttributeEventHandler(this.AttributeChanged);
                events.DataAttributeChanged += new DataAttributeEventHandler(this.AttributeChanged);
                events.NestedDataObjectAdded += new NestedDataObjectEventHandler(this.NestedDataObjectChanged);
                events.NestedDataObjectRemoved += new NestedDataObjectEventHandler(this.NestedDataObjectChanged);
                events.NestedDataObjectChanged += new NestedDataObjectEventHandler(this.NestedDataObjectChanged);
                if (this.allowTransientEvents)
                {
                    events.DataAttributeTransientAdded += new DataAttributeEventHandler(this.AttributeChanged);
                    events.DataAttributeTransientRemoved += new DataAttributeEventHandler(this.AttributeChanged);
                    events.DataAttributeTransientChanged += new DataAttributeEventHandler(this.AttributeChanged);
                    events.NestedDataObjectTransientChanged += new NestedDataObjectEventHandler(this.NestedDataObjectChanged);
                }
            }
            catch (Exception ex)
            {
                // A subscription failure leaves active true with only part of the handlers
                // attached.
                JLog.Error = ex;
            }
        }

        public void DeActivate()
        {
            if (!this.active || this.source == null)
            {
                return;
            }

            // The flag is cleared first, so a second DeActivate returns early even if
            // unsubscribing throws.
            this.active = false;
            try
            {
                IActiveDataObjectEvents events = this.source as IActiveDataObjectEvents;
                if (events == null)
                {
                    return;
                }

                // A new delegate instance removes the earlier one because delegates compare by
                // target and method.
                events.DataAttributeAdded -= new DataAttributeEventHandler(this.AttributeChanged);
                events.DataAttributeRemoved -= new DataAttributeEventHandler(this.AttributeChanged);
                events.DataAttributeChanged -= new DataAttributeEventHandler(this.AttributeChanged);
                events.NestedDataObjectAdded -= new NestedDataObjectEventHandler(this.NestedDataObjectChanged);
                events.NestedDataObjectRemoved -= new NestedDataObjectEventHandler(this.NestedDataObjectChanged);
                events.NestedDataObjectChanged -= new NestedDataObjectEventHandler(this.NestedDataObjectChanged);
                // The same flag as in Activate, so only handlers that were added are removed.
                if (this.allowTransientEvents)
                {
                    events.DataAttributeTransientAdded -= new DataAttributeEventHandler(this.AttributeChanged);
                    events.DataAttributeTransientRemoved -= new DataAttributeEventHandler(this.AttributeChanged);
                    events.DataAttributeTransientChanged -= new DataAttributeEventHandler(this.AttributeChanged);
                    events.NestedDataObjectTransientChanged -= new NestedDataObjectEventHandler(this.NestedDataObjectChanged);
                }
            }
            catch (Exception ex)
            {
                JLog.Error = ex;
            }
        }

        /// <summary>
        /// The attribute values are dropped. Subscribers get the object and tags and must read
        /// current values from the object themselves.
        /// </summary>
        private void AttributeChanged(IDataObject obj, uint[] tags, IDataAttributeValue[] values)
        {
            if (this.Change != null)
            {
                this.Change(obj, tags);
                if (Display.Basic.Notifier.LogCallbacks)
                {
                    // The callback is logged after the subscribers have run, and only when
                    // Notifier.LogCallbacks is enabled.
                    JLog.Callback(this.source, this.Change, false);
                }
            }
        }

        /// <summary>
        /// Nested-object events reach the same Change event as attribute events. The nested object
        /// arrays are discarded, so subscribers cannot tell the two kinds apart.
        /// </summary>
        private void NestedDataObjectChanged(IDataObject obj, uint[] tags, IDataObject[][] values)
        {
            if (this.Change != null)
            {
                this.Change(obj, tags);
                if (Display.Basic.Notifier.LogCallbacks)
                {
                    JLog.Callback(this.source, this.Change, false);
                }
            }
        }
    }
}
