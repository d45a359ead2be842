/*
 * Checks the data files shipped beside the tests, found through AppContext.BaseDirectory, against
 * what the code expects of them. These are the message texts, the diagnostic Excel templates and
 * the HART command descriptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Integrator;
using Integrator.HART;
using Integrator.lowLevel;
using Xunit;

public class DataFileTests
{
    static readonly string Dir = AppContext.BaseDirectory;

    [Fact]
    public void ShippedTextsGiveTheMessagesOfTheCode()
    {
        Singleton_TextHandler texts = Singleton_TextHandler.GetInstance();
        Assert.Equal("ru-RU", texts.lang);
        Assert.Equal("Пароль отправлен", texts.GetText("passwdSent"));
        // A missing key gives a text that begins with the errorTextNotFound message.
        Assert.StartsWith(texts.GetText("errorTextNotFound"), texts.GetText("noSuchKey"));
    }

    [Theory]
    [InlineData("testimitation_EM261Light.em3r", new[] { 683 })]
    [InlineData("testimitation_EM263.em3r", new[] { 683 })]
    [InlineData("testimitation_EV200_V816.em3rp", new[] { 212, 315 })]
    [InlineData("diagnose_EV200_v809.em3r", new[] { 12, 212, 213, 250, 251, 500, 503, 506, 510 })]
    public void TemplatesNameTheElementsToExport(string template, int[] ids)
    {
        string result = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        // The ids are compared in sorted order, so the order in which the template lists them is
        // not checked. After the analysis, the result file must exist.
        var generator = new ExcelGenerator(Path.Combine(Dir, "diag", template), result, false);
        Assert.Equal(ids, generator.AnalyzeExcelTemplate().OrderBy(i => i));
        Assert.True(File.Exists(result));
        File.Delete(result);
    }

    /// <summary>
    /// Indexes the commands under a description's HartCommandFormat node by command. A command
    /// listed twice would make ToDictionary throw.
    /// </summary>
    static Dictionary<e_hartCmd, HARTCommandNode> Commands(XmlNode description)
    {
        return description["HartCommandFormat"].ChildNodes.Cast<XmlNode>().Select(HARTCommandNode.render).ToDictionary(c => c.cmd);
    }

    [Fact]
    public void HartDescriptionsGiveTheCommandsOfTheCode()
    {
        foreach (int revision in new[] { 6, 7 })
        {
            var definer = new HartDefinerXML(revision, "3F20");
            Assert.NotNull(Commands(definer.getCommonDescription())[e_hartCmd.READ_UNIQUE_ID].findNodeByName("preambuleCountms"));
            var specific = Commands(definer.getSpecificDescription());
            // The device-specific file must describe every command numbered 128 or higher, plus
            // SET_UPPER_RANGE_VALUE.
            Assert.All(Enum.GetValues<e_hartCmd>().Where(c => (int)c >= 128 || c == e_hartCmd.SET_UPPER_RANGE_VALUE), c => Assert.Contains(c, specific.Keys));
            Assert.NotNull(specific[e_hartCmd.FIXED_CURR_CONTROL].findNodeByName("mode", true));
        }
        // The 3F10 device also has a specific description for revision 7.
        Assert.NotNull(new HartDefinerXML(7, "3F10").getSpecificDescription());
    }
}
