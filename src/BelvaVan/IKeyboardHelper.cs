namespace BelvaVan
{
    /// <summary>
    /// Implemented by the platform and fetched from DependencyService.
    /// </summary>
    public interface IKeyboardHelper
    {
        void HideKeyboard();
    }
}
