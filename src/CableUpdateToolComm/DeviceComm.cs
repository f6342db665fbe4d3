using System;
using System.ComponentModel;
using System.Threading;
using System.IO.Ports;
using System.Windows.Forms;
using AlroVo;

namespace CableUpdateToolComm
{
	/// <summary>
	/// Runs one update: opens the port, wakes the device on a background thread, then does the
	/// bootloader, firmware and restart steps in order.
	/// </summary>
	internal class DeviceComm
	{
		private byte[] connectionSequence = new byte[] { 0x00, 0xaa, 0x55, 0x10 };
		private byte[] restartSequence = new byte[] { 0x5c, 0xac, 0x04 };

		private CableUpdateDeviceType deviceType = CableUpdateDeviceType.Unknown;

		private string comPortName = String.Empty;

		private SerialPort comPort = null;
		private Thread commThread = null;
		private CommunicationState commState = CommunicationState.Unknown;
		private BootloaderComm bootloaderComm = null;
		private FirmwareComm firmwareComm = null;

		private int uploadedPages = 0;

		public DeviceComm(string comPortName, CableUpdateDeviceType deviceType)
		{
			this.comPortName = comPortName;
			this.deviceType = deviceType;
		}

		private int TotalPagesToUpload
		{
			get
			{
				return BootloaderComm.TotalPagesToUpload + FirmwareComm.TotalPagesToUpload;
			}
		}

		/// <summary>
		/// This can be raised on the comm thread, so handlers that touch Windows Forms controls
		/// must marshal to the UI thread.
		/// </summary>
		private void OnStateChanged(Exception ex)
		{
			ZalmetroLog.WriteLine("OnStateChanged(" + this.commState + ", " + (ex == null ? "null" : ex.ToString()) + ")");

			string msg = String.Empty;
			if (ex != null)
				msg = ex.Message;

			if (StateChanged != null)
				StateChanged(this, new StateChangedEventArgs(commState, msg));
		}

		private CommunicationState RestartDevice()
		{
			CommunicationState retState = CommunicationState.Successfull;

			try
			{
				// Any error here is reported, and RestartDeviceError becomes the final state.
				comPort.Write(restartSequence, 0, restartSequence.Length);

				// damit's dem Laptop ned fad wird, schlafen wir kurz
				Thread.Sleep(100);

				// wenn wir da schon wieder was von der HHT bekommen, dann schmeissen wir das einmal weg,
				// besonders beim MAX kann ja auch die 5x01 kommen und wir moechten nicht beim naechsten
				// upload als erstes vom MAX einen falschen Ack bekommen
				if (comPort.BytesToRead > 0)
					comPort.ReadExisting();
			}
			catch (Exception ex)
			{
				ZalmetroLog.WriteLine("" + ex.ToString());

				this.commState = retState = CommunicationState.RestartDeviceError;
				OnStateChanged(ex);
			}
			return retState;
		}

		private void UpdateDeviceInThread()
		{
			try
			{
				commState = CommunicationState.InitializingDevice;
				OnStateChanged(null);

				// Sends the connection sequence every 20 ms until another thread changes
				// commState. StartUpload moves it on, and DisposeCommunication sets Unknown and
				// ends the thread.
				while (this.commState == CommunicationState.InitializingDevice)
				{
					comPort.Write(connectionSequence, 0, connectionSequence.Length);
					Thread.Sleep(20);
				}
			}
			catch (Exception ex)
			{
				// Fehler sollten hier eigentlich nicht mehr kommen...
				ZalmetroLog.WriteLine("" + ex.ToString());

				this.commState = CommunicationState.InitializationError;
                OnStateChanged(ex);
			}

			CommunicationState result;
			// Each step runs only if the step before left this exact state, so an error, or
			// Unknown after a cancel, skips all later steps.
			if (this.commState == CommunicationState.UploadingBootloader)
			{
				ZalmetroLog.WriteLine("Upload bootloader");
				// Progress counts from zero for each run.
				uploadedPages = 0;
				OnStateChanged(null);

				this.bootloaderComm = new BootloaderComm();
				// On failure commState keeps the error returned by Upload, and it is reported with
				// that uploader's exception.
				this.commState = result = bootloaderComm.Upload(comPort, deviceType, this);
				if (result == CommunicationState.Successfull)
					this.commState = CommunicationState.UploadingFirmware;
				else
					OnStateChanged(bootloaderComm.Exception);

				// Cleared so that Cancel no longer reaches this uploader.
				this.bootloaderComm = null;
			}
			if (this.commState == CommunicationState.UploadingFirmware)
			{
				ZalmetroLog.WriteLine("Upload firmware");
				OnStateChanged(null);

				this.firmwareComm = new FirmwareComm();
				this.commState = result = firmwareComm.Upload(comPort, deviceType, this);
				if (result == CommunicationState.Successfull)
					this.commState = CommunicationState.RestartingDevice;
				else
					OnStateChanged(firmwareComm.Exception);

				this.firmwareComm = null;
			}
			if (this.commState == CommunicationState.RestartingDevice)
			{
				// nach dem Update im Bootloader wird im Bootloader das Programm
				// neu gestartet...
				ZalmetroLog.WriteLine("Restart device after successfull update");
				this.commState = RestartDevice();
			}

			// Success is reported only here, after the restart.
			if (this.commState == CommunicationState.Successfull)
				OnStateChanged(null);
		}

