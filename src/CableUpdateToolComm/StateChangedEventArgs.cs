using System;

namespace CableUpdateToolComm
{
	/// <summary>
	/// Working states come first, then the end results, then the errors. Unknown is idle, and
	/// DeviceComm starts a run only from Unknown.
	/// </summary>
	internal enum CommunicationState
	{
		InitializingDevice,
		UploadingBootloader,
		UploadingFirmware,

		RestartingDevice,

		Successfull,
		Cancelled,

		// die Meldung wird direkt mit der Msg vom gecatchten
		// Ex angezeigt
		SetupComPort1Error,

		// die Ex-Meldung hat glaub' ich weniger Sinn...
		InitializationError,

		// der andere catch ist im code direkt dran, da ist ned mehr viel
		// ausser dem Auslesen der Bootloader-Verison, da sollte also
		// auch nix schief gehen
		SetupComPort2Error,

		BootloaderError,

		SequenceError,
		TimeoutBootloaderError,
		FirmwareFileError,
		MissingAck,
		RestartDeviceError,

		Unknown
	}

	internal delegate void StateChangedEventHandler(object sender, StateChangedEventArgs e);

	internal class StateChangedEventArgs : EventArgs
	{
		private CommunicationState state = CommunicationState.Unknown;
		/// <summary>
		/// This stays empty unless OnStateChanged was given an exception.
		/// </summary>
		private string errorMessage = String.Empty;

		public StateChangedEventArgs(CommunicationState state, string errorMessage)
		{
			this.state = state;
			this.errorMessage = errorMessage;
		}

		public CommunicationState State
		{
			get { return state; }
		}

		public string ErrorMessage
		{
			get { return errorMessage; }
		}
	}
}
