/*
 * Additive checksum: each byte in a range is summed into a ulong, and the low two bytes are
 * exposed. For example, bytes 0xff and 0x02 sum to 0x101, so both LowestByte and SecondLowestByte
 * are 0x01.
 */
namespace CableUpdateToolComm
{
	internal class Checksum
	{
		private ulong checkSum = 0;

		public Checksum(byte[] data)
			: this(data, 0, data.Length)
		{
		}

		public Checksum(byte[] data, int startInd, int size)
		{
			int ind = startInd;

			for (int i=0 ; i<size ; i++)
				checkSum += data[ind++];
		}

		public ulong CheckSum
		{
			get { return checkSum; }
		}

		public byte LowestByte
		{
			get { return (byte)(checkSum & 0xff); }
		}

		public byte SecondLowestByte
		{
			get { return (byte)((checkSum >> 8) & 0xff); }
		}
	}
}
