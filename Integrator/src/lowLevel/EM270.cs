/*
 * Card for a device whose replies arrive high byte first and whose registers are numbered from
 * 4112. InitCard installs byte-reversing decoders and, outside simulation, raises the play event
 * once after a timer. Reads shift register starts and reply parse indices down by 4112 before the
 * base class looks into its buffer. Writes go out as function 6 frames on the high-priority queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using System.Xml;

namespace Integrator.lowLevel
{
	class EM270 : Card
	{
		const string PATH_XML = "EM-270.xml";
		private const int NUMBEROFINPUTREGISTERS = 21;
		private const int NUMBEROFHOLDREGISTERS = 4;
		private const int HIGESTSTARTREG = int.MaxValue;
		private const int TIMEOUT = 300;
		private const int MAXINQUIRE = 60;
		private const int NUMBERFLAGS = 3;
		public override bool isConstAvaible
		{
			get { return false; }
		}

		public EM270()
		{
			timeOutPort = TIMEOUT;
			numberOfHoldRegisters = NUMBEROFHOLDREGISTERS;
			numberOfInputRegisters = NUMBEROFINPUTREGISTERS;
			pathXML = PATH_XML;
			// хендлеры для объема за месяц
			UpdateHandler.Add(6, new Update<s_registr>(getVolume));
			UpdateHandler.Add(7, new Update<s_registr>(getVolume));
			SetHandler.Add(8, new SetValue<s_registr>(setValue));
			SetHandler.Add(9, new SetValue<s_registr>(setValue));
			SetHandler.Add(10, new SetValue<s_registr>(setValue));
		}

		public object getVolume(s_registr[] regs)
		{
			// Volume is the integer from the first register plus the fractional part from the
			// second, e.g. 125 and 0.4 give 125.4.
			int vol = (int)getDefaultRegisterValue(regs[0]);
			double mant = (double)getDefaultRegisterValue(regs[1]);
			return vol + mant;
		}

		// функция записи
		public void setValue(s_registr[] regs, object value)
		{
			// Function 6 frame: the value is truncated to 16 bits; address and value are sent
			// high byte first.
			short val = (short)(double)value;
			ArrayList sendMessage = new ArrayList();
			byte directFunction = 6;
			sendMessage.Add(directFunction);
			// The register address is split high byte first, e.g. i_start 4113 becomes bytes 16
			// and 17.
			byte[] address = { (byte)(regs[0].i_start >> 8), (byte)regs[0].i_start };
			byte add1 = address[0];
			sendMessage.AddRange(address);
			sendMessage.AddRange(new[] { (byte)(val >> 8), (byte)val });
			_outparcel.SendHighPriorityCommandToDevice((byte[])sendMessage.ToArray(typeof(byte)));
		}

		public override void InitCard(XmlNode devNode)
		{
			base.InitCard(devNode);
			_answer.getInteger = getInt;
			_answer.getInteger32 = getInt32;
			_answer.getFloat = getFloat4;
			if (!isSim)
			{
				// Fires after 3 × 300 + 100 = 1000 ms; the handler disposes it, so the play event
				// is raised once.
				Timer timerForPlayEvent = new Timer(NUMBERFLAGS * TIMEOUT + 100);
				timerForPlayEvent.Elapsed += timerForPlayEvent_Elapsed;
				timerForPlayEvent.Enabled = true;
				_outparcel.higestRegister = HIGESTSTARTREG;
			}
		}

		private void timerForPlayEvent_Elapsed(object sender, ElapsedEventArgs e)
		{
			(sender as Timer).Dispose();
			initReceived();
		}

		public void initReceived()
		{
			RaiseLetsPlayEvent();
		}

		public object getInt(int start, e_type_func reg)
		{
			// Swaps the two bytes so BitConverter on a little-endian machine reads the high-first
			// register, e.g. 0x01 0x2C gives 300.
			byte[] buf = _answer.getRawBytes(start, 2, reg);
			byte t = buf[0];
			buf[0] = buf[1];
			buf[1] = t;
			return (int)BitConverter.ToInt16(buf, 0);
		}

		public object getInt32(int start, e_type_func reg)
		{
			// Reverses all four bytes, b0 b1 b2 b3 becoming b3 b2 b1 b0, so a high-first 32-bit
			// value decodes on a little-endian machine.
			byte[] buf = _answer.getRawBytes(start, 4, reg);
			byte[] buf1 = new byte[2];
			//// меняем местами
			buf1[0] = buf[0];
			buf1[1] = buf[1];
			buf[0] = buf[3];
			buf[1] = buf[2];
			buf[2] = buf1[1];
			buf[3] = buf1[0];
			return BitConverter.ToInt32(buf, 0);
		}

		public object getFloat4(int start, e_type_func reg)
		{
			// Same four-byte reversal as getInt32, read as a single-precision float and widened to
			// double.
			byte[] buf = _answer.getRawBytes(start, 4, reg);
			byte[] buf1 = new byte[2];
			//// меняем местами
			buf1[0] = buf[0];
			buf1[1] = buf[1];
			buf[0] = buf[3];
			buf[1] = buf[2];
			buf[2] = buf1[1];
			buf[3] = buf1[0];
			return (double)BitConverter.ToSingle(buf, 0);
		}

		public override bool enabledSending
		{
			get
			{
				return base.enabledSending;
			}
			set
			{
				if (isSim) return;
				if (_outparcel.Enabled == true)
					if (value == true)
						return;
				Singleton_COMport COMport = Singleton_COMport.GetInstance();
				if (value == true)
				{
					base.enabledSending = value;
					// Replaces the answer's own parse-index handler with the offset-adjusting one,
					// so each reply index is moved back by 4112 registers' worth of bytes before
					// parsing.
					COMport.OnSendCommandEvent -= _answer.SetIndexForParceHandler;
					COMport.OnSendCommandEvent += SetIndexForParceHandler;
				}
				else
				{
					_outparcel.Enabled = false;
					COMport.OnSendCommandEvent -= SetIndexForParceHandler;
					_outparcel.allSended -= prepareForUpdate;
				}
			}
		}

		private void SetIndexForParceHandler(object sender, EventsConversation e)
		{
			e.ind -= 4112 * s_registr.bytesBerRegister;
			_answer.SetIndexForParceHandler(sender, e);
		}

		public override object getDefaultRegisterValue(s_registr reg)
		{
			// Works on a copy so the caller's register keeps its device address; e.g. register
			// 4115 is looked up in the buffer as 3.
			s_registr r = s_registr.Copy(reg);
			r.i_start -= 4112;
			return base.getDefaultRegisterValue(r);
		}
	}
}
