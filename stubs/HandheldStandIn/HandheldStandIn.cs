using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace HandheldStandIn
{
	/// <summary>
	/// Stand-in for the handheld (Don, Max, Leo) at the far end of the cable, written from what
	/// DeviceComm, BootloaderComm and FirmwareComm send: it takes the wake-up sequence, the
	/// bootloader frame, the firmware pages (acking each good one with 0x18) and the restart, and
	/// prints each step.
	/// </summary>
	public class HandheldStandIn
	{
		private const int pageSize = 4096;
		private const byte ackForFirmwarePage = 0x18;

		private SerialPort port = null;
		private volatile bool stopped = false;
		private bool sawWakeUp = false;

		public byte[] Bootloader = null;
		public bool BootloaderChecksumMatched = false;
		public Dictionary<int, byte[]> Pages = new Dictionary<int, byte[]>();
		public bool Restarted = false;

		public static void Main(string[] args)
		{
			new HandheldStandIn(args[0]).Run();
		}/*Main*/

		public HandheldStandIn(string portName)
		{
			this.port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
			this.port.ReadTimeout = 100;
			this.port.Open();
			// One run's leftovers must not reach the next.
			this.port.DiscardInBuffer();
			Console.WriteLine("Handheld stand-in listening on " + portName);
		}

		/// <summary>
		/// Takes frames until Stop is called.
		/// </summary>
		public void Run()
		{
			try
			{
				while (true)
					TakeFrame();
			}
			catch (TimeoutException)
			{
			}
			finally
			{
				this.port.Close();
			}
		}/*Run*/

		public void Stop()
		{
			this.stopped = true;
		}/*Stop*/

		private void TakeFrame()
		{
			byte first = Take(1)[0];
			if (first == 0x00)
			{
				byte[] rest = Take(3);
				if (rest[0] == 0xaa && rest[1] == 0x55 && rest[2] == 0x10 && !this.sawWakeUp)
				{
					Console.WriteLine("Wake-up sequence");
					this.sawWakeUp = true;
				}
			}
			else if (first == 0xF0)
				TakeBootloader();
			else if (first == 0x5c && Take(1)[0] == 0xac)
			{
				byte command = Take(1)[0];
				if (command == 0x03)
					TakePage();
				else if (command == 0x04)
				{
					Console.WriteLine("Restart: waiting for the next wake-up");
					this.Restarted = true;
					this.sawWakeUp = false;
				}
			}
		}/*TakeFrame*/

		/// <summary>
		/// F0 and the block count are followed by 32 units a block, each three image bytes with a 0
		/// in the third place, then the checksum high and low byte and ten trailer bytes.
		/// </summary>
		private void TakeBootloader()
		{
			int blocks = Take(1)[0];
			byte[] units = Take(blocks * 32 * 4);
			byte[] image = new byte[blocks * 32 * 3];
			for (int unit = 0; unit < blocks * 32; unit++)
			{
				image[unit * 3] = units[unit * 4];
				image[unit * 3 + 1] = units[unit * 4 + 1];
				image[unit * 3 + 2] = units[unit * 4 + 3];
			}
			byte[] checksum = Take(2);
			Take(10);

			this.Bootloader = image;
			this.BootloaderChecksumMatched = Sum(image) == (checksum[0] << 8) + checksum[1];
			Console.WriteLine("Bootloader of " + image.Length + " bytes, checksum " + (this.BootloaderChecksumMatched ? "matched" : "wrong"));
		}/*TakeBootloader*/

		/// <summary>
		/// The page number twice, 4096 bytes, then the checksum low and high byte. Only a good
		/// frame is stored and acked.
		/// </summary>
		private void TakePage()
		{
			byte[] frame = Take(2 + pageSize + 2);
			byte[] page = new byte[pageSize];
			Array.Copy(frame, 2, page, 0, pageSize);
			int checksum = frame[2 + pageSize] + (frame[3 + pageSize] << 8);

			if (frame[0] == frame[1] && Sum(page) == checksum)
			{
				this.Pages[frame[0]] = page;
				this.port.Write(new byte[] { ackForFirmwarePage }, 0, 1);
				Console.WriteLine("Page " + frame[0] + " stored");
			}
			else
				Console.WriteLine("Page " + frame[0] + "/" + frame[1] + " refused, no ack");
		}/*TakePage*/

		private static int Sum(byte[] data)
		{
			int sum = 0;
			foreach (byte b in data)
				sum += b;
			return sum & 0xffff;
		}/*Sum*/

		/// <summary>
		/// Waits for count bytes; after Stop, the next read timeout ends the wait.
		/// </summary>
		private byte[] Take(int count)
		{
			byte[] data = new byte[count];
			int got = 0;
			while (got < count)
			{
				try
				{
					got += this.port.Read(data, got, count - got);
				}
				catch (TimeoutException)
				{
					if (this.stopped)
						throw;
				}
			}
			return data;
		}/*Take*/
	}
}
