using System.Collections.Generic;
using System.Text.Json;
using QuateBex.Core.Protocol;

namespace QuateBex.Core.Turn;

/// <summary>
/// Client-carried short-term task memory (<c>goal</c>, optional <c>note</c>/<c>look</c>/<c>moves</c>/<c>doneWhen</c>, done) mirrored onto
/// <c>memory_hypothesis</c> (<see cref="TurnRequest.MemoryHypothesis"/>) so every model call sees what the tutor was already oriented by.
/// </summary>
public sealed class GoalMemoryState
{
    public const int DoneLogMaxEntries = 24;

    private readonly object _lock = new();
    private readonly List<string> _doneLog = new();
    private string? _goal;
    private string? _note;
    private string? _look;
    private string? _doneWhen;
    private List<string>? _moves;
    private int? _doneThrough;

    public void Apply(MemoryOp? memoryOp)
    {
        if (memoryOp?.Op is not { } op)
        {
            return;
        }

        lock (_lock)
        {
            switch (op.Trim().ToLowerInvariant())
            {
                case "clear":
                    _goal = null;
                    _note = null;
                    _look = null;
                    _doneWhen = null;
                    _moves = null;
                    _doneThrough = null;
                    _doneLog.Clear();
                    break;
                case "set":
                    var goalChanged = memoryOp.Goal is not null && !string.Equals(memoryOp.Goal, _goal, StringComparison.Ordinal);
                    ApplyProvidedFieldsLocked(memoryOp);
                    // The checkpoint guards a completion scored against the goal it was observed under; once the task itself changes
                    // that snapshot is dead, but a same-goal 'set' (a goal edit) keeps the already-earned ticks.
                    if (goalChanged && memoryOp.DoneThrough is null)
                    {
                        _doneThrough = null;
                    }
                    // A new goal is a new task: the prior task's finished steps are dropped; the same-goal case keeps its log.
                    if (goalChanged)
                    {
                        _doneLog.Clear();
                    }
                    AppendDoneEntriesLocked(memoryOp.Done);
                    break;
                case "update":
                    ApplyProvidedFieldsLocked(memoryOp);
                    AppendDoneEntriesLocked(memoryOp.Done);
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Field updates the same way for SET and UPDATE: each provided field replaces the stored one, and an omitted field is left untouched
    /// (an UPDATE usually carries only the tick, and one that also re-declares the current <c>goal</c> unchanged keeps its checkpoint).
    /// </summary>
    private void ApplyProvidedFieldsLocked(MemoryOp memoryOp)
    {
        if (memoryOp.Goal is not null)
        {
            _goal = memoryOp.Goal;
        }

        if (memoryOp.Note is not null)
        {
            _note = memoryOp.Note;
        }

        if (memoryOp.Look is not null)
        {
            _look = memoryOp.Look;
        }

        if (memoryOp.DoneWhen is not null)
        {
            _doneWhen = memoryOp.DoneWhen;
        }

        if (memoryOp.Moves is not null)
        {
            _moves = new List<string>(memoryOp.Moves);
        }

        if (memoryOp.DoneThrough is not null)
        {
            _doneThrough = memoryOp.DoneThrough;
        }
    }

    private void AppendDoneEntriesLocked(IReadOnlyList<string>? doneEntries)
    {
        if (doneEntries is null)
        {
            return;
        }

        foreach (string entry in doneEntries)
        {
            if (!string.IsNullOrWhiteSpace(entry) && !_doneLog.Contains(entry))
            {
                _doneLog.Add(entry);
            }
        }

        while (_doneLog.Count > DoneLogMaxEntries)
        {
            _doneLog.RemoveAt(0);
        }
    }

    public IReadOnlyDictionary<string, object> ToMemoryHypothesis()
    {
        lock (_lock)
        {
            var wire = new Dictionary<string, object>();
            AddIfPresent(wire, "goal", _goal);
            AddIfPresent(wire, "note", _note);
            AddIfPresent(wire, "look", _look);
            AddIfPresent(wire, "doneWhen", _doneWhen);
            if (_moves is { Count: > 0 } moves)
            {
                wire["moves"] = JsonSerializer.SerializeToElement(moves);
            }

            if (_doneThrough is { } doneThrough)
            {
                wire["doneThrough"] = JsonSerializer.SerializeToElement(doneThrough);
            }

            if (_doneLog.Count > 0)
            {
                wire["done"] = JsonSerializer.SerializeToElement(_doneLog);
            }

            return wire;
        }
    }

    private static void AddIfPresent(Dictionary<string, object> wireDictionary, string key, string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            wireDictionary[key] = JsonSerializer.SerializeToElement(value);
        }
    }
}
