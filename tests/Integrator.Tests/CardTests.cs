/*
 * Checks the device card against one small XML description. It tests that the factory builds the
 * element tree, that read requests are grouped into Modbus frames, that replies and simulated
 * register maps come back as typed values, and that set handlers send write frames. Most tests
 * load the card through MemoryCard, whose port records the frames sent and takes replies. The
 * other tests go through the factory and a temporary file. Sent frames are compared as address,
 * function, start and count or value, with no trailing bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Integrator.lowLevel;
using Xunit;

public class CardTests
{
    /// <summary>
    /// Start sheet 2 holds one element per value type and function: holding registers 10-14, coil 3
    /// and input registers 4-5. The list on sheet 8 is outside the start sheet, so it is not among
    /// the polled requests.
    /// </summary>
    const string Xml = @"<Device id='0' MB_ID='TEST 1.0' className='SimpleDev' caption='Test' typeDev='Meter'>
  <sheet id='1' caption='Group'>
    <sheet id='2' caption='Main' isStart='true'>
      <edit id='3' caption='Flow'><edit.registers><reg start='10' type='3' type_val='FLOAT'/></edit.registers></edit>
      <edit id='4' caption='Total'><edit.registers><reg start='12' type='3' type_val='INT32'/></edit.registers></edit>
      <edit id='5' caption='Mode'><edit.registers><reg start='14' type='3' type_val='INT'/></edit.registers></edit>
      <checkbox id='6' caption='On'><checkbox.registers><reg start='3' type='1' type_val='FLAG'/></checkbox.registers></checkbox>
      <edit id='7' caption='Counter'><edit.registers><reg start='4' type='4' type_val='UINT32'/></edit.registers></edit>
    </sheet>
  </sheet>
  <sheet id='8' caption='Other'>
    <list id='9' caption='Unit'><list.registers><reg start='40' type='3' type_val='INT'/></list.registers>
      <list.items><item value='0'>m3</item><item value='1'>l</item></list.items></list>
  </sheet>
</Device>";

    static byte[] Frame(params int[] bytes) { return bytes.Select(b => (byte)b).ToArray(); }

    /// <summary>
    /// The factory reads the file during the call, so the file can be deleted before the card is
    /// used.
    /// </summary>
    static Card LoadSimulated()
    {
        string path = Path.Combine(Path.GetTempPath(), "card_" + Guid.NewGuid() + ".xml");
        File.WriteAllText(path, Xml);
        Card card = Card.CardFactory("SimpleDev_sim", path);
        File.Delete(path);
        return card;
    }

    [Fact]
    public void FactoryBuildsTheTreeOfASimulatedCard()
    {
        Card card = LoadSimulated();

        Assert.IsType<SimpleDev>(card);
        Assert.Same(card, Card.getInstance());
        Assert.Equal("TEST 1.0", card.ModbusId);
        // Sheet 2 is the start sheet, not its parent group 1, because of isStart.
        Assert.Equal(2, card.getStartSheet().pi_id);
        Assert.Equal(new[] { 3, 4, 5, 6, 7 }, card.GetChildrenForContainerId(2).Select(e => e.pi_id));
        Assert.IsType<SimpleElementModBus>(card.getElementById(3));
        Assert.IsType<ListElement<s_registr>>(card.getElementById(9));
        var flow = (SimpleElement<s_registr>)card.getElementById(3);
        Assert.Equal(10, flow.po_registr[0].i_start);
        Assert.Equal(e_type_val.FLOAT, flow.po_registr[0].type_val);
        // Six elements carry registers, 3 to 7 and the list 9; sheets are not counted.
        Assert.Equal(6, card.getSimpleElemets().Length);
    }

    [Fact]
    public void ReadCommandsMergeAdjacentRangesAndSplitLongOnes()
    {
        // maxLenforInquire caps one request at 10 registers. The timer is driven by hand below,
        // one frame per call, with Enabled set again after each call.
        var parcel = new Parcel(new MemoryPort()) { maxLenforInquire = 10, IntervalOfSleep = 1000000 };
        Card.GenerateReadCommands(new[] {
            new s_registr { i_start = 14, i_quantity = 1, type = e_type_func.READHOLD },
            new s_registr { i_start = 10, i_quantity = 2, type = e_type_func.READHOLD },
            new s_registr { i_start = 12, i_quantity = 2, type = e_type_func.READHOLD },
            new s_registr { i_start = 10, i_quantity = 2, type = e_type_func.READHOLD },
            null,
            new s_registr { i_start = 4, i_quantity = 2, type = e_type_func.READINPUT },
            new s_registr { i_start = 100, i_quantity = 25, type = e_type_func.READINPUT },
        }, parcel);
        var port = (MemoryPort)parcel.Port;
        parcel.Enabled = true;
        for (int i = 0; i < parcel.Count; i++)
        {
            parcel.timer_Elapsed(null, null);
            parcel.Enabled = true;
        }
        parcel.Enabled = false;
        // Holding ranges 10-11, 12-13 and 14 merge into one read of 5, with the duplicate 10
        // dropped and the null skipped. Input 4-5 stays apart, and input 100-124 splits into reads
        // of 10, 10 and 5.
        Assert.Equal(new[] {
            Frame(0, 3, 0, 10, 0, 5),
            Frame(0, 4, 0, 4, 0, 2),
            Frame(0, 4, 0, 100, 0, 10),
            Frame(0, 4, 0, 110, 0, 10),
            Frame(0, 4, 0, 120, 0, 5) }, port.Sent);
    }

    [Fact]
    public void ValuesConvertToTheBytesThatAnswersReadBack()
    {
        var card = MemoryCard.Load(Xml);
        var answers = new Answers(100, 100);
        var regs = new Dictionary<s_registr, byte[]> {
            { new s_registr { i_start = 10, type = e_type_func.READHOLD, type_val = e_type_val.FLOAT }, card.ToBytes(e_type_val.FLOAT, -12.5) },
            { new s_registr { i_start = 12, type = e_type_func.READHOLD, type_val = e_type_val.INT32 }, card.ToBytes(e_type_val.INT32, 123456789) },
            { new s_registr { i_start = 14, type = e_type_func.READHOLD, type_val = e_type_val.INT }, card.ToBytes(e_type_val.INT, 300) },
        };
        // The header is address 1, function 3 and a byte count of 10: 4 for the float, 4 for the
        // INT32 and 2 for the INT, laid out in the dictionary's insertion order. Two zero bytes
        // follow the data.
        var reply = new List<byte> { 1, 3, 10 };
        foreach (var pair in regs) reply.AddRange(pair.Value);
        reply.AddRange(new byte[2]);
        answers.index = 20;
        answers.parceIt(reply.ToArray());

        Assert.Equal(-12.5, (double)answers.getValue(regs.Keys.ElementAt(0)));
        Assert.Equal(123456789, (int)answers.getValue(regs.Keys.ElementAt(1)));
        Assert.Equal(300, (int)answers.getValue(regs.Keys.ElementAt(2)));
    }

    [Fact]
    public void StartSheetIsPolledAndRepliesGiveTypedValues()
    {
        var card = MemoryCard.Load(Xml);
        Assert.True(card.enabledSending);
        bool updated = false;
        card.AddHandlerUpdate((s, e) => updated = true);
        var sent = new List<byte[]>();
        sent.Add(card.SendNext());
        // Words come low word first: 00 00 41 48 is the float 0x41480000 = 12.5, and 00 01 00 02
        // is the INT32 0x00020001. 01 2C is 300.
        card.Port.Reply(Frame(0, 3, 10, 0x00, 0x00, 0x41, 0x48, 0x00, 0x01, 0x00, 0x02, 0x01, 0x2C));
        sent.Add(card.SendNext());
        card.Port.Reply(Frame(0, 1, 1, 0x01));
        sent.Add(card.SendNext());
        // The update event fires only once the third request of the start sheet has its reply.
        Assert.False(updated);
        card.Port.Reply(Frame(0, 4, 4, 0xFF, 0xFF, 0xFF, 0xFF));
        Assert.True(updated);
        // The start sheet is polled in this order: holding registers, then coils, then input
        // registers.
        Assert.Equal(new[] { Frame(0, 3, 0, 10, 0, 5), Frame(0, 1, 0, 3, 0, 1), Frame(0, 4, 0, 4, 0, 2) }, sent);

        object Value(int id) { var el = (SimpleElement<s_registr>)card.getElementById(id); return el.updateHandler(el.po_registr); }
        Assert.Equal(12.5, Value(3));
        Assert.Equal(0x00020001, Value(4));
        Assert.Equal(300, Value(5));
        Assert.Equal(true, Value(6));
        Assert.Equal(uint.MaxValue, Value(7));
    }

    [Fact]
    public void SetHandlersWriteWithFunctionSixOrSixteen()
    {
        var card = MemoryCard.Load(Xml);
        var mode = (SimpleElement<s_registr>)card.getElementById(5);
        // A one-register INT is written with function 6, with 300 sent as the single word 0x012C.
        mode.setValueHandler(mode.po_registr, 300d);
        Assert.Equal(Frame(0, 6, 0, 14, 0x01, 0x2C), card.SendNext());
        card.Port.Reply(Frame(0, 6, 0, 14, 0x01, 0x2C));

        var flow = (SimpleElement<s_registr>)card.getElementById(3);
        // The two-register float uses function 16: start 10, count 2, byte count 4, then the words
        // low first, as they are read back.
        flow.setValueHandler(flow.po_registr, 12.5);
        Assert.Equal(Frame(0, 16, 0, 10, 0, 2, 4, 0x00, 0x00, 0x41, 0x48), card.SendNext());
        card.Port.Reply(Frame(0, 16, 0, 10, 0, 2));

        var on = (SimpleElement<s_registr>)card.getElementById(6);
        on.setValueHandler(on.po_registr, true);
        // A flag is set with function 5, where 0xFF00 means on.
        Assert.Equal(Frame(0, 5, 0, 3, 0xFF, 0x00), card.SendNext());
    }

    [Fact]
    public void ListShowsItsItemOrTheNumberThatIsNotListed()
    {
        Card card = LoadSimulated();
        var unit = (SimpleElement<s_registr>)card.getElementById(9);
        byte[] map3 = new byte[20000];
        // Register 40 lies at bytes 80-81 of the map, high byte first, so byte 81 alone sets the
        // value 1, which is the item "l".
        map3[81] = 1;
        card.SetDataSimulation(map3, new byte[20000], null);
        Assert.Equal("l", unit.getVisualComponentContent());
        map3[81] = 5;
        card.SetDataSimulation(map3, new byte[20000], null);
        // The value 5 has no item, so the number itself is shown.
        Assert.Equal("5", unit.getVisualComponentContent());
    }

    [Fact]
    public void FixedTypesSpanAsManyRegistersAsTheyAreParsedWith()
    {
        var doc = new System.Xml.XmlDocument();
        doc.LoadXml("<edit><edit.registers><reg start='0' type='3' type_val='INT'/><reg start='1' type='3' type_val='INT32'/>"
            + "<reg start='3' type='3' type_val='FLOAT'/><reg start='5' type='3' type_val='FIXED'/><reg start='7' type='3' type_val='UINT32'/></edit.registers></edit>");
        // The parsed i_quantity of each type must equal getCountRegsForValue, so a request reads
        // exactly the registers its value is built from.
        foreach (s_registr reg in s_registr.RenderRegisters(doc.DocumentElement))
            Assert.Equal(reg.i_quantity, reg.getCountRegsForValue());
    }

    [Fact]
    public void SimulatedCardShowsTheRecordedState()
    {
        Card card = LoadSimulated();
        byte[] map3 = new byte[20000];
        // Bytes 28-29 are register 14, the INT "Mode": 0x012C = 300.
        map3[28] = 0x01; map3[29] = 0x2C;
        var state = new SimulatingState(map3, new byte[20000], new Dictionary<int, byte[]>());

        bool updated = false;
        card.AddHandlerUpdate((s, e) => updated = true);
        // Loading the maps raises the update event without any port traffic.
        card.SetDataSimulation(state.map03, state.map04, state.graphs);

        var mode = (SimpleElement<s_registr>)card.getElementById(5);
        Assert.True(updated);
        Assert.Equal(300, mode.updateHandler(mode.po_registr));
        // The card keeps the map it was given, compared by content.
        Assert.Equal(map3, card.getAnswerCurState().map03);
    }
}
