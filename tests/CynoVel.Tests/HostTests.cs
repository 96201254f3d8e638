using System.Reflection;
using CynoVel;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;

namespace CynoVel.Tests;

/// <summary>The plug-in loaded through the host's loader, as Rhino loads it.</summary>
public class HostTests
{
    [Fact]
    public void LoadRegistersPanelAndCommands()
    {
        var plugIn = Host.PlugIn;
        Assert.IsType<LabPlugin>(plugIn);
        Assert.Contains(Panels.Registered.Values, p => p.Caption == "JalteRo" && p.PanelType == typeof(PatternPanel));
        var names = RhinoApp.CommandNames();
        foreach (var name in new[] { "OPLFlatten", "OPLMeshCheck", "OPLCut", "OPLExport", "OPLPanel", "JalteRo", "OPLPanelAction" })
            Assert.Contains(name, names);
    }

    [Fact]
    public void UiTextFollowsTheChosenLanguageWithEnglishFallback()
    {
        Assert.Equal(("Anwenden", "Apply"), (new PanelText("de").Get("auto.apply"), new PanelText("en").Get("auto.apply")));
        // Russian counts take one, few or many: 21 one, 22 few, 112 many.
        var russian = new PanelText("ru");
        Assert.Equal(["Выбран 21 объект", "Выбрано 22 объекта", "Выбрано 112 объектов"], new[] { 21, 22, 112 }.Select(russian.Count));
        int rhinoLanguage = Localization.CurrentLanguageId;
        try
        {
            // "auto" follows Rhino's language: Polish is loaded though not listed, Japanese has no texts.
            Localization.SetLanguageId(1045);
            var polish = new PanelText("auto");
            Assert.Equal(("pl", "Zaznaczono 22 obiekty", "Zaznaczono 12 obiektów"), (polish.Language, polish.Count(22), polish.Count(12)));
            Localization.SetLanguageId(1041);
            Assert.Equal("Apply", new PanelText("auto").Get("auto.apply"));
        }
        finally { Localization.SetLanguageId(rhinoLanguage); }
        // A key that a language lacks comes in English.
        var swedish = ((Dictionary<string, Dictionary<string, string>>)typeof(PanelText).GetField("Resources", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!)["sv"];
        Assert.True(swedish.Remove("auto.apply", out var text));
        try { Assert.Equal("Apply", new PanelText("sv").Get("auto.apply")); }
        finally { swedish["auto.apply"] = text; }
    }
}
