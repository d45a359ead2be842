using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using Integrator.HART;
using Integrator.HART.CalibrationALTATEC_BAR;
using Integrator.lowLevel;
using Xunit;

public class HartTests
{
    /// <summary>
    /// Command NONE ties the node to no command; quantity is its width in bytes.
    /// </summary>
    static HARTNode Node(e_type_val type, int quantity) { return new HARTNode(type, e_hartCmd.NONE) { quantity = quantity }; }

    /// <summary>
    /// A value set on a field gives its wire bytes (big-endian), and those bytes read back into
    /// another field of the same type give the value.
    /// </summary>
    [Fact]
    public void FieldsConvertEachTypeToTheWireAndBack()
    {
        // A null wire skips the byte check. Read differs from value where the type changes it.
        // LATIN pads with zeros or cuts to quantity. PACKED holds four characters in three bytes
        // and reads back upper case, so six bytes keep "ABCDEFGH". One-byte INT reads 200
        // unsigned, while two-byte INT keeps -2 signed. DATE is day, month and year less 1900
        // (2015 gives 115), read back as the local short date string.
        var cases = new (e_type_val type, int quantity, object value, byte[] wire, object read)[]
        {
            (e_type_val.FLOAT, 4, 1.0, new byte[] { 0x3F, 0x80, 0, 0 }, 1f),
            (e_type_val.INT, 2, -2.0, new byte[] { 0xFF, 0xFE }, -2),
            (e_type_val.INT, 1, 200.0, new byte[] { 200 }, 200),
            (e_type_val.INT24, 3, 70000.0, new byte[] { 0x01, 0x11, 0x70 }, 70000),
            (e_type_val.ENUM, 1, 3.0, new byte[] { 3 }, 3),
            (e_type_val.PACKED, 3, "abcd", new byte[] { 0x04, 0x20, 0xC4 }, "ABCD"),
            (e_type_val.LATIN, 4, "ab", new byte[] { 0x61, 0x62, 0, 0 }, "ab"),
            (e_type_val.PACKED, 6, "abcdefghij", null, "ABCDEFGH"),
            (e_type_val.LATIN, 2, "abc", new byte[] { 0x61, 0x62 }, "ab"),
            (e_type_val.DATE, 3, "2015-12-25", new byte[] { 25, 12, 115 }, new DateTime(2015, 12, 25).ToShortDateString()),
            (e_type_val.TIME, 3, "13:45:30", null, "13:45:30"),
        };
        // The reply node only ever gets bytes, so its value has to come from converting them back.
        foreach (var c in cases)
        {
            HARTNode node = Node(c.type, c.quantity);
            node.value = c.value;
            if (c.wire != null) Assert.Equal(c.wire, node.byteValue);
            HARTNode reply = Node(c.type, c.quantity);
            reply.byteValue = node.byteValue;
            Assert.Equal(c.read, reply.value);
        }
        // UINT32 reads all ones as uint.MaxValue, not as -1.
        Assert.Equal(65536, Node(e_type_val.INT32, 4).convertToVal(new byte[] { 0, 1, 0, 0 }));
        Assert.Equal(uint.MaxValue, Node(e_type_val.UINT32, 4).convertToVal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }));
    }

    [Fact]
    public void CommandLaysOutItsFieldsAndRequest()
    {
        var doc = new XmlDocument();
        doc.LoadXml("<c cmd='130' type_cmd='3' caption='x'><request><node type_val='INT' quantity='1' name='mode'/><node type_val='FLOAT' quantity='4' name='set'/></request>"
            + "<response><node type_val='ENUM' class='u' quantity='1' name='unit'/><group upto='2'><node type_val='FLOAT' quantity='4' name='v'/></group>"
            + "<node type_val='INT' quantity='2' name='last'/></response></c>");
        HARTCommandNode command = HARTCommandNode.render(doc.DocumentElement);
        Assert.Equal(e_hartCmd.CHANGE_OPER_MODE, command.cmd);
        // A group with upto='2' repeats its node twice, numbering the names from 0.
        Assert.Equal(new[] { "unit", "v0", "v1", "last" }, command.responseNodes.Select(n => n.name));
        // Offsets add up the widths: unit takes 1 byte at 0, v0 and v1 take 4 each from 1 and 5,
        // and last starts at 9.
        Assert.Equal(new[] { 0, 1, 5, 9 }, command.responseNodes.Select(n => n.startByteIndex));
        // Lookup by name also reaches request nodes.
        Assert.Same(command.requestNodes[0], command.findNodeByName("mode"));

        command.findNodeByName("mode").byteValue = new byte[] { 6 };
        command.findNodeByName("set", true).value = 1.0;
        // Request bytes follow node order: mode's byte, then 1.0 as a big-endian float.
        Assert.Equal(new byte[] { 6, 0x3F, 0x80, 0, 0 }, command.generateDataToSend());

        // Nodes placed straight under the command, with no request or response, are still found by
        // name.
        doc.LoadXml("<c cmd='13'><node type_val='INT' quantity='1' name='a'/></c>");
        Assert.NotNull(HARTCommandNode.render(doc.DocumentElement).findNodeByName("a"));
    }

    [Fact]
    public void TagIsWrittenWithTheCommandOfTheDescriptions()
    {
        var doc = new XmlDocument();
        // The descriptions file has to sit in ext under the test output folder.
        doc.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "ext", "HartExtension6.xml"));
        // The tag write in the descriptions must use the same command number as WRITE_TAG.
        Assert.Equal(doc.SelectSingleNode("//editSTR/set[@node='tag']/@cmd").Value, ((int)e_hartCmd.WRITE_TAG).ToString());
    }

    [Fact]
    public void ElementsPassOverCommentsAmongTheirChildren()
    {
        var doc = new XmlDocument();
        doc.LoadXml("<list id='1' caption='l'><!-- c --><list.items/></list>");
        // Uninitialized objects skip constructors; the test passes as long as a comment child
        // throws nothing.
        foreach (Type type in new[] { typeof(HartListElement), typeof(HARTElement) })
            ((IHARTElement)RuntimeHelpers.GetUninitializedObject(type)).RenderDependences(doc.DocumentElement);
    }

    /// <summary>
    /// The pressure curve through 5 x 5 points (temperature code, pressure code) read at the 5
    /// pressures P = N: the 25 coefficients are those of P = N.
    /// </summary>
    [Fact]
    public void PressureFitGivesTheCurveThroughItsPoints()
    {
        var pressures = new List<double> { -1, -0.5, 0, 0.5, 1 };
        double[,] n = new double[5, 5], t = new double[5, 5];
        for (int temperature = 0; temperature < 5; temperature++)
        {
            for (int pressure = 0; pressure < 5; pressure++)
            {
                // The pressure code equals the pressure on every row, so P = N exactly.
                n[temperature, pressure] = pressures[pressure];
                // Temperature codes run from -1 to 1 in steps of 0.5.
                t[temperature, pressure] = temperature / 2.0 - 1;
            }
        }
        object calibration = RuntimeHelpers.GetUninitializedObject(typeof(PressureCalibration));
        var coefficients = (double[])Driver.Call(calibration, "Solve", n, t, new List<double> { -40, -10, 23, 55, 85 }, pressures);
        Assert.Equal(25, coefficients.Length);
        // Only coefficient 5 is 1, so it is the term in N alone; every other must vanish to 9
        // places.
        for (int k = 0; k < 25; k++) Assert.Equal(k == 5 ? 1 : 0, coefficients[k], 9);
    }
}
