/*
 * Tests that a SimulatedDevice steps through its recorded states in a cycle, that recordings
 * (.em3s) and constants files (.em3c) written with BinaryFormatter load back as simulated devices,
 * that files holding other types are refused, and that the register mappers move register starts
 * between card versions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Integrator.HighLevel;
using Integrator.lowLevel;
using Xunit;

public class SimulationTests
{
    /// <summary>
    /// The first byte of the first map tells the states apart; the second map is two zero bytes and
    /// the dictionary is empty.
    /// </summary>
    static SimulatingState State(byte first) { return new SimulatingState(new byte[] { first, 0 }, new byte[2], new Dictionary<int, byte[]>()); }

    static SimulatedDevice Load(object saved, string extension)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
        // A unique temp name keeps runs apart, and the extension decides how the loader reads the
        // file.
        using (var stream = File.Create(path)) new BinaryFormatter().Serialize(stream, saved);
        // The file is deleted even when loading throws, as in the refusal test.
        try { return SimulatedDevice.SimulatedDeviceLoadFromFile(path); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void RecordedStatesStepAndWrap()
    {
        var device = new SimulatedDevice("rec.em3s", "EM270", 1);
        var states = new[] { State(1), State(2), State(3) };
        foreach (var state in states) device.SaveState(state);
        Assert.Equal(3, device.countofRecs);
        // Four calls over three states show the wrap: 0, 1, 2, then 0 again.
        Assert.Equal(new[] { states[0], states[1], states[2], states[0] }, Enumerable.Range(0, 4).Select(i => device.GetNextState()));
        Assert.Same(states[1], device.GetStateNum(1));
        // Picking state 1 by number moves the cursor, so the next state is 2.
        Assert.Same(states[2], device.GetNextState());
        // Index 3 equals countofRecs, so it is past the end and gives null.
        Assert.Null(device.GetStateNum(3));
    }

    [Fact]
    public void RecordingsAndConstantFilesLoadAsSimulatedDevices()
    {
        var recorded = new SimulatedDevice("old.em3s", "EV205 8.00", "EV205 8.00", 3);
        recorded.SaveState(State(1));
        recorded.SaveState(State(2));
        SimulatedDevice replay = Load(recorded, ".em3s");
        Assert.Equal("EV200_V8_sim", replay.className);
        Assert.Equal("EV205 8.00", replay.modBusId);
        Assert.Equal(3, replay.address);
        Assert.Equal(SimulatingDeviceMode.PREPARINGTOLOAD, replay.mode);
        replay.PrepareToDo();
        // After PrepareToDo, the next state is the second one recorded.
        Assert.Equal(2, replay.GetNextState().map03[0]);

        var constants = new ToSave
        {
            DeviceName = "EM260",
            regs = new[] { new SaveRegs { ps_caption = "c", _regs = new[] { new s_registr { i_start = 3, i_quantity = 2 } }, values = new[] { new byte[] { 1, 2, 3, 4 } } } }
        };
        SimulatedDevice fromConstants = Load(constants, ".em3c");
        Assert.Equal("EM260_sim", fromConstants.className);
        Assert.Null(fromConstants.curState.map03);
        // Register 3 with two bytes per register starts at byte 6, so the four values fill bytes 6
        // to 9 of a ten-byte map.
        Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 1, 2, 3, 4 }, fromConstants.curState.map04);

        // With no device name, the loader falls back to the EV200_V8 simulation.
        constants.DeviceName = null;
        fromConstants = Load(constants, ".em3c");
        Assert.Equal("EV200_V8_sim", fromConstants.className);
        Assert.Equal(10, fromConstants.curState.map03.Length);
    }

    [Fact]
    public void FilesNamingOtherTypesAreRefused()
    {
        Assert.Throws<SerializationException>(() => Load(new List<string> { "a" }, ".em3s"));
        Assert.Throws<SerializationException>(() => Load(new List<string> { "a" }, ".em3c"));
    }

    /// <summary>
    /// Each mapper that a card gives the constants loader: the versions it takes and the registers
    /// it moves.
    /// </summary>
    [Fact]
    public void ConstantsOfOtherVersionsAreMappedToThisCard()
    {
        s_registr[] Regs(params int[] starts) { return starts.Select(s => new s_registr { i_start = s, i_quantity = 2, type = e_type_func.READHOLD, level = 1 }).ToArray(); }

        var v8 = new Liteo824Mapper();
        Assert.True(new[] { "EV200_V8", "EV200_V8Lite", "EV200_v80", "EV200_v809" }.All(v8.MapExist));
        s_registr[] source = Regs(806, 932, 999);
        // 806 becomes 76 and 932 becomes 176; 999 has no mapping and is dropped.
        Assert.Equal(new[] { 76, 176 }, v8.TransformRegs(source, "EV200_V8").Select(r => r.i_start));
        // The source registers are not changed; the mapper returns new ones.
        Assert.Equal(806, source[0].i_start);

        var toV8 = new EV200_824To823();
        Assert.False(toV8.MapExist("EV200_V8"));
        Assert.Equal(new[] { 806, 932 }, toV8.TransformRegs(Regs(76, 176, 999), "EV200_V810").Select(r => r.i_start));

        s_registr[] actual = Regs(76);
        actual[0].level = 3;
        var lite = new Lite825Mapper(actual);
        s_registr[] mapped = lite.TransformRegs(Regs(806, 932), "EV200_V8");
        Assert.Equal(76, mapped.Single().i_start);
        // The level comes from the card's own register (3), not from the source (1).
        Assert.Equal(3, mapped[0].level);
        // 176 is dropped because the card's own registers hold only 76.
        Assert.Equal(76, lite.TransformRegs(Regs(76, 176), "EV200824lite").Single().i_start);

        var em = new IRegsMapper<s_registr>[] { new EM261_to261_205(), new EM261_22_Mapper(), new EM_261_23_Mapper(), new EM_261_25_Mapper() };
        // The versions are accepted by four, three, two and one mapper.
        Assert.Equal(new[] { 4, 3, 2, 1 }, new[] { "EM261k_sim", "EM261k_205", "EM261_22", "EM261k_23" }.Select(v => em.Count(m => m.MapExist(v))));
        Assert.DoesNotContain(em, m => m.MapExist("EM261k_25"));
        // This mapper returns the same array it was given.
        Assert.Same(source, em[3].TransformRegs(source, "EM261k_23"));
    }
}
