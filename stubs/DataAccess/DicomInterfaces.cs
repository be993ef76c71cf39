// Stand-in for the framework's DICOM repository-object interfaces (view mode, referenced object).
// The streaming interfaces are in Streaming.cs, the byte streams in StreamingIO.cs.

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access {

	public interface IViewMode {
		/// <summary>False when only a part of the object (no pixel data) has been loaded.</summary>
		bool ModeFullAccess { get; }
	}
}

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim {

	public interface IRefObjectROID {
		/// <summary>The ROID (file or URI) of the object this one stands for, or null.</summary>
		string RefObjectROID { get; }
	}
}
