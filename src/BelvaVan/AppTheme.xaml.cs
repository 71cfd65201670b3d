/*
 * Code-behind that fills a resource dictionary from its paired XAML markup.
 */
using Xamarin.Forms;

namespace BelvaVan
{
    public partial class AppTheme : ResourceDictionary
    {
        public AppTheme()
        {
            // Without this call, the dictionary holds none of the XAML-declared resources.
            InitializeComponent();
        }
    }
}
