namespace fenravio.Common.Utilities
{
    /// <summary>
    /// Receives the item picked in a GeneralItemSelectionPopUpView.
    /// </summary>
    public interface IPopUpInteractor
    {
        void OnItemSelected(GeneralPopUpItemModel selectedItem);
    }
}
