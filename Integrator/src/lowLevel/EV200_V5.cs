/*
 * Adapts the generic EV200 device model to a fifth-version flowmeter. The constructor binds
 * parameter ids to getter and setter delegates that turn raw hold and input registers into values
 * such as flow, volume, pulse weight, output current and frequency, nominal size and range text,
 * and that turn user values back into registers. The full-scale frequency is computed from the
 * cached SCLK and RFS divider fields. On a real device, InitCard queues reads of those dividers
 * and Qmax, and the one-shot initCardReceive caches them, picks the variant in vers, then raises
 * the start event. Most readings are then divided by 4, 2 or 8 according to vers. Medium
 * switching, flow averaging and the coefficient corrections write registers and attach handlers to
 * the shared _answer.update event; the medium and averaging handlers remove themselves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Xml;

namespace Integrator.lowLevel
{
    /// <summary>
    /// Per-device state lives in vers and the cached divider fields, so every frequency-based
    /// getter depends on InitCard's first answer having arrived or, in simulation, on getFmax
    /// reloading the fields from registers.
    /// </summary>
    class EV200_V5 : EV200
    {
	const string PATH_XML = "Ev205-v5.xml";

	/// <summary>
	/// Register start numbers. Several coincide: 60, 62 and 64 serve both the Kf and the Qmax
	/// names, and 4 serves both the pulse weight and the upper limit, so either name reaches the
	/// same register. Some are also reused as handler keys in the constructor.
	/// </summary>
	const int START_TEMPERATURE = 67;
	const int START_KF = 60;
	const int START_KF_S = 62;
	const int START_KF_M = 64;
	const int START_FLength = 69;
	const int START_QMAX_W = 60;
	const int START_QMAX_S = 62;
	const int START_QMAX_M = 64;
	
	const int START_FLOW_4_20 = 66;
	const int START_WEIGHT_IMPULSE = 4;
	const int START_PERCENT_CORR_TABLE = 34;
	const int START_CORRECTION_TABLE = 14;
	const int START_AMPLITUDE = 55;
	const int AMMOUNT_REGISTER_CORRECTION_TABLE = 40;

	const int START_REGISTER_MEDIUM = 3;
	const int START_ConfEI = 68;

	/// <summary>
	/// Passed to the base class by the constructor as table sizes and the longest request length.
	/// </summary>
	const int NUMBEROFHOLDREGISTERS = 100;
	const int NUMBEROFINPUTREGISTERS = 200;

	const int MAXLENGTHOFINQUIRE = 60;
	const int TIMEOUTPORT = 200;

	/// <summary>
	/// Copied to _outparcel.higestRegister in InitCard, and only for a real device.
	/// </summary>
	const int HIGESTSTARTREG = 254;
	
	const int START_RFSDIV_GAS = 58;
	const int START_RFSDIV_LIQUID = 57;
	const int START_SCLKDIV = 56;
	const int START_FCUR = 87;
	const int START_QCUR = 84;
	const int START_UPPERLIMIT = 4;

	/// <summary>
	/// Row 0 is used for medium 0, and for medium 2 when its Qmax is at most twice the water Qmax.
	/// Row 1 is used for medium 1, and for medium 2 above that limit. The 13 columns follow the
	/// nominal sizes 15 to 300 in the order of the switch in setMedium.
	/// </summary>
	readonly ushort[,] outPutsForMediums = new ushort[2, 13]
	{
	    { 9, 18, 36, 54, 72, 126, 180, 288, 432, 648, 1080, 1800, 2520 },
	    { 54, 144, 288, 360, 576, 828, 1368, 2376, 3240, 5400, 9000, 14400, 20160 }
	};
	/// <summary>
	/// Cached copies of Qmax (register 60), the RFS dividers and the SCLK divider. getFmax reads
	/// only these fields on a real device, so they must be filled by initCardReceive and kept
	/// current by setRfsDivider and setSclkDiv.
	/// </summary>
	double Qmax;
	const int FREQUENCY = 14745600;
	/// <summary>
	/// Number of answers that averageFlowCalc sums before it detaches.
	/// </summary>
	int numPointsCor = 1000;
	/// <summary>
	/// Index 0 holds the liquid divider (register 57) and index 1 the gas divider (register 58);
	/// setRfsDivider picks the slot by i_start.
	/// </summary>
	double[] RfsDivider = new double[2];
	double SclkDiv;
	/// <summary>
	/// Keeps the normal poll interval while setMedium runs with 2000; _answer_setNormalTimeoutPort
	/// restores it.
	/// </summary>
	int _intervalOfSleepStandart;
	/// <summary>
	/// Kept only in this object. Their setters store the field and write nothing, and
	/// corKfButtonClick uses them to compute the nominal Qmax.
	/// </summary>
	double Kf_protocol = 133.8;
	double Kf_Kw = 1;
	/// <summary>
	/// Target flow used by corQairBut; like the Kf fields, it is never sent to the device.
	/// </summary>
	double Qair = 500;
	/// <summary>
	/// Running count and sum for the averaging run started by setButton_cor.
	/// </summary>
	private int currentPointCor;
	private double summFlow;
	bool isAverageCalc = false;
	/// <summary>
	/// Starts as std and changes only in switchVers; if no pair matches, it keeps its previous
	/// value.
	/// </summary>
	version_v5 vers = version_v5.std;

	/// <summary>
	/// Sets the base-class table layout before any handler is bound. The keys below are parameter
	/// ids: 11/35, 9/33 and 8/32 share one getter each. The id 40 comes from
	/// AMMOUNT_REGISTER_CORRECTION_TABLE.
	/// </summary>
	public EV200_V5()
	{
	    numberOfHoldRegisters = NUMBEROFHOLDREGISTERS;
	    numberOfInputRegisters = NUMBEROFINPUTREGISTERS;
	    maxLengthOfInquire = MAXLENGTHOFINQUIRE;

	    start_Qmax = START_QMAX_W;

	    start_weight_impulse = START_WEIGHT_IMPULSE;
	    start_correction_table_liquid = START_CORRECTION_TABLE;

	    start_kf = START_KF;
	    start_temperature = START_TEMPERATURE;
	    ammount_registers_correction_table = 20;

	    start_register_medium = START_REGISTER_MEDIUM;
	    timeOutPort = TIMEOUTPORT;

	    pathXML = PATH_XML;

	    #region UpdateHandler
	    UpdateHandler.Add(11, new Update<s_registr>(getFcur));
	    UpdateHandler.Add(35, new Update<s_registr>(getFcur));
	    UpdateHandler.Add(9, new Update<s_registr>(getVolume));
	    UpdateHandler.Add(33, new Update<s_registr>(getVolume));
	    UpdateHandler.Add(12, new Update<s_registr>(getKfLitres));
	    UpdateHandler.Add(37, new Update<s_registr>(getFreqOut));
	    UpdateHandler.Add(38, new Update<s_registr>(getCurrOut));

	    UpdateHandler.Add(39, new Update<s_registr>(getNumbPoints_cor));
	    UpdateHandler.Add(AMMOUNT_REGISTER_CORRECTION_TABLE, new Update<s_registr>(getCurrentPointCor));
	    UpdateHandler.Add(41, new Update<s_registr>(getAverageFlow));
	    UpdateHandler.Add(61, new Update<s_registr>(getVers));
	    UpdateHandler.Add(13, new Update<s_registr>(getDU));

	    UpdateHandler.Add(15, new Update<s_registr>(getDiapWater));
	    UpdateHandler.Add(16, new Update<s_registr>(getDiapSteam));

	    UpdateHandler.Add(52, new Update<s_registr>(getFmaxW));
	    SetHandler.Add(52, new SetValue<s_registr>(setFmaxW));

	    UpdateHandler.Add(67, new Update<s_registr>(getFmaxS));
	    UpdateHandler.Add(8, new Update<s_registr>(getFlow));
	    UpdateHandler.Add(32, new Update<s_registr>(getFlow));
	    UpdateHandler.Add(17, new Update<s_registr>(getC));
	    SetHandler.Add(17, new SetValue<s_registr>(setC));
	    UpdateHandler.Add(18, new Update<s_registr>(get4maOut));
	    // Id 60 has only a setter; writing any value to it starts a new averaging run.
	    SetHandler.Add(60, new SetValue<s_registr>(setButton_cor));
	    UpdateHandler.Add(36, new Update<s_registr>(getSpectr));

	    UpdateHandler.Add(6, new Update<s_registr>(getTableVal));
	    SetHandler.Add(6, new SetValue<s_registr>(setTableVal));
	    #endregion

	    #region part for Updates corrections

	    // Ids 58, 57 and 55 are bound to the local fields Kf_Kw, Kf_protocol and Qair, not to the
	    // dividers named by their constants. Ids 63 and 56 run the two correction routines.
	    SetHandler.Add(63, new SetValue<s_registr>(corKfButtonClick));
	    UpdateHandler.Add(START_RFSDIV_GAS, new Update<s_registr>(getKf_Kv));
	    SetHandler.Add(START_RFSDIV_GAS, new SetValue<s_registr>(set_Kw));
	    UpdateHandler.Add(START_RFSDIV_LIQUID, new Update<s_registr>(getKf_protocol));
	    SetHandler.Add(START_RFSDIV_LIQUID, new SetValue<s_registr>(setKf_protocol));
	    SetHandler.Add(49, new SetValue<s_registr>(setSclkDiv));

	    UpdateHandler.Add(START_AMPLITUDE, new Update<s_registr>(getQair));
	    SetHandler.Add(START_AMPLITUDE, new SetValue<s_registr>(setQair));
	    SetHandler.Add(START_SCLKDIV, new SetValue<s_registr>(corQairBut));
	    #endregion
			
	    UpdateHandler.Add(START_FLength, new Update<s_registr>(getQminW));
	    UpdateHandler.Add(19, new Update<s_registr>(getQ20mA));
			
	    //Отправка Досюда

	    SetHandler.Add(28, new SetValue<s_registr>(setMedium));

	    // The customer build hides ids 22 to 24 and 5 to 7; otherwise access is set to 0x06.
	    if (!MainWindow.isCustomerVersion)
	    {
		access = 0x06;
	    }
	    else
	    {
		_hiddenIDs.Add(22);
		_hiddenIDs.Add(23);
		_hiddenIDs.Add(24);

		_hiddenIDs.Add(5);
		_hiddenIDs.Add(6);
		_hiddenIDs.Add(7);
	    }
	}

	/// <summary>
	/// Variant scaling shared by the flow-based getters: Fd25, GP5035, GP10025 and GP10050 divide
	/// by 4; Fd50 and GP80100 by 2; GP5020, Fd8020 and Fd5020 by 8; std and Fd200 keep the raw
	/// value. For example, raw 400 on Fd25 gives 100.
	/// </summary>
	public object getQminW(s_registr[] regs)
	{
	    double rawFlow = (int)getDefaultRegisterValue(regs);
	    double res;
	    if ((vers == version_v5.Fd25) | (vers == version_v5.GP5035) | (vers == version_v5.GP10025) | (vers == version_v5.GP10050))
	    {
		res = rawFlow / 4;
	    }
	    else if ((vers == version_v5.Fd50) | (vers == version_v5.GP80100))
	    {
		res = rawFlow / 2;
	    }
	    else if((vers == version_v5.GP5020) | (vers == version_v5.Fd8020) | (vers == version_v5.Fd5020))
	    {
		res = rawFlow / 8;
	    }
	    else
	    {
		res = rawFlow;
	    }
	    return res;
	}
	
	/// <summary>
	/// Switches the medium in one sequence. It stops sending, drops queued commands, slows polling,
	/// writes the output constant to registers 4 and 66 and the medium to register 3, then disables
	/// the main window until the next device answer.
	/// </summary>
	public void setMedium(s_registr[] regs, object value)
	{
	    enabledSending = false;
	    _outparcel.ClearCommandsQueue();
			
	    // The current interval must be saved before it is overwritten, because
	    // _answer_setNormalTimeoutPort restores exactly this saved value.
	    _intervalOfSleepStandart = _outparcel.IntervalOfSleep;
	    _outparcel.IntervalOfSleep = 2000;

	    // Both Qmax values are read from the cached registers before the new medium is written, so
	    // the gas or liquid row is chosen from the current settings.
	    double qMaxMedium2 = (double)getDefaultRegisterValue(findRegister(START_QMAX_M, e_type_func.READHOLD));
	    double qMaxWater = (double)getDefaultRegisterValue(findRegister(START_QMAX_W, e_type_func.READHOLD));
	    UInt16 medium = (UInt16)(double)value;
	    // getDU ignores its argument; a nominal size it cannot classify comes back as -1.
	    int DU = (int)getDU(null);

	    int column = 0;
	    // A nominal size that is not in the list leaves column 0, which is the first column.
	    switch (DU)
	    {
		case 15: column = 0; break;
		case 25: column = 1; break;
		case 32: column = 2; break;
		case 40: column = 3; break;
		case 50: column = 4; break;
		case 65: column = 5; break;
		case 80: column = 6; break;
		case 100: column = 7; break;
		case 125: column = 8; break;
		case 150: column = 9; break;
		case 200: column = 10; break;
		case 250: column = 11; break;
		case 300: column = 12; break;
	    }

	    ushort numberOut = 0;
	    // Medium 2 takes its output from the gas row only when its own Qmax is more than twice
	    // the water Qmax. For example, 500 against 200 picks the gas row, while 400 against 200
	    // picks the liquid row.
	    if ((medium == 2) && (qMaxMedium2 > qMaxWater * 2))
	    {
		numberOut = outPutsForMediums[1, column];
	    }
	    else if ((medium == 2) && (qMaxMedium2 <= qMaxWater * 2))
	    {
		numberOut = outPutsForMediums[0, column];
	    }
	    else
	    {
		numberOut = outPutsForMediums[medium, column];
	    }

	    // BeginInvoke queues the change on the panel's dispatcher, so the window is disabled from
	    // the UI thread even when this runs elsewhere.
	    RightPanel.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
	    {
		Application.Current.MainWindow.IsEnabled = false;
	    }));

	    // The same output value goes to register 4 and to register 66, the latter being the Qmax
	    // that getCurrOut uses for the 4–20 mA scale; the medium is written last.
	    setValueForSingleRegister(new [] { findRegister(4, e_type_func.READHOLD) }, numberOut);//HOLD4
	    setValueForSingleRegister(new [] { findRegister(START_FLOW_4_20, e_type_func.READHOLD) }, numberOut);
	    setValueForSingleRegister(new [] { findRegister(START_REGISTER_MEDIUM, e_type_func.READHOLD) }, medium);
	    // Attached after the writes, so the next answer event re-enables the window and the poll
	    // interval.
	    _answer.update += _answer_setNormalTimeoutPort;
						
	    // Sending resumes only after all three writes and the handler are in place.
	    enabledSending = true;
	}

	/// <summary>
	/// One-shot handler: it re-enables the window, restores the saved interval and detaches itself,
	/// so it runs once per setMedium call.
	/// </summary>
	void _answer_setNormalTimeoutPort(object sender, EventArgs e)
	{
	    RightPanel.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
	    {
		Application.Current.MainWindow.IsEnabled = true;
	    }));

	    _outparcel.IntervalOfSleep = _intervalOfSleepStandart;

	    _answer.update -= _answer_setNormalTimeoutPort;
	}

	public object getFmaxW(s_registr[] regs)
	{
	    return getFmax(true);
	}

	/// <summary>
	/// Inverse of the liquid branch of getFmax. With SclkDiv 0, a value of 204800 gives 2.94912e+07
	/// / (2*2*2*204800) - 1 = 17. The result goes through setRfsDivider, so the cache is updated
	/// only if the register starts at 57 or 58.
	/// </summary>
	public void setFmaxW(s_registr[] regs, object value)
	{
	    double divider = 2.94912e+07 / (2 * (2 + SclkDiv) * 2 * ((double)value)) - 1;
	    setRfsDivider(regs, divider);
	}

	public object getFmaxS(s_registr[] regs)
	{
	    return getFmax(false);
	}

	#region init polling and get data depends device
	/// <summary>
	/// On a real device it queues reads of Qmax, both RFS dividers and the SCLK divider, then waits
	/// for initCardReceive. In simulation nothing is queued and getFmax reads the registers itself.
	/// </summary>
	public override void InitCard(XmlNode devXml)
	{
	    base.InitCard(devXml);
	    if (!isSim)
	    {
		_outparcel.higestRegister = HIGESTSTARTREG;
		Card.GenerateReadCommands(new[]
		{
		    findRegister(START_QMAX_W, e_type_func.READHOLD),
		    findRegister(START_RFSDIV_LIQUID, e_type_func.READHOLD),
		    findRegister(START_SCLKDIV, e_type_func.READHOLD),
		    findRegister(START_RFSDIV_GAS, e_type_func.READHOLD)
		    
		}, _outparcel);
		enabledSending = true;
		// Detached in initCardReceive, so only the first answer after InitCard is handled.
		_answer.update += initCardReceive;
	    }
	}

	/// <summary>
	/// Full-scale frequency: 2.94912e+07 / (2*(2+SclkDiv)*2*(divider+1)). For example, SclkDiv 0
	/// and divider 17 give 2.94912e+07 / 144 = 204800. Liquid uses RfsDivider[0] and gas uses
	/// RfsDivider[1].
	/// </summary>
	private double getFmax(bool isLiquid)
	{
	    if (isSim)
	    {
		Qmax = (double)getDefaultRegisterValue(findRegister(start_Qmax, e_type_func.READHOLD));
		RfsDivider[0] = (int)getDefaultRegisterValue(findRegister(START_RFSDIV_LIQUID, e_type_func.READHOLD));
		RfsDivider[1] = (int)getDefaultRegisterValue(findRegister(START_RFSDIV_GAS, e_type_func.READHOLD));
		SclkDiv = (int)getDefaultRegisterValue(findRegister(START_SCLKDIV, e_type_func.READHOLD));
	    }
	    double res;
	    if (isLiquid)
	    {
		res = 2.94912e+07 / (2 * (2 + SclkDiv) * 2 * (RfsDivider[0] + 1));
	    }
	    else
	    {
		res = 2.94912e+07 / (2 * (2 + SclkDiv) * 2 * (RfsDivider[1] + 1));
	    }

	    // In simulation the variant is detected again from the truncated frequency on every call,
	    // whichever medium was asked for.
	    if (isSim)
	    {
		switchVers((int)res);
	    }

	    return res;
	}

	/// <summary>
	/// Only medium code 0 counts as liquid; every other code selects the gas divider in getFmax
	/// callers.
	/// </summary>
	bool isLiquide()
	{
	    if (((int)getDefaultRegisterValue(findRegister(START_REGISTER_MEDIUM, e_type_func.READHOLD))) == 0)
	    {
		return true;
	    }
	    else
	    {
		return false;
	    }
	}

	/// <summary>
	/// Picks the variant from exact pairs of Qmax and the truncated full-scale frequency. For
	/// example, Qmax 225 with fs 238 gives Fd50, because Math.Round(238.3551) is 238. The same fs
	/// 499 gives GP5020 with Qmax 239 and Fd5020 with Qmax 225.
	/// </summary>
	private void switchVers(int fs)
	{
	    if ((Qmax == 225) && (fs == 215))
	    {
		vers = version_v5.Fd25;
	    }
	    else if ((Qmax == 225) && (fs == Math.Round(238.3551)))
	    {
		vers = version_v5.Fd50;
	    }
	    else if ((Qmax == 450) && (fs == 102))
	    {
		vers = version_v5.Fd200;
	    }
	    else if ((fs == 499) && (Qmax == 239))
	    {
		vers = version_v5.GP5020;
	    }
	    else if ((fs == 408) && (Qmax == 179))
	    {
		vers = version_v5.GP5035;
	    }
	    else if ((fs == 461) && (Qmax == 163))
	    {
		vers = version_v5.GP10025;
	    }
	    else if ((fs == 332) && (Qmax == 241))
	    {
		vers = version_v5.GP10050;
	    }
	    else if ((fs == 364) && (Qmax == 225))
	    {
		vers = version_v5.Fd8020;
	    }
	    else if ((fs == 499) && (Qmax == 225))
	    {
		vers = version_v5.Fd5020;
	    }
	    else if ((fs == Math.Round(100.032562683165)) && (Qmax == 240))
	    {
		vers = version_v5.GP80100;
	    }

	}

	/// <summary>
	/// Runs on the first answer after InitCard. It fills the cached fields from the freshly read
	/// registers, sets vers from the liquid frequency, detaches, then raises the start event.
	/// </summary>
	private void initCardReceive(object sender, EventArgs e)
	{
	    s_registr reg = findRegister(start_Qmax, e_type_func.READHOLD);
	    Qmax = (double)getDefaultRegisterValue(reg);
	    RfsDivider[0] = (int)getDefaultRegisterValue(findRegister(START_RFSDIV_LIQUID, e_type_func.READHOLD));
	    RfsDivider[1] = (int)getDefaultRegisterValue(findRegister(START_RFSDIV_GAS, e_type_func.READHOLD));
	    SclkDiv = (int)getDefaultRegisterValue(findRegister(START_SCLKDIV, e_type_func.READHOLD));
	    // Must follow the four assignments above, because on a real device getFmax reads only the
	    // cached fields.
	    switchVers((int)getFmax(true));
	    _answer.update -= initCardReceive;
	    RaiseLetsPlayEvent();
	}

		

	/// <summary>
	/// Updates the cache slot that matches the register's start (57 or 58) and then writes the
	/// register. A null array or null first entry makes it do nothing at all.
	/// </summary>
	public void setRfsDivider(s_registr[] regs, object value)
	{
	    if (regs != null && regs[0] != null)
	    {
		if (regs[0].i_start == START_RFSDIV_LIQUID)
		{
		    RfsDivider[0] = (double)value;
		}
		else if (regs[0].i_start == START_RFSDIV_GAS)
		{
		    RfsDivider[1] = (double)value;
		}
		setValueForSingleRegister(regs, value);
	    }
	}

	/// <summary>
	/// Keeps the cache and the register in step; value must be a boxed double.
	/// </summary>
	public void setSclkDiv(s_registr[] regs, object value)
	{
	    SclkDiv = (double)value;
	    setValueForSingleRegister(regs, value);
	}

	/// <summary>
	/// Maps vers to the variant label shown in the UI.
	/// </summary>
	public object getVers(s_registr[] regs)
	{
	    switch (vers)
	    {
		case version_v5.std: return "Стандартное исп.";
		case version_v5.Fd25: return "100/25 Fд";
		case version_v5.Fd50: return "100/50 Fд";
		case version_v5.Fd200: return "100/200(300) Fд";
		case version_v5.GP10025: return "100/25 ГП";
		case version_v5.GP10050: return "100/50 ГП";
		case version_v5.GP5020: return "50/20 ГП";
		case version_v5.GP5035: return "50/35 ГП";
		case version_v5.Fd8020: return "80/20";
		case version_v5.Fd5020: return "50/20";
		case version_v5.GP80100: return "80/100 ГП";
		default: return true;
	    }
	}

	#endregion

	#region get data and reset erros

	/// <summary>
	/// Flow coefficient: qCur / ((fs * fCur / 100) * 3.6), then scaled by variant. For example, fs
	/// 1000, fCur 50 and qCur 1800 give 1800 / (500 * 3.6) = 1 on std, or 0.25 on Fd25. fs follows
	/// the current medium.
	/// </summary>
	public object getKfLitres(s_registr[] regs)
	{
	    s_registr[] reg = new s_registr[1] 			{ findRegister(START_FCUR, e_type_func.READINPUT) };
	    double fCur = (double)getFcur(reg);
	    double qCur = (double)getDefaultRegisterValue(findRegister(START_QCUR, e_type_func.READINPUT));
	    double fs = getFmax(isLiquide());
	    double res = 0;
	    if ((vers == version_v5.Fd25) | (vers == version_v5.GP5035) | (vers == version_v5.GP10025) | (vers == version_v5.GP10050))
	    {
		res = (qCur / ((fs * fCur / 100) * 3.6)) / 4;
	    }
	    else if ((vers == version_v5.Fd50) | (vers == version_v5.GP80100))
	    {
		res = (qCur / ((fs * fCur / 100) * 3.6)) / 2;
	    }
	    else if ((vers == version_v5.GP5020) | (vers == version_v5.Fd8020) | (vers == version_v5.Fd5020))
	    {
		res = (qCur / ((fs * fCur / 100) * 3.6)) / 8;
	    }
	    else
	    {
		res = qCur / ((fs * fCur / 100) * 3.6);
	    }
	    return res;
	}

	/// <summary>
	/// Converts a raw 16-bit value to percent. For example, 16384 / 327.68 = 50.
	/// </summary>
	public object getFcur(s_registr[] regs)
	{
	    return (int)getDefaultRegisterValue(regs) / 327.68;
	}

	/// <summary>
	/// Volume from three input registers: 89 holds tens of thousands, 80 the units and 81 the
	/// thousandths. For example, 3, 1234 and 567 give 31234.567, which Fd50 halves to 15617.2835.
	/// </summary>
	public object getVolume(s_registr[] regs)
	{
	    s_registr highReg = findRegister(89, e_type_func.READINPUT);
	    int high = (int)getDefaultRegisterValue(highReg) * 10000;
	    s_registr unitsReg = findRegister(80, e_type_func.READINPUT);
	    int units = (int)getDefaultRegisterValue(unitsReg);
	    s_registr thousandthsReg = findRegister(81, e_type_func.READINPUT);
	    double thousandths = (double)getDefaultRegisterValue(thousandthsReg);
	    double res = (high + units + (thousandths * 0.001));
	    if ((vers == version_v5.Fd25) | (vers == version_v5.GP5035) | (vers == version_v5.GP10025) | (vers == version_v5.GP10050))
	    {
		res = res / 4;
	    }
	    else if ((vers == version_v5.Fd50) | (vers == version_v5.GP80100))
	    {
		res = res / 2;
	    }
	    else if ((vers == version_v5.GP5020) | (vers == version_v5.Fd8020) | (vers == version_v5.Fd5020))
	    {
		res = res / 8;
	    }
	    return res;
	}

	/// <summary>
	/// Same variant scaling as getQminW, applied to the register passed in.
	/// </summary>
	public object getFlow(s_registr[] regs)
	{
	    double res = (double)getDefaultRegisterValue(regs);
	    if ((vers == version_v5.Fd25) | (vers == version_v5.GP5035) | (vers == version_v5.GP10025) | (vers == version_v5.GP10050))
	    {
		res = res / 4;
	    }
	    else if ((vers == version_v5.Fd50) | (vers == version_v5.GP80100))
	    {
		res = res / 2;
	    }
	    else if ((vers == version_v5.GP5020) | (vers == version_v5.Fd8020) | (vers == version_v5.Fd5020))
	    {
		res = res / 8;
	    }
	    return res;
	}

	public object getNumbPoints_cor(s_registr[] regs)
	{
	    return numPointsCor;
	}

	/// <summary>
	/// value must be a boxed int; no id in the constructor binds this setter.
	/// </summary>
	public void setNumbPoints_cor(s_registr[] regs, object value)
	{
	    numPointsCor = (int)value;
	}

	public object getCurrentPointCor(s_registr[] regs)
	{
	    return currentPointCor;
	}

	/// <summary>
	/// Returns the mean of the samples so far. For example, 10, 20 and 30 give 20. With no samples
	/// it returns the sum, which is 0 right after a reset.
	/// </summary>
	public object getAverageFlow(s_registr[] regs)
	{
	    return (currentPointCor != 0) ? summFlow / (currentPointCor) : summFlow;
	}

	/// <summary>
	/// Resets both counters before attaching averageFlowCalc, so getAverageFlow starts at 0 and
	/// grows with each answer.
	/// </summary>
	public void setButton_cor(s_registr[] regs, object value)
	{
	    isAverageCalc = true;
	    currentPointCor = 0;
	    summFlow = 0;
	    _answer.update += averageFlowCalc;
	}

	void averageFlowCalc(object sender, EventArgs e)
	{
	    // One sample is added per device answer. After numPointsCor samples, the handler
	    // unsubscribes itself and the average stays shown until the next run resets both counters.
	    currentPointCor++;
	    // Each sample is the raw current flow from input register 84, without the variant scaling
	    // of getFlow.
	    summFlow += (double)getDefaultRegisterValue(findRegister(START_QCUR, e_type_func.READINPUT));
	    if (currentPointCor == numPointsCor)
	    {
		_answer.update -= averageFlowCalc;
	    }
	}

	public object getC(s_registr[] regs)
	{
	    return getWeightImpulse();
	}

	/// <summary>
	/// Inverse of getWeightImpulse.
	/// </summary>
	public void setC(s_registr[] regs, object value)
	{
	    // Pulse weight is stored multiplied by 3600, divided by the variant factor of
	    // getWeightImpulse and truncated to ushort. For example, 1.0 is stored as 3600 by std.
	    ushort setVal = (ushort)(((double)value) * 3.6 * 1000 / ((vers == version_v5.std) ? 1 : (vers == version_v5.Fd200) ? 8 : 16));
	    // Fd200 divides by 8: 1.0 is stored as 450, which getWeightImpulse reads back as 450 /
	    // 3600 * 8 = 1.0.
	    setValueForSingleRegister(regs, setVal);
	}

	/// <summary>
	/// Raw hold value at start_Qmax (60), with no variant scaling.
	/// </summary>
	protected override double getQmax()
	{
	    return (double)getDefaultRegisterValue(findRegister(start_Qmax, e_type_func.READHOLD));
	}

	/// <summary>
	/// Raw register value / 3600, multiplied by 16 for every variant except Fd200 (8) and std (1).
	/// For example, raw 3600 gives 16 on Fd25.
	/// </summary>
	protected override double getWeightImpulse()
	{
	    int rawWeight = (int)getDefaultRegisterValue(findRegister(start_weight_impulse, e_type_func.READHOLD));
	    double resReturn = rawWeight / 3.6 / 1000;
	    switch (vers)
	    {
		case version_v5.Fd25:
		    resReturn = resReturn * 16;
		    break;
		case version_v5.Fd50:
		    resReturn = resReturn * 16;
		    break;
		case version_v5.Fd200:
		    resReturn = resReturn * 8;
		    break;
		case version_v5.GP5020:
		    resReturn = resReturn * 16;
		    break;
		case version_v5.Fd8020:
		    resReturn = resReturn * 16;
		    break;
		case version_v5.GP5035:
		    resReturn = resReturn * 16;
		    break;
		case version_v5.GP10025:
		    resReturn = resReturn * 16;
		    break;
		case version_v5.GP10050:
		    resReturn = resReturn * 16;
		    break;
		case version_v5.Fd5020:
		    resReturn = resReturn * 16;
		    break;
		case version_v5.GP80100:
		    resReturn = resReturn * 16;
		    break;
		case version_v5.std:
		    break;
		default:
		    // Reached only for an enum value with no case above; the unscaled value is still
		    // returned.
		    Singleton_Logs.GetInstance().AddAlarmEvent("Unknown version of v.5");
		    break;
	    }
	    return resReturn;
	}

	/// <summary>
	/// Output frequency: qCur * 1000 / upper limit (hold register 4), then divided per variant by
	/// 64, 32, 8 or 128. For example, qCur 50 and limit 100 give 500, and Fd25 gives 7.8125; std
	/// keeps 500.
	/// </summary>
	public object getFreqOut(s_registr[] regs)
	{
	    double qCur = (double)getDefaultRegisterValue(findRegister(START_QCUR, e_type_func.READINPUT));
	    double qmax = (int)getDefaultRegisterValue(findRegister(START_UPPERLIMIT, e_type_func.READHOLD));
	    double res = qCur * 1000.0 / qmax;

	    switch (vers)
	    {
		case version_v5.Fd25:
		    res = res / 64;
		    break;
		case version_v5.Fd50:
		    res = res / 32;
		    break;
		case version_v5.Fd200:
		    res = res / 8;
		    break;
		case version_v5.Fd8020:
		    res = res / 128;
		    break;
		case version_v5.GP5035:
		    res = res / 64;
		    break;
		case version_v5.GP10025:
		    res = res / 64;
		    break;
		case version_v5.GP10050:
		    res = res / 64;
		    break;
		case version_v5.GP5020:
		    res = res / 128;
		    break;
		case version_v5.Fd5020:
		    res = res / 128;
		    break;
		case version_v5.GP80100:
		    res = res / 32;
		    break;
	    }

	    return res;
	}

	public object getQ20mA(s_registr[] regs)
	{
	    // Scaled per variant like the flow, as the minimum flow is: 4, 2 or 8; std and Fd200 keep
	    // the raw value.
	    return getQminW(regs);
	}

	/// <summary>
	/// Current loop value in mA: qCur * 16 / Qmax of register 66 + 4. For example, qCur 50 and Qmax
	/// 100 give 12, and qCur 0 gives 4.
	/// </summary>
	public object getCurrOut(s_registr[] regs)
	{
	    double qmax = (int)getDefaultRegisterValue(findRegister(START_FLOW_4_20, e_type_func.READHOLD));
	    double qCur = (double)getDefaultRegisterValue(findRegister(START_QCUR, e_type_func.READINPUT)) ;
	    return ((qCur * 16 / qmax) + 4);
	}

	/// <summary>
	/// Classifies the normalized coefficient into a nominal size band. For example, kf 0.1 lies
	/// between 0.07927 and 0.16537 and gives 50.
	/// </summary>
	public object getDU(s_registr[] regs)
	{
	    double kf = getNormalKf();
	    int DU = -1;
	    if ((kf > 0) && (kf < 0.00696))
	    { DU = 15; }
	    else if ((kf > 0.00696) && (kf < 0.02014))
	    { DU = 25; }
	    else if ((kf > 0.02014) && (kf < 0.04058))
	    { DU = 32; }
	    else if ((kf > 0.04058) && (kf < 0.07927))
	    { DU = 40; }
	    else if ((kf > 0.07927) && (kf < 0.16537))
	    { DU = 50; }
	    else if ((kf > 0.16537) && (kf < 0.33148))
	    { DU = 65; }
	    else if ((kf > 0.33148) && (kf < 0.63412))
	    { DU = 80; }
	    else if ((kf > 0.63412) && (kf < 1.23852))
	    { DU = 100; }
	    else if ((kf > 1.23852) && (kf < 2.26127))
	    { DU = 125; }
	    else if ((kf > 2.26127) && (kf < 4.66185))
	    { DU = 150; }
	    else if ((kf > 4.66185) && (kf < 9.90813))
	    { DU = 200; }
	    else if ((kf > 9.90813) && (kf < 18.0901))
	    { DU = 250; }
	    else if ((kf > 18.0901))
	    { DU = 300; }
	    // -1 is returned for kf at or below 0 or exactly on a band edge, because every band uses
	    // strict comparisons.
	    return DU;
	}

	/// <summary>
	/// Hold register 8 divided by 3.6 times the liquid full scale. For example, 720 with fs 1000
	/// gives 0.2, which getDU maps to 65.
	/// </summary>
	private double getNormalKf()
	{
	    double Kf = (double)getDefaultRegisterValue(findRegister(8, e_type_func.READHOLD));
	    double fs = getFmax(true);
	    return Kf / (3.6 * fs);
	}

	/// <summary>
	/// Returns the water flow range text for the nominal size. The temperature code selects one of
	/// two tables, and a size that is not listed, including -1, gives the error text.
	/// </summary>
	public object getDiapWater(s_registr[] regs)
	{
	    int temper = (int)getDefaultRegisterValue(findRegister(START_TEMPERATURE, e_type_func.READHOLD));
	    int DU = (int)getDU(new s_registr[0]);
	    string res = "";
	    // Compares the raw code, not degrees; getTemperature maps codes above 8 to 325 and higher.
	    if (temper > 8)
	    {
		    // These three variant and size pairs override the table and give the same text in both
		    // temperature branches.
		    if (DU == 40 && vers == version_v5.Fd25)
		    {
			    res = "0,8 .. 32";
		    }
		    else if (DU == 50 && vers == version_v5.Fd50)
		    {
			    res = "1,25 .. 55";
		    }
		    else if (DU == 40 && vers == version_v5.Fd200)
		    {
			    res = "6 .. 220";
		    }
		    else
		    {
			    switch (DU)
			    {
				    case 15: res = "0,2 .. 5"; break;
				    case 25: res = "1,7 .. 16"; break;
				    case 32: res = "2,8 .. 26"; break;
				    case 40: res = "4 .. 41"; break;
				    case 50: res = "5,6 .. 64"; break;
				    case 65: res = "10 .. 107"; break;
				    case 80: res = "14 .. 160"; break;
				    case 100: res = "24 .. 250"; break;
				    case 125: res = "38 .. 400"; break;
				    case 150: res = "53,5 .. 575"; break;
				    case 200: res = "99 .. 1060"; break;
				    case 250: res = "163 .. 1700"; break;
				    case 300: res = "237 .. 2460"; break;
				    case 400: res = "4 .. 41"; break;
				    default: res = "ошибка: неверное ДУ"; break;
			    }
		    }
	    }
	    else
	    {
		if (DU == 40 && vers == version_v5.Fd25)
		{
		    res = "0,8 .. 32";
		}
		else if (DU == 50 && vers == version_v5.Fd50)
		{
		    res = "1,25 .. 55";
		}
		else if (DU == 40 && vers == version_v5.Fd200)
		{
		    res = "6 .. 220";
		}
		else
		{
		    switch (DU)
		    {
			case 15: res = "0,2 .. 5"; break;
			case 25: res = "0,6 .. 16"; break;
			case 32: res = "0,8 .. 26"; break;
			case 40: res = "1,4 .. 41"; break;
			case 50: res = "2 .. 64"; break;
			case 65: res = "3 .. 107"; break;
			case 80: res = "4,6 .. 160"; break;
			case 100: res = "8 .. 250"; break;
			case 125: res = "13 .. 400"; break;
			case 150: res = "18 .. 575"; break;
			case 200: res = "34 .. 1060"; break;
			case 250: res = "60 .. 1700"; break;
			case 300: res = "95 .. 2460"; break;
			case 400: res = "1,4 .. 41"; break;
			default: res = "ошибка: неверное ДУ"; break;
		    }
		}
	    }

	    return res;
	}

	/// <summary>
	/// Same layout as getDiapWater but with steam ranges and no variant overrides; for size 15 both
	/// temperature branches give the same text.
	/// </summary>
	public object getDiapSteam(s_registr[] regs)
	{
	    int temper = (int)getDefaultRegisterValue(findRegister(START_TEMPERATURE, e_type_func.READHOLD));
	    int DU = (int)getDU(new s_registr[0]);
	    string res = "";
	    if (temper > 8)
	    {
		    switch (DU)
		    {
			    case 15: res = "3,2 .. 32"; break;
			    case 25: res = "37 .. 120"; break;
			    case 32: res = "60 .. 200"; break;
			    case 40: res = "85 .. 310"; break;
			    case 50: res = "120 .. 480"; break;
			    case 65: res = "200 .. 810"; break;
			    case 80: res = "300 .. 1230"; break;
			    case 100: res = "530 .. 1920"; break;
			    case 125: res = "800 .. 3000"; break;
			    case 150: res = "1190 .. 4325"; break;
			    case 200: res = "2200 .. 8000"; break;
			    case 250: res = "3620 .. 12900"; break;
			    case 300: res = "5300 .. 18600"; break;
			    case 400: res = "85 .. 310"; break;
			    default: res = "ошибка: неверное ДУ"; break;
		    }
	    }
	    else
	    {
		switch (DU)
		{
		    case 15: res = "3,2 .. 32"; break;
		    case 25: res = "5 .. 120"; break;
		    case 32: res = "7 .. 200"; break;
		    case 40: res = "11 .. 310"; break;
		    case 50: res = "18 .. 480"; break;
		    case 65: res = "33 .. 810"; break;
		    case 80: res = "53 .. 1230"; break;
		    case 100: res = "80 .. 1920"; break;
		    case 125: res = "130 .. 3000"; break;
		    case 150: res = "190 .. 4325"; break;
		    case 200: res = "320 .. 8000"; break;
		    case 250: res = "470 .. 12900"; break;
		    case 300: res = "680 .. 18600"; break;
		    case 400: res = "11 .. 310"; break;
		    default: res = "ошибка: неверное ДУ"; break;
		}
	    }

	    return res;
	}

	public object get4maOut(s_registr[] regs)
	{
	    return 0;
	}

	/// <summary>
	/// Passes the full scale of the current medium to the base graph routine.
	/// </summary>
	public object getSpectr(s_registr[] regs)
	{
	    double Fs = getFmax(isLiquide());
	    return getGraph(regs, Fs);
	}

	/// <summary>
	/// Swaps the first two bytes before decoding them as a signed 16-bit value, then divides by
	/// 327.68. Registers below 34 belong to the correction part and are divided again by 100. For
	/// example, 4096 reads as 12.5 in the percent part and 0.125 in the correction part.
	/// </summary>
	public object getTableVal(s_registr[] regs)
	{
	    byte[] bytesVal = getRegisterBytes(regs);
	    byte temp = bytesVal[0];
	    bytesVal[0] = bytesVal[1];
	    bytesVal[1] = temp;
	    double res = BitConverter.ToInt16(bytesVal, 0) / 327.68;
	    if (regs[0].i_start < START_PERCENT_CORR_TABLE)
	    {
		res = res / 100;
	    }
	    return res;
	}

	/// <summary>
	/// Inverse of getTableVal. For example, 0.125 in the correction part becomes 0.125 * 327.68 *
	/// 100 = 4096 before the bytes are swapped and written.
	/// </summary>
	public void setTableVal(s_registr[] regs, object value)
	{
	    double val = ((double)value) * 327.68;
	    if (regs[0].i_start < START_PERCENT_CORR_TABLE)
	    {
		val = val * 100;
	    }
	    byte[] res = BitConverter.GetBytes((UInt16)val);
	    byte temp = res[0];
	    res[0] = res[1];
	    res[1] = temp;
	    setByteValueForRegister(regs, res);
	}

	/// <summary>
	/// Maps the temperature code 0–11 to degrees. For example, code 3 gives 75.
	/// </summary>
	protected override double getTemperature()
	{
	    double temperatureCode = (int)getDefaultRegisterValue(findRegister(start_temperature, e_type_func.READHOLD));
	    switch ((int)temperatureCode)
	    {
		case 0: return -25;
		case 1: return 0;
		case 2: return 25;
		case 3: return 75;
		case 4: return 125;
		case 5: return 150;
		case 6: return 175;
		case 7: return 225;
		case 8: return 275;
		case 9: return 325;
		case 10: return 375;
		case 11: return 425;
	    }
	    // Any other code also gives 0, the same as code 1.
	    return 0;
	}

	/// <summary>
	/// Writes the value straight into the temperature register, then turns the outgoing parcel back
	/// on.
	/// </summary>
	protected override void SetTemperatureForCalibrator(double temperature = 25.0)
	{
	    s_registr reg = findRegister(start_temperature, e_type_func.READHOLD);
	    setValueForSingleRegister(new s_registr[1] { reg }, temperature);
	    _outparcel.Enabled = true;
	}

	/// <summary>
	/// Reads 20 pairs, with X from the correction part starting at register 14 and Y from the
	/// percent part starting at 34, both through getTableVal.
	/// </summary>
	protected override Point[] getCorrectionTableFromDevice(bool isLiquidMedium)
	{
	    // Copies are used because i_start is advanced in the loop, and the advance must not move
	    // the shared register descriptors.
	    s_registr[] reg_kor_f = { s_registr.Copy(findRegister(start_correction_table_liquid, e_type_func.READHOLD)) };
	    reg_kor_f[0].i_quantity = 2;
	    s_registr[] reg_f = { s_registr.Copy(findRegister(START_PERCENT_CORR_TABLE, e_type_func.READHOLD)) };
	    reg_f[0].i_quantity = 2;
	    Point[] table = new Point[20];
	    for (int i = 0; i < 20; i++)
	    {
		table[i].X = (double)getTableVal(reg_kor_f);
		table[i].Y = (double)getTableVal(reg_f);
		reg_kor_f[0].i_start += reg_kor_f[0].getCountRegsForValue();
		reg_f[0].i_start += reg_f[0].getCountRegsForValue();
	    }
	    return table;
	}

	/// <summary>
	/// Builds the write data for 20 points. tableToRec needs at least 20 entries, and each list
	/// maps to the first register of its part.
	/// </summary>
	protected override Dictionary<s_registr, byte[]> formToWrite(Point[] tableToRec)
	{
	    ArrayList arr_correction = new ArrayList();
	    ArrayList arr_percentage = new ArrayList();

	    for (int i = 0; i < 20; i++)
	    {
		// Uses the same scaling as setTableVal. For example, X 0.125 gives 4096 and Y 50 gives
		// 16384; values outside the Int16 range do not fit the cast.
		Int16 k_corr = (Int16)(tableToRec[i].X * 327.68 * 100);
		arr_correction.AddRange(ConvertToByteArray(e_type_val.INT, k_corr));
		Int16 k_perc = (Int16)(tableToRec[i].Y * 327.68);
		arr_percentage.AddRange(ConvertToByteArray(e_type_val.INT, k_perc));
	    }
	    s_registr reg_kor_f = findRegister(start_correction_table_liquid, e_type_func.READHOLD);
	    s_registr reg_f = findRegister(START_PERCENT_CORR_TABLE, e_type_func.READHOLD);

	    return new Dictionary<s_registr, byte[]>
		{
		    { reg_kor_f, (byte[])arr_correction.ToArray(typeof(byte)) },
		    { reg_f, (byte[])arr_percentage.ToArray(typeof(byte)) }
		};
	}

	#endregion
	#region доп настройка (корректировка коеффициентов)
	/// <summary>	
	/// розовый цвет
	/// ВНИМАНИЕ доп точность (коэф. преобразования и смещение (протокол))
	/// </summary>
	private object getKf_protocol(s_registr[] regs)
	{
	    return Kf_protocol;
	}

	/// <summary>	
	/// розовый цвет
	/// ВНИМАНИЕ доп точность (коэф. преобразования и смещение (протокол))
	/// </summary>
	private void setKf_protocol(s_registr[] regs, object value)
	{
	    Kf_protocol = (double)value;
	}

	/// <summary>	
	/// розовый цвет
	/// ВНИМАНИЕ доп точность (коэф. преобразования и смещение (Kв))
	/// </summary>
	private object getKf_Kv(s_registr[] regs)
	{
	    return Kf_Kw;
	}

	/// <summary>	
	/// розовый цвет
	/// ВНИМАНИЕ доп точность (коэф. преобразования и смещение (Kв))
	/// </summary>
	private void set_Kw(s_registr[] regs, object value)
	{
	    Kf_Kw = (double)value;
	}

	/// <summary>	
	/// розовый цвет
	/// ВНИМАНИЕ доп точность (коэф. преобразования и смещение)	
	/// </summary>
	public void corKfButtonClick(s_registr[] regs, object value)
	{
	    // Nominal Qmax for water: liquid full scale * 3600 * Kf_Kw / Kf_protocol. For example, fs
	    // 1338 with Kf_Kw 1 and Kf_protocol 133.8 gives 36000. The steam and medium Qmax use the
	    // gas full scale without Kf_Kw.
	    double qNom = getFmax(true) * 3600 * Kf_Kw / Kf_protocol;
	    setValueForSingleRegister(new s_registr[1] { findRegister(START_QMAX_W, e_type_func.READINPUT) }, qNom);
	    setValueForSingleRegister(new s_registr[1] { findRegister(START_QMAX_W, e_type_func.READINPUT) }, qNom);
		
	    double q2Nom = getFmax(false) * 3600 / Kf_protocol;
	    setValueForSingleRegister(new s_registr[1] { findRegister(START_QMAX_S, e_type_func.READINPUT) }, q2Nom);
	    setValueForSingleRegister(new s_registr[1] { findRegister(START_QMAX_S, e_type_func.READINPUT) }, q2Nom);
	    setValueForSingleRegister(new s_registr[1] { findRegister(START_QMAX_M, e_type_func.READINPUT) }, q2Nom);
	    setValueForSingleRegister(new s_registr[1] { findRegister(START_QMAX_M, e_type_func.READINPUT) }, q2Nom);

	    // Both corrections finish with the same three writes: temperature register 67 gets 1,
	    // register 68 gets 0 and register 69 gets 40.
	    setValueForSingleRegister(new s_registr[1] { findRegister(START_TEMPERATURE, e_type_func.READINPUT) }, 1);
	    s_registr regConfEI = new s_registr() { i_quantity = 1, i_start = START_ConfEI, type = e_type_func.READINPUT, type_val = e_type_val.INT };
	    setValueForSingleRegister(new s_registr[1] { regConfEI }, 0);
	    setValueForSingleRegister(
		    new s_registr[1]
		    {
			    new s_registr()
			    {
				    type_val = e_type_val.INT,
				    type = e_type_func.READINPUT,
				    i_quantity = 1,
				    i_start = START_FLength
			    }
		    }, AMMOUNT_REGISTER_CORRECTION_TABLE);
	}

	/// <summary>
	/// Stores Qair locally only; corQairBut reads it.
	/// </summary>
	public void setQair(s_registr[] regs, object value)
	{
	    Qair = (double)value;
	}

	public object getQair(s_registr[] regs)
	{
	    return Qair;
	}

	public void corQairBut(s_registr[] regs, object value)
	{
	    // Retunes the gas divider from Qair. First the liquid full scale is divided by input
	    // register 60, then Kw becomes that ratio * Qair * 1.1.
	    double FCur = (double)getDefaultRegisterValue(findRegister(START_KF, e_type_func.READINPUT));
	    double fs = (2.94912e+07 / (2 * (2 + SclkDiv) * 2 * (RfsDivider[0] + 1)));
	    double Kw = (double)getDefaultRegisterValue(findRegister(START_KF, e_type_func.READINPUT));
	    fs = fs / Kw;

	    Kw = fs * Qair * 1.1;// КРАТНОСТЬ Qmax!

	    // This is the setFmaxW formula with Kw as the target, since 4*(2+SclkDiv) equals
	    // 2*(2+SclkDiv)*2; the gas full scale is set to about Kw.
	    double RfsDivider_gas = (2.94912e+07 / (4 * (2 + SclkDiv) * Kw)) - 1;
	    s_registr[] reg = { findRegister(START_RFSDIV_GAS, e_type_func.READINPUT) };
	    // The divider never goes below 17. For example, a computed 10 is written as 17, so the gas
	    // full scale is then lower than Kw.
	    if (RfsDivider_gas < 17)
	    {
		setRfsDivider(reg, 17.0);
	    }
	    else
	    {
		setRfsDivider(reg, RfsDivider_gas);
	    }
	    // корректировка Ks
	    double fs_gas_current = getFmax(false);
	    // getFmax(false) now uses the divider just cached by setRfsDivider. The steam and medium
	    // Qmax become decodeKs * gas full scale / the ratio computed above.
	    Kw = decodeKs((int)getDU(null)) * fs_gas_current / fs;

	    setValueForSingleRegister(new s_registr[1] { findRegister(START_QMAX_S, e_type_func.READINPUT) }, Kw);
	    setValueForSingleRegister(new s_registr[1] { findRegister(START_QMAX_M, e_type_func.READINPUT) }, Kw);
	    setValueForSingleRegister(new s_registr[1] { findRegister(START_QMAX_S, e_type_func.READINPUT) }, Kw);
	    setValueForSingleRegister(new s_registr[1] { findRegister(START_QMAX_M, e_type_func.READINPUT) }, Kw);

	    setValueForSingleRegister(new s_registr[1] { findRegister(START_TEMPERATURE, e_type_func.READINPUT) }, 1);
	    s_registr regConfEI = new s_registr() { i_quantity = 1, i_start = START_ConfEI, type = e_type_func.READINPUT, type_val = e_type_val.INT };
	    setValueForSingleRegister(new s_registr[1] { regConfEI }, 0);
	    setValueForSingleRegister(
		    new s_registr[1]
		    {
			    new s_registr()
			    {
				    type_val = e_type_val.INT,
				    type = e_type_func.READINPUT,
				    i_quantity = 1,
				    i_start = START_FLength
			    }
		    }, AMMOUNT_REGISTER_CORRECTION_TABLE);
	}

	/// <summary>
	/// Returns 1 for every size and for unknown sizes, so the Ks step in corQairBut scales only by
	/// the frequency ratio.
	/// </summary>
	private double decodeKs(int du)
	{
	    switch (du)
	    {
		case 15:
		    return 1;
		case 25:
		    return 1;
		case 32:
		    return 1;
		case 40:
		    return 1;
		case 50:
		    return 1;
		case 65:
		    return 1;
		case 80:
		    return 1;
		case 100:
		    return 1;
		case 125:
		    return 1;
		case 150:
		    return 1;
		case 200:
		    return 1;
		case 250:
		    return 1;
		case 300:
		    return 1;
		case 400:
		    return 1;
		default:
		    return 1;
	    }
	}
	#endregion

	/// <summary>
	/// Raw hold value of register 55, with no scaling.
	/// </summary>
	public override double getMinAmplitudeGraph()
	{
	    return (int)getDefaultRegisterValue(findRegister(START_AMPLITUDE, e_type_func.READHOLD));
	}

	/// <summary>
	/// Minimum flow for the graph: hold register 5 for liquid or 6 for gas, divided by 3.6 and by
	/// getKfLitres, so it follows the same variant scaling.
	/// </summary>
	public override double getMinFlowForGraph()
	{
	    s_registr reg = (isLiquide()) ? findRegister(5, e_type_func.READHOLD) : findRegister(6, e_type_func.READHOLD);
	    return ((int)getDefaultRegisterValue(reg) / 3.6 / (double)getKfLitres(null));
	}
    }
}