		public event StateChangedEventHandler StateChanged = null;
		public event ProgressChangedEventHandler ProgressChanged = null;

		internal void PageUploaded()
		{
			uploadedPages++;
			// Integer percentage, for example 43 pages gives 4300 / 86 = 50.
			int percentage = (uploadedPages * 100) / this.TotalPagesToUpload;

			if (ProgressChanged != null)
				ProgressChanged(this, new ProgressChangedEventArgs(percentage, null));
		}

		/// <summary>
		/// Flags whichever uploader is active, then closes the port and waits for the comm thread.
		/// </summary>
		public void Cancel()
		{
			// Each field is read once, as the comm thread clears it when its step ends.
			BootloaderComm bootloader = this.bootloaderComm;
			FirmwareComm firmware = this.firmwareComm;
			if (bootloader != null)
				bootloader.CancelUpload();
			else if (firmware != null)
				firmware.CancelUpload();

			DisposeCommunication();
		}

		public void DisposeCommunication()
		{
			ZalmetroLog.WriteLine("Dispose communication");

			// der switch is wichtig, falls der user nach der Abarbeitung der einzelnen Schritte
			// auf den CancelBtn drueckt; dh damit beenden wir den Thread innerhalb dessen
			// wir noch arbeiten...
			this.commState = CommunicationState.Unknown;

			try
			{
				// Close errors are ignored, and comPort is always null afterwards, so a new run
				// can open the port again.
				if (comPort != null)
					comPort.Close();
			}
			catch 
			{ 
			}
			finally
			{
				comPort = null;
			}

			try
			{
				// Join has no timeout and blocks the caller until the comm thread ends.
				if (commThread != null)
					commThread.Join();
			}
			catch 
			{
			}
			finally
			{
				commThread = null;
			}
		}

        /// <summary>
        /// Needs commState to be Unknown, that is, before any run or after DisposeCommunication.
        /// Otherwise only SequenceError is reported.
        /// </summary>
        public void ResetHHTForBootloaderUpload()
        {
			ZalmetroLog.WriteLine("reset the device for uploading the bootloader");

            if (this.commState != CommunicationState.Unknown)
            {
				commState = CommunicationState.SequenceError;
				OnStateChanged(null);
            }
            else
            {
				try
				{
					ZalmetroLog.WriteLine("Set com port to 19200, none, 8, One");
					// 19200 8N1 is for the wake-up phase. FirmwareComm later reopens this same
					// port at 115200.
					comPort = new SerialPort(comPortName, 19200, Parity.None, 8, StopBits.One);
					comPort.Open();
				}
				catch (Exception ex)
				{
					ZalmetroLog.WriteLine("" + ex.ToString());
					comPort = null;
					commState = CommunicationState.SetupComPort1Error;
					OnStateChanged(ex);
				}

				if (comPort != null)
				{
					// wenns bis hierher geht dann sind wir im richtigen state zum loslegen
					ZalmetroLog.WriteLine("start commmunication in separate thread");
					commThread = new Thread(UpdateDeviceInThread);
					// A background thread does not keep the process alive when the application
					// exits.
					commThread.IsBackground = true;
					commThread.Name = "comm";
					commThread.Priority = ThreadPriority.BelowNormal;
					commThread.Start();
				}
            }
        }

        /// <summary>
        /// This only changes the state. The init loop on the comm thread sees it and moves on to
        /// the bootloader.
        /// </summary>
        public void StartUpload()
		{
			ZalmetroLog.WriteLine("Start update");
			this.commState = CommunicationState.UploadingBootloader;
		}
	}
}
