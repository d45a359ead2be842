using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using ClosedXML.Excel;
using Integrator.lowLevel;
using Xunit;

public class DeviceRegisterTests
{
    static s_registr[] Regs(Card card, int id) { return ((SimpleElement<s_registr>)card.getElementById(id)).po_registr; }

    /// <summary>
    /// The 32-bit value of a function-16 frame, little-endian.
    /// </summary>
    static byte[] Value32(byte[] frame) { return new[] { frame[7], frame[6], frame[9], frame[8] }; }

    [Fact]
    public void EV200CalibratorReadsQmax()
    {
        var map = new byte[4000];
        Driver.Put(map, 34, BitConverter.GetBytes(100f));
        Driver.Put(map, 38, BitConverter.GetBytes(0.2f));
        var card = Driver.Sim<EV200_V8>(Driver.Edit(901, 34) + Driver.Edit(902, 38), map);
        typeof(EV200).GetField("start_Qmax", Driver.Any).SetValue(card, 34);
        typeof(EV200).GetField("start_weight_impulse", Driver.Any).SetValue(card, 38);
        Assert.Equal(100.0, card.GetType().GetMethod("getQmax", Driver.Any).Invoke(card, null));
    }

    [Fact]
    public void EV200V10FourthHartFieldKeepsTheThird()
    {
        var map = new byte[4000];
        Driver.Put(map, 100, 0x00, 0x08);
        var card = Driver.Sim<EV200_V10>(Driver.Edit(901, 100, "INT"), map);
        card.setHartFourth(Regs(card, 901), 1d);
        // Value 1 turns a register holding 0x0008 into 0x1800.
        Assert.Equal(new byte[] { 6, 0, 100, 0x18, 0x00 }, Driver.Queue(card)[0]);
    }

    [Fact]
    public void EV200V8SettersWriteThePortCodeAndKeepTheOtherBits()
    {
        var map = new byte[4000];
        Driver.Put(map, 100, 0x00, 0x16);
        var card = Driver.Sim<EV200_v80>(Driver.Edit(901, 100, "INT"), map);
        card.setExtSettingPort(Regs(card, 901), 4d);
        card.setCorrectReinolds(Regs(card, 901), false);
        card.setPlunging(Regs(card, 901), false);
        byte[][] sent = Driver.Queue(card);
        // Starting from 0x0016: the port code 4 writes 0x0003, Reynolds off writes 0x1400 and
        // plunging off writes 0x1200.
        Assert.Equal(new byte[] { 6, 0, 100, 0, 3 }, sent[0]);
        Assert.Equal(new byte[] { 6, 0, 100, 0x14, 0x00 }, sent[1]);
        Assert.Equal(new byte[] { 6, 0, 100, 0x12, 0x00 }, sent[2]);
    }

    [Fact]
    public void EV200V8PipeAreaTakesTheSizeAndThePoint()
    {
        var card = Driver.Sim<EV200_V8>("");
        card.setPlaceOfMeasuringPOint(null, 1d);
        card.SetFactDU(null, 250d);
        // The two measuring points give different area factors for DN 250. They are compared to 3
        // decimals.
        Assert.Equal(0.921 * 0.84 * 1.65 * 39.0625, (double)card.GetS(null), 3);
        card.setPlaceOfMeasuringPOint(null, 0d);
        Assert.Equal(0.921 * 1.42 * 39.0625, (double)card.GetS(null), 3);
    }

    [Fact]
    public void EM270WritesFunctionSixHighByteFirst()
    {
        var card = Driver.Sim<EM270>("");
        card.setValue(new[] { new s_registr { i_start = 0x1011 } }, 5d);
        // Register 0x1011 is written high byte first, as 0x10, 0x11.
        Assert.Equal(new byte[] { 6, 0x10, 0x11, 0, 5 }, Driver.Queue(card)[0]);
    }

    [Fact]
    public void EM261kSetsTheModeAndTakesTheValuesOfTheWindow()
    {
        var map = new byte[4000];
        Driver.Put(map, 100, BitConverter.GetBytes(0xC8));
        var card = Driver.Sim<EM261k>(Driver.Edit(901, 100, "UINT32"), map);
        card.setFreqOutMode_Bit345(Regs(card, 901), 3d);
        card.setSettingZero(Regs(card, 901), true);
        byte[][] sent = Driver.Queue(card);
        // Mode 3 replaces bits 3..5 of 0xC8 (001) with 011, giving 0xD8.
        Assert.Equal(0xD8u, BitConverter.ToUInt32(Value32(sent[0]), 0));
        // The zero setting sets bit 31 on the register as read (0xC8), not on the value written
        // just before.
        Assert.Equal(0x800000C8u, BitConverter.ToUInt32(Value32(sent[1]), 0));
    }

