using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using Integrator.lowLevel;

/// <summary>
/// A driver over a card of one start sheet, simulated, its queue on a MemoryPort. Most drivers
/// reach the window library in their constructor or InitCard; for them only Card's are run.
/// </summary>
static class Driver
{
    public const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    public static T Sim<T>(string elements, byte[] map3 = null, bool ownConstructor = false) where T : Card
    {
        T card = ownConstructor ? (T)Activator.CreateInstance(typeof(T), true) : (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
        if (!ownConstructor) typeof(Card).GetConstructor(Any, Type.EmptyTypes).Invoke(card, null);
        typeof(Card).GetField("isSim", Any).SetValue(card, true);
        var doc = new XmlDocument();
        doc.LoadXml("<Device id='0' MB_ID='T' className='T' caption='T' typeDev='M'><sheet id='1' caption='S' isStart='true'>" + elements + "</sheet></Device>");
        IntPtr init = typeof(Card).GetMethod("InitCard").MethodHandle.GetFunctionPointer();
        ((Action<XmlNode>)Activator.CreateInstance(typeof(Action<XmlNode>), card, init))(doc.DocumentElement);
        ParcelOf(card).Port = new MemoryPort();
        if (map3 != null) AnswersOf(card).setSimulationState(map3, new byte[4000], null);
        return card;
    }

    public static Parcel ParcelOf(Card card) { return (Parcel)typeof(Card).GetField("_outparcel", Any).GetValue(card); }

    public static Answers AnswersOf(Card card) { return (Answers)typeof(Card).GetField("_answer", Any).GetValue(card); }

    public static string Edit(int id, int start, string type = "FLOAT", int func = 3)
    {
        return "<edit id='" + id + "' caption='e'><edit.registers><reg start='" + start + "' type='" + func + "' type_val='" + type + "'/></edit.registers></edit>";
    }

    /// <summary>
    /// Little-endian bytes into a map as the device sends them: registers high byte first, low
    /// word first.
    /// </summary>
    public static void Put(byte[] map, int reg, params byte[] le)
    {
        for (int i = 0; i < le.Length; i++) map[2 * reg + (i ^ 1)] = le[i];
    }

    /// <summary>
    /// Frames of the priority ("highPriorityCom") or cyclic ("allCommands") queue, address left off.
    /// </summary>
    public static byte[][] Queue(Card card, string queue = "highPriorityCom")
    {
        return ((ArrayList)typeof(Parcel).GetField(queue, Any).GetValue(ParcelOf(card))).Cast<byte[]>().Select(f => f.Skip(1).ToArray()).ToArray();
    }

    /// <summary>
    /// The update handlers that a driver's constructors register by element id
    /// (UpdateHandler.Add(id, method) or UpdateHandler[id] = method), read from their IL, since
    /// those constructors cannot run here. A subclass's registration wins over its base's.
    /// </summary>
    public static Dictionary<int, MethodInfo> UpdateHandlers(Type driver)
    {
        var handlers = new Dictionary<int, MethodInfo>();
        for (Type type = driver; type != typeof(Card); type = type.BaseType)
            foreach (ConstructorInfo ctor in type.GetConstructors(Any))
            {
                byte[] il = ctor.GetMethodBody().GetILAsByteArray();
                for (int p = 3; p + 6 <= il.Length; p++)
                {
                    // ldarg.0, ldftn method; or ldarg.0, dup, ldvirtftn method; the id is loaded just before.
                    int q = il[p] == 0xFE && il[p + 1] == 0x06 && il[p - 1] == 0x02 ? p - 1
                        : il[p] == 0xFE && il[p + 1] == 0x07 && il[p - 1] == 0x25 && il[p - 2] == 0x02 ? p - 2 : -1;
                    if (q < 0) continue;
                    int id = q >= 5 && il[q - 5] == 0x20 ? BitConverter.ToInt32(il, q - 4)
                        : il[q - 2] == 0x1F ? (sbyte)il[q - 1] : il[q - 1] >= 0x16 && il[q - 1] <= 0x1E ? il[q - 1] - 0x16 : -1;
                    var method = type.Module.ResolveMethod(BitConverter.ToInt32(il, p + 2)) as MethodInfo;
                    // Event handlers and screens there have window types in their signatures.
                    try { if (id >= 0 && method != null && method.ReturnType == typeof(object) && method.GetParameters().Length == 1) handlers.TryAdd(id, method); }
                    catch (System.IO.FileNotFoundException) { }
                }
            }
        return handlers;
    }

    public static object Call(object target, string method, params object[] args)
    {
        Type type = target.GetType();
        while (type.GetMethod(method, Any | BindingFlags.DeclaredOnly) == null) type = type.BaseType;
        return type.GetMethod(method, Any | BindingFlags.DeclaredOnly).Invoke(target, args);
    }
}
