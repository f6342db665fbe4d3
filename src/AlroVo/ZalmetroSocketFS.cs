/*
 * Result codes for IP address and subnet mask checks, plus the kinds of network device.
 */
namespace AlroVo 
{
	internal enum IPAddressValidity
	{
		Okay,

		InvalidIPAddress,
		EqualsNetworkAddress,
		EqualsBroadcastAddress,
		IsReservedAddress,
	}

	internal enum SubnetMaskValidity
	{
		Okay,

		InvalidIPAddress,
		InvalidSubnetMask,
	}

	internal enum FWNetworkDeviceType
	{
		OMB,
		OMB2,
		OMB3,
		Router,
		Router2,
		OMT_Master,
		OMT_Slave,
		Columbus,
	}
}