    [Fact]
    public void EM261v19ZeroSettingCheckReadsTheSignedWord()
    {
        var card = Driver.Sim<EM261v19>("");
        Driver.Call(card, "SetTransformReadFunction", 0u);
        var map = new byte[4000];
        Driver.Put(map, 0, BitConverter.GetBytes(512));
        card.SetDataSimulation(null, map, null);
        // No assertion. The test passes if the check does not throw on the value 512.
        Driver.Call(card, "checkProccess", null, EventArgs.Empty);
    }

    [Fact]
    public void EV200824LiteSqFilterAndConstantsMap()
    {
        var map = new byte[4000];
        Driver.Put(map, 30, BitConverter.GetBytes(100f));
        string regs = Driver.Edit(901, 10, "INT") + Driver.Edit(902, 30);
        for (int start = 60; start <= 74; start += 2) regs += Driver.Edit(start, start);
        var card = Driver.Sim<EV200824lite>(regs, map);
        card.setSqFilterDataNewLite(null, null);
        byte[] last = Driver.Queue(card).Last();
        Assert.Equal(74, last[2]);
        // The value read, 100, is written as 101 to register 74, the last write queued.
        Assert.Equal(101f, BitConverter.ToSingle(Value32(last), 0));

        Assert.True(new EV200_824To823().MapExist("EV200824lite"));
    }

    [Fact]
    public void EM260FlagReadsTheSameOnEveryRefresh()
    {
        var card = Driver.Sim<EM260>("<checkbox id='901' caption='c'><checkbox.registers><reg start='3' type='1' type_val='FLAG'/></checkbox.registers></checkbox>");
        var answers = Driver.AnswersOf(card);
        answers.index = 3 * s_registr.bytesBerRegister;
        // Four data bytes and two bytes in the CRC position. The index puts them at register 3.
        answers.parceIt(new byte[] { 1, 1, 1, 1, 0, 0 });
        var flag = (SimpleElement<s_registr>)card.getElementById(901);
        Assert.Equal(true, flag.updateHandler(flag.po_registr));
        // A second refresh must not flip the value.
        Assert.Equal(true, flag.updateHandler(flag.po_registr));
    }

    [Fact]
    public void EM260HartProtectionWritesTheTickedValue()
    {
        var card = Driver.Sim<EM260>(Driver.Edit(109, 203, "INT"), new byte[4000]);
        card.setProtectHart(Regs(card, 109), true);
        Assert.Equal(new byte[] { 6, 0, 203, 0, 1 }, Driver.Queue(card)[0]);
    }

    [Fact]
    public void TeraMeanStartsFromTheFirstSample()
    {
        var map = new byte[4000];
        Driver.Put(map, 0, BitConverter.GetBytes(10f));
        var card = Driver.Sim<TERA>(Driver.Edit(5, 0), map);
        card.calcAverageStart(null, null);
        // With one sample, the mean equals that sample and does not change on a second call.
        Assert.Equal(10.0, card.updateAverageFlow(null));
        Assert.Equal(10.0, card.updateAverageFlow(null));
    }

    [Fact]
    public void ED230TotalVolumeReadsBothRegisters()
    {
        var map = new byte[4000];
        Driver.Put(map, 0, BitConverter.GetBytes(5));
        Driver.Put(map, 2, BitConverter.GetBytes(2));
        var card = Driver.Sim<ED230>("<edit id='901' caption='v'><edit.registers><reg start='0' type='3' type_val='INT32'/><reg start='2' type='3' type_val='INT32'/></edit.registers></edit>"
            + Driver.Edit(902, 12, "INT") + Driver.Edit(903, 23, "INT"), map);
        // With 5 in register 0 and 2 in register 2, the total reads 2000000.005.
        Assert.Equal(2000000.005, card.getSummVolume(Regs(card, 901)));
    }

    [Fact]
    public void EM261LightByteOrderTwoSwapsTheWords()
    {
        var map = new byte[4000];
        map[200] = 0x12; map[201] = 0x34; map[202] = 0x56; map[203] = 0x78;
        var card = Driver.Sim<EM261Light>("", map);
        // Bytes 12 34 56 78 come back as 56 78 12 34.
        Assert.Equal(new byte[] { 0x56, 0x78, 0x12, 0x34 }, card.ChangeByteOrder1(200, e_type_func.READHOLD));
    }

    [Fact]
    public void EV200V5QminAndQ20mAAreScaledPerVariant()
    {
        var map = new byte[4000];
        Driver.Put(map, 100, 45, 0);
        var card = Driver.Sim<EV200_V5>(Driver.Edit(901, 100, "INT"), map);
        FieldInfo vers = typeof(EV200_V5).GetField("vers", Driver.Any);
        vers.SetValue(card, Enum.Parse(vers.FieldType, "GP10025"));
        // The same register gives 11.25 for GP10025 and 5.625 for Fd8020.
        Assert.Equal(11.25, card.getQminW(Regs(card, 901)));
        vers.SetValue(card, Enum.Parse(vers.FieldType, "Fd8020"));
        Assert.Equal(5.625, card.getQminW(Regs(card, 901)));
        Assert.Equal(5.625, card.getQ20mA(Regs(card, 901)));
    }

