/*
 * Exercises two domain models: slot state, which should end up with exactly the nine slots keyed
 * "1" to "9" and a selected slot inside that range, and counter ordering, which should keep marker
 * numbers running 1 to n in list order. The counter test runs a single list through normalize,
 * insert, move and remove so that each step starts from the previous step's result.
 */
using QuickPen.App.Domain;

namespace QuickPen.App.Tests;

public class SlotsAndCounterTests
{
    [Fact]
    public void SlotsNormalizeKeepsNineCanonicalSlotsAndClampsSelection()
    {
        var kept = new SlotDocument { CounterPreviewNumber = 4 };
        // The selection of 42 is out of range and expected to clamp to 9. Key "03" should become
        // "3" and keep the same instance, while "0", "10" and "x" are dropped and empty documents
        // fill the remaining slots.
        var state = new SlotsState
        {
            SchemaVersion = 0,
            SelectedSlot = 42,
            Slots = new Dictionary<string, SlotDocument> { ["03"] = kept, ["0"] = new(), ["10"] = new(), ["x"] = new() },
        };

        state.Normalize();

        Assert.Equal(SlotsState.CurrentSchemaVersion, state.SchemaVersion);
        Assert.Equal(9, state.SelectedSlot);
        // Ordering the keys as strings is only correct here because every key is a single digit.
        Assert.Equal(Enumerable.Range(1, 9).Select(i => i.ToString()), state.Slots.Keys.OrderBy(k => k));
        Assert.Same(kept, state.Slots["3"]);
        Assert.False(state.Slots["1"].HasAnyContent());
    }

    [Fact]
    public void SlotsIndexMapRoundTripDropsOutOfRangeIndices()
    {
        var state = new SlotsState();
        var document = new SlotDocument { CounterPreviewNumber = 7 };
        // Index 11 lies outside 1 to 9 and should be dropped, and the selection of 0 is expected
        // to become 1.
        state.UpdateFromIndexMap(0, new Dictionary<int, SlotDocument> { [2] = document, [11] = new() });

        var map = state.ToIndexMap();
        Assert.Equal(1, state.SelectedSlot);
        Assert.Equal(9, map.Count);
        Assert.Equal(7, map[2].CounterPreviewNumber);
        // The map still holds all nine slots, and the kept document is expected to come back with
        // a non-null Background.
        Assert.NotNull(map[2].Background);
    }

    [Fact]
    public void CounterNumbersStayContiguousAcrossInsertMoveAndRemove()
    {
        var service = new CounterOrderingService();
        var a = new CounterAnnotation { Number = 2 };
        var b = new CounterAnnotation { Number = 5 };
        var c = new CounterAnnotation { Number = 5 };
        var markers = new List<CounterAnnotation> { b, a, c };

        // b and c share the number 5 and end up as b then c, so ties are expected to keep their
        // list order before renumbering gives 1, 2, 3.
        service.Normalize(markers);
        Assert.Equal(new[] { a, b, c }, markers);
        Assert.Equal(new[] { 1, 2, 3 }, markers.Select(m => m.Number));

        var inserted = new CounterAnnotation();
        service.InsertAt(markers, inserted, 0);
        Assert.Equal(new[] { inserted, a, b, c }, markers);

        // A target of 99 is past the four markers, so the move is expected to clamp to the last
        // number, 4.
        Assert.True(service.MoveToNumber(markers, inserted.Id, 99));
        Assert.Equal(4, inserted.Number);

        // After a is removed, the three remaining markers should be renumbered 1 to 3. Unknown ids
        // make both Remove and MoveToNumber return false.
        Assert.True(service.Remove(markers, a.Id));
        Assert.Equal(new[] { 1, 2, 3 }, markers.Select(m => m.Number));
        Assert.False(service.Remove(markers, Guid.NewGuid()));
        Assert.False(service.MoveToNumber(markers, Guid.NewGuid(), 1));
    }
}
