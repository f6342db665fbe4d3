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

		/// <summary>
		/// These 0xffxx codes are positive ints from 65281 to 65535, above every other code here.
		/// </summary>
		OMT = unchecked((int)0xff01),
		ROUTER = unchecked((int)0xff02),
		OMB = unchecked((int)0xff03),
		OMB_SLAVE = unchecked((int)0xff04),
		OMB_2 = unchecked((int)0xff05),
		OMB_3 = unchecked((int)0xff06),

		RF_PRINTERSTATION = 0x800,

		UNDEFINED = unchecked((int)0xffff)
	}
}
