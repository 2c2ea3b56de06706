namespace Plugin.Platform.Recipe.ViewModels;

/// <summary>
/// 节点类型，驱动 View 中单一资源列的层级显示。
/// </summary>
public enum CfgNodeKind
{
    /// <summary>
    /// Group nodes hold Variable nodes; this value selects which level the single resource column
    /// displays.
    /// </summary>
    Group,
    Variable,
}
