/*
 * Loads the slots state once from the repository, keeps it in memory, pushes it into the overlay
 * on request, and saves the whole state back after each change.
 */
using QuickPen.App.Domain;

using QuickPen.App.Abstractions;

using QuickPen.App.Infrastructure;



namespace QuickPen.App.Application;



public sealed class SlotsService

{

	private readonly SlotsRepository _repository;

	private SlotsState _state;



	public SlotsService(SlotsRepository repository)

	{

		_repository = repository;

		_state = _repository.Load();

	}



	public int SelectedSlot => _state.SelectedSlot;



	public bool IsToolVisible => _state.SlotsToolVisible;



	public void InitializeOverlay(IOverlayHost overlayHost)

	{

		overlayHost.LoadSlotsState(_state);

	}



	public void SetToolVisibility(bool visible)

	{

		// Skips the save when the visibility is unchanged.
		if (_state.SlotsToolVisible == visible)

			return;

		_state.SlotsToolVisible = visible;

		Persist();

	}



	public void SwitchSlot(IOverlayHost overlayHost, int slotIndex)

	{

		overlayHost.SwitchToSlot(slotIndex);

		SyncFromOverlay(overlayHost);

	}



	public void SyncFromOverlay(IOverlayHost overlayHost)

	{

		// The active slot is read first because UpdateFromIndexMap receives it together with the
		// overlay's exported documents.
		_state.SelectedSlot = overlayHost.GetActiveSlotIndex();

		_state.UpdateFromIndexMap(_state.SelectedSlot, overlayHost.ExportSlotDocuments());

		Persist();

	}



	public bool SlotHasContent(int slotIndex)

	{

		var map = _state.ToIndexMap();

		// A slot with no document in the map counts as empty.
		return map.TryGetValue(slotIndex, out var doc) && doc.HasAnyContent();

	}



	private void Persist() => _repository.Save(_state);

}
