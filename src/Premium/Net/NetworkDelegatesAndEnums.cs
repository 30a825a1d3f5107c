/*
 * Declares the handler shapes for the extended network availability and address-change events, and
 * two enums, network type and security mode, whose explicit numbers fix each member's integer
 * value.
 */
using Microsoft.SPOT;
using Microsoft.SPOT.Net.NetworkInformation;
using System.Runtime.CompilerServices;

namespace RENVABEX.Premium.Net
{
    internal delegate void ExtendedNetworkAvailabilityChangedEventHandler(
        object sender, 
        ExtendedNetworkAvailabilityEventArgs e);
    
    internal delegate void ExtendedNetworkAddressChangedEventHandler(
        object sender, 
        ExtendedNetworkAddressChangedEventArgs e);
       
	public enum NetworkType
	{
		AdHoc=0,
		AccessPoint=1
	}
	
	public enum SecurityMode
	{
		Open=0,
        WPA=1,
        WPA2=2,
        WEP=3
	}
}
