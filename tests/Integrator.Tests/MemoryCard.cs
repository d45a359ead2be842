using System.Collections;
using System.Linq;
using System.Xml;
using Integrator.lowLevel;

// The program keeps its card, port and logs in singletons, so the tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A device driver with no handlers of its own whose send queue talks to a MemoryPort; it starts
/// polling as SimpleDev does. The protected members of Card that the tests drive are opened here.
/// </summary>
class MemoryCard : Card
{
    public readonly MemoryPort Port = new MemoryPort();

    public static MemoryCard Load(string xml, int maxLengthOfInquire = 100)
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(xml);
        MemoryCard card = new MemoryCard() { maxLengthOfInquire = maxLengthOfInquire };
        card.InitCard(doc.DocumentElement);
        return card;
    }

    public override void InitCard(XmlNode devNode)
    {
        base.InitCard(devNode);
        _outparcel.Port = Port;
        _outparcel.SetReceiver(_answer.parceIt);
        // RaiseLetsPlayEvent polls the start sheet through a handler typed for the window
        // library, which does not load here; the same requests go through its elements.
        inquireDataForElements(new ArrayList(GetChildrenForContainerId(getStartSheet().pi_id).Select(e => e.pi_id).ToArray()));
    }

    public Parcel Parcel { get { return _outparcel; } }

    /// <summary>
    /// One turn of the send queue, as its timer does it.
    /// </summary>
    public byte[] SendNext()
    {
        int before = Port.Sent.Count;
        _outparcel.timer_Elapsed(null, null);
        return Port.Sent.Count > before ? Port.Sent[Port.Sent.Count - 1] : null;
    }

    public byte[] ToBytes(e_type_val type, object value) { return ConvertToByteArray(type, value); }
}
