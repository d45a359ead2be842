/*
 * Provides several EV200-family device cards and a cryptographic random number helper used for
 * password generation. EV200_SKV reads a spectrum by first writing a command word and then turning
 * the returned samples into time-stamped points. After init, it raises its ready event from a
 * one-shot timer. EV200_v80 stores the 4 mA and 20 mA values from separate setters, sends them
 * together as one high-priority command, and maps a plunging flag onto bit 10 of a register.
 * EV200_V810 adds a parameter check: a button clears the send queues and queues reads of every
 * element involved. It then checks the next update against medium-specific limits and shows any
 * violations in a window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Xml;
using System.Threading;
using System.Windows.Threading;
using System.Linq;
using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography;
using Integrator.HighLevel;
using Spectr;

namespace Integrator.lowLevel
{
  internal class CryptoRandom
  {
    /// <summary>
    /// Returns a value in [minValue, maxValue) by reading four random bytes as an unsigned integer
    /// and reducing it modulo the range. For Next(10000, 99999) the range is 89999, so results run
    /// from 10000 to 99998. An empty or inverted range returns minValue instead of throwing.
    /// </summary>
    public int Next(int minValue, int maxValue)
    {
      if (maxValue <= minValue)
      {
        return minValue;
      }
      byte[] bytes = new byte[4];
      // A new provider is created and disposed on each call, so the helper keeps no state between
      // calls.
      using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
      {
        rng.GetBytes(bytes);
      }
      uint range = (uint)(maxValue - minValue);
      return minValue + (int)(BitConverter.ToUInt32(bytes, 0) % range);
    }
  }

  /// <summary>
  /// Card for the device described by BORE-VX.xml, with 40 holding and 50 input registers.
  /// </summary>
  internal class EV200_SKV : Card
  {
    private const string PATH_XML = "BORE-VX.xml";
    private const int NUMBEROFHOLDREGISTERS = 40;
    private const int NUMBEROFINPUTREGISTERS = 50;
    private const int HIGESTSTARTREG = 33;

    /// <summary>
    /// Holding register 25 as a single integer; getGraph writes its command bytes here before each
    /// spectrum read.
    /// </summary>
    private readonly s_registr commandReg;
    private bool[] diogniseRegValue = new bool[2];
    public EV200_SKV()
    {
      numberOfHoldRegisters = NUMBEROFHOLDREGISTERS;
      numberOfInputRegisters = NUMBEROFINPUTREGISTERS;
      pathXML = PATH_XML;
      commandReg = new s_registr();
      commandReg.i_quantity = 1;
      commandReg.i_start = 25;
      commandReg.type_val = e_type_val.INT;
      commandReg.type = e_type_func.READHOLD;
      if (MainWindow.isCustomerVersion)
      {
        _hiddenIDs.Add(8);
        _hiddenIDs.Add(12);
        _hiddenIDs.Add(13);
        _hiddenIDs.Add(14);
        _hiddenIDs.Add(15);
        _hiddenIDs.Add(25);
        _hiddenIDs.Add(24);
        _hiddenIDs.Add(23);
        _hiddenIDs.Add(16);
        _hiddenIDs.Add(17);
        _hiddenIDs.Add(11);
      }

      this.UpdateHandler.Add(22, getGraph);
    }

    public override void InitCard(XmlNode devXml)
    {
      base.InitCard(devXml);
      // In simulation neither the highest register nor the ready-event timer is set up here.
      if (!isSim)
      {
        _outparcel.higestRegister = HIGESTSTARTREG;

        // A one-second timer defers the ready event. System.Timers.Timer raises Elapsed on a
        // thread-pool thread, so the event's handlers are called off the UI thread.
        System.Timers.Timer t = new System.Timers.Timer(1000);
        t.Elapsed += new System.Timers.ElapsedEventHandler(timerForPlayEvent_Elapsed);
        t.Enabled = true;
      }
    }

    /// <summary>
    /// Runs once, because the timer is disposed on its first tick before the ready event is raised.
    /// </summary>
    private void timerForPlayEvent_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
      (sender as System.Timers.Timer).Dispose();
      initReceived();
    }

    public void initReceived()
    {
      RaiseLetsPlayEvent();
    }

    /// <summary>
    /// Builds the spectrum plot. On real hardware it first writes bytes 223 and 4 to command
    /// register 25, then takes the samples from _answer and spreads them evenly over half the value
    /// of the 32-bit holding register 23. Example: a register value of 2000 gives a delay of 1000;
    /// with 500 points dt is 2, so x runs 0, 2, …, 998 and each y is the matching sample.
    /// </summary>
    public object getGraph(s_registr[] regs)
    {
      if (!isSim)
      {
        s_registr[] outRegs = new s_registr[1];
        outRegs[0] = commandReg;
        byte[] value = new byte[2];
        value[0] = 223;
        value[1] = 4;
        setByteValueForRegister(outRegs, value);
      }

      int[] data = _answer.getSpectr(regs);
      s_registr[] delayReg = new s_registr[1];
      delayReg[0] = new s_registr();
      delayReg[0].i_quantity = 2;
      delayReg[0].i_start = 23;
      delayReg[0].level = 0;
      delayReg[0].type = e_type_func.READHOLD;
      delayReg[0].type_val = e_type_val.INT32;
      // Integer division halves the raw value before the conversion to double, so an odd value
      // such as 2001 also gives 1000.
      int delay = (int)getDefaultRegisterValue(delayReg) / 2;
      // The point count is taken from the quantity of the first requested register.
      int pointNum = regs[0].i_quantity;
      // Too few samples yield a single point at the origin instead of a partial curve.
      if (data.Length < pointNum)
      {
        return new Point[] { new Point(0, 0) };
      }

      double dt = (double)delay / pointNum;
      Point[] points = new Point[pointNum];
      for (int i = 0; i < pointNum; i++)
      {
        points[i] = new Point(dt * i, data[i]);
      }

      return points;
    }
  }

  internal class EV200_v80 : EV200_V8
  {
    private const string PATH_XML = "Ev205-v8.00.xml";

    /// <summary>
    /// Held only in memory by the setters for elements 235 and 236 until hartSetting sends them;
    /// each stays 0 if its setter is never called.
    /// </summary>
    private double set4mA;
    private double set20mA;

    public EV200_v80()
    {
      this.pathXML = PATH_XML;
      // Elements 235 and 236 only store values locally, element 237 sends them, and element 240
      // maps to a single bit.
      this.UpdateHandler.Add(235, emptyHandler);
      this.SetHandler.Add(235, setting4ma);
      this.UpdateHandler.Add(236, emptyHandler);
      this.SetHandler.Add(236, setting20ma);
      this.SetHandler.Add(237, hartSetting);
      this.UpdateHandler.Add(240, getPlunging);
      this.SetHandler.Add(240, setPlunging);
    }

    public void setting20ma(s_registr[] regs, object val)
    {
      this.set20mA = (double)val;
    }

    public object getPlunging(s_registr[] regs)
    {
      // True when bit 10 (0x400) is set; for example, 0x0403 reads as true and 0x0003 as false.
      return ((int)getDefaultRegisterValue(regs) & 0x400) == 0x400 ? true : false;
    }

    /// <summary>
    /// Reads, changes and rewrites the register, so the other bits survive: setting the flag on
    /// 0x0003 writes 0x0403.
    /// </summary>
    public void setPlunging(s_registr[] regs, object val)
    {
      int regValue = (int)getDefaultRegisterValue(regs);
      // Clearing resets only bit 10.
      regValue = ((bool)val ? regValue | 0x400 : regValue & ~0x400);
      setValueForSingleRegister(regs, regValue);
    }

    public void setting4ma(s_registr[] regs, object val)
    {
      this.set4mA = (double)val;
    }

    /// <summary>
    /// The command is byte 0x45 followed by set4mA and then set20mA, each converted as FLOAT. It
    /// bypasses the normal queue through the high-priority path.
    /// </summary>
    public void hartSetting(s_registr[] regs, object val)
    {
      ArrayList command = new ArrayList();
      command.Add((byte)0x45);
      command.AddRange(ConvertToByteArray(e_type_val.FLOAT, this.set4mA));
      command.AddRange(ConvertToByteArray(e_type_val.FLOAT, this.set20mA));
      _outparcel.SendHighPriorityCommandToDevice((byte[])command.ToArray(typeof(byte)));
    }
  }

  /// <summary>
  /// Extends EV200_v809 to a 1200-register map with a required access level of 2. It drops both
  /// handlers of element 108 and adds a medium mapping, component summing and a parameter check
  /// button.
  /// </summary>
  internal class EV200_V810 : EV200_v809
  {
    public EV200_V810()
    {
      this.numberOfHoldRegisters = 1200;
      this.MaxAcess = 2;
      this.UpdateHandler.Add(296, GetSummator);
      this.UpdateHandler.Remove(108);
      this.SetHandler.Remove(108);
      // Element 8 reports the media codes 7, 8 and 9 all as 7.
      this.UpdateHandler.Add(8, Getmedium);
      this.UpdateHandler.Add(297, SummAllComponents);
    }

    /// <summary>
    /// Adds the 21 values at holding registers 959, 961, …, 999, stepping by 2; the regs argument
    /// is not used.
    /// </summary>
    private object SummAllComponents(s_registr[] regs)
    {
      double sum = 0;
      for (int i = 959; i <= 999; i += 2)
      {
        sum += (double)getDefaultRegisterValue(this.findRegister(i, e_type_func.READHOLD));
      }
      return sum;
    }

    private object Getmedium(s_registr[] regs)
    {
      int medium = (int)getDefaultRegisterValue(regs);
      if (medium >= 7 && medium <= 9)
      {
        return 7;
      }
      return medium;
    }

    /// <summary>
    /// Appends a button that starts the parameter check to the panel built by the base class.
    /// </summary>
    public override StackPanel CreateRightPanelContent()
    {
      StackPanel panel = base.CreateRightPanelContent();
      Button checkParamsBttn = new Button();
      checkParamsBttn.Content = Singleton_TextHandler.GetInstance().GetText("CheckParamCalc");
      checkParamsBttn.Click += CheckParamsCalc;
      panel.Children.Add(checkParamsBttn);
      return panel;
    }

    /// <summary>
    /// Follows the same save-then-write flow as the lite cards, gated by MaxAcess and with one
    /// password in 10000..99998. The serial number is read at the base offset start_serial_num.
    /// </summary>
    public override void generatePassWds(s_registr[] regs, object val)
    {
      if (this.access < MaxAcess)
      {
        Singleton_Logs.GetInstance().AddAlarmEvent(Singleton_TextHandler.GetInstance().GetText("TooLowAccessParemeter"));
        return;
      }

      CryptoRandom rnd = new CryptoRandom();
      int[] passWd = new int[1];
      passWd[0] = rnd.Next(10000, 99999);

      Array.Sort(regs);
      Dictionary<s_registr, byte[]> values = new Dictionary<s_registr, byte[]>();
      for (int i = 0; i < regs.Length; i++)
      {
        byte[] value = ConvertToByteArray(e_type_val.INT32, passWd[i]);
        values.Add(regs[i], value);
      }

      int serialNum = (int)getDefaultRegisterValue(this.findRegister(start_serial_num, e_type_func.READHOLD));
      SaveFileDialog dlg = new SaveFileDialog();
      dlg.DefaultExt = ".txt";
      dlg.FileName = serialNum.ToString();
      // Device writes are queued only if the save dialog is confirmed.
      if (dlg.ShowDialog().Value)
      {
        using (StreamWriter sw = new StreamWriter(dlg.FileName + ".txt"))
        {
          for (int i = 0; i < passWd.Length; i++)
          {
            sw.WriteLine("Пароль " + (i + 1) + ": " + passWd[i]);
          }
        }
        Card.GenerateWriteMultiPlyRegistersCommands(values, this._outparcel);
        Singleton_COMport.GetInstance().SetHandler(passWdWritten);
      }
    }

    /// <summary>
    /// Pauses sending while both queues are emptied and read commands are queued for every element
    /// the checks use. The ids cover the medium (80), the gas components, pressure (173),
    /// temperature (12) and dryness (259).
    /// </summary>
    private void CheckParamsCalc(object sender, RoutedEventArgs e)
    {
      this.enabledSending = false;
      int[] idsParams = { 80, 270, 271, 272, 273, 274, 279, 280, 284, 285, 286, 287, 288, 289, 290, 173, 12, 259, 275, 276, 277, 278, 281, 282, 283 };
      List<s_registr> regs = new List<s_registr>();
      foreach (int id in idsParams)
      {
        SimpleElement<s_registr> el = (SimpleElement<s_registr>)this.getElementById(id);
        regs.AddRange(el.po_registr);
      }
      this._outparcel.ClearCommandsQueue();
      this._outparcel.ClearHighPriorityQueue();
      Card.GenerateReadCommands(regs.ToArray(), _outparcel);
      // The first update after the reads is analysed once.
      EventHandler once = null;
      // once is declared before the lambda so that the lambda can remove itself by reference
      // before analysing.
      once = (s, a) => { DeleteHandlerUpdate(once); analyzeParamCalc(s, a); };
      AddHandlerUpdate(once);
      this.enabledSending = true;
    }

    /// <summary>
    /// Chooses the check by the medium code of element 80: 7, 8 and 9 mean gas, 0 water, 5 steam
    /// and 10 water-steam. Any other code ends without a message. An empty error list is reported
    /// as a success message in the alarm log.
    /// </summary>
    protected virtual void analyzeParamCalc(object sender, EventArgs e)
    {
      ListElement<s_registr> mediumElem = (ListElement<s_registr>)this.getElementById(80);
      string[] mistakesInParams;
      switch ((int)mediumElem.updateHandler(mediumElem.po_registr))
      {
        case 7:
        case 8:
        case 9:
          mistakesInParams = CheckGasParam();
          break;
        case 0:
          mistakesInParams = CheckWaterParam();
          break;
        case 5:
          mistakesInParams = CheckSteamParam();
          break;
        case 10:
          mistakesInParams = CheckWaterSteam();
          break;
        default:
          return;
      }

      if (mistakesInParams.Length > 0)
      {
        ShowErrors(mistakesInParams);
      }
      else
      {
        Singleton_Logs.GetInstance().AddAlarmEvent(Singleton_TextHandler.GetInstance().GetText("allisRight"));
      }
    }

    /// <summary>
    /// Builds the window through the right panel's dispatcher, so callers on other threads can use
    /// it. Each error becomes a wrapping text block in a scrollable stack, and the window opens
    /// non-modally over the main window.
    /// </summary>
    protected void ShowErrors(string[] errors)
    {
      RightPanel.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
      {
        StackPanel panel = new StackPanel();
        panel.Orientation = Orientation.Vertical;
        panel.Margin = new Thickness(10);
        panel.Background = Brushes.White;
        foreach (string error in errors)
        {
          TextBlock tb = new TextBlock();
          tb.TextWrapping = TextWrapping.WrapWithOverflow;
          tb.Background = Brushes.White;
          tb.Margin = new Thickness(10);
          tb.Padding = new Thickness(5);
          tb.Text = error;
          panel.Children.Add(tb);
        }
        ScrollViewer scroll = new ScrollViewer();
        scroll.Content = panel;
        InformationWnd window = new InformationWnd(Singleton_TextHandler.GetInstance().GetText("CheckParamCalc"), scroll, InformationWndType.INFO);
        window.Title = Singleton_TextHandler.GetInstance().GetText("CheckParamCalc");
        window.Owner = Application.Current.MainWindow;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.Show();
      }));
    }

    /// <summary>
    /// Water-steam limits are pressure 0.0005..100 and temperature 0.01..1000. Both bounds are
    /// inclusive, because only values outside them add an error.
    /// </summary>
    protected string[] CheckWaterSteam()
    {
      List<string> errors = new List<string>();
      SimpleElement<s_registr> pressureElem = (SimpleElement<s_registr>)this.getElementById(173);
      Singleton_TextHandler txtManager = Singleton_TextHandler.GetInstance();
      double pressure = (double)pressureElem.updateHandler(pressureElem.po_registr);
      if (pressure < 0.0005 || pressure > 100)
      {
        errors.Add(txtManager.GetText("wrongPressureWaterSteam"));
      }
      SimpleElement<s_registr> tempElem = (SimpleElement<s_registr>)this.getElementById(12);
      double temperature = (double)pressureElem.updateHandler(tempElem.po_registr);
      if (temperature < 0.01 || temperature > 1000)
      {
        errors.Add(txtManager.GetText("wrongTempWaterSteam"));
      }
      return errors.ToArray();
    }

    /// <summary>
    /// Steam limits are pressure 0.00062..21.5, temperature 0.01..371.85, and dryness 0..1 from
    /// element 259. Each failed limit adds its own message.
    /// </summary>
    protected string[] CheckSteamParam()
    {
      List<string> errors = new List<string>();
      SimpleElement<s_registr> pressureElem = (SimpleElement<s_registr>)this.getElementById(173);
      Singleton_TextHandler txtManager = Singleton_TextHandler.GetInstance();
      double pressure = (double)pressureElem.updateHandler(pressureElem.po_registr);
      if (pressure < 0.00062 || pressure > 21.5)
      {
        errors.Add(txtManager.GetText("wrongPressureSteam"));
      }
      SimpleElement<s_registr> tempElem = (SimpleElement<s_registr>)this.getElementById(12);
      double temperature = (double)pressureElem.updateHandler(tempElem.po_registr);
      if (temperature < 0.01 || temperature > 371.85)
      {
        errors.Add(txtManager.GetText("wrongTempSteam"));
      }
      SimpleElement<s_registr> drynessElem = (SimpleElement<s_registr>)this.getElementById(259);
      double dryness = (double)pressureElem.updateHandler(drynessElem.po_registr);
      if (dryness < 0 || dryness > 1)
      {
        errors.Add(txtManager.GetText("wrongDrySteam"));
      }
      return errors.ToArray();
    }

    /// <summary>
    /// Water limits are pressure 0.001..100 and temperature 0..1000, with inclusive bounds.
    /// </summary>
    protected string[] CheckWaterParam()
    {
      List<string> errors = new List<string>();
      SimpleElement<s_registr> pressureElem = (SimpleElement<s_registr>)this.getElementById(173);
      Singleton_TextHandler txtManager = Singleton_TextHandler.GetInstance();
      double pressure = (double)pressureElem.updateHandler(pressureElem.po_registr);
      if (pressure < 0.001 || pressure > 100)
      {
        errors.Add(txtManager.GetText("wrongPressureWater"));
      }
      SimpleElement<s_registr> tempElem = (SimpleElement<s_registr>)this.getElementById(12);
      double temperature = (double)pressureElem.updateHandler(tempElem.po_registr);
      if (temperature < 0 || temperature > 1000)
      {
        errors.Add(txtManager.GetText("wrongTempWater"));
      }
      return errors.ToArray();
    }

    /// <summary>
    /// Checks each of the 14 listed components against its own element's MinValue and MaxValue. It
    /// then checks the grouped components: 275+276 up to 1.5, 277+278 up to 0.5, and 281+282+283 up
    /// to 0.5, each also no lower than 0. Every single component and every group is added to summ.
    /// </summary>
    protected string[] CheckGasParam()
    {
      List<string> errors = new List<string>();
      int[] idsParams = { 270, 271, 272, 273, 274, 279, 280, 284, 285, 286, 287, 288, 289, 290 };
      Singleton_TextHandler txtManager = Singleton_TextHandler.GetInstance();
      double summ = 0;
      foreach (int id in idsParams)
      {
        SimpleElement<s_registr> element = (SimpleElement<s_registr>)this.getElementById(id);
        double value = (double)element.updateHandler(element.po_registr);
        summ += value;
        if (element.MaxValue < value || element.MinValue > value)
        {
          // The message states the allowed range and the element's caption, so the user can see
          // which component failed.
          errors.Add(txtManager.GetText("wrongValueForParam") + " " + element.MinValue + "..." + element.MaxValue + " " + element.ps_caption + " " + txtManager.GetText("wrongDens"));
        }
      }
      SimpleElement<s_registr> n_butanElem = (SimpleElement<s_registr>)this.getElementById(275);
      SimpleElement<s_registr> i_butanElem = (SimpleElement<s_registr>)this.getElementById(276);
      double butan = (double)n_butanElem.updateHandler(n_butanElem.po_registr) + (double)i_butanElem.updateHandler(i_butanElem.po_registr);
      summ += butan;
      if (butan > 1.5 || butan < 0)
      {
        errors.Add(txtManager.GetText("wrongValueButan") + txtManager.GetText("wrongDens"));
      }

      SimpleElement<s_registr> n_petanElem = (SimpleElement<s_registr>)this.getElementById(277);
      SimpleElement<s_registr> i_petanElem = (SimpleElement<s_registr>)this.getElementById(278);
      double petan = (double)n_petanElem.updateHandler(n_petanElem.po_registr) + (double)i_petanElem.updateHandler(i_petanElem.po_registr);
      summ += petan;
      if (petan > 0.5 || petan < 0)
      {
        errors.Add(txtManager.GetText("wrongValuePetan") + txtManager.GetText("wrongDens"));
      }
      SimpleElement<s_registr> n_heptanElem = (SimpleElement<s_registr>)this.getElementById(281);
      SimpleElement<s_registr> i_heptanElem = (SimpleElement<s_registr>)this.getElementById(282);
      SimpleElement<s_registr> mult_heptanElem = (SimpleElement<s_registr>)this.getElementById(283);
      double heptan = (double)n_heptanElem.updateHandler(n_heptanElem.po_registr) + (double)i_heptanElem.updateHandler(i_heptanElem.po_registr) + (double)mult_heptanElem.updateHandler(mult_heptanElem.po_registr);
      summ += heptan;
      if (heptan > 0.5 || heptan < 0)
      {
        errors.Add(txtManager.GetText("wrongValueHeptan") + txtManager.GetText("wrongDens"));
      }

      // The total must fall within 0.999499..1: 0.9995 passes, while 0.9994 and 1.0001 fail.
      if (summ > 1 || summ < 0.999499)
      {
        errors.Add(txtManager.GetText("wrongValueSumm"));
      }
      SimpleElement<s_registr> pressureElem = (SimpleElement<s_registr>)this.getElementById(173);
      double pressure = (double)pressureElem.updateHandler(pressureElem.po_registr);
      // Gas pressure must lie within 0..30, and temperature is checked below against
      // -23.15..76.85.
      if (pressure < 0 || pressure > 30)
      {
        errors.Add(txtManager.GetText("wrongPressure"));
      }

      SimpleElement<s_registr> tempElem = (SimpleElement<s_registr>)this.getElementById(12);
      double temperature = (double)pressureElem.updateHandler(tempElem.po_registr);
      if (temperature < -23.15 || temperature > 76.85)
      {
        errors.Add(txtManager.GetText("wrongTemp"));
      }

      return errors.ToArray();
    }
  }
}
