// Stand-in for the framework's StreamerUtil: data objects to and from XML files, and a readable
// text dump. The XML form is this stand-in's own; it reads back what it writes (type, ROID,
// attributes with tag, pms and DICOM representation, values, sequences, bulk as base64, children).
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Zentevik.EvvaVex.Private.Base.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess {

	public static class StreamerUtil {
		private static readonly string[] vrNames = {
			"AE", "AS", "AT", "CS", "DA", "DS", "DT", "FL", "FD", "IS", "LO", "LT", "OB",
			"OW", "PN", "SH", "SL", "SQ", "SS", "ST", "TM", "UI", "UL", "UN", "US", "UT"
		};
		private static readonly CultureInfo invariant = CultureInfo.InvariantCulture;

		#region XML write

		/// <summary>Writes type, ROID, attributes and children.</summary>
		public static void WritePersistentDataObjectToXMLFile(IPersistentDataObject dataObject, IDataDictionary dictionary, string path) {
			WriteXMLFile(dataObject, dictionary, path, true);
		}

		/// <summary>Writes type, ROID (of a persistent object), attributes and children.</summary>
		public static void WriteHierarchicalDataObjectToXMLFile(IHierarchicalDataObject dataObject, IDataDictionary dictionary, string path) {
			WriteXMLFile(dataObject, dictionary, path, true);
		}

		/// <summary>Writes type and attributes only.</summary>
		public static void WriteDataObjectToXMLFile(IDataObject dataObject, IDataDictionary dictionary, string path) {
			WriteXMLFile(dataObject, dictionary, path, false);
		}

		private static void WriteXMLFile(IDataObject dataObject, IDataDictionary dictionary, string path, bool full) {
			XmlWriterSettings settings = new XmlWriterSettings { Indent = true, IndentChars = "\t", Encoding = new UTF8Encoding(false) };
			using (XmlWriter x = XmlWriter.Create(path, settings)) {
				x.WriteStartDocument();
				WriteObject(x, dataObject, dictionary, full);
				x.WriteEndDocument();
			}
		}

		/// <summary>
		/// &lt;DataObject form type&gt; with one &lt;Attribute tag pms vr name&gt; per attribute; when full
		/// also the roid and &lt;Children&gt;.
		/// </summary>
		private static void WriteObject(XmlWriter x, IDataObject obj, IDataDictionary dictionary, bool full) {
			x.WriteStartElement("DataObject");
			if (obj == null) {
				x.WriteAttributeString("null", "true");
				x.WriteEndElement();
				return;
			}
			x.WriteAttributeString("form", obj is IPersistentDataObject ? "persistent" : obj is IHierarchicalDataObject ? "hierarchical" : "flat");
			if (obj.Type != null) {
				x.WriteAttributeString("type", obj.Type);
			}
			if (full && obj is IPersistentDataObject && ((IPersistentDataObject)obj).ROID != null) {
				x.WriteAttributeString("roid", ((IPersistentDataObject)obj).ROID);
			}
			foreach (IDataAttribute attribute in obj.Attributes) {
				WriteAttribute(x, obj, attribute, dictionary);
			}
			IHierarchicalDataObject h = obj as IHierarchicalDataObject;
			if (full && h != null && h.NumberOfChildren > 0) {
				x.WriteStartElement("Children");
				foreach (IDataObject child in h.Children) {
					WriteObject(x, child, dictionary, true);
				}
				x.WriteEndElement();
			}
			x.WriteEndElement();
		}

		private static void WriteAttribute(XmlWriter x, IDataObject obj, IDataAttribute attribute, IDataDictionary dictionary) {
			uint tag = attribute.Tag;
			IDataAttributeValue value = attribute.Value;
			int pms = Pms(attribute);
			x.WriteStartElement("Attribute");
			x.WriteAttributeString("tag", tag.ToString("X8"));
			x.WriteAttributeString("pms", pms.ToString(invariant));
			x.WriteAttributeString("vr", VRName(attribute.DICOMRepresentation));
			string name = Name(tag, dictionary);
			if (name != null) {
				x.WriteAttributeString("name", name);
			}
			if (value == null) {
				x.WriteAttributeString("null", "true");
			} else if (pms == 19 || pms == 20) {
				foreach (IDataObject item in DicomStreaming.Items(value)) {
					WriteObject(x, item, dictionary, false);
				}
			} else if (pms == 21) {
				x.WriteElementString("Bulk", Convert.ToBase64String(BulkBytes(value)));
			} else if (pms == 0) {
				x.WriteElementString("Bytes", Convert.ToBase64String(((IDataObjectReadAccess)obj).GetByte(tag) ?? new byte[0]));
			} else {
				foreach (string s in ValueStrings(obj, tag, pms)) {
					x.WriteElementString("Value", s);
				}
			}
			x.WriteEndElement();
		}

		#endregion

		#region XML read

		/// <summary>A persistent object with the file's ROID (none when the file has none), attributes and children.</summary>
		public static IPersistentDataObject ReadPersistentDataObjectFromXMLStream(Stream stream, IDataDictionary dictionary) {
			XmlDocument doc = new XmlDocument();
			doc.Load(stream);
			return (IPersistentDataObject)ReadObject(doc.DocumentElement, new PersistentDataObject(), dictionary, true);
		}

		/// <summary>A hierarchical object with the file's attributes and children.</summary>
		public static IHierarchicalDataObject ReadHierarchicalDataObjectFromXMLFile(string path, IDataDictionary dictionary) {
			XmlDocument doc = new XmlDocument();
			doc.Load(path);
			return (IHierarchicalDataObject)ReadObject(doc.DocumentElement, new HierarchicalDataObject(), dictionary, true);
		}

		/// <summary>A flat object with the file's type and attributes (children are skipped).</summary>
		public static IDataObject ReadDataObjectFromXMLFile(string path, IDataDictionary dictionary) {
			XmlDocument doc = new XmlDocument();
			doc.Load(path);
			return ReadObject(doc.DocumentElement, new DataObject(), dictionary, false);
		}

		/// <summary>Fills target from a &lt;DataObject&gt; element; children are created in the form they were written in.</summary>
		private static IDataObject ReadObject(XmlElement e, DataObject target, IDataDictionary dictionary, bool children) {
			if (e == null || e.Name != "DataObject") {
				throw new FormatException("DataObject element expected");
			}
			target.Init(e.HasAttribute("type") ? e.GetAttribute("type") : null);
			target.Dictionary = dictionary;
			if (target is PersistentDataObject && e.HasAttribute("roid")) {
				((PersistentDataObject)target).ROID = e.GetAttribute("roid");
			}
			foreach (XmlNode node in e.ChildNodes) {
				XmlElement child = node as XmlElement;
				if (child == null) {
					continue;
				}
				if (child.Name == "Attribute") {
					ReadAttribute(child, target, dictionary);
				} else if (child.Name == "Children" && children) {
					foreach (XmlNode c in child.ChildNodes) {
						XmlElement ce = c as XmlElement;
						if (ce == null) {
							continue;
						}
						string form = ce.GetAttribute("form");
						DataObject childObject = form == "persistent" ? new PersistentDataObject() :
							form == "hierarchical" ? new HierarchicalDataObject() : new DataObject();
						ReadObject(ce, childObject, dictionary, true);
						HierarchicalDataObject parent = target as HierarchicalDataObject;
						if (parent != null) {
							parent.AddChild(childObject);
							if (childObject is HierarchicalDataObject) {
								((HierarchicalDataObject)childObject).Parent = parent;
							}
						}
					}
				}
			}
			return target;
		}

		private static void ReadAttribute(XmlElement e, DataObject target, IDataDictionary dictionary) {
			uint tag = uint.Parse(e.GetAttribute("tag"), NumberStyles.HexNumber, invariant);
			int pms = int.Parse(e.GetAttribute("pms"), invariant);
			int vr = VRCode(e.GetAttribute("vr"));
			if (e.GetAttribute("null") == "true") {
				target.SetAttributeValue(tag, pms, vr, null);
				return;
			}
			if (pms == 19 || pms == 20) {
				ArrayList items = new ArrayList();
				foreach (XmlNode node in e.ChildNodes) {
					XmlElement ie = node as XmlElement;
					if (ie != null && ie.Name == "DataObject") {
						items.Add(ie.GetAttribute("null") == "true" ? null : ReadObject(ie, new DataObject(), dictionary, false));
					}
				}
				target.SetDataObject(tag, 20, vr, (IDataObject[])items.ToArray(typeof(IDataObject)));
				return;
			}
			if (pms == 21) {
				BulkDataRandom bulk = new BulkDataRandom();
				bulk.Init(Convert.FromBase64String(ChildText(e, "Bulk")));
				target.SetAttributeValue(tag, 21, vr, bulk);
				return;
			}
			if (pms == 0) {
				target.SetByte(tag, 0, vr, Convert.FromBase64String(ChildText(e, "Bytes")));
				return;
			}
			ArrayList texts = new ArrayList();
			foreach (XmlNode node in e.ChildNodes) {
				if (node is XmlElement && node.Name == "Value") {
					texts.Add(node.InnerText);
				}
			}
			string[] s = (string[])texts.ToArray(typeof(string));
			switch (pms) {
				case 1: case 2: target.SetInt16(tag, pms, vr, Array.ConvertAll(s, v => short.Parse(v, invariant))); break;
				case 3: case 4: target.SetUInt16(tag, pms, vr, Array.ConvertAll(s, v => ushort.Parse(v, invariant))); break;
				case 5: case 6: target.SetInt32(tag, pms, vr, Array.ConvertAll(s, v => int.Parse(v, invariant))); break;
				case 7: case 8: target.SetUInt32(tag, pms, vr, Array.ConvertAll(s, v => uint.Parse(v, invariant))); break;
				case 9: case 10: target.SetInt64(tag, pms, vr, Array.ConvertAll(s, v => long.Parse(v, invariant))); break;
				case 11: case 12: target.SetSingle(tag, pms, vr, Array.ConvertAll(s, v => float.Parse(v, NumberStyles.Float, invariant))); break;
				case 13: case 14: target.SetDouble(tag, pms, vr, Array.ConvertAll(s, v => double.Parse(v, NumberStyles.Float, invariant))); break;
				default: target.SetString(tag, pms, vr, s); break;
			}
		}

		private static string ChildText(XmlElement e, string name) {
			XmlNode node = e.SelectSingleNode(name);
			return node == null ? "" : node.InnerText;
		}

		#endregion

		#region text

		/// <summary>One line per attribute: (gggg,eeee) VR Name = value; sequence items indented below.</summary>
		public static string WriteDataObjectToTextString(IDataObject dataObject, IDataDictionary dictionary) {
			StringBuilder sb = new StringBuilder();
			DumpObject(sb, dataObject, dictionary, "", false);
			return sb.ToString();
		}

		/// <summary>Like WriteDataObjectToTextString, followed by the children (type, ROID, attributes), indented.</summary>
		public static string WriteHierarchicalDataObjectToTextString(IHierarchicalDataObject dataObject, IDataDictionary dictionary) {
			StringBuilder sb = new StringBuilder();
			DumpObject(sb, dataObject, dictionary, "", true);
			return sb.ToString();
		}

		private static void DumpObject(StringBuilder sb, IDataObject obj, IDataDictionary dictionary, string indent, bool children) {
			foreach (IDataAttribute attribute in obj.Attributes) {
				uint tag = attribute.Tag;
				int pms = Pms(attribute);
				IDataAttributeValue value = attribute.Value;
				sb.Append(indent).AppendFormat("({0:X4},{1:X4}) {2} {3}", tag >> 16, tag & 0xFFFF,
					VRName(attribute.DICOMRepresentation), Name(tag, dictionary) ?? "?");
				if (value == null) {
					sb.AppendLine(" = <null>");
				} else if (pms == 19 || pms == 20) {
					IDataObject[] items = DicomStreaming.Items(value);
					sb.AppendFormat(" = <{0} items>", items.Length).AppendLine();
					for (int i = 0; i < items.Length; i++) {
						sb.Append(indent).AppendFormat("  > item {0}", i + 1).AppendLine();
						if (items[i] != null) {
							DumpObject(sb, items[i], dictionary, indent + "    ", false);
						}
					}
				} else if (pms == 21) {
					sb.AppendFormat(" = <bulk {0} bytes>", value is IBulkData ? ((IBulkData)value).Size : 0).AppendLine();
				} else if (pms == 0) {
					byte[] bytes = ((IDataObjectReadAccess)obj).GetByte(tag) ?? new byte[0];
					sb.AppendFormat(" = <{0} bytes> {1}", bytes.Length,
						BitConverter.ToString(bytes, 0, Math.Min(bytes.Length, 16))).AppendLine(bytes.Length > 16 ? " ..." : "");
				} else {
					string[] values = ValueStrings(obj, tag, pms);
					if (attribute.DICOMRepresentation == 2) {
						uint[] tags = ((IDataObjectReadAccess)obj).GetUInt32(tag) ?? new uint[0];
						values = Array.ConvertAll(tags, t => string.Format("({0:X4},{1:X4})", t >> 16, t & 0xFFFF));
					}
					sb.Append(" = ").Append(string.Join("\\", values, 0, Math.Min(values.Length, 16)));
					sb.AppendLine(values.Length > 16 ? string.Format("\\... ({0} values)", values.Length) : "");
				}
			}
			IHierarchicalDataObject h = obj as IHierarchicalDataObject;
			if (children && h != null) {
				int n = 0;
				foreach (IDataObject child in h.Children) {
					n++;
					string roid = child is IPersistentDataObject ? ((IPersistentDataObject)child).ROID : null;
					sb.Append(indent).AppendFormat("Child {0}: {1}{2}", n, child.Type ?? "null", roid == null ? "" : " (" + roid + ")").AppendLine();
					DumpObject(sb, child, dictionary, indent + "    ", true);
				}
			}
		}

		#endregion

		#region helpers

		/// <summary>The pms code of an attribute; an unset one is taken from the value.</summary>
		private static int Pms(IDataAttribute attribute) {
			int pms = attribute.PMSRepresentation;
			if (pms >= 0) {
				return pms;
			}
			IDataAttributeValue value = attribute.Value;
			if (value is IDataObjectArray || value is IDataObject) {
				return 20;
			}
			if (value is IBulkData) {
				return 21;
			}
			return 16;
		}

		/// <summary>The values as invariant text, read in the element type of the pms code.</summary>
		private static string[] ValueStrings(IDataObject obj, uint tag, int pms) {
			IDataObjectReadAccess r = (IDataObjectReadAccess)obj;
			Array values;
			switch (pms) {
				case 1: case 2: values = r.GetInt16(tag); break;
				case 3: case 4: values = r.GetUInt16(tag); break;
				case 5: case 6: values = r.GetInt32(tag); break;
				case 7: case 8: values = r.GetUInt32(tag); break;
				case 9: case 10: values = r.GetInt64(tag); break;
				case 11: case 12: values = r.GetSingle(tag); break;
				case 13: case 14: values = r.GetDouble(tag); break;
				default: values = r.GetString(tag); break;
			}
			if (values == null) {
				return new string[0];
			}
			string[] s = new string[values.Length];
			for (int i = 0; i < s.Length; i++) {
				object v = values.GetValue(i);
				s[i] = v is float ? ((float)v).ToString("R", invariant) :
					v is double ? ((double)v).ToString("R", invariant) :
					Convert.ToString(v, invariant) ?? "";
			}
			return s;
		}

		private static byte[] BulkBytes(IDataAttributeValue value) {
			if (value is IBulkDataMemory) {
				return ((IBulkDataMemory)value).BulkDataByReference;
			}
			if (value is IBulkDataRandomAccess && value is IBulkData) {
				byte[] bytes = new byte[((IBulkData)value).Size];
				((IBulkDataRandomAccess)value).GetBulkSegment(0, bytes.LongLength, ref bytes, 0);
				return bytes;
			}
			if (value is IBulkDataAccess) {
				byte[] bytes = new byte[((IBulkDataAccess)value).Size];
				((IBulkDataAccess)value).GetBulk(bytes.LongLength, ref bytes);
				return bytes;
			}
			throw new NotSupportedException("bulk value without memory or random access: " + value.GetType().Name);
		}

		private static string Name(uint tag, IDataDictionary dictionary) {
			IDataAttributeDefinition definition = DAIDictionaryUtil.GetAttributeDefinition(tag, dictionary);
			return definition == null ? null : definition.Name;
		}

		private static string VRName(int vr) {
			return vr >= 0 && vr < vrNames.Length ? vrNames[vr] : vr.ToString(invariant);
		}

		private static int VRCode(string vr) {
			int code = Array.IndexOf(vrNames, vr);
			return code >= 0 ? code : int.Parse(vr, invariant);
		}

		#endregion
	}
}
