/*
 * Collects DICOM-style attributes and sequence items from data-object trees. FindAttributes does
 * the recursive walk that fills a table mapping each object to its matching attribute.
 * FindAttribute and GetAspects build on that table. FindAttribute returns one match. GetAspects
 * flattens the items of the matched sequences into an array. ConvertToList turns a data-object
 * array into a managed list.
 */
using System;
using System.Collections.Generic;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using static Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool
{
	/// <summary>
	/// Offers static util functions to make use of the data access interface easier.
	/// </summary>
	public static class DAITools
	{

		/// <summary>
		/// Converts an IDataObjectArray to the .NET-ArrayList equivalent.
		/// </summary>
		/// <param name="objectArray">data object array</param>
		/// <returns>managed list</returns>
		public static System.Collections.IList ConvertToList(IDataObjectArray objectArray)
		{
			// Stays null both for a null input and for an empty array, so callers get null rather
			// than an empty list.
			System.Collections.IList list = null;
			if (objectArray != null)
			{
				int nrOfElements = objectArray.NrOfElements;
				if (nrOfElements > 0)
				{
					// The range ends at the last element index, so for 3 elements this requests 0
					// to 2.
					IDataObject[] elements = objectArray.GetElementsRange(0, nrOfElements - 1);
					list = Utils.MakeList(elements);
				}
			}
			return list;
		}



		/// <summary>
		/// Maps a case-insensitive search type to a sequence tag and gathers every item of every
		/// matching sequence found in dataObject and its descendants. Returns null for an
		/// unrecognised type or when nothing is found.
		/// </summary>
		public static IDataObject[] GetAspects(IDataObject dataObject, string searchType)
		{
			IList<IDataObject> aspects = new List<IDataObject>();
			if (Compare.EqualsIgnoreCase(searchType, "Graphic"))
			{
				Dictionary<IDataObject, IDataAttribute> macroAttributeTable = new Dictionary<IDataObject, IDataAttribute>();
				// Searches only downward from dataObject; sequences whose value is not an object
				// array add no items.
				DAITools.FindAttributes(dataObject, PIIMCodec.GRAPHIC_OBJECT_SEQUENCE, false, true, macroAttributeTable);	//graphic object sequence (0070,0009)
				foreach (IDataAttribute sequenceAttribute in macroAttributeTable.Values)
				{
					if (null != sequenceAttribute)
					{
						IDataAttributeValue dataAttributeValue = sequenceAttribute.Value;
						if (dataAttributeValue is IDataObjectArray)
						{
							for (int nrOfItems = dataAttributeValue.NrOfElements, index = 0; index < nrOfItems; index++)
							{
								IDataObject item = ((IDataObjectArray)dataAttributeValue).get_Element(index);
								aspects.Add(item);
							}
						}
					}
				}
			}
			else if (Compare.EqualsIgnoreCase(searchType, "DisplayShutter"))
			{
				Dictionary<IDataObject, IDataAttribute> macroAttributeTable = new Dictionary<IDataObject, IDataAttribute>();
				// Same flow as the Graphic branch, only with a different sequence tag.
				DAITools.FindAttributes(dataObject, 0x20011069, false, true, macroAttributeTable);
				foreach (IDataAttribute sequenceAttribute in macroAttributeTable.Values)
				{
					if (null != sequenceAttribute)
					{
						IDataAttributeValue dataAttributeValue = sequenceAttribute.Value;
						if (dataAttributeValue is IDataObjectArray)
						{
							for (int nrOfItems = dataAttributeValue.NrOfElements, index = 0; index < nrOfItems; index++)
							{
								IDataObject item = ((IDataObjectArray)dataAttributeValue).get_Element(index);
								aspects.Add(item);
							}
						}
					}
				}
			}
			else if (Compare.EqualsIgnoreCase(searchType, "Text"))
			{
				Dictionary<IDataObject, IDataAttribute> macroAttributeTable = new Dictionary<IDataObject, IDataAttribute>();
				DAITools.FindAttributes(dataObject, PIIMCodec.TEXT_OBJECT_SEQUENCE, false, true, macroAttributeTable);	//text object sequence (0070,0008)
				foreach (IDataAttribute sequenceAttribute in macroAttributeTable.Values)
				{
					if (null != sequenceAttribute)
					{
						IDataAttributeValue dataAttributeValue = sequenceAttribute.Value;
						if (dataAttributeValue is IDataObjectArray)
						{
							for (int nrOfItems = dataAttributeValue.NrOfElements, index = 0; index < nrOfItems; index++)
							{
								IDataObject item = ((IDataObjectArray)dataAttributeValue).get_Element(index);
								aspects.Add(item);
							}
						}
					}
				}
			}
			// An empty result gives null rather than a zero-length array.
			if (aspects.Count > 0)
			{
				IDataObject[] aspectArray = new IDataObject[aspects.Count];
				for (int idx = 0; idx < aspects.Count; idx++)
				{
					aspectArray[idx] = aspects[idx];
				}

				return aspectArray;
			}
			return null;
		}


		/// <summary>
		/// Returns one attribute with the given tag from the object or its descendants, or null.
		/// </summary>
		public static IDataAttribute FindAttribute(IDataObject aDataObject, uint tag)
		{
			if (aDataObject == null)
				return null;
			Dictionary<IDataObject, IDataAttribute> attributes = new Dictionary<IDataObject, IDataAttribute>();
			// The table is fresh, so a true result means it holds at least one entry and the
			// MoveNext below succeeds.
			if (FindAttributes(aDataObject, tag, false, true, attributes))
			{
				System.Collections.Generic.IEnumerator<IDataAttribute> enumerator = attributes.Values.GetEnumerator();
				// With several matches, the result is whichever entry the dictionary enumerates
				// first.
				enumerator.MoveNext();
				return enumerator.Current;
			}
			return null;
		}


		/// <summary>
		/// Searches a data object tree for tag instances. At the end <code>table</code> contains all parent objects of found tags.
		/// </summary>
		/// <param name="aDataObject">Object to search tag occurances within</param>
		/// <param name="tag">Tag to search</param>
		/// <param name="searchParent">True to search for parent objectes</param>
		/// <param name="searchChildren">True to search for children objects</param>
		/// <param name="table">Table storing results found</param>
		/// <returns>True if anything found</returns>
		public static bool FindAttributes(IDataObject aDataObject, uint tag, bool searchParent, bool searchChildren, Dictionary<IDataObject, IDataAttribute> table)
		{
			if (aDataObject == null)
				return false;

			System.Collections.IList attributes = aDataObject.Attributes;
			if (attributes == null)
				return false;
			foreach (IDataAttribute attribute in attributes)
			{
				uint currentTag = attribute.Tag;
				// A matching attribute is recorded and its value is not searched further, so
				// matches nested inside a match are not collected.
				if (tag == currentTag)
				{
					// The table keys on the owning object. If the same object is reached again
					// with a match, Add throws on the duplicate key.
					table.Add(aDataObject, attribute);
				}
				else if (searchChildren)
				{
					IDataAttributeValue value = attribute.Value;
					if (value is IDataObjectArray)
					{
						for (int nrOfElements = value.NrOfElements, counter = 0; counter < nrOfElements; counter++)
						{
							IDataObject child = ((IDataObjectArray)value).get_Element(counter);
							// Nested sequence items are searched downward only, with the parent
							// search switched off.
							DAITools.FindAttributes(child, tag, false, true, table);
						}
					}
				}
			}

			if (aDataObject is IHierarchicalDataObject)
			{
				if (searchParent)
				{
					// The parent is searched with children off, so the walk climbs the ancestor
					// chain without descending into siblings again.
					IDataObject parent = DICOMCodecUtils.GetParent(aDataObject);
					DAITools.FindAttributes(parent, tag, true, false, table);
				}
				if (searchChildren)
				{
					System.Collections.IList children = ((IHierarchicalDataObject)aDataObject).Children;
					int length = (children == null) ? 0 : children.Count;
					for (int counter = 0; counter < length; counter++)
					{
						IDataObject child = (IDataObject)children[counter];
						DAITools.FindAttributes(child, tag, false, true, table);
					}
				}
			}
			// Counts entries already in the table before the call, so with a non-empty table
			// passed in, true does not mean this call found anything.
			return (table.Count > 0);
		}
	}
}
