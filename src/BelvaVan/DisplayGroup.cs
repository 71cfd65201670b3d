/*
 * Holds a named, observable list of trucks that a UI can show under one section heading.
 */
using System.Collections.ObjectModel;

namespace BelvaVan
{
    // Header of a grouping
    public class DisplayGroup : ObservableCollection<Truck>
    {
        public string SectionName { get; set; }

        public DisplayGroup (string name) 
        {
            SectionName = name;
        }
    }
}
