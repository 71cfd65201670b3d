// Stand-in for the phone starting the app (see HeadlessPlatform): prints what its first screen shows.
using System;
using System.Collections;
using BelvaVan;
using Xamarin.Forms;

namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            App app = HeadlessPlatform.StartApp();
            var page = ((NavigationPage)app.MainPage).CurrentPage;
            var list = page.FindByName<ListView>("truckList");
            foreach (DisplayGroup group in (IEnumerable)list.ItemsSource)
            {
                Console.WriteLine(group.SectionName);
                foreach (Truck truck in group)
                    Console.WriteLine("  " + truck.TruckNo + "\t" + truck.TruckName + "\t" + truck.BayStr);
            }
        }
    }
}
