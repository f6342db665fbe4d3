/*
 * Windows Forms front end that takes a port name and a device type and drives one DeviceComm
 * through reset, upload and cancel. "Reset device" replaces any earlier DeviceComm with a fresh
 * one, subscribes to its state and progress events and starts the wake-up phase. Start and Cancel
 * act only on the instance made by the last reset. Closing the form disposes that instance.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows.Forms;
using CableUpdateToolComm;

namespace CableUpdateTool
{
	/// <summary>
	/// The DeviceComm events come on the comm thread, and Cancel joins that thread from the UI
	/// thread, so the handlers marshal with BeginInvoke, never Invoke.
	/// </summary>
	internal class MainForm : Form
	{
		private ComboBox portComboBox = new ComboBox();
		private ComboBox deviceComboBox = new ComboBox();
		private Button resetButton = new Button();
		private Button startButton = new Button();
		private Button cancelButton = new Button();
		private ProgressBar progressBar = new ProgressBar();
		private Label statusLabel = new Label();

		private DeviceComm deviceComm = null;

		public MainForm()
		{
			this.Text = "Cable Update Tool";
			this.ClientSize = new System.Drawing.Size(332, 150);

			// A device path can be typed into the port box as well.
			this.portComboBox.Items.AddRange(SerialPort.GetPortNames());
			this.portComboBox.SetBounds(12, 12, 200, 24);

			this.deviceComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			// The items are enum values, so SelectedItem casts straight back to
			// CableUpdateDeviceType in resetButton_Click. Selecting index 0 here and using
			// DropDownList mean the selection is never null.
			this.deviceComboBox.Items.AddRange(new object[] { CableUpdateDeviceType.Don, CableUpdateDeviceType.Max, CableUpdateDeviceType.Leo });
			this.deviceComboBox.SelectedIndex = 0;
			this.deviceComboBox.SetBounds(220, 12, 100, 24);

			this.resetButton.Text = "Reset device";
			this.resetButton.SetBounds(12, 44, 100, 28);
			this.resetButton.Click += new EventHandler(resetButton_Click);

			this.startButton.Text = "Start update";
			this.startButton.SetBounds(116, 44, 100, 28);
			this.startButton.Click += new EventHandler(startButton_Click);

			this.cancelButton.Text = "Cancel";
			this.cancelButton.SetBounds(220, 44, 100, 28);
			this.cancelButton.Click += new EventHandler(cancelButton_Click);

			this.progressBar.SetBounds(12, 80, 308, 20);
			this.statusLabel.SetBounds(12, 108, 308, 36);

			this.Controls.AddRange(new Control[] { this.portComboBox, this.deviceComboBox, this.resetButton,
				this.startButton, this.cancelButton, this.progressBar, this.statusLabel });
		}

		private void resetButton_Click(object sender, EventArgs e)
		{
			// Only this field holds the earlier instance, so it has to be disposed before it is
			// overwritten or it could never be disposed.
			if (this.deviceComm != null)
				this.deviceComm.DisposeCommunication();

			// A new run starts from an empty bar rather than the last run's percentage.
			this.progressBar.Value = 0;
			// Text is used rather than SelectedItem, so a typed device path works as well as a
			// listed port name.
			this.deviceComm = new DeviceComm(this.portComboBox.Text, (CableUpdateDeviceType)this.deviceComboBox.SelectedItem);
			// The handlers are attached before the reset call, so states raised during it, such as
			// a port setup error, still reach the label.
			this.deviceComm.StateChanged += new StateChangedEventHandler(deviceComm_StateChanged);
			this.deviceComm.ProgressChanged += new ProgressChangedEventHandler(deviceComm_ProgressChanged);
			this.deviceComm.ResetHHTForBootloaderUpload();
		}/*resetButton_Click*/

		private void startButton_Click(object sender, EventArgs e)
		{
			// Does nothing until a reset has created a DeviceComm.
			if (this.deviceComm != null)
				this.deviceComm.StartUpload();
		}/*startButton_Click*/

		private void cancelButton_Click(object sender, EventArgs e)
		{
			if (this.deviceComm != null)
				this.deviceComm.Cancel();
		}/*cancelButton_Click*/

		private void deviceComm_StateChanged(object sender, StateChangedEventArgs e)
		{
			// The delegate captures e and runs later on the UI thread. The label shows the state
			// name followed by the error message, which may be empty.
			this.BeginInvoke(new MethodInvoker(delegate { this.statusLabel.Text = e.State + " " + e.ErrorMessage; }));
		}/*deviceComm_StateChanged*/

		private void deviceComm_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// The ProgressBar keeps its default 0 to 100 range, which matches a percentage.
			this.BeginInvoke(new MethodInvoker(delegate { this.progressBar.Value = e.ProgressPercentage; }));
		}/*deviceComm_ProgressChanged*/

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// Disposing before the base call ends the communication while the form still exists.
			if (this.deviceComm != null)
				this.deviceComm.DisposeCommunication();

			base.OnFormClosing(e);
		}/*OnFormClosing*/
	}
}
