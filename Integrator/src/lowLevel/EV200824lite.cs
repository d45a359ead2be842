/*
 * Adapts the EV200_V8Lite card to a device layout with 180 holding and 80 input registers. The
 * constructor sets the base-class register offsets and filter line positions and binds two
 * handlers for the square filter. Password generation parses the version out of modbusId to choose
 * between a two-password and a one-password scheme. Both schemes queue register writes only after
 * the user has saved the passwords to a text file. The square filter runs in two steps:
 * calculateSqFilterNewLite fills kSqFilter and bSqFilter, and setSqFilterDataNewLite later writes
 * those fields to the device with fixed companion values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Windows.Threading;
using System.Linq;
using Microsoft.Win32;
using System.IO;
using Integrator.HighLevel;
using Spectr;

namespace Integrator.lowLevel
{
  internal class EV200824lite : EV200_V8Lite
  {
    //EV200
    private const int NUMBEROFHOLDREGISTERS = 180;
    private const int NUMBEROFINPUTREGISTERS = 80;
    private const int START_QMAX = 164;
    private const int START_KF = 32;
    private const int START_WEIGHT_IMPULSE = 26;
    private const int START_TABLE_CORRECTION_LIQUID = 76;
    private const int START_TABLE_CORRECTION_GAS = 116;
    private const int START_REGISTER_MEDIUM = 10;
    private const int TEMPERATURE_REGISTER = 18;
    private const int START_FMAX = 30;
    private const int START_SERIALNUM = 2;
    private const int START_COUNTPOINTS = 157;

    /// <summary>
    /// Sets the base-class offsets that locate each parameter in this model's register map, and
    /// binds handler slots 91 and 92 to the two square filter steps below.
    /// </summary>
    public EV200824lite() : base()
    {
      start_freq = 5;
      lineFilterFstFrom = 42;
      lineFilterFstTo = 48;
      lineFilterLstFrom = 46;
      lineFilterLstTo = 52;
      startFileterAmplitude = 17;
      regPassword = 14;
      startAmplitude = 1;
      numberLineFileters = 3;
      numberOfHoldRegisters = NUMBEROFHOLDREGISTERS;
      numberOfInputRegisters = NUMBEROFINPUTREGISTERS;
      start_Qmax = START_QMAX;
      start_kf = START_KF;
      start_weight_impulse = START_WEIGHT_IMPULSE;
      start_correction_table_liquid = START_TABLE_CORRECTION_LIQUID;
      start_correction_table_gas = START_TABLE_CORRECTION_GAS;
      start_min_ampl = 17;
      maxLengthOfInquire = 40;
      start_minFlow = 24;
      start_register_medium = START_REGISTER_MEDIUM;
      timeOutPort = 120;
      start_temperature = TEMPERATURE_REGISTER;
      start_fmax = START_FMAX;
      startPointNum = START_COUNTPOINTS;
      start_serial_num = START_SERIALNUM;

      SetHandler[91] = calculateSqFilterNewLite;
      SetHandler[92] = setSqFilterDataNewLite;
    }

    public override void InitCard(System.Xml.XmlNode devXml)
    {
      base.InitCard(devXml);
      // Only this exact version string, written with a dot, gets the fixed mapper. Every other
      // version, including the same number written with a comma, gets a mapper built from the
      // registers of all simple elements loaded by the base InitCard.
      if (this.version == "EV205 8.25")
      {
        this.registrMapper = new Liteo824Mapper();
      }
      else
      {
        List<s_registr> regs = new List<s_registr>();
        foreach (var element in this.elements)
        {
          if (element.Value is SimpleElement<s_registr>)
          {
            // Elements without registers are skipped, so AddRange is never handed null.
            if ((element.Value as SimpleElement<s_registr>).po_registr != null)
            {
              regs.AddRange((element.Value as SimpleElement<s_registr>).po_registr);
            }
          }
        }
        this.registrMapper = new Lite825Mapper(regs.ToArray());
      }
    }

    public override void generatePassWds(s_registr[] regs, object val)
    {
      double curVersion;

      // Strips the model prefix and turns a decimal comma into a dot before parsing with the
      // invariant culture. "EV205 8,25" becomes 8.25, which exceeds 8.24 and takes the
      // one-password path; "EV205 8.24" or any unparsable id falls back to generate824.
      if (double.TryParse(modbusId.Replace(',', '.').Replace("EV205 ", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out curVersion))
      {
        if (curVersion > 8.24)
        {
          generate825(regs, val);
          return;
        }
        else
        {
          generate824(regs, val);
        }
      }
      else
      {
        generate824(regs, val);
      }


    }

    /// <summary>
    /// Requires access level 6 or higher. Creates a five-digit and a six-digit password and pairs
    /// them with the registers in sorted order, so the lowest register receives the first password.
    /// </summary>
    public void generate824(s_registr[] regs, object val)
    {
      if (this.access < 6)
      {
        Singleton_Logs.GetInstance().AddAlarmEvent(Singleton_TextHandler.GetInstance().GetText("TooLowAccessParemeter"));
        return;
      }

      CryptoRandom rnd = new CryptoRandom();
      int[] passWd = new int[2];
      // CryptoRandom excludes the upper bound, so the first password lies in 10000..99998 and the
      // second in 100000..999998.
      passWd[0] = rnd.Next(10000, 99999);
      passWd[1] = rnd.Next(100000, 999999);

      // Sorting makes the pairing independent of the order in which the caller passed the
      // registers.
      Array.Sort(regs);
      Dictionary<s_registr, byte[]> values = new Dictionary<s_registr, byte[]>();
      for (int i = 0; i < regs.Length; i++)
      {
        byte[] value = ConvertToByteArray(e_type_val.INT32, passWd[i]);
        values.Add(regs[i], value);
      }

      // The serial number, read from holding register 2, becomes the suggested file name.
      int serialNum = (int)getDefaultRegisterValue(this.findRegister(START_SERIALNUM, e_type_func.READHOLD));
      SaveFileDialog dlg = new SaveFileDialog();
      dlg.DefaultExt = ".txt";
      dlg.FileName = serialNum.ToString();
      // Nothing is sent to the device unless the user confirms the dialog, so cancelling leaves
      // the device untouched and writes no file.
      if (dlg.ShowDialog().Value)
      {
        using (StreamWriter sw = new StreamWriter(dlg.FileName + ".txt"))
        {
          for (int i = 0; i < passWd.Length; i++)
          {
            sw.WriteLine("Пароль " + (i + 1) + ": " + passWd[i]);
          }
        }
        // The write commands are queued only after the file has been closed; passWdWritten is then
        // installed as the port handler.
        Card.GenerateWriteMultiPlyRegistersCommands(values, this._outparcel);
        Singleton_COMport.GetInstance().SetHandler(passWdWritten);
      }
    }

    /// <summary>
    /// Follows the same flow as generate824 with a lower access threshold of 3. It generates a
    /// single password in 10000..99998 and writes it to the sorted registers.
    /// </summary>
    public void generate825(s_registr[] regs, object val)
    {
      if (this.access < 3)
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

      int serialNum = (int)getDefaultRegisterValue(this.findRegister(START_SERIALNUM, e_type_func.READHOLD));
      SaveFileDialog dlg = new SaveFileDialog();
      dlg.DefaultExt = ".txt";
      dlg.FileName = serialNum.ToString();
      if (dlg.ShowDialog().Value)
      {
        using (StreamWriter sw = new StreamWriter(dlg.FileName + ".txt"))
        {
          // The file lists a fixed first password line and numbers the generated passwords from 2
          // onwards, so the saved sheet holds two entries although only one register value is
          // sent.
          sw.WriteLine("Пароль " + 1 + ": 1111");
          for (int i = 0; i < passWd.Length; i++)
          {
            sw.WriteLine("Пароль " + (i + 2) + ": " + passWd[i]);
          }
        }
        Card.GenerateWriteMultiPlyRegistersCommands(values, this._outparcel);
        Singleton_COMport.GetInstance().SetHandler(passWdWritten);
      }
    }

    /// <summary>
    /// Fits the straight line through (flowMin, aminSqFilter) and (fmax, amaxSqFilter), where
    /// flowMin is qminSqFilter divided by the values in holding registers 32, 34, 36 and 38.
    /// Example: qmin 10 with divisors 1, 1, 1 and 2 gives flowMin 5; with fmax 105, amin 100 and
    /// amax 300 the slope is 200/100 = 2 and the intercept is 100 - 5·2 = 90, so the line reaches
    /// 300 at 105.
    /// </summary>
    public void calculateSqFilterNewLite(s_registr[] regs, object value)
    {
      double kf = (double)getDefaultRegisterValue(this.findRegister(START_KF, e_type_func.READHOLD));
      double f0 = (double)getDefaultRegisterValue(this.findRegister(34, e_type_func.READHOLD));
      double n0 = (double)getDefaultRegisterValue(this.findRegister(36, e_type_func.READHOLD));
      double fmax = (double)getDefaultRegisterValue(this.findRegister(START_FMAX, e_type_func.READHOLD));
      double kledout = (double)getDefaultRegisterValue(this.findRegister(38, e_type_func.READHOLD));
      double flowMin = qminSqFilter / kf / f0 / n0 / kledout;
      kSqFilter = (amaxSqFilter - aminSqFilter) / (fmax - flowMin);
      bSqFilter = aminSqFilter - flowMin * kSqFilter;
    }

    /// <summary>
    /// Writes the kSqFilter and bSqFilter fields computed by calculateSqFilterNewLite, so that step
    /// must run first or whatever the fields currently hold is sent. The remaining registers get
    /// fixed values: zeros for 64, 68, 70 and 72, and 70000 for 66.
    /// </summary>
    public void setSqFilterDataNewLite(s_registr[] regs, object value)
    {
      int medium = (int)getDefaultRegisterValue(this.findRegister(START_REGISTER_MEDIUM, e_type_func.READHOLD));
      double fmax = (double)getDefaultRegisterValue(this.findRegister(START_FMAX, e_type_func.READHOLD));

      int sqFilterBReg = 60;
      int sqFilterKReg = 62;
      int filt3Reg = 64;
      int filt4Reg = 70;
      int filt5Reg = 68;
      int qmaxReg = 66;
      int filt6Reg = 72;
      int filt7Reg = 74;

      // The intercept goes to register 60 and the slope to 62.
      setValueForSingleRegister(this.findRegister(sqFilterBReg, e_type_func.READHOLD), bSqFilter);
      setValueForSingleRegister(this.findRegister(sqFilterKReg, e_type_func.READHOLD), kSqFilter);
      setValueForSingleRegister(this.findRegister(filt3Reg, e_type_func.READHOLD), 0f);
      setValueForSingleRegister(this.findRegister(filt4Reg, e_type_func.READHOLD), 0f);
      setValueForSingleRegister(this.findRegister(filt5Reg, e_type_func.READHOLD), 0f);
      setValueForSingleRegister(this.findRegister(qmaxReg, e_type_func.READHOLD), 70000f);
      setValueForSingleRegister(this.findRegister(filt6Reg, e_type_func.READHOLD), 0f);
      // Writes one more than fmax (register START_FMAX).
      setValueForSingleRegister(this.findRegister(filt7Reg, e_type_func.READHOLD), fmax + 1);
    }

    /// <summary>
    /// Builds two filters from the same six graph coefficients and one shared active flag; they
    /// differ only in their gas or liquid tag. The gas filter goes in slot 0 and the liquid filter
    /// in slot 1 of the array handed to the graph.
    /// </summary>
    protected override void createSqFileters(Graph graph)
    {
      Filter_U[] filtersForPressure = new Filter_U[2];

      Filter_U filterForPressure1 = new Filter_U(
          graph.depends["a"],
          graph.depends["b"],
          graph.depends["c"],
          graph.depends["a1"],
          graph.depends["b1"],
          graph.depends["c1"],
          "gas");
      filterForPressure1.active = graph.depends["active_sq"];
      filtersForPressure[0] = filterForPressure1;

      Filter_U filterForPressure2 = new Filter_U(
          graph.depends["a"],
          graph.depends["b"],
          graph.depends["c"],
          graph.depends["a1"],
          graph.depends["b1"],
          graph.depends["c1"],
          "liquid");
      filterForPressure2.active = graph.depends["active_sq"];
      filtersForPressure[1] = filterForPressure2;

      graph.SetSquareFilters(filtersForPressure);
    }

    /// <summary>
    /// Describes the imitation value as a two-register integer at holding register 156, built fresh
    /// on every call.
    /// </summary>
    protected override s_registr getImitationReg()
    {
      s_registr reg = new s_registr();
      reg.i_start = 156;
      reg.i_quantity = 2;
      reg.type = e_type_func.READHOLD;
      reg.type_val = e_type_val.INT;

      return reg;
    }

    /// <summary>
    /// Values whose register start is divisible by 4 are shown multiplied by 100; all others are
    /// shown unchanged. Both correction tables start at such a register (76 and 116), so with
    /// two-register entries the scaled and unscaled entries alternate: a raw 0.015 at 76 reads as
    /// 1.5, while the entry at 78 reads as stored.
    /// </summary>
    public override object getTableValue(s_registr[] reg)
    {
      double val = (double)getDefaultRegisterValue(reg);
      if (reg[0].i_start % 4 == 0)
      {
        val = val * 100;
      }
      return val;
    }

    /// <summary>
    /// Inverse of getTableValue: at start 80 an input of 1.5 is stored as 0.015, while at start 82
    /// it is stored as given. The value must arrive as a boxed double, or the cast throws.
    /// </summary>
    public override void setTableValue(s_registr[] reg, object value)
    {
      double val;
      if (reg[0].i_start % 4 == 0)
      {
        val = (double)value / 100;
      }
      else
      {
        val = (double)value;
      }
      setValueForSingleRegister(reg, val);
    }

    /// <summary>
    /// The fourth line filter is switched through the same routine as the third.
    /// </summary>
    public override void SwitchFthLineFilter(s_registr[] regs, object val)
    {
      SwitchThrdLineFilter(regs, val);
    }
  }
}
