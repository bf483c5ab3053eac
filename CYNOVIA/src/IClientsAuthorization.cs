/*
 * Maps a call target URI and sending user to a credentials URI; hidden from COM.
 */
using System.Runtime.InteropServices;

namespace CYNOVIA {
	// ==========================================================================
	[ComVisible(false)]
	public interface IClientsAuthorization {
		AbstractCallUri TryGetCredentialsForCall (AbstractCallUri targetUri, string fromUser);
	} // IClientsAuthorization
}
