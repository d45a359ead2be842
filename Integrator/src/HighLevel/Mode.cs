/*
 * Declares the Mode enum of load and save states; its nine members take implicit values 0 to 8 in
 * declaration order.
 */
using System.IO.Ports;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using Spectr;
using Integrator.lowLevel;
using Xceed.Wpf.Toolkit;
using Microsoft.Office.Interop.Excel;
using Integrator.Interface;

namespace Integrator.HighLevel
{
	public enum Mode { LOAD, SAVE, SAVED, SAVEHIDDEN, LOADHIDDEN, LOADING, SAVING, VERIFY, SAVEFROMSIM }
}
