/*
 * Adds a medium selector, element 316, to the EV200_V810 card: reading or writing it greys out or
 * enables the composition elements in container 269 to suit the medium, and toggles their min/max
 * range checks. analyzeParamCalc reads the medium from element 80 and runs the matching parameter
 * check, which also sets the element layout, then shows the collected errors or logs that all is
 * right. UI changes are queued on the right panel's dispatcher, so they happen after the calling
 * code returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Integrator.HighLevel;

namespace Integrator.lowLevel
{
	class EV200_V813 : EV200_V810
	{
		Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
		public EV200_V813()
		{
			// Element 315 uses GetSummator; element 316 rebuilds the layout both when read and
			// when written.
			UpdateHandler.Add(315, new Update<s_registr>(GetSummator));
			UpdateHandler.Add(316, new Update<s_registr>(UpdateMedium));
			SetHandler.Add(316, new SetValue<s_registr>(SetMedium));
		}

		private void SetMedium(s_registr[] regs, object value)
		{
			// Writes the register first, then rebuilds the layout from the value, e.g. 8.0 becomes
			// medium 8.
			setValueForSingleRegister(regs, value);
			int val = (int)(double)value;
			ActivateDeactivateForMedium(val);
		}

		private object UpdateMedium(s_registr[] regs)
		{
			int medium = (int)getDefaultRegisterValue(regs);
			ActivateDeactivateForMedium(medium);
			return medium;
		}

		private void ActivateDeactivateForMedium(int medium)
		{
			int[] usingIds;

			// Range checks are switched back on for every composition element before each case;
			// only medium 8 turns them off again.
			Element[] compositionElems = GetChildrenForContainerId(269);
			foreach(Element el in compositionElems)
			{
				(el as SimpleElement<s_registr>).CheckMinMaxRange = true;
			}

			switch(medium)
			{
				case 7:
					usingIds = new int[] {
						307
					};
					// Medium 7 inverts the list: every element stays enabled except 307, which is
					// greyed, and the method returns here.
					DeactivateNotUsingElems(usingIds, false);
					return;
				case 8:
					usingIds = new int[] {
						270, 271, 272, 273, 274, 275, 276, 277,
						278, 279, 280, 281, 287, 285, 288, 307
					};
					foreach (Element el in compositionElems)
					{
						(el as SimpleElement<s_registr>).CheckMinMaxRange = false;
					}
					break;
				case 11:
					usingIds = new int[] { 
						270,
						271,
					};
					break;
				case 12:
					usingIds = new int[] {
						270, 271, 272, 273, 274, 275, 276, 277,
						278, 279, 280, 281, 285, 290, 284, 289
					};
					break;
				default:
					// Any other medium passes null, which enables and whitens every element of
					// container 269.
					usingIds = null;
					break;
			}
			DeactivateNotUsingElems(usingIds, true);
		}

		protected override void analyzeParamCalc(object sender, EventArgs e)
		{
			// The medium is read from element 80 through its update handler; a medium without a
			// check, such as 3, returns with no message at all.
			ListElement<s_registr> media = (ListElement<s_registr>)getElementById(80);
			int medium = (int)media.updateHandler(media.po_registr);
			string[] errors;
			switch (medium)
			{
				case 7:
					errors = CheckGasParam();
					break;
				case 8:
					errors = CheckOilGas();
					break;
				case 0:
					errors = CheckWaterParam();
					break;
				case 5:
					errors = CheckSteamParam();
					break;
				case 10:
					errors = CheckWaterSteam();
					break;
				case 11:
					errors = CheckNatureGasGOST303192();
					break;
				case 12:
					errors = CheckGasGOST303193();
					break;
				default:
					return;
			}
			// An empty error list logs the allisRight text as an alarm event instead of showing
			// errors.
			if (errors.Length != 0)
				ShowErrors(errors);
			else
				Singleton_Logs.GetInstance().AddAlarmEvent(Singleton_TextHandler.GetInstance().GetText("allisRight"));
		}

		void DeactivateNotUsingElems(int[] usingElIds = null, bool isElIdsActive = true)
		{
			// Queued with BeginInvoke on the right panel's dispatcher, so the controls change
			// later on the UI thread, not during the call.
			RightPanel.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
				delegate
				{
					Element[] elems = GetChildrenForContainerId(269);

					if (usingElIds == null)
					{
						// активируем все элементы
						foreach (var visElem in elems)
						{
							visElem.visualComponent.Background = Brushes.White;
							visElem.visualComponent.IsEnabled = true;
						}
						return;
					}
					// With a list, every element first takes the opposite state, then the listed
					// ids take isElIdsActive: true enables only the listed ones, false greys only
					// them.
					foreach (var visElem in elems)
					{
						visElem.visualComponent.IsEnabled = !isElIdsActive;
						visElem.visualComponent.Background = !isElIdsActive ? Brushes.White : Brushes.LightGray;
					}
					foreach (var id in usingElIds)
					{
						elements[id].visualComponent.Background = isElIdsActive? Brushes.White : Brushes.LightGray;
						elements[id].visualComponent.IsEnabled = isElIdsActive;
					}
					// Element 316 is forced enabled after the lists, so the list path never leaves
					// it greyed.
					elements[316].visualComponent.Background = Brushes.White;					
					elements[316].visualComponent.IsEnabled = true;
				}));
		}

		String[] CheckGasGOST303193() // компоненты газа для ГОСТ 30319-93
		{
			int[] usingElIds = new int[] {
				270, 271, 272, 273, 274, 275, 276, 277,
				278, 279, 280, 281, 285, 290, 284, 289
			};

			DeactivateNotUsingElems(usingElIds, true);

			double summ = 0;
			List<string> errors = new List<string>();
			// Each listed element is read from its register; only some ids have a range check, and
			// a failure appends the localized message, the limit text and the element caption.
			foreach (int i in usingElIds)
			{
				SimpleElement<s_registr> el = (SimpleElement<s_registr>)getElementById(i);
				double res = (double)el.updateHandler(el.po_registr);
				string limit = null;
				switch (i)
				{
					case 270:
						if (res < 0 | res > 20) limit = "0..20";
						break;
					case 271:
						if (res < 0 | res > 20) limit = "0..20";
						break;
					case 272:
						if (res < 70 | res > 100) limit = "0..100";
						break;
					case 273:
						if (res < 0 | res > 10) limit = "0..10";
						break;
					case 274:
						if (res < 0 | res > 3.5) limit = "0..3.5";
						break;
					case 279:
						if (res < 0 | res > 0.1) limit = "0..0.1";
						break;
					case 284:
						if (res < 0 | res > 10) limit = "0..10";
						break;
					case 289:
						if (res < 0 | res > 0.5) limit = "0..0.5";
						break;
				}
				if (limit != null)
					errors.Add(text.GetText("wrongValueForParam") + " " + limit + " " + el.ps_caption);
				summ += res;
			}
			// бутан
			SimpleElement<s_registr> butane = (SimpleElement<s_registr>)getElementById(275);
			SimpleElement<s_registr> isobutane = (SimpleElement<s_registr>)getElementById(276);
			// The sum checks use the values shown in the controls, not fresh register reads, e.g.
			// 1.0 and 0.7 give 1.7, above 1.5, so one error is added.
			double butan = (double)butane.getVisualComponentContent() + (double)isobutane.getVisualComponentContent();
			if (butan < 0 | butan > 1.5) errors.Add(text.GetText("wrongValueButan"));

			// пентан
			SimpleElement<s_registr> pentane = (SimpleElement<s_registr>)getElementById(277);
			SimpleElement<s_registr> isopentane = (SimpleElement<s_registr>)getElementById(278);
			double petan = (double)pentane.getVisualComponentContent() + (double)isopentane.getVisualComponentContent();
			if (petan < 0 | petan > 0.5) errors.Add(text.GetText("wrongValuePetan"));

			// высшие гомологи
			SimpleElement<s_registr> geksan = (SimpleElement<s_registr>)getElementById(280);
			SimpleElement<s_registr> geptan = (SimpleElement<s_registr>)getElementById(281);
			SimpleElement<s_registr> oktan = (SimpleElement<s_registr>)getElementById(285);
			SimpleElement<s_registr> noktan = (SimpleElement<s_registr>)getElementById(290);
			// Elements 280, 281, 285 and 290 together must lie within 0..0.15.
			double vh = (double)geksan.getVisualComponentContent() + (double)geptan.getVisualComponentContent() + (double)oktan.getVisualComponentContent() + (double)noktan.getVisualComponentContent();
			if (vh < 0 | vh > 0.15) errors.Add(text.GetText("wrongValueVals2"));

			return errors.ToArray();
		}

		String[] CheckNatureGasGOST303192() // компоненты природного газа для ГОСТ 30319-2.
		{
			SimpleElement<s_registr> azot = (SimpleElement<s_registr>)getElementById(270);
			SimpleElement<s_registr> ug = (SimpleElement<s_registr>)getElementById(271);

			DeactivateNotUsingElems(new int[] { 270, 271 }, true);
			
			// Element 270 must lie in 0..0.2, element 271 in 0..20 and element 66 in 0.66..1.05;
			// each failure adds its own message.
			double azot_val = (double)azot.updateHandler(azot.po_registr);
			double ug_val = (double)ug.updateHandler(ug.po_registr);
			List<string> errors = new List<string>();
			if (azot_val < 0 | azot_val > 0.2)
				errors.Add(text.GetText("AzotWrong"));
			if (ug_val < 0 | ug_val > 20)
				errors.Add(text.GetText("CO2Wrong"));
			SimpleElement<s_registr> plotn = (SimpleElement<s_registr>)getElementById(66);
			double p_val = (double)plotn.updateHandler(plotn.po_registr);
			if (p_val < 0.66 | p_val > 1.05)
				errors.Add(text.GetText("wrongDens"));
			return errors.ToArray();
		}

		protected string[] CheckOilGas()
		{
			int[] usingElIds = new int[] {
				270, 271, 272, 273, 274, 275, 276, 277,
				278, 279, 280, 281, 287, 285, 288, 307
			};

			DeactivateNotUsingElems(usingElIds, true);
			double summ = 0;
			List<string> errors = new List<string>();
			// Only the total is checked: the sixteen readings must sum to at least 0.9798, so a
			// sum of 0.97 adds one error.
			foreach (int i in usingElIds)
			{
				SimpleElement<s_registr> el = (SimpleElement<s_registr>)getElementById(i);
				double res = (double)el.updateHandler(el.po_registr);
				summ += res;
			}
			if (summ < 0.9798)
				errors.Add(text.GetText("wrongValueSumm"));
			return errors.ToArray();
		}
	}
}
