/*
 * Keeps counter markers numbered 1..n without gaps. Each public operation builds a separate list
 * sorted by the current Number and rearranges it. RewriteNumbers then clears the caller's list and
 * refills it in that order while renumbering, so the list object passed in is updated in place.
 */
namespace QuickPen.App.Domain;

public sealed class CounterOrderingService
{
    public void InsertAt(IList<CounterAnnotation> markers, CounterAnnotation marker, int targetNumber)
    {
        // Excluding by Id lets InsertAt re-place a marker that is already in the list without
        // adding it twice.
        var orderedWithoutMarker = markers
            .Where(existing => existing.Id != marker.Id)
            .OrderBy(existing => existing.Number)
            .ToList();

        // Out-of-range targets are clamped: with 3 other markers, target 0 gives index 0 and
        // target 9 gives index 3, the end.
        var insertionIndex = Math.Clamp(targetNumber, 1, orderedWithoutMarker.Count + 1) - 1;
        orderedWithoutMarker.Insert(insertionIndex, marker);
        RewriteNumbers(markers, orderedWithoutMarker);
    }

    public bool MoveToNumber(IList<CounterAnnotation> markers, Guid markerId, int targetNumber)
    {
        var ordered = markers.OrderBy(existing => existing.Number).ToList();
        var marker = ordered.FirstOrDefault(existing => existing.Id == markerId);

        if (marker is null)
        {
            return false;
        }

        ordered.Remove(marker);
        var insertionIndex = Math.Clamp(targetNumber, 1, ordered.Count + 1) - 1;
        ordered.Insert(insertionIndex, marker);
        RewriteNumbers(markers, ordered);
        return true;
    }

    public bool Remove(IList<CounterAnnotation> markers, Guid markerId)
    {
        var ordered = markers.OrderBy(existing => existing.Number).ToList();
        // RemoveAll drops every entry with that Id, so duplicates of the Id all go.
        var removedCount = ordered.RemoveAll(existing => existing.Id == markerId);

        if (removedCount == 0)
        {
            return false;
        }

        RewriteNumbers(markers, ordered);
        return true;
    }

    public void Normalize(IList<CounterAnnotation> markers)
    {
        // Closes gaps and repeats: numbers 2, 5, 5 become 1, 2, 3, and OrderBy is stable, so the
        // two 5s keep their list order.
        RewriteNumbers(markers, markers.OrderBy(existing => existing.Number).ToList());
    }

    private static void RewriteNumbers(IList<CounterAnnotation> markers, IReadOnlyList<CounterAnnotation> ordered)
    {
        // Clearing first is only safe because ordered is a separate copy, which every caller
        // builds with ToList; passing markers itself would empty both.
        markers.Clear();

        for (var index = 0; index < ordered.Count; index++)
        {
            ordered[index].Number = index + 1;
            markers.Add(ordered[index]);
        }
    }
}
