using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
	/// <summary>
	/// Represents a local (inside VWOIP process) media term, that can have local media streams connections with other <see cref="ILocalMediaTerm"/> objects.
	/// </summary>
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("FF514DD9-8EC6-44ed-9F9C-CAC076DCA7E0")]
	public interface ILocalMediaTerm
	{
		/// <summary>
		/// Turns object to read-only state. In the read-only state the object can do nothing but cannot be destroyed. All methods throw exceptions, only the <see cref="GetPointer"/> method still can be called.
		/// If this method is called before calling the <see cref="Destroy"/> method, then the object remains undestroyed in the lock-up state, that does not consume any memory resources but can identify the object for the event message sender.
		/// It is an intergal part of the quick shutdown procedure, shortly described in the <see cref="Destroy"/> method.
		/// </summary>
		void Destroy ();
		
		/// <summary>
		/// Creates a connection to specified <paramref name="destination"/>, either simplex or duplex.        
		/// </summary>
		/// <param name="destination">
		/// <para>
		/// Specifies a destination to connect to. It must be an object, that is connected by the internal hardware to the media distributor. Objects connected to other media distributor cannot be connected.
		/// </para>
		/// <para>
		/// In the current version only <see cref="ILocalRTPTerm"/> objects are connected by the internal hardware to the media distributor, so only <see cref="ILocalRTPTerm"/> objects are valid for this method.
		/// </para>
		/// <para>
		/// All other types of local media terms are connected directly to each other in the media distributor itself, so only <see cref="ILocalRTPTerm"/> objects can participate in connections.
		/// </para>
		/// </param>
		/// <param name="rxOrTX">
		/// If <paramref name="rxOrTX"/> is true, then this method creates the Rx connection, from the destination object to this. 
		/// If this value is false, then the method creates the Tx connection, from this to the destination object.
		/// </param>
		/// <remarks>
		/// <para>
		/// If there is already an established connection of the same direction to the specified destination, then this method does nothing, without any error.
		/// </para>
		/// <para>
		/// If there is an established connection to any other destination, then the old connection removed, and a new one is established, without any delay.
		/// </para>
		/// <para>
		/// If there were voice processors attached to the previous connection, they are kept reinserted into the new connection.
		/// </para>
		/// </remarks>
		void CreateConnection(ILocalMediaTerm destination, bool rxOrTX);
		
		/// <summary>
		/// Remove the connection to specified destination, either Rx or Tx.
		/// </summary>
		/// <param name="destination">
		/// <para>
		/// Specifies a destination to connect to. It must be an object, that is connected by the internal hardware to the media distributor. Objects connected to other media distributor cannot be connected.
		/// </para>
		/// <para>
		/// In the current version only <see cref="ILocalRTPTerm"/> objects are connected by the internal hardware to the media distributor, so only <see cref="ILocalRTPTerm"/> objects are valid for this method.
		/// </para>
		/// <para>
		/// All other types of local media terms are connected directly to each other in the media distributor itself, so only <see cref="ILocalRTPTerm"/> objects can participate in connections.
		/// </para>
		/// </param>
		/// <param name="rxOrTX">
		/// If <paramref name="rxOrTX"/> is true, then this method removes the Rx connection, from the destination object to this. 
		/// If this value is false, then the method removes the Tx connection, from this to the destination object.
		/// </param>
		/// <remarks>
		/// <para>
		/// This method does henot throw the exceptions if the specified connection does not exist.
		/// </para>
		/// </remarks>
		void DestroyConnection (ILocalMediaTerm destination, bool rxOrTX);
		
		/// <summary>
		/// Maye be used instead of casting from a generic <see cref="ILocalMediaTerm"/> to the current implementation type.
		/// </summary>
		IntPtr GetPointer ();
		
		/// <summary>
		/// Name used to identify the term, as in log output.
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Removes every Rx and Tx connection of this term; like DestroyConnection it is expected
		/// not to fail when there are none.
		/// </summary>
		void DestroyAllConnections ();
	}
}
