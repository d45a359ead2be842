/*
 * Declares the changeState delegate, a handler signature taking the sender and a new double value.
 */
using System.IO.Ports;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using Spectr;
using Integrator.HighLevel;
using Integrator.lowLevel;
using Xceed.Wpf.Toolkit;
using Microsoft.Office.Interop.Excel;
using Integrator.Interface;

namespace Integrator
{
    public delegate void changeState(object sender, double newValue);
}
