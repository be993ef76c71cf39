// Stand-in for the framework's private display interfaces (Private.Interfaces.Viewing.Display):
// pixel access locking and the contrast stretch of a viewer cell. ICodec is in Codec/AbstractCodec.cs.
namespace Zentevik.EvvaVex.Private.Interfaces.Viewing.Display {
	/// <summary>Reference-counted access to data that must stay in memory while used.</summary>
	public interface IAccess {
		void Access();

		void DeAccess();

		/// <summary>True while at least one Access has no matching DeAccess.</summary>
		bool IsAccessed();
	}

	/// <summary>A view that can fit its window to the image content.</summary>
	public interface IContrastStretch {
		/// <summary>Fits the window of the pin's image to its content.</summary>
		void ApplyContrastStretch(string pin, bool ignoreModality);

		/// <summary>The current stretch as {contrast, brightness}, or null.</summary>
		float[] GetContrastStretchValues(string pin);
	}
}
