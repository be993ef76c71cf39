// Stand-in for the viewer's data selection interfaces (Public/Private.Interfaces.Viewing.DataSelection).
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;
using IPoint = Zentevik.EvvaVex.Public.Interfaces.Viewing.IPDC.IPoint;

namespace Zentevik.EvvaVex.Public.Interfaces.Viewing.DataSelection {
	/// <summary>A view on image data: what is shown at a position.</summary>
	public interface IDataView {
		IDataObject PresentationState(IPoint point);

		IDataObject ImageFrame(IPoint point);
	}
}

namespace Zentevik.EvvaVex.Private.Interfaces.Viewing.DataSelection {
	/// <summary>Access to the objects behind a data view.</summary>
	public interface IDataViewExt {
		/// <summary>The data of the instance (SOP instance UID) and frame as T, or default.</summary>
		T GetData<T>(string sopInstanceUid, int frame);
	}
}
