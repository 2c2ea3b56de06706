/*
 * Models the rows of a process-grid tree, where each node is either a group row or a resource row.
 * Nodes can only be created through the two factories, so only resource nodes carry a ResourceRow.
 * Resource nodes take their unit, range, type, enum values and step cells from that row, while
 * group nodes fall back to empty defaults.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SDM.Process.Models;

namespace Plugin.Platform.Recipe.ViewModels;

/// <summary>
/// 工序编排专用树节点：分组行或资源行。
/// </summary>
public sealed class ProcessGridTreeNode : ObservableObject
{
    public ObservableCollection<ProcessGridTreeNode> Children { get; } = new();

    private ProcessGridTreeNode(ProcessGridNodeKind kind, string groupId, string name)
    {
        Kind = kind;
        GroupId = groupId;
        Name = name;
    }

    public static ProcessGridTreeNode CreateGroup(string groupId, string groupName)
        => new(ProcessGridNodeKind.Group, groupId, groupName);

    public static ProcessGridTreeNode CreateResource(ResourceRow row, string groupId)
        => new(ProcessGridNodeKind.Resource, groupId, row.Name) { Row = row };

    public ProcessGridNodeKind Kind { get; }
    public bool IsGroup => Kind == ProcessGridNodeKind.Group;
    public bool IsResource => Kind == ProcessGridNodeKind.Resource;

    /// <summary>分组归属；分组行本身也携带 GroupId。</summary>
    public string GroupId { get; }

    public string Name { get; }

    /// <summary>资源行绑定的 ResourceRow；分组行为 null。</summary>
    public ResourceRow? Row { get; private init; }

    public string Unit => Row?.Unit ?? string.Empty;
    public double? MinValue => Row?.MinValue;
    public double? MaxValue => Row?.MaxValue;
    /// <summary>
    /// Group rows report String as their field type.
    /// </summary>
    public FieldType FieldType => Row?.FieldType ?? FieldType.String;
    public IList<string> EnumValues => Row?.EnumValues ?? EmptyEnumValues;
    /// <summary>
    /// Every group node returns the same two static empty collections, so anything added to them
    /// would show up on all group nodes.
    /// </summary>
    public ObservableCollection<ProcessStepCell> Steps => Row?.Steps ?? EmptySteps;

    private static readonly List<string> EmptyEnumValues = new();
    private static readonly ObservableCollection<ProcessStepCell> EmptySteps = new();
}
