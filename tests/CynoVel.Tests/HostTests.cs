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
    public void UiTextIsEmbeddedWithEnglishFallback()
    {
        Assert.Equal(new PanelText("en").Get("panel"), new PanelText("de").Get("panel"));
        Assert.NotEqual("panel", new PanelText("en").Get("panel"));
    }
}
