namespace CableUpdateToolComm
{
	/// <summary>
	/// Blank placeholders for the bootloader images, which are the device maker's binaries and not
	/// part of this source. Each has the size BootloaderComm reads: 42 blocks * 32 units * 3 bytes.
	/// </summary>
	internal static class Bootloaders
	{
		public static readonly byte[] Don = new byte[42 * 32 * 3];
		public static readonly byte[] MaxLeo = new byte[42 * 32 * 3];
	}
}
