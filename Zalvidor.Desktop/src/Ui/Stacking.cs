using Avalonia.Controls;
using Zalvidor.Model;

namespace Zalvidor.Desktop.Ui;

/// <summary>Z-order commands for markups. A page's stack runs bottom first, so
/// the end of a list is what is drawn on top: moving back puts the selection
/// at the start, moving to the front puts it at the end.</summary>
public static class Stacking
{
    public static readonly Dictionary<StackMove, string> Names = new()
    {
        [StackMove.Front] = "Bring to front",
        [StackMove.Forward] = "Bring forward",
        [StackMove.Backward] = "Send backward",
        [StackMove.Back] = "Send to back",
    };

    public static readonly Dictionary<StackMove, string> Keys = new()
    {
        [StackMove.Front] = "Ctrl+Shift+]",
        [StackMove.Forward] = "Ctrl+]",
        [StackMove.Backward] = "Ctrl+[",
        [StackMove.Back] = "Ctrl+Shift+[",
    };

    /// <summary>A page's markups in stacking order, bottom first. When the file
    /// order of the page is known, the markups the page already draws come first,
    /// sorted by their position in the file (unknown ones last among them), and
    /// the markups not drawn by the page follow. Without a file order the
    /// markups are returned as the store holds them.</summary>
    private static List<Markup> StackOf(MarkupStore store, int page, Func<string, bool> drawnByPage, Func<int, IReadOnlyList<string>> fileOrder)
    {
        var fromHere = store.Markups.Where(m => m.Page == page).ToList();
        // A page index beyond the known pages is treated like a page with no file order.
        var file = page < store.Pages.Count ? fileOrder(store.Pages[page].Src) : null;
        if (file == null) return fromHere;
        var inFile = new Dictionary<string, int>();
        // TryAdd keeps the first position of an id that the file lists twice.
        for (var i = 0; i < file.Count; i++) inFile.TryAdd(file[i], i);
        // OrderBy is stable, so ids the file does not list share int.MaxValue and keep their store
        // order after all listed ones.
        var drawnHere = fromHere.Where(m => drawnByPage(m.Id)).OrderBy(m => inFile.GetValueOrDefault(m.Id, int.MaxValue)).ToList();
        var addedHere = fromHere.Where(m => !drawnByPage(m.Id)).ToList();
        var stack = new List<Markup>();
        stack.AddRange(drawnHere);
        stack.AddRange(addedHere);
        return stack;
    }

    /// <summary>Moves the unlocked part of the selection within each page it is
    /// on. Front and Back move it to the end of the stack; Forward and Backward
    /// move each selected markup past markups until it passes a visible one it
    /// overlaps. Markups are matched by Id. The new orders are handed to the
    /// store in one restack.
    ///
    /// Returns a message when nothing could move, otherwise null.</summary>
    public static string? Apply(
        MarkupStore store, StackMove how, Func<string, bool> drawnByPage,
        Func<int, IReadOnlyList<string>> fileOrder)
    {
        // Locked markups stay put even when selected. If nothing unlocked is selected, null comes
        // back with no message.
        var moving = store.Selection.Where(m => !store.IsLocked(m)).Select(m => m.Id).ToHashSet();
        if (moving.Count == 0) return null;
        var orders = new Dictionary<int, List<string>>();
        var raised = new List<string>();
        foreach (var page in store.Selection.Where(m => moving.Contains(m.Id)).Select(m => m.Page).Distinct())
        {
            var stack = StackOf(store, page, drawnByPage, fileOrder);
            var current = stack.Select(m => m.Id).ToList();
            List<string> next;
            if (how == StackMove.Front || how == StackMove.Back)
            {
                var rest = current.Where(id => !moving.Contains(id)).ToList();
                var chosen = current.Where(moving.Contains).ToList();
                next = how == StackMove.Back ? [.. chosen, .. rest] : [.. rest, .. chosen];
            }
            else
            {
                var forward = how == StackMove.Forward;
                var step = forward ? 1 : -1;
                // Measured once, against the marks AS THEY WERE when the action began, so
                // steps already taken within it cannot change what is judged in contact.
                var boxOf = stack.ToDictionary(m => m.Id, StackBox);
                var drawn = stack.Where(store.IsVisible).Select(m => m.Id).ToHashSet();
                next = [.. current];
                // Sweep front-to-back going forward and back-to-front going back. Each one
                // moves until it passes a marking it overlaps.
                var sweep = forward ? current.AsEnumerable().Reverse() : current;
                // Going forward the topmost selected markup moves first, going back the
                // bottommost. Other selected ids are stepped over, never used as a stop.
                foreach (var id in sweep.Where(moving.Contains).ToList())
                {
                    // Looked up again each time, because earlier moves shift positions in next.
                    var at = next.IndexOf(id);
                    var box = boxOf[id];
                    var target = at + step;
                    // Only markings that are BEING DRAWN. A hidden part must not stop the
                    // move: the user cannot see why it would not move, and on a page of mostly
                    // hidden parts it would never move at all.
                    while (target >= 0 && target < next.Count
                        && (moving.Contains(next[target]) || !drawn.Contains(next[target])
                            || !Meets(box, boxOf[next[target]])))
                        target += step;
                    // With no visible overlapping mark in that direction, the markup stays where
                    // it is.
                    if (target >= 0 && target < next.Count)
                    {
                        // Removing first keeps the target right: in [a,b,c], moving a forward to b
                        // gives [b,a,c], and moving c back to b gives [a,c,b].
                        next.RemoveAt(at);
                        next.Insert(target, id);
                    }
                }
            }

            // Every id from the first changed position up is passed on as raised, including ones
            // that only shifted.
            var firstMoved = 0;
            while (firstMoved < current.Count && current[firstMoved] == next[firstMoved]) firstMoved++;
            if (firstMoved == current.Count) continue; // already at this edge
            orders[page] = next;
            raised.AddRange(next.Skip(firstMoved));
        }
        // Bounds are inclusive, so boxes that only touch at an edge count as overlapping.
        bool Meets(Box a, Box b) =>
            a.X0 <= b.X1 && b.X0 <= a.X1 && a.Y0 <= b.Y1 && b.Y0 <= a.Y1;
        if (orders.Count == 0) return how is StackMove.Forward or StackMove.Front
            ? "Already in front of what it overlaps" : "Already behind what it overlaps";
        store.Restack(orders, raised);
        return null;
    }

    /// <summary>The bounds of the markup's points, grown on every side by its
    /// stroke width, at least 1.</summary>
    private static Box StackBox(Markup m)
    {
        var b = Model.Markups.Bbox(Model.Markups.AllPoints(m));
        // At least 1 so thin strokes still meet neighbours. A width of 3 grows the box by 3 on
        // every side.
        var pad = Math.Max(m.Style.Width, 1);
        return new Box(b.X0 - pad, b.Y0 - pad, b.X1 + pad, b.Y1 + pad);
    }
}
