/*
 * Builds test images and studies as hierarchical data objects by generating an image model through
 * TestImageFactory and encoding it with ImageModelEncoder. The multi-frame variants encode one
 * image and append cloned pixel frames. The parameterised variants can also convert photometric
 * interpretation and planar configuration afterwards. CreateFrames returns the children of a
 * multi-frame object, and CreateStudy links pictures and a presentation state into series under
 * one study.
 */
using System.Collections;
using System.Drawing;

using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.Display.Tool;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool {
	public class PIIMTestImageFactory : TestImageFactory {
		
		protected PIIMTestImageFactory() {}

		public static IDataObject Create(string id) {
			IImageModel imageModel = TestImageFactory.Create(id);
			IDataObject dataObject = DICOMCodec.CreateHierarchicalDataObject("SFImage", PIIMCodec.DEFAULT_BROKER_CONTEXT);
			ImageModelEncoder encoder = new ImageModelEncoder(dataObject, imageModel);
			encoder.ToDICOM(true);
			return dataObject;
		}

		/// <summary>
		/// The loop adds nrOfFrames - 1 copies of the same pixels after encoding, e.g. 4 gives
		/// three AddFrame calls; 1 or less adds none.
		/// </summary>
		public static IDataObject CreateMultiFrame(string id, int nrOfFrames) {
			IImageModel imageModel = TestImageFactory.Create(id);
			IDataObject dataObject = DICOMCodec.CreateHierarchicalDataObject("MFImage", PIIMCodec.DEFAULT_BROKER_CONTEXT);
			ImageModelEncoder encoder = new ImageModelEncoder(dataObject, imageModel);
			encoder.ToDICOM(true);
			PIIMCodec codec = new PIIMCodec(dataObject);
			for (int i = 0;  i < nrOfFrames - 1; i++) {
				codec.AddFrame(imageModel.Pixels.Clone());
			}
			// The tag is removed before the second repair pass, which runs over the object with
			// all frames added.
			codec.RemoveTag(0x00080016u);
			new DICOMRepairUtil(dataObject).Repair();
			return dataObject;
		}

		/// <summary>
		/// Returns the multi-frame object's children as an array, in the order
		/// DICOMCodecUtils.GetChildren lists them.
		/// </summary>
		public static IDataObject[] CreateFrames(string id, int nrOfFrames) {
			IDataObject multiFrameImage = CreateMultiFrame(id, nrOfFrames);
			IList list = DICOMCodecUtils.GetChildren(multiFrameImage);
			int count = list.Count;
			IDataObject[] dataObjects = new IDataObject[count];
			for (int i = 0; i < count; i++) {
				dataObjects[i] = (IDataObject)list[i];
			}
			return dataObjects;
		}

		/// <summary>
		/// Uses the "CALIBRATE" test image id.
		/// </summary>
		public static IDataObject Create(ImageType imageType, int bitsStored, Size size, int planarConfiguration, string photometricInterpretation) {
			return Create("CALIBRATE", imageType, bitsStored, size, planarConfiguration, photometricInterpretation);
		}

		public static IDataObject Create(string id, ImageType imageType, int bitsStored, Size size, int planarConfiguration, string photometricInterpretation) {
			IDataObject dataObject = DICOMCodec.CreateHierarchicalDataObject("SFImage", PIIMCodec.DEFAULT_BROKER_CONTEXT);
			// MONO2 images get 16 allocated bits and all other types 8, e.g. MONO2 with 12 bits
			// stored uses 16, RGB uses 8.
			int bitsAllocated = imageType == ImageType.MONO2 ? 16 : 8;
			IImageModel imageModel = TestImageFactory.Create(id, imageType, bitsStored, bitsAllocated, size);
			ImageModelEncoder encoder = new ImageModelEncoder(dataObject, imageModel);
			encoder.ToDICOM(true);
			new DICOMRepairUtil(dataObject).Repair();
			// Photometric conversion is optional, skipped for null, but the planar conversion
			// below always runs, after repair.
			if (photometricInterpretation != null) {
				new PhotometricConverter(dataObject).ConvertTo(photometricInterpretation);
			}
			new PlanarConverter(dataObject).ConvertTo(planarConfiguration);
			return dataObject;
		}

		public static IDataObject CreateMultiFrame(ImageType imageType, int bitsStored, Size size, int planarConfiguration, string photometricInterpretation, int nrOfFrames) {
			IDataObject dataObject = DICOMCodec.CreateHierarchicalDataObject("MFImage", PIIMCodec.DEFAULT_BROKER_CONTEXT);
			int bitsAllocated = imageType == ImageType.MONO2 ? 16 : 8;
			IImageModel imageModel = TestImageFactory.Create("CALIBRATE", imageType, bitsStored, bitsAllocated, size);
			ImageModelEncoder encoder = new ImageModelEncoder(dataObject, imageModel);
			encoder.ToDICOM(true);
			PIIMCodec codec = new PIIMCodec(dataObject);
			for (int i = 0; i < nrOfFrames - 1; i++) {
				codec.AddFrame(imageModel.Pixels.Clone());
			}
			codec.RemoveTag(0x00080016u);
			new DICOMRepairUtil(dataObject).Repair();
			if (photometricInterpretation != null) {
				new PhotometricConverter(dataObject).ConvertTo(photometricInterpretation);
			}
			new PlanarConverter(dataObject).ConvertTo(planarConfiguration);
			return dataObject;
		}

		public static IDataObject[] CreateFrames(ImageType imageType, int bitsStored, Size size, int planarConfiguration, string photometricInterpretation, int nrOfFrames) {
			IDataObject multiFrameImage = CreateMultiFrame(imageType, bitsStored, size, planarConfiguration, photometricInterpretation, nrOfFrames);
			IList list = DICOMCodecUtils.GetChildren(multiFrameImage);
			int count = list.Count;
			IDataObject[] dataObjects = new IDataObject[count];
			for (int i = 0; i < count; i++) {
				dataObjects[i] = (IDataObject)list[i];
			}
			return dataObjects;
		}

		public static IDataObject CreateStudy(IDataObject picture, IDataObject ps) {
			return CreateStudy(new IDataObject[] {picture}, ps);
		}

		/// <summary>
		/// pictures must hold at least one element; only the first decides whether they are frames.
		/// Existing series and study parents are reused, missing ones are created. Each series gets
		/// the series UID of its member, or a new one if that is absent.
		/// </summary>
		public static IDataObject CreateStudy(IDataObject[] pictures, IDataObject ps) {
			bool areFrame = false;
			IDataObject image = pictures[0];
			if (PIIMCodec.IsFrame(image)) {
				areFrame = true;
				// For frames, the parent image is attached to the series instead of each frame.
				image = DICOMCodecUtils.GetParent(image);
			}
			IDataObject imageSeries = DICOMCodecUtils.GetParent(image);
			if (imageSeries == null) {
				imageSeries = DICOMCodec.CreateHierarchicalDataObject("Series", PIIMCodec.DEFAULT_BROKER_CONTEXT);
			}
			IDataObject study = DICOMCodecUtils.GetParent(imageSeries);
			if (study == null) {
				study = DICOMCodec.CreateHierarchicalDataObject("Study", PIIMCodec.DEFAULT_BROKER_CONTEXT);
			}
			IDataObject psSeries = DICOMCodecUtils.GetParent(ps);
			if (psSeries == null) {
				psSeries = DICOMCodec.CreateHierarchicalDataObject("Series", PIIMCodec.DEFAULT_BROKER_CONTEXT);
			}
			string imageSeriesUID = new DICOMCodec(image).GetString(ImageBrokerPublicTags.DicomSeriesInstanceUID);
			if (imageSeriesUID == null) {
				imageSeriesUID = DICOMCodecUtils.GetDicomUID();
			}
			new DICOMCodec(imageSeries).SetString(ImageBrokerPublicTags.DicomSeriesInstanceUID, imageSeriesUID, 0x15);
			string psSeriesUID = new DICOMCodec(ps).GetString(ImageBrokerPublicTags.DicomSeriesInstanceUID);
			if (psSeriesUID == null) {
				psSeriesUID = DICOMCodecUtils.GetDicomUID();
			}
			new DICOMCodec(psSeries).SetString(ImageBrokerPublicTags.DicomSeriesInstanceUID, psSeriesUID, 0x15);
			DICOMCodecUtils.AddChild(ps, psSeries);
			if (areFrame) {
				DICOMCodecUtils.AddChild(image, imageSeries);
			} else {
				for (int i = 0; i < pictures.Length; i++) {
					DICOMCodecUtils.AddChild(pictures[i], imageSeries);
				}
			}
			DICOMCodecUtils.AddChild(imageSeries, study);
			DICOMCodecUtils.AddChild(psSeries, study);
			return study;
		}
	}
}
