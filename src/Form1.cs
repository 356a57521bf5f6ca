using System;
using System.Drawing;
using System.Windows.Forms;

namespace DataLoader
{
	public unsafe class Form1 : Form
	{
		private DlConfig* dlConfig;
		private DlInterface* dlInterface;
		private Label messageLabel = new Label();
		private Timer processTimer = new Timer();

		public Form1()
		{
			dlConfig = (DlConfig*)Module.@new(8u);
			Module.DlConfigCtor(dlConfig);
			dlInterface = (DlInterface*)Module.@new(1080u);
			Module.DlInterfaceCtor(dlInterface);
			Text = "DataLoader";
			ClientSize = new Size(420, 120);
			messageLabel.SetBounds(120, 84, 290, 20);
			Controls.Add(messageLabel);
			processTimer.Interval = 10;
			processTimer.Tick += ProcessTimerTick;
			processTimer.Start();
		}

		private void ProcessTimerTick(object sender, EventArgs e)
		{
			messageLabel.Text = new string(Module.DlInterfaceGetMessage(dlInterface));
		}
	}
}
