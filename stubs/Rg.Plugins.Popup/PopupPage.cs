// Stand-in for the Rg.Plugins.Popup package (not served): a page shown over the current one.
// The host delivers a tap on the background through SendBackgroundClicked.
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        /// <summary>Returns whether the popup should close.</summary>
        protected virtual bool OnBackgroundClicked()
        {
            return true;
        }

        public bool SendBackgroundClicked()
        {
            return OnBackgroundClicked();
        }
    }
}
