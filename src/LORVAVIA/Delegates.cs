/*
 * Declares the callback signatures for events about connection changes, status text, client
 * requests, and output-port and command selections.
 */
using System.Net.Sockets;
using System.Windows.Forms;
using System.IO.Ports;

namespace LORVAVIA
{
	// Delegates for events
	public delegate void OnConnectionChangeHandler( string portName, string remoteAddress );
	public delegate void OnStatusTextChangeHandler( string statusText );
	public delegate void OnClientRequestHandler( string netReq );
	/// <summary>
	/// Both selection handlers pass only an integer index, not the selected item.
	/// </summary>
	public delegate void OnOutPortSelectionChangeHandler( int idx );
	public delegate void OnCommandSelectionChangeHandler( int idx );
}
