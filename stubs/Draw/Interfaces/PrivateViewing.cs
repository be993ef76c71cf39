// Stand-in for the viewer's private interfaces (Private.Interfaces.Viewing, Private.Interfaces.ProcessingService).
using System;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Viewing {
	/// <summary>Viewer extension: makes pending (interpolated) rendering final.</summary>
	public interface IViewerInteractionExt {
		void Flush();
	}

	/// <summary>Cell extension: makes the cell's pending rendering final.</summary>
	public interface ICellExt {
		void Flush();
	}

	/// <summary>Converts the photometric interpretation of an image.</summary>
	public interface IPhotometricConverter {
		void Init(IDataObject dataObject);

		/// <summary>True when the image was converted, false when it already had the interpretation.</summary>
		bool ConvertTo(string photometricInterpretation);
	}
}

namespace Zentevik.EvvaVex.Private.Interfaces.ProcessingService {
	/// <summary>A node of a processing pipeline.</summary>
	public interface IProcessingNode {
		Guid PipelineId { get; }
	}
}
