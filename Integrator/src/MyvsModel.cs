/*
 * Declares four event delegate types, each taking a source object and a typed argument object;
 * NewEvent and DeviceFounded are internal, SendEvent and WrongCommandToDeviceEvent public.
 */
using System.IO.Ports;
using Integrator.lowLevel;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using Spectr;
using Integrator.HighLevel;
using Xceed.Wpf.Toolkit;
using Microsoft.Office.Interop.Excel;

namespace Integrator
{
    internal delegate void NewEvent(object source, NewEventArgs e);

    internal delegate void DeviceFounded(object source, EventsDeviceFounded e);

    public delegate void SendEvent(object source, EventsConversation e);

    public delegate void WrongCommandToDeviceEvent(object source, WrongCommandToDeviceArgs e);
}
