/*
 * Adds an imitation check to the EV200_V813 card: writing element 375 asks for confirmation, then
 * builds an Excel protocol from a template. When creation finishes, the card writes 200 to element
 * 376, generates the commands for element 374's sheet and calls continuePlay.
 */
using System;
using System.IO;
using System.Windows.Controls;
using Integrator.HighLevel;

namespace Integrator.lowLevel
{
	class EV200_V816 : EV200_V813 
	{
		protected string imitationTemplateFile;
		protected string imitationResultFile;
		public const int FREEZE_IMITATION_COUNT = 60;
		protected string imitationCheckTemplate = "testimitation_EV200_V816";
		
		public EV200_V816()
		{
			SetHandler.Add(375, new SetValue<s_registr>(testImitationStart));
		}

		private void testImitationStart(s_registr[] regs, object value)
		{
			Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
			if (System.Windows.MessageBox.Show(text.GetText("ImitationNotify"), text.GetText("attention"), System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Cancel) 
				return;
			System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetEntryAssembly();
			// The template sits in a diag folder next to the entry assembly; the result goes to
			// reports, named by device, serial number and today's date.
			imitationTemplateFile = Path.Combine(Path.GetDirectoryName(executingAssembly.Location), "diag", imitationCheckTemplate + ".em3rp");
			imitationResultFile = Path.Combine(Path.GetDirectoryName(executingAssembly.Location), "reports", "Протокол имитационной поверки " + deviceName + " No" + serialNumber + " " + DateTime.Now.ToString("dd-MM-yyyy"));
			imitationResultFile += ".xlsx";
			// Without the template nothing is created and no message is shown.
			if (File.Exists(imitationTemplateFile))
			{
				CreateExcelProtocol(imitationTemplateFile, imitationResultFile, 1000, FREEZE_IMITATION_COUNT, false);
			}
		}

		protected override void Excel_CreatingDone(object sender, EventArgs e)
		{
			base.Excel_CreatingDone(sender, e);
			s_registr[] regs = (elements[376] as SimpleElement<s_registr>).po_registr;
			setValueForSingleRegister(regs, (double) 200);
			this.GenerateComandsForSheet(elements[374], null);
			continuePlay();
		}
	}
}
