/*
 * Uploads firmware over a serial port after reopening it at 115200 baud. Upload sends 45 pages of
 * the online image to device pages 80 onward, then the next 16 pages of the same image to pages 64
 * onward, then 24 pages of the desktop image to pages 16 onward. Each page travels as one frame
 * and must be answered by a 0x18 byte within 1500 ms before the next is sent. Each acknowledged
 * page is reported to DeviceComm.PageUploaded for progress. CancelUpload sets a flag that the
 * loops check between steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using AlroVo;

namespace CableUpdateToolComm
{
	internal class FirmwareComm
	{
		private const int pageSizeFirmware = 4096;

		private const int nrPagesFirstPartOnline = 45;
		private const int startPageFirstPartOnlineOnDevice = 80;

		private const int nrPagesSecondPartOnline = 16;
		private const int startPageSecondPartOnlineOnDevice = 64;

		private const int nrPagesDesktop = 24;
		private const int startPageDesktopOnDevice = 16;


		private const int waitingForAckMs = 1500;
		private const byte AckForFirmwarePage = 0x18;

		private const string firmwareDir = "Firmwares";

		private byte[] firmwarePageHeader = new byte[] { 0x5c, 0xac, 0x03 };

		private bool cancelUpload = false;
		private SerialPort comPort = null;
		private Exception exception = null;
		private DeviceComm deviceComm = null;

		/// <summary>
		/// Totals 85 pages; DeviceComm adds the bootloader count to this to get its progress
		/// percentage.
		/// </summary>
		public const int TotalPagesToUpload =
			nrPagesFirstPartOnline + nrPagesSecondPartOnline + nrPagesDesktop;

		/// <summary>
		/// Closes the port it is given before changing the baud rate, because it may still be open
		/// at 19200. The port is kept in a field for the page loop and WaitForAck. A failure here
		/// is returned as SetupComPort2Error, and Upload then skips all file work.
		/// </summary>
		private CommunicationState SetupComPort(SerialPort comPort)
		{
			CommunicationState retState = CommunicationState.Successfull;

			ZalmetroLog.WriteLine("set com port to 115200");
			try
			{
				this.comPort = comPort;

				// ich gehe sicher nochmal zu, beim HHT koennte der letzte
				// port ({19200, None, 8, One}) noch offen sein...
				this.comPort.Close();

				this.comPort.BaudRate = 115200;
				this.comPort.Open();
			}
			catch (Exception ex)
			{
				ZalmetroLog.WriteLine("" + ex.ToString());

				retState = CommunicationState.SetupComPort2Error;
				exception = ex;
			}

			ZalmetroLog.WriteLine("Returns " + retState);
			return retState;
		}

		/// <summary>
		/// For Unknown, devDir and the file names stay empty, so both paths resolve to the
		/// Firmwares directory itself. Opening that as a file in Upload then throws, which is
		/// reported as FirmwareFileError.
		/// </summary>
		private void GetFirmwareFilePaths(CableUpdateDeviceType deviceType, out string firmwareFileOnline, out string firmwareFileDesktop)
		{
			string firmwareDirPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, firmwareDir);

			firmwareFileOnline = String.Empty;
			firmwareFileDesktop = String.Empty;

			string devDir = String.Empty;

			switch (deviceType)
			{
				case CableUpdateDeviceType.Max:
					devDir = "Max";
					firmwareFileOnline = "maxonl.bin";
					firmwareFileDesktop = "mdesktop.bin";
					break;

				case CableUpdateDeviceType.Don:
					devDir = "Don";
					firmwareFileOnline = "dononl.bin";
					firmwareFileDesktop = "desktop.bin";
					break;

				case CableUpdateDeviceType.Leo:
					devDir = "Leo_2";
					firmwareFileOnline = "leoonl.bin";
					firmwareFileDesktop = "ldesktop.bin";
					break;
			}

			firmwareFileOnline = Path.Combine(Path.Combine(firmwareDirPath, devDir), firmwareFileOnline);
			firmwareFileDesktop = Path.Combine(Path.Combine(firmwareDirPath, devDir), firmwareFileDesktop);

			ZalmetroLog.WriteLine("firmwareFileOnline=<" + firmwareFileOnline + ">");
			ZalmetroLog.WriteLine("firmwareFileDesktop=<" + firmwareFileDesktop + ">");
		}

		private CommunicationState UploadFirmware(BinaryReader br, int nrPages, int firstPageForDevice)
		{
			CommunicationState retState = CommunicationState.Successfull;

			// Frame layout is 3 header bytes, 2 page-number bytes, 4096 data bytes and 2 checksum
			// bytes, 4103 bytes in all.
			byte[] data = new byte[firmwarePageHeader.Length + 2 + pageSizeFirmware + 2];
			
			// The highest page reached is 80 + 44 = 124, so the byte does not overflow.
			byte devPage = (byte)firstPageForDevice;
			for(int i=0 ; i<nrPages ; i++)
			{
				firmwarePageHeader.CopyTo(data, 0);
				int dataInd = firmwarePageHeader.Length;

				data[dataInd++] = devPage;
				// The page number is sent twice. The post-increment advances it for the next
				// frame, so the first frames carry 80,80 and then 81,81.
				data[dataInd++] = devPage++;

				if (cancelUpload)
					break;

				br.Read(data, dataInd, pageSizeFirmware);

				// The checksum covers only the 4096 data bytes and is sent low byte first. A data
				// sum of 0x1234 ends the frame with 0x34, 0x12.
				Checksum chkSum = new Checksum(data, dataInd, pageSizeFirmware);
				dataInd += pageSizeFirmware;

				data[dataInd++] = chkSum.LowestByte;
				data[dataInd++] = chkSum.SecondLowestByte;

				if (cancelUpload)
					break;

				comPort.Write(data, 0, data.Length);

				// Any result other than Successfull stops this part, and Upload then sends no
				// further parts.
				if ((retState = WaitForAck()) != CommunicationState.Successfull)
					break;

				if (cancelUpload)
					break;

				// Progress advances only after the page has been acknowledged.
				deviceComm.PageUploaded();
			}


			ZalmetroLog.WriteLine("returns " + retState);
			return retState;
		}

		/// <summary>
		/// Polls every 50 ms, reading and discarding any byte other than 0x18. It returns
		/// MissingAck after more than 1500 ms, or once cancelled.
		/// </summary>
		private CommunicationState WaitForAck()
		{
			CommunicationState retState = CommunicationState.MissingAck;
			DateTime startTime = DateTime.Now;
			while (!cancelUpload)
			{
				if (comPort.BytesToRead > 0)
				{
					int ack = comPort.ReadByte();
					if (ack == AckForFirmwarePage)
					{
						retState = CommunicationState.Successfull;
					}
				}

				if (retState == CommunicationState.Successfull)
					break;

				if ((DateTime.Now - startTime).TotalMilliseconds > waitingForAckMs)
				{
					ZalmetroLog.WriteLine("waiting for ack timed out");
					break;
				}

				Thread.Sleep(50);
			}

			return retState;
		}

		/// <summary>
		/// Holds the exception caught during port setup or file handling. It stays null for ack
		/// timeouts.
		/// </summary>
		public Exception Exception
		{
			get { return exception; }
		}

		public void CancelUpload()
		{
			cancelUpload = true;
		}

		public CommunicationState Upload(SerialPort comPort, CableUpdateDeviceType deviceType, DeviceComm deviceComm)
		{
			CommunicationState retState = CommunicationState.Successfull;

			this.deviceComm = deviceComm;

			retState = SetupComPort(comPort);

			if (retState == CommunicationState.Successfull && !cancelUpload)
			{
				string firmwareFileOnline;
				string firmwareFileDesktop;

				GetFirmwareFilePaths(deviceType, out firmwareFileOnline, out firmwareFileDesktop);
				BinaryReader br = null;

				try
				{
					// The reader keeps its position between calls, so the second part continues
					// right after the first 45 pages of the online image.
					br = new BinaryReader(
						new FileStream(firmwareFileOnline, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));

					retState = UploadFirmware(br, nrPagesFirstPartOnline, startPageFirstPartOnlineOnDevice);
					if (retState == CommunicationState.Successfull)
					{
						// und der zweite teil
						if ((retState = UploadFirmware(br, nrPagesSecondPartOnline, startPageSecondPartOnlineOnDevice)) == CommunicationState.Successfull)
						{
							br.Close();

							br = new BinaryReader(
								new FileStream(firmwareFileDesktop, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));

							retState = UploadFirmware(br, nrPagesDesktop, startPageDesktopOnDevice);
						}
					}
				}
				catch (Exception ex)
				{
					ZalmetroLog.WriteLine("" + ex.ToString());

					// Exceptions from opening or reading the images, and from comPort.Write, all
					// end up here as FirmwareFileError.
					retState = CommunicationState.FirmwareFileError;
					exception = ex;
				}
				finally
				{
					// Closes whichever reader is open at that point. The online one was already
					// closed before the desktop image was opened.
					if (br != null)
						br.Close();
				}
			}

			// Cancellation overrides every other result, errors included.
			if (cancelUpload)
				retState = CommunicationState.Cancelled;

			return retState;
		}
	}
}
