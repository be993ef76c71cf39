/*
 * Static helpers for DICOM-style data objects that do their work through broker-created instances.
 * They rebuild and deep-copy sequence arrays and object trees, move, rename and replace attribute
 * values, and compare objects while skipping one tag. They also find repository object ids for
 * images and frames, and build short display strings. Most methods check which optional interfaces
 * an object implements, then either act, return a neutral value or throw
 * InvalidOperationException. Deep copies recurse through DeepCopyDataObject, which uses AddChild
 * and SetParent to rebuild the tree. Id lookups go through GetImageRoid's cache and the private
 * Query helper, and fall back to composed id strings when nothing is found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
    public static class DICOMCodecUtils
    {
        public static IBroker DefaultBroker
        {
            get
            {
                // The broker is looked up on every access and not kept here, so each call resolves
                // the "DEFAULT" context again.
                return Broker.GetBroker("DEFAULT");
            }
        }

        /// <summary>
        /// Returns a new sequence instance holding the old elements plus obj at the end; the passed
        /// array object is not modified by this code, so callers must use the return value. A null
        /// or empty input gives a one-element sequence.
        /// </summary>
        public static IDataObjectArray AddToObjectArray(IDataObjectArray objectArray, IDataObject obj)
        {
            IDataObject[] elements = ConvertToArray(objectArray);

            if (elements == null || elements.Length == 0)
            {
                elements = new IDataObject[] { obj };
            }
            else
            {
                elements = (IDataObject[])ArrayFactory.AddElement(elements, obj);
            }

            // A fresh instance is created from the broker rather than resizing the old one, so the
            // result never aliases the input array object.
            objectArray = (IDataObjectArray)DefaultBroker.CreateInstance(PMSValueRepresentationStrings.pmsVRInterfaceStrings[PMSValueRepresentation.ATTR_SQ]);
            int elementsLength = elements.Length;
            objectArray.Init(elementsLength);

            if (elementsLength > 0)
            {
                // The range is passed as first and last index, so for three elements this sets
                // positions 0 through 2.
                objectArray.SetElementsRange(0, elementsLength - 1, elements);
            }

            return objectArray;
        }

        /// <summary>
        /// Removes only the first element that is the same instance as obj. A null or empty input
        /// returns null, even when an empty array object was passed. If obj is not found, the
        /// original array object is returned unchanged. Otherwise a new instance is built; for
        /// example, removing the middle of three elements gives a new two-element sequence.
        /// </summary>
        public static IDataObjectArray RemoveFromObjectArray(IDataObjectArray objectArray, IDataObject obj)
        {
            IDataObject[] elements = ConvertToArray(objectArray);

            if (elements == null || elements.Length == 0)
            {
                return null;
            }
            else
            {
                // get the index
                // note that we cannot use a hashtable for the index as the types are reference (and identity) dependent
                int index = -1;

                for (int i = 0; i < elements.Length; i++)
                {
                    // Identity, not equality: two distinct objects with equal content are not
                    // treated as a match.
                    if (object.ReferenceEquals(elements[i], obj))
                    {
                        index = i;
                        break;
                    }
                }

                if (index >= 0)
                {
                    elements = (IDataObject[])ArrayFactory.RemoveElement(elements, index);

                    objectArray = (IDataObjectArray)DefaultBroker.CreateInstance(PMSValueRepresentationStrings.pmsVRInterfaceStrings[PMSValueRepresentation.ATTR_SQ]);
                    int elementsLength = elements.Length;
                    objectArray.Init(elementsLength);

                    // When the last element is removed the new sequence is initialised with zero
                    // elements and SetElementsRange is skipped, because the range 0..-1 would be
                    // invalid.
                    if (elementsLength > 0)
                    {
                        objectArray.SetElementsRange(0, elementsLength - 1, elements);
                    }
                }

                return objectArray;
            }
        }

        /// <summary>
        /// Builds an attribute of the default alias and fills it from anAttribute with InitFrom;
        /// how deep that copy goes depends on InitFrom.
        /// </summary>
        public static IDataAttribute CopyDataAttribute(IDataAttribute anAttribute)
        {
            IDataAttribute copyAttribute = (IDataAttribute)DefaultBroker.CreateInstance(DataAccessAliases.IDataAttributeAlias);
            copyAttribute.InitFrom(anAttribute);
            return copyAttribute;
        }

        public static void DeepCopyAttributes(IDataObject fromObject, IDataObject toObject, uint[] tags)
        {
            // Both casts throw InvalidCastException if the objects lack read or write access
            // interfaces; only the listed tags are passed on, with the other options left null.
            DataItemsFactoryUtil.CopyAttributesViaReadAccess((IDataObjectReadAccess)fromObject, (IDataObjectWriteAccess)toObject, null, tags, null, null);
        }

        /// <summary>
        /// Builds a new attribute under newTag that keeps the original's PMS and DICOM
        /// representations and dictionary. Sequence values are deep-copied so the new attribute
        /// does not share items with the old one; other values are assigned as they are, with no
        /// copy made here. anAttribute must implement IGetDataDictionary, otherwise the as-cast
        /// gives null and reading Dictionary throws.
        /// </summary>
        public static IDataAttribute ChangeTag(IDataAttribute anAttribute, uint newTag)
        {
            IDataAttributeValue val = anAttribute.Value;

            if (val is IDataObjectArray)
            {
                val = DICOMCodecUtils.CopyDataObjectArray((IDataObjectArray)val);
            }

            IDataAttribute newAttribute = DataItemsFactoryUtil.CreateDataAttribute(newTag,
                        anAttribute.PMSRepresentation,
                        anAttribute.DICOMRepresentation, null,
                        (anAttribute as IGetDataDictionary).Dictionary, "DICOM");

            ((IDataAttributeModifyValue)newAttribute).Value = val;

            return newAttribute;
        }

        /// <summary>
        /// Every item is deep-copied with the default broker context, so the new sequence shares no
        /// item objects with the original. objectArray must not be null.
        /// </summary>
        public static IDataObjectArray CopyDataObjectArray(IDataObjectArray objectArray)
        {
            IDataObjectArray copyObjectArray = (IDataObjectArray)DefaultBroker.CreateInstance(PMSValueRepresentationStrings.pmsVRInterfaceStrings[PMSValueRepresentation.ATTR_SQ]);
            int nrOfElements = objectArray.NrOfElements;
            copyObjectArray.Init(nrOfElements);

            for (int i = 0; i < nrOfElements; i++)
            {
                IDataObject dataObject = objectArray[i];
                // A null item stays null, because DeepCopyDataObject returns null for null input.
                dataObject = DeepCopyDataObject(dataObject, null);
                copyObjectArray[i] = dataObject;
            }
            return copyObjectArray;
        }

        /// <summary>
        /// Picks the copy's kind in a fixed order: persistent first, then hierarchical, then the
        /// plain instance from the value-representation table. An object that is both persistent
        /// and hierarchical is therefore created through the persistent alias. A null brokerContext
        /// means "DEFAULT".
        /// </summary>
        public static IDataObject DeepCopyDataObject(IDataObject dataObject, string brokerContext)
        {
            if (dataObject == null) return null;

            if (brokerContext == null)
            {
                brokerContext = "DEFAULT";
            }

            IDataObject copyObject;
            Zentevik.EvvaVex.Public.Interfaces.Miscellaneous.IBroker broker = Broker.GetBroker(brokerContext);

            if (IsPersistent(dataObject))
            {
                copyObject = (IDataObject)broker.CreateInstance(DataAccessAliases.IPersistentDataObjectAlias);
            }
            else if (IsHierarchical(dataObject))
            {
                copyObject = (IDataObject)broker.CreateInstance(DataAccessAliases.IHierarchicalDataObjectAlias);
            }
            else
            {
                copyObject = (IDataObject)broker.CreateInstance(PMSValueRepresentationStrings.pmsVRInterfaceStrings[19]);
            }

            copyObject.InitFrom(dataObject);

            // The ROID is set after InitFrom, so the copy keeps the source's id whatever InitFrom
            // does with it; non-persistent sources give null, and SetROID ignores objects without
            // IPersistentDataObjectInit.
            if (IsPersistent(copyObject))
            {
                SetROID(copyObject, GetROID(dataObject));
            }

            if (dataObject is IHierarchicalDataObject)
            {
                IList children = GetChildren(dataObject);
                int length = (children != null) ? children.Count : 0;

                for (int i = 0; i < length; i++)
                {
                    IDataObject child = (IDataObject)children[i];
                    // Children are copied recursively with the same broker context. AddChild
                    // attaches each copy to copyObject and then points the child's Parent at it.
                    child = DeepCopyDataObject(child, brokerContext);
                    AddChild(child, copyObject);
                }

                // Only the copy's Parent reference is set to the source's parent; no AddChild call
                // is made on that parent here. SetParent throws if the copy does not implement
                // IHierarchicalDataObjectModify.
                SetParent(copyObject, GetParent(dataObject));
            }

            return copyObject;
        }

        /// <summary>
        /// Throws InvalidOperationException when child cannot be modified, even when parent is
        /// null. parent must be null or a hierarchical object, or the cast throws.
        /// </summary>
        public static void SetParent(IDataObject child, IDataObject parent)
        {
            if (child is IHierarchicalDataObjectModify)
            {
                ((IHierarchicalDataObjectModify)child).Parent = (IHierarchicalDataObject)parent;
                return;
            }
            throw new InvalidOperationException("cannot set the parent");
        }

        /// <summary>
        /// Adds the child to the parent's list first and then sets the child's back-reference, so
        /// both sides of the link are updated by one call.
        /// </summary>
        public static void AddChild(IDataObject child, IDataObject parent)
        {
            if (parent is IHierarchicalDataObjectModify)
            {
                ((IHierarchicalDataObjectModify)parent).AddChild(child);
            }
            else
            {
                throw new InvalidOperationException("cannot add child");
            }

            SetParent(child, parent);
        }

        /// <summary>
        /// Detaches in both directions: the parent drops the child, then the child's Parent is
        /// cleared with null.
        /// </summary>
        public static void RemoveChild(IDataObject child, IDataObject parent)
        {
            if (parent is IHierarchicalDataObjectModify)
            {
                ((IHierarchicalDataObjectModify)parent).RemoveChild(child);
            }
            else
            {
                throw new InvalidOperationException("cannot remove child");
            }

            SetParent(child, null);
        }

        /// <summary>
        /// Objects without IPersistentDataObjectInit are left unchanged without an error.
        /// </summary>
        public static void SetROID(IDataObject dataObject, string roid)
        {
            if (dataObject is IPersistentDataObjectInit)
            {
                ((IPersistentDataObjectInit)dataObject).ROID = roid;
            }
        }

        /// <summary>
        /// Returns null for non-persistent objects, so callers cannot tell "no id" from "not
        /// persistent".
        /// </summary>
        public static string GetROID(IDataObject dataObject)
        {
            string roid = null;

            if (dataObject is IPersistentDataObject)
            {
                roid = ((IPersistentDataObject)dataObject).ROID;
            }

            return roid;
        }

        public static string GetParentROID(IDataObject dataObject)
        {
            string roid = null;

            if (dataObject is IPersistentDataObject)
            {
                roid = ((IPersistentDataObject)dataObject).ParentROID;
            }

            return roid;
        }

        /// <summary>
        /// Unlike GetNumberOfChildren, which returns 0, this throws for non-hierarchical objects;
        /// the returned list may still be null.
        /// </summary>
        public static IList GetChildren(IDataObject dataObject)
        {
            IList list;

            if (dataObject is IHierarchicalDataObject)
            {
                list = ((IHierarchicalDataObject)dataObject).Children;
            }
            else
            {
                throw new InvalidOperationException("cannot get children");
            }

            return list;
        }

        public static int GetNumberOfChildren(IDataObject dataObject)
        {
            int count = 0;

            if (dataObject is IHierarchicalDataObject)
            {
                count = ((IHierarchicalDataObject)dataObject).NumberOfChildren;
            }

            return count;
        }

        /// <summary>
        /// Returns 0 both for non-hierarchical objects and when the lookup raises FailException;
        /// other exception types still propagate.
        /// </summary>
        public static int GetNumberOfChildrenOfType(IDataObject dataObject, string type)
        {
            try
            {
                if (dataObject is IHierarchicalDataObject)
                {
                    return ((IHierarchicalDataObject)dataObject).GetNumberOfChildrenOfType(type);
                }
            }
            catch (FailException)
            {
                return 0;
            }

            return 0;
        }

        /// <summary>
        /// Null for non-hierarchical objects and for roots, which ends the upward walks in
        /// CreateComposite and HasAttribute.
        /// </summary>
        public static IDataObject GetParent(IDataObject dataObject)
        {
            IDataObject parent = null;

            if (dataObject is IHierarchicalDataObject)
            {
                parent = ((IHierarchicalDataObject)dataObject).Parent;
            }

            return parent;
        }

        public static bool IsHierarchical(IDataObject dataObject)
        {
            return dataObject is IHierarchicalDataObject;
        }

        public static bool IsPersistent(IDataObject dataObject)
        {
            return dataObject is IPersistentDataObject;
        }

        /// <summary>
        /// Silently does nothing if the object does not accept a dictionary.
        /// </summary>
        public static void SetDictionary(IDataObject dataObject, IDataDictionary dataDict)
        {
            if (dataObject is ISetDictionary)
            {
                ((ISetDictionary)dataObject).Dictionary = dataDict;
            }
        }

        public static void SetObjectType(IDataObject dataObject, string type)
        {
            if (dataObject is IPkgDataObject)
            {
                ((IPkgDataObject)dataObject).Type = type;
            }
        }

        /// <summary>
        /// Uses the dictionary of the broker's cached IGetDataDictionary instance when there is
        /// one, and otherwise the complete multi-dictionary. A null context means "DEFAULT".
        /// </summary>
        public static IDataDictionary GetDictionary(string brokerContext)
        {
            if (brokerContext == null)
            {
                brokerContext = "DEFAULT";
            }

            Zentevik.EvvaVex.Public.Interfaces.Miscellaneous.IBroker broker = Broker.GetBroker(brokerContext);
            object obj = broker.CreateInstanceFromCache("IGetDataDictionary");

            if (obj is IGetDataDictionary)
            {
                return ((IGetDataDictionary)obj).Dictionary;
            }

            return DAIDictionaryUtil.CompleteMultiDictionary;
        }

        /// <summary>
        /// A null anObject is a no-op; otherwise target must implement ISetOperator or an
        /// InvalidOperationException is thrown.
        /// </summary>
        public static void Union(IDataObject target, IDataObject anObject)
        {
            if (anObject != null)
            {
                if (target is ISetOperator)
                {
                    ((ISetOperator)target).Union(anObject);
                }
                else
                {
                    throw new InvalidOperationException("union operation not possible");
                }
            }
        }

        /// <summary>
        /// Like Union but throws a plain Exception, not InvalidOperationException, when target
        /// cannot copy; a null anObject is a no-op.
        /// </summary>
        public static void Copy(IDataObject target, IDataObject anObject)
        {
            if (anObject != null)
            {
                if (target is IPkgDataObject)
                {
                    ((IPkgDataObject)target).CopyFrom(anObject);
                }
                else
                {
                    throw new Exception("copyFrom operation not possible");
                }
            }
        }

        public static string GetDicomUID()
        {
            // The generator is initialised on the first call that finds it uninitialised; later
            // calls reuse that setup and only read the next UID.
            if (!DicomUIDGenerator.Initialized)
            {
                DicomUIDGenerator.Init("777.777", "777.777");
            }

            return DicomUIDGenerator.DicomUID;
        }

        /// <summary>
        /// Replaces the value of every attribute with the given tag. A null oldValue replaces
        /// unconditionally; otherwise only values that Compare as EQUALS are replaced. For example,
        /// with oldValue null every matching attribute receives newValue. The search goes into
        /// sequence items of attributes with other tags, but not into a matched attribute's own
        /// value and not into hierarchical children.
        /// </summary>
        public static void ReplaceAll(IDataObject aDataObject, uint tag,
                                       IDataAttributeValue oldValue, IDataAttributeValue newValue)
        {
            if (aDataObject == null)
            {
                return;
            }

            IList attributes = aDataObject.Attributes;

            if (attributes == null)
            {
                return;
            }

            int length = attributes.Count;

            for (int i = 0; i < length; i++)
            {
                IDataAttribute attribute = (IDataAttribute)attributes[i];
                uint attributeTag = attribute.Tag;

                if (tag == attributeTag)
                {
                    // newValue is assigned as the same instance to each matching attribute, so
                    // several attributes can end up holding one value object.
                    if (oldValue == null)
                    {
                        ((IDataAttributeModifyValue)attribute).Value = newValue;
                    }
                    else
                    {
                        IDataAttributeValue val = attribute.Value;

                        if (oldValue.Compare(val) == CompareResult.EQUALS)
                        {
                            ((IDataAttributeModifyValue)attribute).Value = newValue;
                        }
                    }
                }
                else
                {
                    IDataAttributeValue val = attribute.Value;

                    if (val is IDataObjectArray)
                    {
                        int n = val.NrOfElements;
                        for (int j = 0; j < n; j++)
                        {
                            IDataObject dataObject = ((IDataObjectArray)val)[j];
                            ReplaceAll(dataObject, tag, oldValue, newValue);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces every string value equal to oldValue with a new string value holding newValue,
        /// and returns how many were replaced. It searches sequence items, nested data objects and
        /// hierarchical children. For example, one match in the object and two in a sequence item
        /// return 3. oldValue must not be null, because Equals is called on it.
        /// </summary>
        public static int ReplaceAll(IDataObject aDataObject, string oldValue, string newValue)
        {
            int count = 0;

            if (aDataObject == null)
            {
                return 0;
            }

            IList attributes = aDataObject.Attributes;

            if (attributes != null)
            {
                int length = attributes.Count;

                for (int i = 0; i < length; i++)
                {
                    IDataAttribute attribute = (IDataAttribute)attributes[i];
                    IDataAttributeValue val = attribute.Value;

                    if (val is IString)
                    {
                        string s = ((IString)val).Value;

                        // The comparison is an exact, case-sensitive match on the whole string.
                        if (s != null && oldValue.Equals(s))
                        {
                            // A new value object is built from the "DICOM" broker for each
                            // replacement, so no two attributes share the replacement.
                            IString newVal = (IString)Broker.GetBroker("DICOM").CreateInstance(PMSValueRepresentationStrings.pmsVRInterfaceStrings[15]);
                            newVal.Value = newValue;
                            ((IDataAttributeModifyValue)attribute).Value = newVal;
                            count++;
                        }
                    }
                    else if (val is IDataObjectArray)
                    {
                        int n = val.NrOfElements;
                        for (int j = 0; j < n; j++)
                        {
                            IDataObject dataObject = ((IDataObjectArray)val)[j];
                            count += ReplaceAll(dataObject, oldValue, newValue);
                        }
                    }
                    else if (val is IDataObject)
                    {
                        IDataObject dataObject = (IDataObject)val;
                        count += ReplaceAll(dataObject, oldValue, newValue);
                    }
                }
            }

            if (aDataObject is IHierarchicalDataObject)
            {
                IList children = DICOMCodecUtils.GetChildren(aDataObject);

                if (children != null)
                {
                    foreach (IDataObject child in children)
                    {
                        count += ReplaceAll(child, oldValue, newValue);
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// For a frame, starts from its parent instead. It deep-copies that object and wraps the
        /// copy in a PIIMCodec. It then shares data from each ancestor, nearest first, up to the
        /// root. The ancestors are taken from the original object, because the copy only holds a
        /// Parent reference.
        /// </summary>
        public static IDataObject CreateComposite(IDataObject dataObject)
        {
            if (dataObject == null)
            {
                return null;
            }

            if (PIIMCodec.IsFrame(dataObject))
            {
                dataObject = GetParent(dataObject);
            }

            IDataObject theCopy = DeepCopyDataObject(dataObject, null);
            PIIMCodec compositeCodec = new PIIMCodec(theCopy);

            if (dataObject is IHierarchicalDataObject)
            {
                for (IDataObject parent = GetParent(dataObject); parent != null; parent = GetParent(parent))
                {
                    compositeCodec.ShareFrom(parent);
                }
            }

            return compositeCodec.DataObject;
        }

        /// <summary>
        /// Null input gives null, and an empty array object gives a zero-length array. Callers such
        /// as AddToObjectArray check for both.
        /// </summary>
        public static IDataObject[] ConvertToArray(IDataObjectArray objectArray)
        {
            IDataObject[] dataObjects = null;

            if (objectArray != null)
            {
                int length = objectArray.NrOfElements;

                if (length > 0)
                {
                    dataObjects = objectArray.GetElementsRange(0, length - 1);
                }
                else
                {
                    dataObjects = (new IDataObject[0]);
                }
            }

            return dataObjects;
        }


        /// <summary>
        /// Returns true only for the fixed set of tags listed; all other tags give false.
        /// </summary>
        public static bool SupportsImageReferences(uint tag)
        {
            switch (tag)
            {
                case 0x00283110u:
                case 0x0070005Au:
                case 0x00700001u:
                case 0x00700402u:
                case 0x2001106Au:
                case 0x20011069u:
                case 0x20011068u:
                case 0x20011065u:
                case 0x2001106Bu:
                case 0x2001113Cu:
                case 0x2001106Fu:
                case 0x20011079u:
                case 0x20071F01u:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a short label from the object's type, checking kinds in a fixed order so the
        /// first IsKindOfType match wins. Types that match none of the kinds return the plain type
        /// name. Null gives "null", and a null type gives "Unknown Type". The result is trimmed
        /// before it is returned.
        /// </summary>
        public static string GetTerseString(IDataObject dataObject)
        {
            string type;

            if (dataObject == null)
            {
                type = "null";
            }
            else
            {
                type = dataObject.Type;

                if (type == null)
                {
                    type = "Unknown Type";
                }
                else if (dataObject.IsKindOfType("Patient"))
                {
                    type = DICOMCodecUtils.TersePatient(dataObject);
                }
                else if (dataObject.IsKindOfType("Study"))
                {
                    type = DICOMCodecUtils.TerseStudy(dataObject);
                }
                else if (dataObject.IsKindOfType("Examination"))
                {
                    type = DICOMCodecUtils.TerseExamination(dataObject);
                }
                else if (dataObject.IsKindOfType("Series"))
                {
                    type = DICOMCodecUtils.TerseSeries(dataObject);
                }
                else if (dataObject.IsKindOfType("Image"))
                {
                    type = DICOMCodecUtils.TerseImage(dataObject);
                }
                else if (dataObject.IsKindOfType("Frame"))
                {
                    type = DICOMCodecUtils.TerseFrame(dataObject);
                }
                else if (dataObject.IsKindOfType("PresentationState"))
                {
                    type = DICOMCodecUtils.TersePresentation(dataObject);
                }
            }

            return type.Trim();
        }

        /// <summary>
        /// Appends the trimmed patient name, for example "Patient:SMITH". Any exception while
        /// reading gives "########" instead of propagating, so the label never throws.
        /// </summary>
        private static string TersePatient(IDataObject dataObject)
        {
            try
            {
                string s = dataObject.Type;
                DICOMCodec codec = new DICOMCodec(dataObject);
                string name = codec.PatientName;

                if (name != null)
                {
                    s += ":" + name.Trim();
                }

                return s;
            }
            catch (Exception exception)
            {
                return "########";
            }
        }

        /// <summary>
        /// When the study id is present the result is the type plus ":" plus the trimmed id. When
        /// the id is null the result is "Study ", which the caller's Trim turns into "Study".
        /// </summary>
        private static string TerseStudy(IDataObject dataObject)
        {
            try
            {
                string s = dataObject.Type;
                DICOMCodec codec = new DICOMCodec(dataObject);
                string id = codec.StudyID;

                if (id != null)
                {
                    s += ":" + id.Trim();
                }
                else
                {
                    s = "Study " + ""; //ensure no crash to evaluate debug expression
                }

                return s;
            }
            catch (Exception exception)
            {
                return "########";
            }
        }

        private static string TerseExamination(IDataObject dataObject)
        {
            string s = dataObject.Type;
            return s;
        }

        private static string TerseSeries(IDataObject dataObject)
        {
            try
            {
                string s = dataObject.Type;
                DICOMCodec codec = new DICOMCodec(dataObject);
                // Ok is checked after the read to tell whether the value was obtained; for
                // example, series number 3 gives "Series:3", and a failed read gives just the
                // type.
                long seriesNumber = codec.GetInt32(0x00200011u);

                if (codec.Ok)
                {
                    return s + ":" + seriesNumber;
                }
                else
                {
                    return s;
                }
            }
            catch (Exception exception)
            {
                return "########";
            }
        }

        private static string TerseImage(IDataObject dataObject)
        {
            string s = dataObject.Type;
            return s;
        }

        private static string TerseFrame(IDataObject dataObject)
        {
            try
            {
                string s = dataObject.Type;
                PIIMCodec codec = new PIIMCodec(dataObject);
                int frameNumber = codec.FrameNumber;

                // The frame number is shown as hex padded to four digits when the codec reports a
                // successful read.
                if (codec.Ok)
                {
                    return s + ":" + Zentevik.EvvaVex.Private.Viewing.Display.Basic.Utils.ToHex(frameNumber, 4);
                }
                else
                {
                    return s;
                }
            }
            catch (Exception exception)
            {
                return "########";
            }
        }

        private static string TersePresentation(IDataObject dataObject)
        {
            try
            {
                string s = dataObject.Type;
                DICOMCodec codec = new DICOMCodec(dataObject);

                // The attribute read here is appended as it is, without trimming; when it is
                // missing, only the type is returned.
                String name = codec.GetString(0x00700080u);
                if (name != null)
                {
                    return s + ":" + name;
                }
                else
                {
                    return s;
                }
            }
            catch (Exception exception)
            {
                return "########";
            }
        }

        /// <summary>
        /// Its string form prefixes the cache keys used in GetImageRoid, so entries from this class
        /// are kept apart from other users of the cache.
        /// </summary>
        private static readonly Key MY_KEY = new Key(typeof(DICOMCodecUtils));

        /// <summary>
        /// Fallback id used when no stored image is found; for example "1.2", "3.4", "5.6", "P1"
        /// give "IMAGE+&lt;PATIENT&gt;P1&lt;STUDY&gt;5.6&lt;SERIES&gt;3.4&lt;IMAGE&gt;1.2".
        /// </summary>
        private static string ComposeImageRoid(string imageInstanceUID,
                                                           string seriesInstanceUID, string studyInstanceUID, string patientID)
        {
            return "IMAGE+<PATIENT>" + patientID + "<STUDY>" + studyInstanceUID + "<SERIES>" + seriesInstanceUID + "<IMAGE>" + imageInstanceUID;
        }

        /// <summary>
        /// Same layout as the image id with a frame prefix; frame 2 gives
        /// "FRAME+2+&lt;PATIENT&gt;P1&lt;STUDY&gt;..." and so on.
        /// </summary>
        private static string ComposeFrameRoid(int frameNr, string imageInstanceUID,
                                                           string seriesInstanceUID, string studyInstanceUID, string patientID)
        {
            return "FRAME+" + frameNr + "+<PATIENT>" + patientID + "<STUDY>" + studyInstanceUID + "<SERIES>" + seriesInstanceUID + "<IMAGE>" + imageInstanceUID;
        }

        /// <summary>
        /// Resolves the image id first, loads that image, and then queries for Frame objects under
        /// it whose tag equals frameNr. The first match is used if it is persistent. Any exception,
        /// an empty result or a non-persistent match falls through to the composed frame id, so
        /// this method always returns a string.
        /// </summary>
        public static string GetFrameRoid(IDataRepositoryConnection connection, int frameNr, string imageInstanceUID,
                                                          string seriesInstanceUID, string studyInstanceUID, string patientID)
        {
            try
            {
                string imageROID = GetImageRoid(connection, imageInstanceUID, seriesInstanceUID, studyInstanceUID, patientID);

                if (imageROID != null)
                {
                    IDataObject imageObject = ((IDataAccess)connection).AccessObject(imageROID);

                    if (imageObject != null)
                    {
                        // The frame number is cast to uint for the query value, so a negative
                        // frameNr wraps to a large unsigned number.
                        IUInt32 number = DataItemsFactoryUtil.CreateIUInt32((uint)frameNr, null);
                        IDataQueryExpressionFactory expFactory = ((IGetDataQueryExpressionFactory)connection).DataQueryExpressionFactory;
                        IDataQueryExpression frameExp = expFactory.Equals(0x2001107Cu, (IDataAttributeValue)number);
                        // Passing the image as the domain limits the search to that image's frames
                        // rather than the whole repository.
                        IList list = Query(connection, frameExp, "Frame", imageObject);

                        if (list != null && list.Count > 0)
                        {
                            IDataObject frameObject = (IDataObject)list[0];

                            if (DICOMCodecUtils.IsPersistent(frameObject))
                            {
                                return DICOMCodecUtils.GetROID(frameObject);
                            }
                        }
                    }
                }
            }
            catch { }

            return ComposeFrameRoid(frameNr, imageInstanceUID, seriesInstanceUID, studyInstanceUID, patientID);
        }

        /// <summary>
        /// Looks the id up in the cache first, then queries the repository for an Image matching
        /// imageInstanceUID. Only a non-null ROID of a persistent image is cached. When nothing is
        /// found, the composed id is returned and not cached, so the next call queries again. Both
        /// the cache key and the query use only imageInstanceUID; the other ids are used only in
        /// the composed fallback.
        /// </summary>
        public static string GetImageRoid(IDataRepositoryConnection connection, string imageInstanceUID, string seriesInstanceUID, string studyInstanceUID, string patientID)
        {
            string key = MY_KEY.ToString() + imageInstanceUID;
            string result = (string)Trash.Get(key);

            if (result != null)
            {
                return result;
            }

            IDataObject image = DICOMCodecUtils.GetImage(connection, imageInstanceUID,
                                                        seriesInstanceUID, studyInstanceUID, patientID);

            if (image != null && DICOMCodecUtils.IsPersistent(image))
            {
                result = DICOMCodecUtils.GetROID(image);

                if (result != null)
                {
                    // not sticky, image may be removed from patient repository
                    // even when referenced from a presentation object in another patient repository
                    Trash.Put(key, result, 1);
                    return result;
                }
            }

            return DICOMCodecUtils.ComposeImageRoid(imageInstanceUID, seriesInstanceUID, studyInstanceUID, patientID);
        }

        /// <summary>
        /// Returns the first Image whose instance UID matches, or null when there is no match or
        /// when any exception is raised during the query.
        /// </summary>
        private static IDataObject GetImage(IDataRepositoryConnection connection, string imageInstanceUID, string seriesInstanceUID,
                                               string studyInstanceUID, string patientID)
        {
            try
            {
                IDataQueryExpressionFactory expFactory = ((IGetDataQueryExpressionFactory)connection).DataQueryExpressionFactory;
                IDataQueryExpression exp = expFactory.Matches(0x00080018u, imageInstanceUID);
                IList list = Query(connection, exp, "Image", null);

                if (list != null && list.Count > 0)
                {
                    IDataObject image = (IDataObject)list[0];

                    if (image != null)
                    {
                        return image;
                    }
                }
            }
            catch (Exception e)
            {
                //ignore, return null;
            }

            return null;
        }

        /// <summary>
        /// A non-null domainObject restricts evaluation to that single object's domain; null
        /// evaluates over the whole connection. The connection must also implement
        /// IDataQueryEvaluate.
        /// </summary>
        private static IList Query(IDataRepositoryConnection connection, IDataQueryExpression queryExpression,
                                       string objectType, IDataObject domainObject)
        {
            Zentevik.EvvaVex.Public.Interfaces.Miscellaneous.IBroker broker = Broker.GetBroker("DICOM");
            IDataQuery query = (IDataQuery)broker.CreateInstance("IDataQuery");
            query.Expression = queryExpression;
            query.ObjectType = objectType;
            IList result;

            if (domainObject != null)
            {
                List<IDataObject> objects = new List<IDataObject>();
                objects.Add(domainObject);
                result = ((IDataQueryEvaluate)connection).EvaluateRestrictedDomain(query, objects);
            }
            else
            {
                result = ((IDataQueryEvaluate)connection).Evaluate(query);
            }

            return result;
        }

        /// <summary>
        /// True as soon as any object in the array has the tag, with the same search options; a
        /// null or empty array gives false.
        /// </summary>
        public static bool HasAttribute(IDataObject[] dataObjects, uint tag,
                                         bool searchParent, bool searchChildren)
        {
            int n = dataObjects == null ? 0 : dataObjects.Length;

            for (int i = 0; i < n; i++)
            {
                if (HasAttribute(dataObjects[i], tag, searchParent, searchChildren))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks the object's own tags first, then optionally sequence items, ancestors and
        /// hierarchical children. Recursion into sequences and children passes searchParent false,
        /// and recursion into the parent passes searchChildren false. This keeps the walk moving in
        /// one direction and stops it from bouncing between a parent and its children.
        /// </summary>
        public static bool HasAttribute(IDataObject aDataObject, uint tag,
                                         bool searchParent, bool searchChildren)
        {
            if (aDataObject == null)
            {
                return false;
            }

            IList attributes = aDataObject.Attributes;

            if (attributes == null)
            {
                return false;
            }

            int length = attributes.Count;

            for (int i = 0; i < length; i++)
            {
                IDataAttribute attribute = (IDataAttribute)attributes[i];
                uint attributeTag = attribute.Tag;

                // A direct hit returns at once; searchChildren only matters for attributes whose
                // tag differs.
                if (tag == attributeTag)
                {
                    return true;
                }
                else if (searchChildren)
                {
                    IDataAttributeValue val = attribute.Value;

                    if (val is IDataObjectArray)
                    {
                        int n = val.NrOfElements;
                        for (int j = 0; j < n; j++)
                        {
                            IDataObject dataObject = ((IDataObjectArray)val)[j];

                            if (HasAttribute(dataObject, tag, false, true))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            if (aDataObject is IHierarchicalDataObject)
            {
                if (searchParent)
                {
                    IDataObject parent = GetParent(aDataObject);

                    if (HasAttribute(parent, tag, true, false))
                    {
                        return true;
                    }
                }

                if (searchChildren)
                {
                    IList children = GetChildren(aDataObject);
                    int childCount = (children != null) ? children.Count : 0;

                    for (int i = 0; i < childCount; i++)
                    {
                        IDataObject child = (IDataObject)children[i];

                        if (HasAttribute(child, tag, false, true))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True when both are null or both share type, ignoring case, attribute count and every
        /// value except the one under ignoreTag. For ignoreTag only its presence in object2 is
        /// checked. For example, two objects that differ only in that tag's value are equal. Nested
        /// sequences and objects are compared recursively with the same ignoreTag.
        /// </summary>
        public static bool EqualsDataObject(
            IDataObject object1, IDataObject object2, uint ignoreTag)
        {
            if (object1 == null || object2 == null)
            {
                return object1 == object2;
            }

            if (String.Compare(object1.Type, object2.Type, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                return false;
            }

            int n1 = object1.NumberOfAttributes;
            int n2 = object2.NumberOfAttributes;

            if (n1 != n2)
            {
                return false;
            }

            if (n1 == 0)
            {
                return true;
            }

            // Tags come only from object1. Because the attribute counts already match, a tag
            // present in object2 but missing from object1 shows up as a null value on one side and
            // fails the comparison. When object1 counts the ignored tag and object2 does not,
            // object2 holds a tag that object1 lacks, so the objects differ.
            uint[] tags = object1.AttributeTags;

            for (int i = 0; i < n1; i++)
            {
                uint tag = tags[i];

                if (tag != ignoreTag)
                {
                    IDataAttributeValue value1 = object1.GetAttributeValue(tag);
                    IDataAttributeValue value2 = object2.GetAttributeValue(tag);

                    if (!EqualsAttributeValue(value1, value2, ignoreTag))
                    {
                        return false;
                    }
                }
                else if (!object2.HasAttribute(tag))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Nulls are equal only to null. Element counts must match, and sequences or data objects
        /// are then compared structurally with ignoreTag. Everything else falls back to the value's
        /// own Compare.
        /// </summary>
        public static bool EqualsAttributeValue(
            IDataAttributeValue value1, IDataAttributeValue value2, uint ignoreTag)
        {
            if (value1 == null || value2 == null)
            {
                return value1 == value2;
            }

            int n = value1.NrOfElements;

            if (n != value2.NrOfElements)
            {
                return false;
            }

            // Both sides must be sequences for the structural path; if only one is, the comparison
            // falls to Compare below.
            if (value1 is IDataObjectArray && value2 is IDataObjectArray)
            {
                return EqualsDataObjectArray((IDataObjectArray)value1, (IDataObjectArray)value2, ignoreTag);
            }

            if (value1 is IDataObject && value2 is IDataObject)
            {
                return EqualsDataObject((IDataObject)value1, (IDataObject)value2, ignoreTag);
            }

            return value1.Compare(value2) == CompareResult.EQUALS;
        }

        /// <summary>
        /// Compares items pairwise in order, so the same items in a different order are not equal.
        /// </summary>
        public static bool EqualsDataObjectArray(
            IDataObjectArray array1, IDataObjectArray array2, uint ignoreTag)
        {
            if (array1 == null || array2 == null)
            {
                return array1 == array2;
            }

            int n = array1.NrOfElements;

            if (n != array2.NrOfElements)
            {
                return false;
            }

            for (int i = 0; i < n; i++)
            {
                IDataObject value1 = array1[i];
                IDataObject value2 = array2[i];

                if (!EqualsDataObject(value1, value2, ignoreTag))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the attribute's own dictionary when it has one, otherwise the complete
        /// multi-dictionary chosen by the overload below.
        /// </summary>
        public static string GetTagRepresentation(IDataAttribute attribute)
        {
            IDataDictionary dictionary = null;

            if (attribute is IGetDataDictionary)
            {
                dictionary = ((IGetDataDictionary)attribute).Dictionary;
            }

            return GetTagRepresentation(attribute.Tag, dictionary);
        }

        public static string GetTagRepresentation(uint tag)
        {
            return GetTagRepresentation(tag, null);
        }

        /// <summary>
        /// Starts from the tag as eight uppercase hex digits. If the dictionary name already ends
        /// with that label, only the label is returned; otherwise the result is label, space, name.
        /// For example, 0x12345678 with no definition gives "12345678 " with a trailing space,
        /// because the empty name does not end with the label.
        /// </summary>
        public static string GetTagRepresentation(uint tag, IDataDictionary dictionary)
        {
            string label = tag.ToString("X8");

            if (dictionary == null)
            {
                dictionary = DAIDictionaryUtil.CompleteMultiDictionary;
            }

            IDataAttributeDefinition tagDef = DAIDictionaryUtil.GetAttributeDefinition(tag, dictionary);
            string name = (tagDef != null) ? tagDef.Name : "";

            if (name.EndsWith(label))
            {
                name = label;
            }
            else
            {
                name = label + " " + name;
            }

            return name;
        }

        /// <summary>
        /// Returns an object the caller may write to. The same instance comes back only if it is
        /// the concrete DataObject class and already writable. A read-only DataObject is
        /// shallow-copied, and any other implementation is copied with CopyDataObject. Null gives
        /// null.
        /// </summary>
        public static IDataObject AssureWriteAccess(IDataObject dataObject)
        {
            if (dataObject == null)
            {
                return null;
            }

            if (dataObject is Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataObject)
            {
                bool writable = dataObject is IDataObjectWriteAccess;

                if (!writable)
                {
                    dataObject = DataItemsFactoryUtil.ShallowCopyDataObject(dataObject, null, null);
                }
            }
            else
            {
                dataObject = DataItemsFactoryUtil.CopyDataObject(dataObject, null, null);
            }

            return dataObject;
        }

        /// <summary>
        /// Copies the value and both representations to the same tag on toDataObject, then removes
        /// the tag from the source. Writing first keeps the value readable until it is stored. A
        /// missing value leaves both objects unchanged. toDataObject and fromDataObject must
        /// implement the modify and write interfaces, or the casts throw.
        /// </summary>
        public static void MoveDataAttribute(uint tag, IDataObject fromDataObject, IDataObject toDataObject)
        {
            IDataAttributeValue value = DAIUtil.GetAttributeValue(fromDataObject, tag);

            if (value != null)
            {
                ((IDataObjectAttributeModify)toDataObject).SetAttributeValue(tag,
                                                                         DAIUtil.GetPMSValueRepresentation(fromDataObject, tag),
                                                                         DAIUtil.GetDicomValueRepresentation(fromDataObject, tag),
                                                                         value);
                ((IDataObjectWriteAccess)fromDataObject).RemoveTag(tag);
            }
        }

        /// <summary>
        /// Same as the single-tag move but stores the value under toTag, keeping fromTag's
        /// representations. With removeOriginal false it copies instead of moving, and both tags
        /// then refer to the same value object.
        /// </summary>
        public static void MoveDataAttribute(uint fromTag, IDataObject fromDataObject, uint toTag, IDataObject toDataObject, bool removeOriginal)
        {
            IDataAttributeValue value = DAIUtil.GetAttributeValue(fromDataObject, fromTag);

            if (value != null)
            {
                ((IDataObjectAttributeModify)toDataObject).SetAttributeValue(toTag,
                                                                         DAIUtil.GetPMSValueRepresentation(fromDataObject, fromTag),
                                                                         DAIUtil.GetDicomValueRepresentation(fromDataObject, fromTag),
                                                                         value);

                if (removeOriginal)
                {
                    ((IDataObjectWriteAccess)fromDataObject).RemoveTag(fromTag);
                }
            }
        }
    }
}
