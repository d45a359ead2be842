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

public class SlipTests
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// A simulated driver over a card of one start sheet of the given elements and the given
    /// holding map. The constructors and InitCard of most drivers reach the window library, which
    /// does not load here, so only those of Card are run.
    /// </summary>
    static T Sim<T>(string elements, byte[] map3 = null) where T : Card
    {
        var card = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
        typeof(Card).GetConstructor(Any, Type.EmptyTypes).Invoke(card, null);
        typeof(Card).GetField("isSim", Any).SetValue(card, true);
        var doc = new XmlDocument();
        doc.LoadXml("<Device id='0' MB_ID='T' className='T' caption='T' typeDev='M'><sheet id='1' caption='S' isStart='true'>" + elements + "</sheet></Device>");
        IntPtr init = typeof(Card).GetMethod("InitCard").MethodHandle.GetFunctionPointer();
        ((Action<XmlNode>)Activator.CreateInstance(typeof(Action<XmlNode>), card, init))(doc.DocumentElement);
        Answers(card).setSimulationState(map3 ?? new byte[4000], new byte[4000], null);
        return card;
    }

    static Answers Answers(Card card) { return (Answers)typeof(Card).GetField("_answer", Any).GetValue(card); }

    static string Edit(int id, int start, string type = "FLOAT", int func = 3)
    {
        return "<edit id='" + id + "' caption='e'><edit.registers><reg start='" + start + "' type='" + func + "' type_val='" + type + "'/></edit.registers></edit>";
    }

    /// <summary>
    /// Little-endian bytes into the map as the device sends them: each register high byte first,
    /// the low word first.
    /// </summary>
    static void Put(byte[] map, int reg, params byte[] le)
    {
        for (int i = 0; i < le.Length; i++) map[2 * reg + (i ^ 1)] = le[i];
    }

    static s_registr[] Regs(Card card, int id) { return ((SimpleElement<s_registr>)card.getElementById(id)).po_registr; }

    static byte[][] Queued(Card card)
    {
        object parcel = typeof(Card).GetField("_outparcel", Any).GetValue(card);
        return ((ArrayList)typeof(Parcel).GetField("highPriorityCom", Any).GetValue(parcel)).Cast<byte[]>().ToArray();
    }

    /// <summary>
    /// The 32-bit value of a function-16 frame, little-endian.
    /// </summary>
    static byte[] Value32(byte[] frame) { return new[] { frame[8], frame[7], frame[10], frame[9] }; }

    [Fact]
    public void EV200CalibratorReadsQmax()
    {
        var map = new byte[4000];
        Put(map, 34, BitConverter.GetBytes(100f));
        Put(map, 38, BitConverter.GetBytes(0.2f));
        var card = Sim<EV200_V8>(Edit(901, 34) + Edit(902, 38), map);
        typeof(EV200).GetField("start_Qmax", Any).SetValue(card, 34);
        typeof(EV200).GetField("start_weight_impulse", Any).SetValue(card, 38);
        Assert.Equal(100.0, card.GetType().GetMethod("getQmax", Any).Invoke(card, null));
    }

    [Fact]
    public void EV200V10FourthHartFieldKeepsTheThird()
    {
        var map = new byte[4000];
        Put(map, 100, 0x00, 0x08);
        var card = Sim<EV200_V10>(Edit(901, 100, "INT"), map);
        card.setHartFourth(Regs(card, 901), 1d);
        Assert.Equal(new byte[] { 6, 0, 100, 0x18, 0x00 }, Queued(card)[0].Skip(1));
    }

    [Fact]
    public void EM270WritesFunctionSixHighByteFirst()
    {
        var card = Sim<EM270>("");
        card.setValue(new[] { new s_registr { i_start = 0x1011 } }, 5d);
        Assert.Equal(new byte[] { 6, 0x10, 0x11, 0, 5 }, Queued(card)[0].Skip(1));
    }

    [Fact]
    public void EM261kSetsTheModeAndTakesTheValuesOfTheWindow()
    {
        var map = new byte[4000];
        Put(map, 100, BitConverter.GetBytes(0xC8));
        var card = Sim<EM261k>(Edit(901, 100, "UINT32"), map);
        card.setFreqOutMode_Bit345(Regs(card, 901), 3d);
        card.setSettingZero(Regs(card, 901), true);
        byte[][] sent = Queued(card);
        Assert.Equal(0xD8u, BitConverter.ToUInt32(Value32(sent[0]), 0));
        Assert.Equal(0x800000C8u, BitConverter.ToUInt32(Value32(sent[1]), 0));
    }

    [Fact]
    public void EV200824LiteSqFilterAndConstantsMap()
    {
        var map = new byte[4000];
        Put(map, 30, BitConverter.GetBytes(100f));
        string regs = Edit(901, 10, "INT") + Edit(902, 30);
        for (int start = 60; start <= 74; start += 2) regs += Edit(start, start);
        var card = Sim<EV200824lite>(regs, map);
        card.setSqFilterDataNewLite(null, null);
        byte[] last = Queued(card).Last();
        Assert.Equal(74, last[3]);
        Assert.Equal(101f, BitConverter.ToSingle(Value32(last), 0));

        Assert.True(new EV200_824To823().MapExist("EV200824lite"));
    }

    [Fact]
    public void EM260FlagReadsTheSameOnEveryRefresh()
    {
        var card = Sim<EM260>("<checkbox id='901' caption='c'><checkbox.registers><reg start='3' type='1' type_val='FLAG'/></checkbox.registers></checkbox>");
        var answers = Answers(card);
        answers.index = 3 * s_registr.bytesBerRegister;
        answers.parceIt(new byte[] { 1, 1, 1, 1, 0, 0 });
        var flag = (SimpleElement<s_registr>)card.getElementById(901);
        Assert.Equal(true, flag.updateHandler(flag.po_registr));
        Assert.Equal(true, flag.updateHandler(flag.po_registr));
    }

    [Fact]
    public void TeraMeanStartsFromTheFirstSample()
    {
        var map = new byte[4000];
        Put(map, 0, BitConverter.GetBytes(10f));
        var card = Sim<TERA>(Edit(5, 0), map);
        card.calcAverageStart(null, null);
        Assert.Equal(10.0, card.updateAverageFlow(null));
        Assert.Equal(10.0, card.updateAverageFlow(null));
    }

    [Fact]
    public void ED230TotalVolumeReadsBothRegisters()
    {
        var map = new byte[4000];
        Put(map, 0, BitConverter.GetBytes(5));
        Put(map, 2, BitConverter.GetBytes(2));
        var card = Sim<ED230>("<edit id='901' caption='v'><edit.registers><reg start='0' type='3' type_val='INT32'/><reg start='2' type='3' type_val='INT32'/></edit.registers></edit>"
            + Edit(902, 12, "INT") + Edit(903, 23, "INT"), map);
        Assert.Equal(2000000.005, card.getSummVolume(Regs(card, 901)));
    }

    [Fact]
    public void EM261LightByteOrderTwoSwapsTheWords()
    {
        var map = new byte[4000];
        map[200] = 0x12; map[201] = 0x34; map[202] = 0x56; map[203] = 0x78;
        var card = Sim<EM261Light>("", map);
        Assert.Equal(new byte[] { 0x56, 0x78, 0x12, 0x34 }, card.ChangeByteOrder1(200, e_type_func.READHOLD));
    }

    [Fact]
    public void EV200V5QminKeepsTheFraction()
    {
        var map = new byte[4000];
        Put(map, 100, 45, 0);
        var card = Sim<EV200_V5>(Edit(901, 100, "INT"), map);
        FieldInfo vers = typeof(EV200_V5).GetField("vers", Any);
        vers.SetValue(card, Enum.Parse(vers.FieldType, "GP10025"));
        Assert.Equal(11.25, card.getQminW(Regs(card, 901)));
    }

    [Fact]
    public void CompleteExcelExportWritesTheTableFromItsFirstRegister()
    {
        var map = new byte[4000];
        for (int i = 0; i < 4; i++) Put(map, 10 + 2 * i, BitConverter.GetBytes(i + 1f));
        var card = Sim<SimpleDev>("<table id='901' caption='t'><table.registers><reg start='10' quantity='8' type='3' type_val='FLOAT'/></table.registers>"
            + "<table.colnames><colname_fst>a</colname_fst><colname_scnd>b</colname_scnd></table.colnames></table>", map);
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        using (var book = new XLWorkbook()) { book.AddWorksheet("S"); book.SaveAs(path); }
        var excel = new ExcelGenerator(path, path, true);
        excel.AnalyzeExcelTemplate();
        excel.SetElementsExport(new Dictionary<int, Element> { { 901, card.getElementById(901) } });
        excel.StartExport();
        using (var book = new XLWorkbook(path))
        {
            IXLWorksheet sheet = book.Worksheet(1);
            var values = Enumerable.Range(1, 8).Where(r => sheet.Cell(r, 2).GetString() != "").ToDictionary(r => sheet.Cell(r, 2).GetString(), r => sheet.Cell(r, 3).GetDouble());
            Assert.Equal(2.0, values["b0"]);
            Assert.Equal(4.0, values["b1"]);
            Assert.DoesNotContain("b2", values.Keys);
        }
        File.Delete(path);
    }
}
