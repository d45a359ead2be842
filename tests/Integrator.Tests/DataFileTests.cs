using System;
using System.IO;
using System.Linq;
using Integrator;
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
        Assert.StartsWith(texts.GetText("errorTextNotFound"), texts.GetText("noSuchKey"));
    }

    [Theory]
    [InlineData("testimitation_EM261Light.em3r", new[] { 683 })]
    [InlineData("testimitation_EM263.em3r", new[] { 683 })]
    [InlineData("testimitation_EV200_V816.em3rp", new[] { 212, 315 })]
    public void TemplatesNameTheElementsToExport(string template, int[] ids)
    {
        string result = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        var generator = new ExcelGenerator(Path.Combine(Dir, "diag", template), result, false);
        Assert.Equal(ids, generator.AnalyzeExcelTemplate().OrderBy(i => i));
        Assert.True(File.Exists(result));
        File.Delete(result);
    }
}
