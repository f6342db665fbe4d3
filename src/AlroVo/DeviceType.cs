/*
 * Device kinds mapped to numeric codes, with UNDEFINED holding the highest value, 0xffff.
 */
namespace AlroVo
{
	internal enum DeviceType
	{
		LEO = 0x0000,
		LEO_2 = 0x0020,
		MAX = 0x0040,
		DON = 0x0080,

		HERMES = 0x00e0,
		CAESAR = 0x01e0,

		OMT = 0xff01,
		ROUTER = 0xff02,
		OMB = 0xff03,
		OMB_SLAVE = 0xff04,
		OMB_2 = 0xff05,
		OMB_3 = 0xff06,

		RF_PRINTERSTATION = 0x800,

		UNDEFINED = 0xffff
	}
}
