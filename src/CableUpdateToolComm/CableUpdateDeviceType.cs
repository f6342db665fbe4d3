/*
 * Device kinds the cable update tool can target, Unknown being zero.
 */
namespace CableUpdateToolComm
{
	public enum CableUpdateDeviceType
	{
		Unknown = 0,
		Don = 1,
		Max = 2,
		Leo = 3,
	}
}
