namespace CynoVel;

// 面板数据模型。
// 一个「工具」= 一段指令(字符串) + 一个可选的输入卡片;主窗口按分类渲染。
// 工具没有「种类」之分——是否弹输入卡片由它的字段声明决定(见 PanelTool.Fields)。

// 一项可调数值的定义。
// 字段只描述「要调哪项数值」。
internal sealed record PanelField(
    string Id,
    string Label,
    double Default,
    double Minimum,
    double Maximum);

// 一个工具。stage 决定它出现在哪一段流水线里;
// fields 为 null(或空)= 容易工具,执行按钮不弹输入卡片;否则弹输入卡片。
// Execute:点主按钮时调用;Hint:一句话说明本次会做什么。
internal sealed record PanelTool(
    string Id,
    PanelStage Stage,
    string Command,
    Func<PanelContext, string> Block,
    Func<PanelRequest, PanelOutcome> Execute,
    PanelField[]? Fields = null,
    string? Hint = null)
{
    /// <summary>
    /// Derived from Id alone; e.g. Id "flatten" gives "tool.flatten".
    /// </summary>
    internal string Title => "tool." + Id;
}

/// <summary>
/// Units follow the field names: Young's modulus in N/m, thickness in millimetres.
/// </summary>
internal sealed record MaterialPreset(
    string Id,
    string NameKey,
    string DescKey,
    string Label,
    string Method,
    double YoungNPerM,
    double Poisson,
    double ThicknessMm,
    bool PreserveBoundaries);

// 流水线的段落,按面板上从上到下的顺序。
internal enum PanelStage { Prepare, Material, Marks, Check, Dxf }

// Pro 工具的分类,按面板上的顺序。
internal enum ProCategory { Cuts, Marks, Analysis, Mesh, Materials, Links }

internal enum PanelScreen { Workspace, Settings }

/// <summary>
/// Flags of the topology overlay; Off shows nothing.
/// </summary>
[Flags]
internal enum TopologyDisplay { Off = 0, Edges = 1, Seams = 2, SplitPoints = 4 }

/// <summary>
/// The related-objects editor lists these in declaration order. RelatedObjects sorts its
/// entries by kind, and All means no kind filter.
/// </summary>
internal enum RelatedScope { Current, WorkSet, External }
internal enum RelatedKind { All, Source, Prepared, Pattern, CutOutline, SewingOutline, PieceTag, Notch, NotchTag, Grain, Strain, Trace, Guide }
internal enum RelatedAction { Find, Show, Hide }
