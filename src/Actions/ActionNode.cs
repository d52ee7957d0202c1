using Brarovia.Core.Files;
using Brarovia.Core.Operations;

namespace Brarovia.Core.Actions;

/// <summary>
/// One entry of the action menu: a group with children, a leaf that builds one operation per
/// item, or a command that opens a built-in dialog.
/// </summary>
public sealed record ActionNode
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public string Icon { get; init; } = "";
    public string? Description { get; init; }

    /// <summary>The technical line under the description, e.g. "H.264 · CRF 23 · AAC 128k".</summary>
    public string? Technical { get; init; }

    /// <summary>The operation for one item, or null when the leaf cannot take it.</summary>
    public Func<SelectedItem, Operation?>? Build { get; init; }

    public bool IsDefault { get; init; }

    /// <summary>How many of the <see cref="Total"/> selected items the node applies to.</summary>
    public int Applicable { get; init; }

    public int Total { get; init; }
    public IReadOnlyList<ActionNode> Children { get; init; } = [];
    public ActionCommand Command { get; init; }
}
