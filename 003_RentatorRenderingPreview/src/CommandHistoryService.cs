/*
 * Keeps runnable undo/redo operations in memory and mirrors their entries in the project's
 * CommandHistory stacks. Execute runs the action, then records it; Undo and Redo move the top
 * operation between stacks and mark the history dirty. Both stacks drop their oldest items beyond
 * MaxEntries.
 */
using Rentator.Core.Studio;

namespace Rentator.Rendering.Preview;

/// <summary>Command-sourced undo/redo built from StudioProject mutation functions.</summary>
public sealed class CommandHistoryService
{
    /// <summary>
    /// The last element is the top of each stack.
    /// </summary>
    private readonly List<EditorCommandOperation> _undo = new();
    private readonly List<EditorCommandOperation> _redo = new();

    public void Execute(StudioProject project, string name, EditorCommandScope scope, Action execute, Action undo, string beforeSummary, string afterSummary)
    {
        // If execute throws, nothing is recorded and the redo stack stays intact.
        execute();
        var entry = new EditorCommandEntry
        {
            Name = name,
            Scope = scope,
            BeforeSummary = beforeSummary,
            AfterSummary = afterSummary,
            EstimatedBytes = beforeSummary.Length + afterSummary.Length
        };
        _undo.Add(new EditorCommandOperation(entry, execute, undo));
        // A new command starts a new branch, so earlier undone operations can no longer be redone.
        _redo.Clear();
        project.CommandHistory.RedoStack.Clear();
        project.CommandHistory.UndoStack.Add(entry);
        project.CommandHistory.IsDirty = true;
        Trim(project);
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public EditorCommandEntry? Undo(StudioProject project)
    {
        if (_undo.Count == 0) return null;
        var operation = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        operation.Undo();
        _redo.Add(operation);
        // Removes every entry with this Id, not just the last one.
        project.CommandHistory.UndoStack.RemoveAll(item => item.Id == operation.Entry.Id);
        project.CommandHistory.RedoStack.Add(operation.Entry);
        project.CommandHistory.IsDirty = true;
        return operation.Entry;
    }

    public EditorCommandEntry? Redo(StudioProject project)
    {
        if (_redo.Count == 0) return null;
        var operation = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        operation.Redo();
        _undo.Add(operation);
        project.CommandHistory.RedoStack.RemoveAll(item => item.Id == operation.Entry.Id);
        project.CommandHistory.UndoStack.Add(operation.Entry);
        project.CommandHistory.IsDirty = true;
        // Redo grows the undo stack, so the cap is applied again; Undo only shrinks it.
        Trim(project);
        return operation.Entry;
    }

    private void Trim(StudioProject project)
    {
        // With MaxEntries 3 and four operations, the first one is dropped and can no longer be
        // undone.
        while (_undo.Count > project.CommandHistory.MaxEntries)
            _undo.RemoveAt(0);
        while (project.CommandHistory.UndoStack.Count > project.CommandHistory.MaxEntries)
            project.CommandHistory.UndoStack.RemoveAt(0);
    }

    /// <summary>
    /// Redo holds the original execute delegate, which is run again as-is.
    /// </summary>
    private sealed record EditorCommandOperation(EditorCommandEntry Entry, Action Redo, Action Undo);
}
