/*
 * Integration tests that drive DeviceComm through a full Max update, a cancel and several error
 * cases. The line is a serial pair named by PC_PORT and HHT_PORT, with a HandheldStandIn on the
 * far port running on its own thread. Connect records every state, message and progress value
 * coming from the comm thread and signals changed, and WaitFor polls conditions on that signal.
 * Dispose ends the DeviceComm, then stops and joins the far end. Two tests call it themselves
 * before asserting on what the far end received, and xUnit calls it again after every test.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using CableUpdateToolComm;
using Xunit;

namespace CableUpdateTool.Tests
{
	/// <summary>
	/// Runs DeviceComm as the main form joins it, over stubs/serial-line (PC_PORT, HHT_PORT) with
	/// the handheld stand-in on the far end. One collection, so the tests never share the line.
	/// </summary>
	[Collection("serial line")]
	public class UpdateTests : IDisposable
	{
		private static readonly string pcPort = Environment.GetEnvironmentVariable("PC_PORT");
		private static readonly string hhtPort = Environment.GetEnvironmentVariable("HHT_PORT");

		private List<CommunicationState> states = new List<CommunicationState>();
		private List<string> messages = new List<string>();
		private int progress = 0;
		/// <summary>
		/// Wakes WaitFor on any state or progress event so the condition is rechecked at once.
		/// </summary>
		private AutoResetEvent changed = new AutoResetEvent(false);
		private HandheldStandIn.HandheldStandIn standIn = null;
		private Thread standInThread = null;
		private DeviceComm deviceComm = null;

		private DeviceComm Connect(string port, CableUpdateDeviceType deviceType)
		{
			this.deviceComm = new DeviceComm(port, deviceType);
			this.deviceComm.StateChanged += delegate (object sender, StateChangedEventArgs e)
			{
				// states and messages are locked together so that their entries stay paired while
				// LastState reads from the test thread.
				lock (this.states)
				{
					this.states.Add(e.State);
					this.messages.Add(e.ErrorMessage);
				}
				this.changed.Set();
			};
			this.deviceComm.ProgressChanged += delegate (object sender, ProgressChangedEventArgs e)
			{
				this.progress = e.ProgressPercentage;
				this.changed.Set();
			};
			return this.deviceComm;
		}

		private void StartStandIn()
		{
			this.standIn = new HandheldStandIn.HandheldStandIn(hhtPort);
			// Run blocks on port reads, so it needs its own thread. It ends only after Stop and
			// the next read timeout.
			this.standInThread = new Thread(this.standIn.Run);
			this.standInThread.Start();
		}

		private CommunicationState LastState
		{
			// Reports Unknown before any event has arrived, so conditions always compare against a
			// defined state.
			get { lock (this.states) return this.states.Count == 0 ? CommunicationState.Unknown : this.states.Last(); }
		}

		private void WaitFor(Func<bool> condition)
		{
			// The condition is rechecked at least every 100 ms for up to 60 s. On a timeout, the
			// assert reports the last state and progress.
			DateTime end = DateTime.Now.AddSeconds(60);
			while (!condition() && DateTime.Now < end)
				this.changed.WaitOne(100);
			Assert.True(condition(), "last state " + this.LastState + ", progress " + this.progress);
		}

		/// <summary>
		/// Opens the line and waits for the wake-up phase, as "Reset device" does.
		/// </summary>
		private DeviceComm Reset(CableUpdateDeviceType deviceType)
		{
			DeviceComm comm = Connect(pcPort, deviceType);
			comm.ResetHHTForBootloaderUpload();
			WaitFor(() => this.LastState == CommunicationState.InitializingDevice);
			return comm;
		}

		private void WaitForEnd()
		{
			// Treats any state ordered at or after Successfull as an end. The tests use this to
			// await Successfull, FirmwareFileError and MissingAck.
			WaitFor(() => this.LastState >= CommunicationState.Successfull);
		}

		/// <summary>
		/// Random online (61 pages) and desktop (24 pages) files for the Max.
		/// </summary>
		private static byte[][] WriteMaxFirmware()
		{
			// The tests expect DeviceComm to find the Max files under Firmwares/Max in the test
			// base directory.
			string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Firmwares", "Max");
			Directory.CreateDirectory(dir);
			// Both files are whole pages: 61 * 4096 = 249856 bytes and 24 * 4096 = 98304 bytes.
			byte[][] files = new byte[][] { new byte[61 * 4096], new byte[24 * 4096] };
			// One generator: on .NET Framework two made at once can share a seed and give both files the same bytes.
			Random random = new Random();
			random.NextBytes(files[0]);
			random.NextBytes(files[1]);
			File.WriteAllBytes(Path.Combine(dir, "maxonl.bin"), files[0]);
			File.WriteAllBytes(Path.Combine(dir, "mdesktop.bin"), files[1]);
			return files;
		}

		private static byte[] Page(byte[] file, int index)
		{
			return file.Skip(index * 4096).Take(4096).ToArray();
		}

		public void Dispose()
		{
			if (this.deviceComm != null)
				this.deviceComm.DisposeCommunication();
			if (this.standIn != null)
			{
				// Stop only sets a flag, and Join waits until Run has closed the port, so the next
				// test can open HHT_PORT again.
				this.standIn.Stop();
				this.standInThread.Join();
			}
		}

		[Fact]
		public void UpdateMaxToSuccessfull()
		{
			byte[][] files = WriteMaxFirmware();
			StartStandIn();

			Reset(CableUpdateDeviceType.Max).StartUpload();
			WaitForEnd();
			// Disposing first ends the far end's thread, so its fields are complete when they are
			// read.
			Dispose();

			Assert.Equal(CommunicationState.Successfull, this.LastState);
			Assert.Equal(100, this.progress);
			Assert.True(this.standIn.BootloaderChecksumMatched);
			Assert.Equal(Bootloaders.MaxLeo, this.standIn.Bootloader);
			// 85 = 61 + 24. Online pages 0 to 44 are expected at page numbers 80 to 124, pages 45
			// to 60 at 64 to 79, and desktop pages 0 to 23 at 16 to 39.
			Assert.Equal(85, this.standIn.Pages.Count);
			for (int i = 0; i < 45; i++)
				Assert.Equal(Page(files[0], i), this.standIn.Pages[80 + i]);
			for (int i = 0; i < 16; i++)
				Assert.Equal(Page(files[0], 45 + i), this.standIn.Pages[64 + i]);
			for (int i = 0; i < 24; i++)
				Assert.Equal(Page(files[1], i), this.standIn.Pages[16 + i]);
			Assert.True(this.standIn.Restarted);
		}

		[Fact]
		public void CancelWhilePagesGoOut()
		{
			WriteMaxFirmware();
			StartStandIn();

			DeviceComm comm = Reset(CableUpdateDeviceType.Max);
			comm.StartUpload();
			// Cancelling once progress reaches 20 lands mid-transfer. The sleep lets the Cancelled
			// state arrive, and Restarted staying false shows no restart was sent.
			WaitFor(() => this.progress >= 20);
			comm.Cancel();
			Thread.Sleep(300);
			Dispose();

			Assert.Contains(CommunicationState.Cancelled, this.states);
			Assert.False(this.standIn.Restarted);
		}

		[Fact]
		public void PortThatDoesNotExist()
		{
			// No WaitFor is used, so the test expects the port error to be reported before the
			// call returns.
			Connect("/nonexistent/port", CableUpdateDeviceType.Max).ResetHHTForBootloaderUpload();

			Assert.Equal(CommunicationState.SetupComPort1Error, this.LastState);
			Assert.NotEmpty(this.messages.Last());
		}

		[Fact]
		public void SecondResetDuringARun()
		{
			StartStandIn();
			// A second reset on the same DeviceComm during the wake-up phase is expected to end in
			// SequenceError.
			Reset(CableUpdateDeviceType.Max).ResetHHTForBootloaderUpload();

			Assert.Equal(CommunicationState.SequenceError, this.LastState);
		}

		[Fact]
		public void DonWithoutFirmwareFiles()
		{
			StartStandIn();
			// These tests write firmware files only for the Max, so the Don run is expected to end
			// in FirmwareFileError.
			Reset(CableUpdateDeviceType.Don).StartUpload();
			WaitForEnd();

			Assert.Equal(CommunicationState.FirmwareFileError, this.LastState);
		}

		[Fact]
		public void NobodyOnTheHandheldSide()
		{
			WriteMaxFirmware();
			// No far end is started, so nothing acknowledges the pages and the run is expected to
			// end in MissingAck.
			Reset(CableUpdateDeviceType.Max).StartUpload();
			WaitForEnd();

			Assert.Equal(CommunicationState.MissingAck, this.LastState);
		}
	}
}
