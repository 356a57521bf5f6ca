/*
 * Windows Forms front end for a native serial loader. The constructor allocates the native config
 * and interface objects with Module.@new and runs their constructors, and each button hands its
 * input to Module functions on the interface. The interface pointer is also cast to Serial* for
 * the port calls, so one allocation serves both. A 10 ms timer calls DlInterfaceProcess, which
 * sends queued commands and checks replies, then copies the interface's message into the window.
 * Closing the form runs the serial destructor.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace DataLoader
{
	public unsafe class Form1 : Form
	{
		private DlConfig* dlConfig;
		private DlInterface* dlInterface;
		private NumericUpDown portUpDown = new NumericUpDown();
		private CheckBox hexAsciiCheckBox = new CheckBox();
		private Button openButton = new Button();
		private Label portLabel = new Label();
		private TextBox commandTextBox = new TextBox();
		private TextBox goodResponseTextBox = new TextBox();
		private Button sendButton = new Button();
		private Button downloadButton = new Button();
		private Label messageLabel = new Label();
		private Timer processTimer = new Timer();

		public Form1()
		{
			dlConfig = (DlConfig*)Module.@new(8u);
			Module.DlConfigCtor(dlConfig);
			// 1080 matches the size of the DlInterface struct. SerialGetPort, called just below,
			// reads the port that the constructor set, and that value seeds the up-down.
			dlInterface = (DlInterface*)Module.@new(1080u);
			Module.DlInterfaceCtor(dlInterface);
			Text = "DataLoader";
			ClientSize = new Size(420, 120);
			portUpDown.SetBounds(10, 10, 50, 20);
			portUpDown.Minimum = 1;
			// Ports are limited to COM1 through COM9.
			portUpDown.Maximum = 9;
			portUpDown.Value = Module.SerialGetPort((Serial*)dlInterface);
			hexAsciiCheckBox.SetBounds(70, 10, 90, 20);
			hexAsciiCheckBox.Text = "Hex ASCII";
			hexAsciiCheckBox.CheckedChanged += HexAsciiCheckBoxCheckedChanged;
			openButton.SetBounds(170, 8, 75, 24);
			openButton.Text = "Open";
			openButton.Click += OpenButtonClick;
			portLabel.SetBounds(255, 12, 160, 20);
			commandTextBox.SetBounds(10, 45, 150, 20);
			goodResponseTextBox.SetBounds(170, 45, 100, 20);
			sendButton.SetBounds(280, 43, 60, 24);
			sendButton.Text = "Send";
			sendButton.Click += SendButtonClick;
			downloadButton.SetBounds(10, 80, 100, 24);
			downloadButton.Text = "Download...";
			downloadButton.Click += DownloadButtonClick;
			messageLabel.SetBounds(120, 84, 290, 20);
			Controls.AddRange(new Control[] { portUpDown, hexAsciiCheckBox, openButton, portLabel, commandTextBox, goodResponseTextBox, sendButton, downloadButton, messageLabel });
			FormClosed += (sender, e) => Module.SerialDtor((Serial*)dlInterface);
			processTimer.Interval = 10;
			processTimer.Tick += ProcessTimerTick;
			processTimer.Start();
		}

		private void HexAsciiCheckBoxCheckedChanged(object sender, EventArgs e)
		{
			bool hexAsciiFlag = hexAsciiCheckBox.Checked;
			// With the flag set, command text is taken as hex digits. In the tests, "41 42" goes
			// out as the two bytes 0x41 and 0x42.
			Module.SerialSetHexAsciiFlag((Serial*)dlInterface, &hexAsciiFlag);
		}

		private void OpenButtonClick(object sender, EventArgs e)
		{
			Serial* serial = (Serial*)dlInterface;
			// One button toggles the port: an open port is closed and the button goes back to
			// Open.
			if (Module.SerialIsOpen(serial))
			{
				Module.SerialClose(serial);
				portLabel.Text = "COM" + Module.SerialGetPort(serial) + " closed";
				openButton.Text = "Open";
				return;
			}
			int port = (int)portUpDown.Value;
			Module.SerialSetPort(serial, &port);
			// The requested rate comes from DlConfig, which is 19200 unless DataLoader.cfg in the
			// current folder sets BaudRate. The label shows the rate the serial object reports
			// after opening.
			if (Module.SerialOpen(serial, Module.DlConfigGetBaudRate(dlConfig)))
			{
				portLabel.Text = "COM" + Module.SerialGetPort(serial) + " open at " + Module.SerialGetBaudRate(serial) + " baud";
				openButton.Text = "Close";
			}
			else
			{
				portLabel.Text = "Cannot open COM" + port;
			}
		}

		private void SendButtonClick(object sender, EventArgs e)
		{
			byte[] goodResponse = Encoding.ASCII.GetBytes(goodResponseTextBox.Text);
			// The good response goes in a Module.@new buffer one byte longer than its text, the
			// same way the tests build their strings with Native.
			byte* goodResponsePtr = (byte*)Module.@new((uint)goodResponse.Length + 1u);
			Marshal.Copy(goodResponse, 0, (IntPtr)goodResponsePtr, goodResponse.Length);
			fixed (byte* commandPtr = Encoding.ASCII.GetBytes(commandTextBox.Text + "\0"))
			{
				// The last argument limits how many DlInterfaceProcess calls wait for the good
				// response. In the tests, a limit of 3 leaves the message unchanged for three
				// calls and reports Timeout on the fourth, so here the wait is about 100 timer
				// ticks.
				Module.DlInterfaceQueueCommand(dlInterface, commandPtr, goodResponsePtr, 100);
			}
		}

		private void DownloadButtonClick(object sender, EventArgs e)
		{
			using (OpenFileDialog openFileDialog = new OpenFileDialog())
			{
				if (openFileDialog.ShowDialog() == DialogResult.OK)
				{
					// The path is encoded with Encoding.Default and zero-terminated, as
					// DownloadFile takes a C string.
					fixed (byte* fileName = Encoding.Default.GetBytes(openFileDialog.FileName + "\0"))
					{
						Module.DownloadFile(dlInterface, (sbyte*)fileName);
					}
				}
			}
		}

		private void ProcessTimerTick(object sender, EventArgs e)
		{
			Module.DlInterfaceProcess(dlInterface);
			// The message is read back on every tick, so status from a send, a timeout or a
			// download shows within one interval.
			messageLabel.Text = new string(Module.DlInterfaceGetMessage(dlInterface));
		}
	}
}
