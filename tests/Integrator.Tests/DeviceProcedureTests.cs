using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using Integrator.lowLevel;
using Xunit;

public class DeviceProcedureTests
{
    /// <summary>
    /// Frames in these tests start at the function code, with no address and no CRC.
    /// </summary>
    static byte[] Frame(params int[] bytes) { return bytes.Select(b => (byte)b).ToArray(); }

    [Fact]
    public void DriverDateAndTimeHandlersWriteThePackedRegister()
    {
        var card = Driver.Sim<EM300L>("<editSTR id='63' caption='d'><editSTR.registers><r start='30' type='3' type_val='UINT32'/></editSTR.registers></editSTR>"
            + "<editSTR id='62' caption='t'><editSTR.registers><r start='32' type='3' type_val='UINT32'/></editSTR.registers></editSTR>", ownConstructor: true);
        var date = (SimpleElement<s_registr>)card.getElementById(63);
        var time = (SimpleElement<s_registr>)card.getElementById(62);
        date.setValueHandler(date.po_registr, "2015-12-25");
        time.setValueHandler(time.po_registr, "13:45:30");
        byte[][] sent = Driver.Queue(card);
        // 2015-12-25 is packed as month 0x0C, day 25, 0, then year 15. The time 13:45:30 is packed
        // as minute 45, second 30, 0, then hour 13.
        Assert.Equal(Frame(16, 0, 30, 0, 2, 4, 0x0C, 25, 0, 15), sent[0]);
        Assert.Equal(Frame(16, 0, 32, 0, 2, 4, 45, 30, 0, 13), sent[1]);

        byte[] map = new byte[200];
        // Bytes 6..9 are the data after function, start, quantity and byte count. Offsets 60 and
        // 64 are registers 30 and 32.
        Array.Copy(sent[0], 6, map, 60, 4);
        Array.Copy(sent[1], 6, map, 64, 4);
        card.SetDataSimulation(map, null, null);
        Assert.Equal(new DateTime(2015, 12, 25).ToShortDateString(), date.updateHandler(date.po_registr));
        Assert.Equal("13:45:30", time.updateHandler(time.po_registr));
    }

    [Fact]
    public void ArchiveRequestSetsTheCommandBitOfEachKind()
    {
        var card = Driver.Sim<EM261k_25>("", ownConstructor: true);
        Type type = typeof(EM261k_25);
        var kinds = new[] { ("measure", "dayly", 19), ("measure", "hour", 23), ("measure", "minute", 27),
            ("summators", "dayly", 7), ("summators", "hour", 11), ("summators", "minute", 15) };
        foreach ((string kind, string period, int bit) in kinds)
        {
            foreach (bool range in new[] { false, true })
            {
                type.GetField("currentArchiveType", Driver.Any).SetValue(card, Enum.Parse(type.GetNestedType("ArchivesType", Driver.Any), kind));
                Driver.Call(card, "StartReadArchivesProcedure", "a.csv", Enum.Parse(type.GetNestedType("ArchivePeriods", Driver.Any), period),
                    new DateTime(2015, 12, 1, 10, 0, 0), range ? new DateTime(2015, 12, 3) : (DateTime?)null);
                byte[][] sent = Driver.Queue(card);
                // The registers before 578 are written first. 578 carries the command, so it comes
                // last. A range adds the end date at 584 and 586.
                Assert.Equal(range ? new[] { 580, 582, 584, 586, 578 } : new[] { 580, 582, 578 }, sent.Select(f => f[1] << 8 | f[2]));
                byte[] command = sent.Last();
                // A single time point sets the listed bit, and a range sets the bit just below it.
                // The words are swapped to read the value.
                Assert.Equal(1u << (range ? bit - 1 : bit), BitConverter.ToUInt32(new[] { command[7], command[6], command[9], command[8] }, 0));
                // After the command, one read of input 74, two registers, is queued.
                Assert.Equal(new[] { Frame(4, 0, 74, 0, 2) }, Driver.Queue(card, "allCommands"));
            }
        }
    }

