/*
 * Exposes a viewer's settings, held in a tree of DICOM-style data objects, as typed C# properties.
 * Most settings live in one of two child lists on the viewer's data object: named property objects
 * under LocalPropertiesTag, found by GetProperty, and named elements under LocalElementsTag, found
 * by GetElement. Each child is identified by the string stored under its NameTag. Property setters
 * create and append a missing child through AddProperty, and several remove it again when the
 * value is false or empty, so absence reads back as the default. Element-backed setters never
 * create elements: they write only into elements already present, and reach the indexer and cine
 * data through the Renderer element wrapped in a second codec. Lookup and parse failures are
 * logged to JLog.Error and answered with a default value.
 */
using System;
using System.Drawing;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
    /// <summary>
    /// DICOM Codec for an entire viewer control
    /// </summary>
    public class ViewerControlCodec : DICOMCodec
    {
		#region attribute tags

		/// <summary>
		/// Every child property or element carries its identifying string under NameTag; GetName,
		/// SetName and the name comparisons in GetProperty and GetElement all depend on this one
		/// tag.
		/// </summary>
		private const uint NameTag = 0x40075000u;
		private const uint LayoutConfigTag = 0x40075002u;
		/// <summary>
		/// Scalar property values are written under StringValueTag as single-entry string arrays,
		/// even when they are numbers or colors, and are parsed again on read.
		/// </summary>
		private const uint StringValueTag = 0x40075004u;
		/// <summary>
		/// Boolean rendering flags are stored as the int 1 under FlagValueTag; a false flag is
		/// represented by removing its property object, not by storing 0.
		/// </summary>
		private const uint FlagValueTag = 0x40075008u;
		/// <summary>
		/// Gamma values are stored as a float array under this tag.
		/// </summary>
		private const uint SingleValuesTag = 0x4007500Bu;
		/// <summary>
		/// Holds the viewer's named child elements, such as #LayoutManager, #Renderer and
		/// #CurrencyState; GetElement and AddElement work on this list.
		/// </summary>
		private const uint LocalElementsTag = 0x40075010u;
		/// <summary>
		/// Holds the viewer's named property objects; GetProperty, AddProperty and RemoveProperty
		/// rebuild or scan this list.
		/// </summary>
		private const uint LocalPropertiesTag = 0x40075011u;
		private const uint LayoutStringTag = 0x40075101u;
		/// <summary>
		/// These indexer tags are read from the #Indexer element found inside the #Renderer
		/// element, not from the viewer's own element list.
		/// </summary>
		private const uint IndexerPinTag = 0x4007510Au;
		private const uint IndexerTotalTag = 0x40075111u;
		private const uint IndexerOffsetTag = 0x40075112u;
		private const uint IndexerPathsTag = 0x40075114u;
		private const uint BlankTag = 0x40075120u;
		private const uint CinePlayTag = 0x40075122u;
		/// <summary>
		/// Selection and input-grab state live in the #CurrencyState element under these two tags.
		/// </summary>
		private const uint SelectedCellTag = 0x40075181u;
		private const uint InputGrabbedTag = 0x40075186u;

		/// <summary>
		/// Object type passed to DataItemsFactoryUtil.CreateDataObject whenever a missing property
		/// object is created.
		/// </summary>
		private const string ElementObjectId = "Element";
		/// <summary>
		/// Property name used only by FrameOfReferenceUid; it is not one of the ViewerProperty
		/// names.
		/// </summary>
		private const string FrameOfReferenceUidProperty = "#frameOfReferenceUid";
		/// <summary>
		/// Returned by LayoutString when no layout string is stored; Layout parses it as one column
		/// by one row.
		/// </summary>
		private const string DefaultLayout = "1x1";

		#endregion

		#region ViewerElement struct

		/// <summary>
		/// Organizational structure for elements UID's for a viewer object and aliases used
		/// </summary>
		public struct ViewerElement
		{
			/// <summary>
			/// Element LayoutManager
			/// </summary>
			public const string LayoutManager = "#LayoutManager";
			/// <summary>
			/// Element Renderer
			/// </summary>
			public const string Renderer = "#Renderer";
			/// <summary>
			/// Element CurrencyState
			/// </summary>
			public const string CurrencyState = "#CurrencyState";
			/// <summary>
			/// Element Indexer
			/// </summary>
			public const string Indexer = "#Indexer";
			/// <summary>
			/// Element Cine
			/// </summary>
			public const string Cine = "#Cine";
		}

		#endregion

		#region ViewerProperty struct

		/// <summary>
		/// Organizational structure for property UID's for a viewer object and aliases used
		/// </summary>
		public struct ViewerProperty
		{
			/// <summary>
			/// Property ViewMode
			/// </summary>
			public const string ViewMode = "#viewMode";
			/// <summary>
			/// Property Gamma
			/// </summary>
			public const string Gamma = "#gamma";
			/// <summary>
			/// Property BorderWidth
			/// </summary>
			public const string BorderWidth = "#borderWidth";
			/// <summary>
			/// Property BorderColor
			/// </summary>
			public const string BorderColor = "#borderColor";
			/// <summary>
			/// Property BackColor
			/// </summary>
			public const string BackColor = "#backColor";
			/// <summary>
			/// Property BorderColorActive
			/// </summary>
			public const string BorderColorActive = "#borderColorActive";
			/// <summary>
			/// Property GfxPlugin
			/// </summary>
			public const string GfxPlugin = "#gfxPlugin";
			/// <summary>
			/// Flag enabling contrasted graphics rendering
			/// </summary>
			public const string ContrastedGfx = "#contrastedGfx";
			/// <summary>
			/// Flag enabling outlined graphics rendering
			/// </summary>
			public const string OutlinedGfx = "#outlinedGfx";
			/// <summary>
			/// Flag disabling smooth graphics rendering
			/// </summary>
			public const string SmoothenedGfx = "#smoothenedGfx";
		}

		#endregion

		#region IViewer Properties

		/// <summary>
		/// The getter parses the first stored string and falls back to 4 when the property is
		/// missing, holds no strings, or fails with a FormatException, which is logged. The setter
		/// creates the property when needed, so even writing 4 leaves an explicit entry.
		/// </summary>
		public Int32 BorderWidth
		{
			get
			{
				IDataObject propertyObj = GetProperty(ViewerProperty.BorderWidth);
				if (propertyObj != null)
				{
					string[] propValue = ((IDataObjectReadAccess)propertyObj).GetString(StringValueTag);
					if (propValue != null && propValue.Length > 0)
					{
						try
						{
							return Utils.ParseInt(propValue[0]);
						}
						catch (FormatException e)
						{
							JLog.Error = e;
						}
					}
				}
				return 4;
			}
			set
			{
				IDataObject propertyObj = GetProperty(ViewerProperty.BorderWidth);
				string[] prop = { Convert.ToString(value) };
				if (propertyObj != null)
				{
					DAIUtil.SetStringArrayValue(propertyObj, StringValueTag, prop);
				}
				else
				{
					// A new property object is built from the viewer's own data dictionary and
					// named before it is appended; without the name, GetProperty could never find
					// it again and each write would add another copy.
					IDataObject newProperty = DataItemsFactoryUtil.CreateDataObject(ElementObjectId, ((IGetDataDictionary)this.DataObject).Dictionary, null);
					SetName(newProperty, ViewerProperty.BorderWidth);
					DAIUtil.SetStringArrayValue(newProperty, StringValueTag, prop);
					AddProperty(newProperty);
				}
			}
        }

        /// <summary>
        /// Returns Color.Empty when no value is stored or parsing fails.
        /// </summary>
        public Color BorderColor {
            get {
                Color theColor = Color.Empty;
                IDataObject propertyObj = GetProperty(ViewerProperty.BorderColor);
                if (propertyObj != null) {
                    string[] propValue = ((IDataObjectReadAccess)propertyObj).GetString(StringValueTag);
                    if (propValue != null && propValue.Length > 0) {
                        try {
							Int32 rgb = Utils.ParseInt(propValue[0]);
                            // ORing in 0xFF000000 forces the alpha byte to 255. For example, a
                            // stored "255" becomes 0xFF0000FF (opaque blue), and any alpha saved
                            // by the setter is replaced with full opacity.
                            theColor = Color.FromArgb(unchecked((int)0xFF000000u) | rgb);
                        } catch (FormatException e) {
                            JLog.Error = e;
                        }
                    }
                }

                return theColor;
            }
            set {
                IDataObject propertyObj = GetProperty(ViewerProperty.BorderColor);
                // ToArgb gives the signed 32-bit ARGB value in decimal. For example, Color.Red is
                // stored as "-65536". Color.Empty is stored as "0", which the getter reads back as
                // opaque black, not as Color.Empty.
                string[] prop = { value.ToArgb().ToString() };
                if (propertyObj != null) {
                    DAIUtil.SetStringArrayValue(propertyObj, StringValueTag, prop);
                } else {
                    IDataObject newProperty = DataItemsFactoryUtil.CreateDataObject(ElementObjectId, ((IGetDataDictionary)this.DataObject).Dictionary, null);
                    SetName(newProperty, ViewerProperty.BorderColor);
                    DAIUtil.SetStringArrayValue(newProperty, StringValueTag, prop);
                    AddProperty(newProperty);
                }
            }
        }

        /// <summary>
        /// Same storage and parsing as BorderColor, but under the #backColor property.
        /// </summary>
        public Color BackColor {
            get {
                Color theColor = Color.Empty;
                IDataObject propertyObj = GetProperty(ViewerProperty.BackColor);
                if (propertyObj != null) {
                    string[] propValue = ((IDataObjectReadAccess)propertyObj).GetString(StringValueTag);
                    if (propValue != null && propValue.Length > 0) {
                        try {
							Int32 rgb = Utils.ParseInt(propValue[0]);
                            theColor = Color.FromArgb(unchecked((int)0xFF000000u) | rgb);
                        } catch (FormatException e) {
                            JLog.Error = e;
                        }
                    }
                }

                return theColor;
            }
            set {
                IDataObject propertyObj = GetProperty(ViewerProperty.BackColor);
                string[] prop = { value.ToArgb().ToString() };
                if (propertyObj != null) {
                    DAIUtil.SetStringArrayValue(propertyObj, StringValueTag, prop);
                } else {
                    IDataObject newProperty = DataItemsFactoryUtil.CreateDataObject(ElementObjectId, ((IGetDataDictionary)this.DataObject).Dictionary, null);
                    SetName(newProperty, ViewerProperty.BackColor);
                    DAIUtil.SetStringArrayValue(newProperty, StringValueTag, prop);
                    AddProperty(newProperty);
                }
            }
        }

        /// <summary>
        /// Same storage and parsing as BorderColor, but under the #borderColorActive property.
        /// </summary>
        public Color BorderColorActive {
            get {
                Color theColor = Color.Empty;
                IDataObject propertyObj = GetProperty(ViewerProperty.BorderColorActive);
                if (propertyObj != null) {
                    string[] propValue = ((IDataObjectReadAccess)propertyObj).GetString(StringValueTag);
                    if (propValue != null && propValue.Length > 0) {
                        try {
							Int32 rgb = Utils.ParseInt(propValue[0]);
                            theColor = Color.FromArgb(unchecked((int)0xFF000000u) | rgb);
                        } catch (FormatException e) {
                            JLog.Error = e;
                        }
                    }
                }

                return theColor;
            }
            set {
                IDataObject propertyObj = GetProperty(ViewerProperty.BorderColorActive);
                string[] prop = { value.ToArgb().ToString() };
                if (propertyObj != null) {
                    DAIUtil.SetStringArrayValue(propertyObj, StringValueTag, prop);
                } else {
                    IDataObject newProperty = DataItemsFactoryUtil.CreateDataObject(ElementObjectId, ((IGetDataDictionary)this.DataObject).Dictionary, null);
                    SetName(newProperty, ViewerProperty.BorderColorActive);
                    DAIUtil.SetStringArrayValue(newProperty, StringValueTag, prop);
                    AddProperty(newProperty);
                }
            }
		}

		/// <summary>
		/// Reads and writes the viewer object's own NameTag. Reading returns null when none is set,
		/// and SetName ignores a null value, so assigning null leaves the old name in place.
		/// </summary>
		public string Name
		{
			get
			{
				return GetName(this.DataObject);
			}
			set
			{
				SetName(this.DataObject, value);
			}
		}

		#endregion

		#region Viewer custom properties

		/// <summary>
		/// Returns whatever float array is stored, or null when there is no gamma property.
		/// </summary>
		public float[] GammaCorrection
		{
			get
			{
				float[] gammaValues = null;
				IDataObject gammaElem = GetProperty(ViewerProperty.Gamma);
				if (gammaElem != null)
				{
					gammaValues = ((IDataObjectReadAccess)gammaElem).GetSingle(SingleValuesTag);
				}
				return gammaValues;
			}
			set
			{
				IDataObject gammaElem = GetProperty(ViewerProperty.Gamma);
				if (gammaElem != null)
				{
					// A null or empty array removes the gamma property entirely instead of storing
					// an empty value, so the getter then returns null.
					if (value != null && value.Length > 0)
					{
						DAIUtil.SetSingleArrayValue(gammaElem, SingleValuesTag, value);
					}
					else
					{
						RemoveProperty(gammaElem);
					}
				}
				else if (value != null && value.Length > 0)
				{
					IDataObject gammaProperty = DataItemsFactoryUtil.CreateDataObject(ElementObjectId, ((IGetDataDictionary)this.DataObject).Dictionary, null);
					SetName(gammaProperty, ViewerProperty.Gamma);
					DAIUtil.SetSingleArrayValue(gammaProperty, SingleValuesTag, value);
					AddProperty(gammaProperty);
				}
			}
		}

		/// <summary>
		/// Both a missing value and an unrecognised value yield ViewMode.Software; only the
		/// unrecognised case is logged.
		/// </summary>
		public ViewMode ViewMode
		{
			get
			{
				ViewMode viewMode = ViewMode.Software;
				IDataObject element = this.GetProperty(ViewerProperty.ViewMode);
				if (element != null)
				{
					string[] values = ((IDataObjectReadAccess)element).GetString(StringValueTag);
					if (values != null && values.Length > 0)
					{
						// Matching against each mode's Id ignores case, so stored text such as
						// "GDI" or "gdi" selects the same mode. The setter always writes the Id
						// itself.
						if (Compare.EqualsIgnoreCase(values[0], ViewMode.Software.Id))
						{
							viewMode = ViewMode.Software;
						}
						else if (Compare.EqualsIgnoreCase(values[0], ViewMode.Gdi.Id))
						{
							viewMode = ViewMode.Gdi;
						}
						else if (Compare.EqualsIgnoreCase(values[0], ViewMode.Direct3D.Id))
						{
							viewMode = ViewMode.Direct3D;
						}
						else
						{
							JLog.Error = "Unknown viewMode:" + values[0];
						}
					}
				}
				return viewMode;
			}
			set
			{
				string[] values = new string[] { value.Id };
				IDataObject element = GetProperty(ViewerProperty.ViewMode);
				if (element != null)
				{
					DAIUtil.SetStringArrayValue(element, StringValueTag, values);
				}
				else
				{
					IDataObject newElement = DataItemsFactoryUtil.CreateDataObject(ElementObjectId, ((IGetDataDictionary)this.DataObject).Dictionary, null);
					SetName(newElement, ViewerProperty.ViewMode);
					DAIUtil.SetStringArrayValue(newElement, StringValueTag, values);
					AddProperty(newElement);
				}
			}
		}

		/// <summary>
		/// True only when the property exists and its first FlagValueTag integer is nonzero. The
		/// setter keeps that representation by writing 1 for true and deleting the property for
		/// false.
		/// </summary>
		public bool ContrastedGfx
		{
			get
			{
				IDataObject element = GetProperty(ViewerProperty.ContrastedGfx);
				return element != null && ((IDataObjectReadAccess)element).GetInt32(FlagValueTag)[0] != 0;
			}
			set
			{
				IDataObject element = GetProperty(ViewerProperty.ContrastedGfx);
				if (element != null)
				{
					if (value)
					{
						DAIUtil.SetInt32Value(element, FlagValueTag, 1);
					}
					else
					{
						RemoveProperty(element);
					}
				}
				else if (value)
				{
					IDataObject newElement = DataItemsFactoryUtil.CreateDataObject(ElementObjectId, ((IGetDataDictionary)this.DataObject).Dictionary, null); 
					SetName(newElement, ViewerProperty.ContrastedGfx);
					DAIUtil.SetInt32Value(newElement, FlagValueTag, 1);
					AddProperty(newElement);
				}
			}
		}

		/// <summary>
		/// Same presence-plus-nonzero flag scheme as ContrastedGfx, under #outlinedGfx.
		/// </summary>
		public bool OutlinedGfx
		{
			get
			{
				IDataObject element = GetProperty(ViewerProperty.OutlinedGfx);
				return element != null && ((IDataObjectReadAccess)element).GetInt32(FlagValueTag)[0] != 0;
			}
			set
			{
				IDataObject element = GetProperty(ViewerProperty.OutlinedGfx);
				if (element != null)
				{
					if (value)
					{
						DAIUtil.SetInt32Value(element, FlagValueTag, 1);
					}
					else
					{
						RemoveProperty(element);
					}
				}
				else if (value)
				{
					IDataObject newElement = DataItemsFactoryUtil.CreateDataObject(ElementObjectId, ((IGetDataDictionary)DataObject).Dictionary, null);
					SetName(newElement, ViewerProperty.OutlinedGfx);
					DAIUtil.SetInt32Value(newElement, FlagValueTag, 1);
					AddProperty(newElement);
				}
			}
		}

		/// <summary>
		/// Same presence-plus-nonzero flag scheme as ContrastedGfx, under #smoothenedGfx. The
		/// getter reports only whether the flag is stored.
		/// </summary>
		public bool SmoothenedGfx
		{
			get
			{
				IDataObject element = GetProperty(ViewerProperty.SmoothenedGfx);
				return element != null && ((IDataObjectReadAccess)element).GetInt32(FlagValueTag)[0] != 0;
			}
			set
			{
				IDataObject element = GetProperty(ViewerProperty.SmoothenedGfx);
				if (element != null)
				{
					if (value)
					{
						DAIUtil.SetInt32Value(element, FlagValueTag, 1);
					}
					else
					{
						RemoveProperty(element);
					}
				}
				else if (value)
				{
					IDataObject newElement = DataItemsFactoryUtil.CreateDataObject(ElementObjectId, ((IGetDataDictionary)DataObject).Dictionary, null);
					SetName(newElement, ViewerProperty.SmoothenedGfx);
					DAIUtil.SetInt32Value(newElement, FlagValueTag, 1);
					AddProperty(newElement);
				}
			}
		}

		/// <summary>
		/// Returns the stored plugin names, or null when the property is absent. Assigning null or
		/// an empty array deletes the property, which is how RemoveGfxPlugin clears the last entry.
		/// </summary>
		public string[] GfxPlugins
		{
			get
			{
				IDataObject propertyObj = this.GetProperty(ViewerProperty.GfxPlugin);
				if (propertyObj != null)
				{
					return ((IDataObjectReadAccess)propertyObj).GetString(StringValueTag);
				}
				return null;
			}
			set
			{
				IDataObject propertyObj = this.GetProperty(ViewerProperty.GfxPlugin);
				if (propertyObj != null)
				{
					if (value != null && value.Length > 0)
					{
						DAIUtil.SetStringArrayValue(propertyObj, StringValueTag, value);
					}
					else
					{
						this.RemoveProperty(propertyObj);
					}
				}
				else if (value != null && value.Length > 0)
				{
					IDataObject newProperty = DataItemsFactoryUtil.CreateDataObject(ElementObjectId, ((IGetDataDictionary)DataObject).Dictionary, null);
					SetName(newProperty, ViewerProperty.GfxPlugin);
					DAIUtil.SetStringArrayValue(newProperty, StringValueTag, value);
					AddProperty(newProperty);
				}
			}
		}

		#endregion

		#region Viewer custom elements

		/// <summary>
		/// Returns -1 when the #CurrencyState element or its value is missing. The setter has no
		/// effect without that element, because element-backed setters never create elements.
		/// </summary>
		public int SelectedCell
		{
			get
			{
				IDataObject element = GetElement(ViewerElement.CurrencyState);
				if (element != null)
				{
					int[] cellIndexes = ((IDataObjectReadAccess)element).GetInt32(SelectedCellTag);
					if (cellIndexes != null && cellIndexes.Length > 0)
					{
						return cellIndexes[0];
					}
				}
				return -1;
			}
			set
			{
				IDataObject element = GetElement(ViewerElement.CurrencyState);
				if (element != null)
				{
					DAIUtil.SetInt32Value(element, SelectedCellTag, value);
				}
			}
		}

		/// <summary>
		/// Stored as int 1 or 0 in #CurrencyState. A missing element or value reads as false, and a
		/// write without the element is dropped.
		/// </summary>
		public bool InputGrabbed
		{
			get
			{
				IDataObject element = GetElement(ViewerElement.CurrencyState);
				if (element != null)
				{
					int[] values = ((IDataObjectReadAccess)element).GetInt32(InputGrabbedTag);
					if (values != null && values.Length > 0)
					{
						return values[0] != 0;
					}
				}
				return false;
			}
			set
			{
				IDataObject element = GetElement(ViewerElement.CurrencyState);
				if (element != null)
				{
					DAIUtil.SetInt32Value(element, InputGrabbedTag, value ? 1 : 0);
				}
			}
		}

		/// <summary>
		/// Only the first layout config object under LayoutConfigTag is used, and only its first
		/// string. If the #LayoutManager element, the config or the string is missing, the getter
		/// returns "1x1" and the setter writes nothing.
		/// </summary>
		public string LayoutString
		{
			get
			{
				IDataObject element = GetElement(ViewerElement.LayoutManager);
				if (element != null)
				{
					// Reads the first layout config object, if the layout manager element holds one.
					IDataObject[] configs = ((IDataObjectReadAccess)element).GetDataObject(LayoutConfigTag);
					IDataObject layoutConfig = (configs != null && configs.Length > 0) ? configs[0] : null;
					if (layoutConfig != null)
					{
						string[] layoutStrings = ((IDataObjectReadAccess)layoutConfig).GetString(LayoutStringTag);
						if (layoutStrings != null && layoutStrings.Length> 0)
						{
							return layoutStrings[0];
						}
					}
				}
				return DefaultLayout;
			}
			set
			{
				IDataObject element = GetElement(ViewerElement.LayoutManager);
				if (element != null)
				{
					IDataObject[] configs = ((IDataObjectReadAccess)element).GetDataObject(LayoutConfigTag);
					IDataObject layoutConfig = (configs != null && configs.Length > 0) ? configs[0] : null;
					if (layoutConfig != null)
					{
						DAIUtil.SetStringArrayValue(layoutConfig, LayoutStringTag, new string[] { value });
					}
				}
			}
		}
		
		/// <summary>
		/// Derived entirely from LayoutString. Width is the column count parsed from the text left
		/// of 'x', and Height is the row count from the text right of it, cut at '/'. For example,
		/// "2x3/1" gives Size(2, 3).
		/// </summary>
		public Size Layout
		{
			get
			{
				String layoutString = LayoutString;
				int rows = 1;
				int cols = 1;
				// Strings of two characters or fewer skip parsing and stay at 1x1.
				if (layoutString != null && layoutString.Length > 2)
				{
					string colsText = StringUtils.LeftString(layoutString, 'x');
					string rowsText = StringUtils.RightString(layoutString, 'x');
					rowsText = StringUtils.LeftString(rowsText, '/');
					try
					{
						// If the column count parses but the row count throws, the parsed column
						// count is kept and rows stays 1, because the assignments happen in
						// sequence before the catch.
						cols = int.Parse(colsText);
						rows = int.Parse(rowsText);
					}
					catch (FormatException e)
					{
						JLog.Error = e;
					}
				}
				return new Size(cols, rows);
			}
			set
			{
				// Writes "WxH", for example "3x2" for Size(3, 2). Through the LayoutString setter
				// this is silently dropped when no layout config exists.
				LayoutString = value.Width + "x" + value.Height;
			}
		}

		/// <summary>
		/// Reads from the #Indexer element nested inside #Renderer. Returns 0 when either element
		/// is missing.
		/// </summary>
		public int IndexerOffset
		{
			get
			{
				IDataObject parentObj = GetElement(ViewerElement.Renderer);
				if (parentObj != null)
				{
					// The Renderer element is wrapped in a fresh codec so that its own element
					// list can be searched with GetElement. Nothing is cached, so every access
					// repeats both lookups.
					ViewerControlCodec parentCodec = new ViewerControlCodec(parentObj);
					IDataObject element = parentCodec.GetElement(ViewerElement.Indexer);
					if (element != null)
					{
						return DAIUtil.GetInt32Value(element, IndexerOffsetTag);
					} 
				}
				return 0;
			}
			set
			{
				IDataObject parentObj = GetElement(ViewerElement.Renderer);
				if (parentObj != null)
				{
					ViewerControlCodec parentCodec = new ViewerControlCodec(parentObj);
					IDataObject element = parentCodec.GetElement(ViewerElement.Indexer);
					if (element != null)
					{
						DAIUtil.SetInt32Value(element, IndexerOffsetTag, value);
					}
				}
			}
		}
		/// <summary>
		/// Same #Renderer to #Indexer path as IndexerOffset, stored as an unsigned integer. Reads
		/// as 0u when the path is missing.
		/// </summary>
		public uint IndexerTotal {
			get {
				IDataObject parentObj = GetElement(ViewerElement.Renderer);
				if (parentObj != null)
				{
					ViewerControlCodec parentCodec = new ViewerControlCodec(parentObj);
					IDataObject element = parentCodec.GetElement(ViewerElement.Indexer);
                    if (element != null) {
                        return DAIUtil.GetUInt32Value(element, IndexerTotalTag);
                    }
                }
                return 0u;
            }
            set {
                IDataObject parentObj = GetElement(ViewerElement.Renderer);
				if (parentObj != null)
				{
					ViewerControlCodec parentCodec = new ViewerControlCodec(parentObj);
					IDataObject element = parentCodec.GetElement(ViewerElement.Indexer);
                    if (element != null) {
                        DAIUtil.SetUInt32Value(element, IndexerTotalTag, value);
                    }
                }
            }
        }

		/// <summary>
		/// Same #Renderer to #Indexer path, stored as a string. Reads as null when the path is
		/// missing, and writes are dropped in that case.
		/// </summary>
		public string IndexerPin
		{
			get
			{
				IDataObject parentObj = GetElement(ViewerElement.Renderer);
				if (parentObj != null)
				{
					ViewerControlCodec parentCodec = new ViewerControlCodec(parentObj);
					IDataObject element = parentCodec.GetElement(ViewerElement.Indexer);
					if (element != null)
					{
						return DAIUtil.GetStringValue(element, IndexerPinTag);
					}
				}
				return null;
			}
			set
			{
				IDataObject parentObj = GetElement(ViewerElement.Renderer);
				if (parentObj != null)
				{
					ViewerControlCodec parentCodec = new ViewerControlCodec(parentObj);
					IDataObject element = parentCodec.GetElement(ViewerElement.Indexer);
					if (element != null)
					{
						DAIUtil.SetStringValue(element, IndexerPinTag, value);
					}
				}
			}
		}
		/// <summary>
		/// Same #Renderer to #Indexer path, stored as an int under BlankTag. Reads as 0 when the
		/// path is missing.
		/// </summary>
		public Int32 Blank
		{
			get
			{
				IDataObject parentObj = GetElement(ViewerElement.Renderer);
				if (parentObj != null)
				{
					ViewerControlCodec parentCodec = new ViewerControlCodec(parentObj);
					IDataObject element = parentCodec.GetElement(ViewerElement.Indexer);
					if (element != null)
					{
						return DAIUtil.GetInt32Value(element, BlankTag);
					}
				}
				return 0;
			}
			set
			{
				IDataObject parentObj = GetElement(ViewerElement.Renderer);
				if (parentObj != null)
				{
					ViewerControlCodec parentCodec = new ViewerControlCodec(parentObj);
					IDataObject element = parentCodec.GetElement(ViewerElement.Indexer);
					if (element != null)
					{
						DAIUtil.SetInt32Value(element, BlankTag, value);
					}
				}
			}
		}

		/// <summary>
		/// Returns the indexer's data object array, or null when the #Renderer or #Indexer element
		/// is missing. The setter hands the array to DAIUtil as it is given.
		/// </summary>
		public IDataObject[] IndexerPaths {
			get {
				IDataObject parentObj = GetElement(ViewerElement.Renderer);
				if (parentObj != null)
				{
					ViewerControlCodec parentCodec = new ViewerControlCodec(parentObj);
					IDataObject element = parentCodec.GetElement(ViewerElement.Indexer);
                    if (element != null) {
                        return DAIUtil.GetDataObjectArrayValue(element, IndexerPathsTag);
                    }
                }
                return null;
            }
            set {
                IDataObject parentObj = GetElement(ViewerElement.Renderer);
				if (parentObj != null)
				{
					ViewerControlCodec parentCodec = new ViewerControlCodec(parentObj);
					IDataObject element = parentCodec.GetElement(ViewerElement.Indexer);
                    if (element != null) {
                        DAIUtil.SetDataObjectArrayValue(element, IndexerPathsTag, value);
                    }
                }
            }
        }

		/// <summary>
		/// Uses the #Cine element inside #Renderer rather than #Indexer. The flag is stored as 1 or
		/// 0 and reads as false when either element is missing.
		/// </summary>
		public bool CinePlay {
			get {
				IDataObject parentObj = GetElement(ViewerElement.Renderer);
				if (parentObj != null)
				{
					ViewerControlCodec parentCodec = new ViewerControlCodec(parentObj);
					IDataObject element = parentCodec.GetElement(ViewerElement.Cine);
                    if (element != null) {
                        return DAIUtil.GetInt32Value(element, CinePlayTag) != 0;
                    }
                }
                return false;
            }
            set {
                IDataObject parentObj = GetElement(ViewerElement.Renderer);
				if (parentObj != null)
				{
					ViewerControlCodec parentCodec = new ViewerControlCodec(parentObj);
					IDataObject element = parentCodec.GetElement(ViewerElement.Cine);
                    if (element != null) {
                        DAIUtil.SetInt32Value(element, CinePlayTag, value ? 1 : 0);
                    }
                }
            }
		}

		/// <summary>
		/// Returns string.Empty, not null, when the property is missing.
		/// </summary>
		public string FrameOfReferenceUid {
			get {
				IDataObject element = GetProperty(FrameOfReferenceUidProperty);
				if (element != null)
				{
					return DAIUtil.GetStringValue(element, StringValueTag);
				}
				return string.Empty;
			}
			set {
				IDataObject element = GetProperty(FrameOfReferenceUidProperty);
				bool newProperty = false;
				if (element == null)
				{
					element = DataItemsFactoryUtil.CreateDataObject(ElementObjectId, ((IGetDataDictionary)DataObject).Dictionary, null);
					// The name is written through DAIUtil directly rather than SetName. The value
					// is set before the object is appended, so the property enters the list
					// already complete.
					DAIUtil.SetStringValue(element, NameTag, FrameOfReferenceUidProperty);
					newProperty = true;
				}
				if (element != null)
				{
					DAIUtil.SetStringValue(element, StringValueTag, value);
				}
				if (newProperty)
				{
					AddProperty(element);
				}
			}
		}

		#endregion

		#region constructors

		/// <summary>
		/// All accessors work on the base class's DataObject. The indexer and cine properties also
		/// use this constructor to wrap the Renderer element.
		/// </summary>
		public ViewerControlCodec(object source): base(source)
        {
        }

		#endregion

		#region IViewer methods

		/// <summary>
		/// Reads the current list, appends the name, and writes the whole array back through the
		/// GfxPlugins setter. No check for an existing entry is made here.
		/// </summary>
		public void AddGfxPlugin(string plugin)
		{
			var plugins = GfxPlugins;
			if (plugins == null || plugins.Length == 0)
			{
				plugins = new[] {plugin};
			}
			else
			{
				plugins = (string[]) ArrayFactory.AddElement(plugins , plugin);
			}
			GfxPlugins = plugins;
		}

		/// <summary>
		/// Array.IndexOf uses string equality, which is case-sensitive, and only its first match is
		/// removed. If nothing matches, nothing is written.
		/// </summary>
		public void RemoveGfxPlugin(string plugin)
		{
			var plugins = GfxPlugins;
			if (plugins != null && plugins.Length > 0)
			{
				var index = Array.IndexOf(plugins, plugin);
				if (index >= 0)
				{
					plugins = (string[])ArrayFactory.RemoveElement(plugins, index);
					// If the resulting array is empty, the GfxPlugins setter deletes the property
					// instead of storing an empty list.
					GfxPlugins = plugins;
				}
			}
		}
		#endregion

		#region private helper methods

		/// <summary>
		/// Returns the first string under NameTag, or null for a null object or a missing name.
		/// </summary>
		private static string GetName(IDataObject obj)
		{
			string name = null;
			if (obj != null)
			{
				string[] names = ((IDataObjectReadAccess)obj).GetString(NameTag);
				if (names != null && names.Length > 0)
				{
					name = names[0];
				}
			}
			return name;
		}

		/// <summary>
		/// Does nothing when either the object or the name is null.
		/// </summary>
		private static void SetName(IDataObject obj, string name)
		{
			if (obj != null && name != null)
			{
				DAIUtil.SetStringValue(obj, NameTag, name);
			}
		}

		#region getProperty

		/// <summary>
		/// A linear scan that returns the first child whose name equals propertyName under C#
		/// string equality, which is case-sensitive; null entries are skipped. Any exception is
		/// logged and reported as null, which the setters treat as a missing property and answer by
		/// creating a new one.
		/// </summary>
		private IDataObject GetProperty(string propertyName)
		{
			try
			{
				var properties = ((IDataObjectReadAccess)DataObject).GetDataObject(LocalPropertiesTag);
				if (properties != null)
				{
					foreach (var prop in properties)
					{
						if (prop != null)
						{
						    var name = GetName(prop);
						    if (name == propertyName)
						    {
						        return prop;
						    }
						}
						
					}
				}
			}
			catch (Exception e)
			{
				JLog.Error = e;
			}
			return null;
		}

		/// <summary>
		/// Builds an array one slot longer, copies the existing properties into it, and puts the
		/// new object last. The whole array is then written back, because the stored array is
		/// replaced rather than grown in place. On an exception the property is not added and the
		/// error is logged.
		/// </summary>
		private void AddProperty(IDataObject property)
		{
			try
			{
				var properties = ((IDataObjectReadAccess)DataObject).GetDataObject(LocalPropertiesTag);
				if (properties == null)
				{
					properties = new[] { property };
				}
				else
				{
					IDataObject[] objTemp = new IDataObject[properties.Length + 1];
					properties.CopyTo(objTemp, 0);
					properties = objTemp;
					properties[properties.Length - 1] = property;
				}
				SetObjectArray(LocalPropertiesTag, properties);
			}
			catch (Exception e)
			{
				JLog.Error = e;
			}
		}

		/// <summary>
		/// Works on the raw attribute value rather than a copied object array. DICOMCodecUtils
		/// appends the object and its result is stored back into the same attribute.
		/// </summary>
		private void AddPropertyEff(IDataObject property)
		{
			try
			{
				var properties = DataObject.GetAttributeValue(LocalPropertiesTag);
				if (properties == null)
				{
					var props = new[] { property };
					SetObjectArray(LocalPropertiesTag, props);
				}
				else
				{
					var objArray = (IDataObjectArray)properties;
					objArray = DICOMCodecUtils.AddToObjectArray(objArray, property);
					((IDataAttributeWriteAccess)properties).DataObject = DICOMCodecUtils.ConvertToArray(objArray);
				}
			}
			catch (Exception e)
			{
				JLog.Error = e;
			}
		}

		/// <summary>
		/// Matches by reference, not by name, so it removes every slot holding that exact object.
		/// The list is rewritten only when its length changed.
		/// </summary>
		private void RemoveProperty(IDataObject property)
		{
			try
			{
				var properties = ((IDataObjectReadAccess)DataObject).GetDataObject(LocalPropertiesTag);
				if (properties == null)
				{
					return;
				}
				var newList = new System.Collections.Generic.List<IDataObject>();
				foreach (var prop in properties)
				{
					if (!ReferenceEquals(prop, property))
					{
						newList.Add(prop);
					}
				}
				if (newList.Count != properties.Length)
				{
					SetObjectArray(LocalPropertiesTag, newList.ToArray());
				}
			}
			catch (Exception e)
			{
				JLog.Error = e;
			}
		}

		/// <summary>
		/// Attribute-level counterpart of RemoveProperty: DICOMCodecUtils removes the object from
		/// the array, and the converted result replaces the attribute's data object.
		/// </summary>
		private void RemovePropertyEff(IDataObject property)
		{
			try
			{
				var properties = DataObject.GetAttributeValue(LocalPropertiesTag);
				if (properties == null)
				{
					return;
				}
				var objArray = (IDataObjectArray)properties;
				objArray = DICOMCodecUtils.RemoveFromObjectArray(objArray, property);
				((IDataAttributeWriteAccess)properties).DataObject = DICOMCodecUtils.ConvertToArray(objArray);
			}
			catch (Exception e)
			{
				JLog.Error = e;
			}
		}

		#endregion

		#region getElement

		/// <summary>
		/// Same first-match, case-sensitive name scan as GetProperty, but over the element list
		/// under LocalElementsTag. Errors are logged and reported as null.
		/// </summary>
		private IDataObject GetElement(string elementName)
		{
			try
			{
				var elements = ((IDataObjectReadAccess)DataObject).GetDataObject(LocalElementsTag);
				if (elements != null)
				{
					foreach (var elem in elements)
					{
						if (elem != null)
						{
						    var name = GetName(elem);
						    if (name == elementName)
						    {
						        return elem;
						    }
						}
						
					}
				}
			}
			catch (Exception e)
			{
				JLog.Error = e;
			}
			return null;
		}

		/// <summary>
		/// Appends to the element list with the same copy-and-replace steps as AddProperty. None of
		/// the element-backed accessors call it, so they still skip writes when an element is
		/// missing.
		/// </summary>
		private void AddElement(IDataObject element)
		{
			try
			{
				var elements = ((IDataObjectReadAccess)DataObject).GetDataObject(LocalElementsTag);
				if (elements == null)
				{
					elements = new[] { element };
				}
				else
				{
					var objTemp = new IDataObject[elements.Length + 1];
					elements.CopyTo(objTemp, 0);
					elements = objTemp;
					elements[elements.Length - 1] = element;
				}
				SetObjectArray(LocalElementsTag, elements);
			}
			catch (Exception e)
			{
				JLog.Error = e;
			}
		}

		#endregion
		#endregion
	}
}
