namespace Plugin.Platform.Recipe.ViewModels;

/// <summary>
/// 树节点类型
/// </summary>
public enum ProcessGridNodeKind
{
    /// <summary>
    /// Group nodes hold Resource nodes in the process grid tree.
    /// </summary>
    Group,
    Resource,
}