    [Fact]
    public void ImitationProtocolMapsTheResultRegisters()
    {
        var card = Driver.Sim<EM261Light>("");
        Driver.Call(card, "SetTransformBytesFunction", 1);
        byte[] map = new byte[20000];
        // Register 7100 starts at byte 14200. Bytes 14201..14203 hold day 25, month 12, year 15.
        map[14201] = 25; map[14202] = 12; map[14203] = 15;
        Driver.Put(map, 7102, BitConverter.GetBytes(50f));
        Driver.Put(map, 7128, BitConverter.GetBytes(123456u));
        Driver.Put(map, 7158, BitConverter.GetBytes(2.5f));
        card.SetDataSimulation(null, map, null);
        var protocol = (Dictionary<string, string>)Driver.Call(card, "ParseImitationTestResult",
            new s_registr { i_start = 7100, i_quantity = 2, type = e_type_func.READINPUT, type_val = e_type_val.UINT32 });
        Assert.Equal(30, protocol.Count);
        Assert.Equal(new DateTime(2015, 12, 25).ToShortDateString(), protocol["Дата: "]);
        Assert.Equal("50", protocol["Резонансная частота: "]);
        Assert.Equal("123456", protocol["Серийный номер: "]);
        Assert.Equal(2.5.ToString(), protocol["Базовое значение нулевой точки: "]);
    }

    [Fact]
    public void CalibratorCorrectsKfByTheMeasuredError()
    {
        var card = Driver.Sim<EV200_V8>(Driver.Edit(901, 40));
        typeof(EV200).GetField("start_kf", Driver.Any).SetValue(card, 40);
        byte[] map = new byte[200];
        Driver.Put(map, 40, BitConverter.GetBytes(100f));
        ((Answers)typeof(Card).GetField("_answer", Driver.Any).GetValue(card)).setSimulationState(map, null, null);
        // A 0.25 error turns the stored 100 into 100 / 1.25 = 80. It is written back to register
        // 40 with function 16.
        Driver.Call(card, "CorrectKf", 0.25);
        byte[] frame = Driver.Queue(card).Single();
        Assert.Equal(Frame(16, 0, 40, 0, 2, 4), frame.Take(6));
        Assert.Equal(80f, BitConverter.ToSingle(new[] { frame[7], frame[6], frame[9], frame[8] }, 0));
    }

    [Fact]
    public void Ev205v5CalibratorTakesQmaxFromItsRegister()
    {
        byte[] map = new byte[200];
        Driver.Put(map, 60, BitConverter.GetBytes(120f));
        Driver.Put(map, 4, BitConverter.GetBytes((short)3600));
        var card = Driver.Sim<EV200_V5>(Driver.Edit(502, 60) + Driver.Edit(505, 4, "INT"), map);
        typeof(EV200).GetField("start_Qmax", Driver.Any).SetValue(card, 60);
        typeof(EV200).GetField("start_weight_impulse", Driver.Any).SetValue(card, 4);
        Assert.Equal(120.0, Driver.Call(card, "calculateQmax"));
    }

    [Fact]
    public void SpectrumArchiveKeepsTheLastFramesNewestFirst()
    {
        var archive = new Spectr.Archive();
        // The frames are created without running a constructor and are told apart by reference
        // only.
        var frames = Enumerable.Range(0, archive.length + 1).Select(i => (Spectr.OneState)RuntimeHelpers.GetUninitializedObject(typeof(Spectr.OneState))).ToArray();
        foreach (var frame in frames) archive.Add(frame);
        // After length + 1 adds, the first frame has been dropped, and index 0 holds the newest.
        Assert.Equal(frames.Skip(1).Reverse(), Enumerable.Range(0, archive.length).Select(i => archive[i]));
    }
}
