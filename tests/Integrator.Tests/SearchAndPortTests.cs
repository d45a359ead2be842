using System.Collections.Generic;
using Integrator;
using Integrator.lowLevel;
using Xunit;

public class SearchAndPortTests
{
    /// <summary>
    /// Each card is found by its MB_ID and by each alias (then the alias is its class); a found
    /// device is a copy of its prototype at the address that answered.
    /// </summary>
    [Fact]
    public void FoundDevicesAreCopiesOfTheirPrototypeAtTheirAddress()
    {
        Assert.NotEmpty(ControllerModBus.proto_avaibleDiscription);
        foreach (KeyValuePair<string, Devices> pair in ControllerModBus.proto_avaibleDiscription)
        {
            Devices proto = pair.Value;
            Assert.True(pair.Key == proto.modBusId || pair.Key == proto.className, pair.Key);
            Devices found = proto.copyPrototype(0x21);
            Assert.Equal(0x21, found.address);
            Assert.Equal((proto.className, proto.modBusId, proto.PathXml, proto.typeDev), (found.className, found.modBusId, found.PathXml, found.typeDev));
        }
    }

    /// <summary>
    /// The log console sends the typed hex as it is; Modbus frames get their address in front,
    /// and the port appends the CRC-16 (Modbus, low byte first).
    /// </summary>
    [Fact]
    public void TypedHexIsSentAsTypedAndFramesGetTheModbusCrc()
    {
        var port = new MemoryPort();
        var parcel = new Parcel(port) { maxAttemptToSend = 0 };
        parcel.SendCommandToDevice("1103006B0003");
        parcel.AddCommand("03000A0001");
        parcel.timer_Elapsed(null, null);
        parcel.timer_Elapsed(null, null);
        Assert.Equal(new byte[] { 0x11, 3, 0, 0x6B, 0, 3 }, port.Sent[0]);
        Assert.Equal(new byte[] { Devices.active_addr, 3, 0, 0x0A, 0, 1 }, port.Sent[1]);

        object crc = typeof(Singleton_COMport).GetMethod("CRC16", Driver.Any).Invoke(Singleton_COMport.GetInstance(), new object[] { port.Sent[0], 0, 6 });
        Assert.Equal(new byte[] { 0x76, 0x87 }, crc);
    }

    [Fact]
    public void AReceiveWithoutDataIsLoggedAsAnEmptyAnswer()
    {
        var alarms = new List<string>();
        NewEvent onAlarm = (s, e) => alarms.Add(e.info);
        Singleton_Logs.GetInstance().newAlarmEvent += onAlarm;
        try { Singleton_Logs.GetInstance().Analyse(null, new EventsConversation()); }
        finally { Singleton_Logs.GetInstance().newAlarmEvent -= onAlarm; }
        Assert.Contains(Singleton_TextHandler.GetInstance().GetText("EmptyAnswer"), Assert.Single(alarms));
    }
}
