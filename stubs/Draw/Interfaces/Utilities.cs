// Stand-in for the viewer's public utility interfaces (Public.Interfaces.Viewing.Utilities).
namespace Zentevik.EvvaVex.Public.Interfaces.Viewing.Utilities {
	/// <summary>
	/// Holds the objects ("wires") attached to the viewer, per port, each bound to pins (such
	/// as "cell/2" or a cluster name). The methods are named as the COM accessors they stand for.
	/// </summary>
	public interface IAttachmentContainer {
		/// <summary>The wires on the port; a null pin gives all of them, else those bound to the pin.</summary>
		object[] get_Wires(string port, string pin);

		/// <summary>The pins the wire is bound to on the port (empty: it applies everywhere).</summary>
		string[] GetPins(object wire, string port);
	}

	/// <summary>How a hit test treats shapes when probing.</summary>
	public enum HitTestProbePolicy {
		/// <summary>Filled shapes hit anywhere inside; all hits are added.</summary>
		AddUnprioritized,
		/// <summary>Filled shapes hit anywhere inside; hits may obscure each other.</summary>
		ObscureUnprioritized,
		/// <summary>Only the outlines of shapes hit.</summary>
		OutlineOnly
	}
}