    [Fact]
    public void EV200V5FindsThe80100Variant()
    {
        var map = new byte[4000];
        Driver.Put(map, 60, BitConverter.GetBytes(240f));
        Driver.Put(map, 56, 6, 0);
        Driver.Put(map, 57, BitConverter.GetBytes((short)9212));
        var card = Driver.Sim<EV200_V5>(Driver.Edit(901, 60) + Driver.Edit(902, 56, "INT") + Driver.Edit(903, 57, "INT") + Driver.Edit(904, 58, "INT"), map);
        typeof(EV200).GetField("start_Qmax", Driver.Any).SetValue(card, 60);
        typeof(EV200_V5).GetField("RfsDivider", Driver.Any).SetValue(card, new double[2]);
        Driver.Call(card, "getFmax", true);
        Assert.Equal("80/100 ГП", card.getVers(null));
    }

    [Fact]
    public void EV200V5ShowsTheLiquidFsItWrote()
    {
        var card = Driver.Sim<EV200_V5>(Driver.Edit(901, 57, "INT"), new byte[4000]);
        typeof(Card).GetField("isSim", Driver.Any).SetValue(card, false);
        typeof(EV200_V5).GetField("RfsDivider", Driver.Any).SetValue(card, new double[2]);
        card.setFmaxW(Regs(card, 901), 204800.0);
        Assert.Equal(204800.0, card.getFmaxW(null));
    }

    [Fact]
    public void EV200V5AveragesTheCurrentFlow()
    {
        var card = Driver.Sim<EV200_V5>(Driver.Edit(901, 84, "FLOAT", 4));
        var input = new byte[4000];
        Driver.Put(input, 84, BitConverter.GetBytes(12.5f));
        Driver.AnswersOf(card).setSimulationState(new byte[4000], input, null);
        typeof(EV200_V5).GetField("numPointsCor", Driver.Any).SetValue(card, 1);
        Driver.Call(card, "averageFlowCalc", null, EventArgs.Empty);
        Assert.Equal(12.5, card.getAverageFlow(null));
    }

    [Fact]
    public void EV200V5CorrectionCoefficientKeepsItsPrecision()
    {
        var card = Driver.Sim<EV200_V5>(Driver.Edit(901, 14, "INT"), new byte[4000]);
        card.setTableVal(Regs(card, 901), 0.1);
        // 0x0CCC is 3276, which is 0.1 × 32768 with the fraction dropped.
        Assert.Equal(new byte[] { 6, 0, 14, 0x0C, 0xCC }, Driver.Queue(card).Single());
    }

    [Fact]
    public void EV200V5PulseWeightReadsBackAsWritten()
    {
        var card = Driver.Sim<EV200_V5>(Driver.Edit(901, 4, "INT"), new byte[4000]);
        FieldInfo vers = typeof(EV200_V5).GetField("vers", Driver.Any);
        vers.SetValue(card, Enum.Parse(vers.FieldType, "Fd25"));
        card.setC(Regs(card, 901), 1.0);
        // For Fd25, a pulse weight of 1.0 is written as 225.
        Assert.Equal(new byte[] { 6, 0, 4, 0, 225 }, Driver.Queue(card).Single());
    }

    [Fact]
    public void CompleteExcelExportWritesTheTableFromItsFirstRegister()
    {
        var map = new byte[4000];
        for (int i = 0; i < 4; i++) Driver.Put(map, 10 + 2 * i, BitConverter.GetBytes(i + 1f));
        var card = Driver.Sim<SimpleDev>("<table id='901' caption='t'><table.registers><reg start='10' quantity='8' type='3' type_val='FLOAT'/></table.registers>"
            + "<table.colnames><colname_fst>a</colname_fst><colname_scnd>b</colname_scnd></table.colnames></table>", map);
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        // The template is an empty workbook. The same path is used as template and as result.
        using (var book = new XLWorkbook()) { book.AddWorksheet("S"); book.SaveAs(path); }
        var excel = new ExcelGenerator(path, path, true);
        excel.AnalyzeExcelTemplate();
        excel.SetElementsExport(new Dictionary<int, Element> { { 901, card.getElementById(901) } });
        excel.StartExport();
        using (var book = new XLWorkbook(path))
        {
            IXLWorksheet sheet = book.Worksheet(1);
            // Only rows that have a name in column 2 are read. Column 3 holds the value.
            var values = Enumerable.Range(1, 8).Where(r => sheet.Cell(r, 2).GetString() != "").ToDictionary(r => sheet.Cell(r, 2).GetString(), r => sheet.Cell(r, 3).GetDouble());
            Assert.Equal(2.0, values["b0"]);
            Assert.Equal(4.0, values["b1"]);
            Assert.DoesNotContain("b2", values.Keys);
        }
        File.Delete(path);
    }
}
