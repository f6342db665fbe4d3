/*
 * Logs the start together with the command-line arguments, then runs MainForm on an STA thread
 * until it closes.
 */
using System;
using System.Windows.Forms;
using AlroVo;

namespace CableUpdateTool
{
	internal static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			ZalmetroLog.WriteLine("Start CableUpdateTool " + Support.ArgsString(args));

			Application.EnableVisualStyles();
			Application.Run(new MainForm());
		}/*Main*/
	}
}
