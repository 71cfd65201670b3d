using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using BelvaVan;
using Xamarin.Forms;
using Xunit;
using static AppTests.Harness;

namespace AppTests
{
    /// <summary>The screens of the app, driven through their controls with no server.</summary>
    public class ScreenTests
    {
        static Truck LocalTruck(string no, string name, DateTime sched, TruckStates state = TruckStates.LoadingMe)
        {
            var truck = new Truck { TruckNo = no, TruckName = name, Bay = "B" + no, SchedDate = sched, TruckState = state, LoadNotes = "Load " + no };
            Repository.TruckDB.SaveTruck(truck);
            return truck;
        }

        static Order LocalOrder(Truck truck, string orderno, params string[] products)
        {
            var order = new Order { Orderno = orderno, TruckId = truck.Id, TruckNo = truck.TruckNo, CustomerName = "Cust " + orderno, LoadOrder = 4 };
            Repository.OrderDB.SaveOrder(order);
            int line = 1;
            foreach (string product in products)
                Repository.OrderItemDB.SaveOrderItem(new OrderItem { OrderId = order.Id, TruckId = truck.Id, Linenumber = line++, Product = product, Qty = 5 });
            return order;
        }

        static string[] Shown(Page listPage) =>
            ((IEnumerable)listPage.FindByName<ListView>("truckList").ItemsSource).Cast<DisplayGroup>()
                .SelectMany(g => new[] { g.SectionName }.Concat(g.Select(t => t.TruckNo + "|" + t.TruckName + "|" + t.BayStr)))
                .ToArray();

        [Fact]
        public void Start_ShowsNoDataThenTrucksGroupedByScheduledDay()
        {
            App app = Start();
            Assert.Equal(new[] { "No Data", "|none|" }, Shown(Current(app)));

            LocalTruck("2", "Second", new DateTime(2026, 12, 15));
            LocalTruck("1", "First", new DateTime(2026, 12, 14));
            LocalTruck("3", "Third", new DateTime(2026, 12, 14));
            Current(app).SendDisappearing();
            Current(app).SendAppearing();
            Assert.Equal(new[] { "Monday, December 14", "1|First|B1", "3|Third|B3", "Tuesday, December 15", "2|Second|B2" },
                Shown(Current(app)));
        }
    }
}
