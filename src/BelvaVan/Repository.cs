/*
 * Holds the folder for the local database files and one shared instance of each repository, each
 * created on first access and reused after that.
 */
namespace BelvaVan
{
    public static class Repository
    {
        public static string DBLocation;
        private static TruckRepository _truckdb;
        public static TruckRepository TruckDB
        {
            get
            {
                if (_truckdb == null)
                {
                    _truckdb = new TruckRepository();
                }
                return _truckdb;
            }
        }


        private static OrderRepository _orderdb;
        public static OrderRepository OrderDB
        {
            get
            {
                if (_orderdb == null)
                {
                    _orderdb = new OrderRepository();
                }
                return _orderdb;
            }
        }

        private static OrderItemRepository _orderitemdb;
        public static OrderItemRepository OrderItemDB
        {
            get
            {
                if (_orderitemdb == null)
                {
                    _orderitemdb = new OrderItemRepository();
                }
                return _orderitemdb;
            }
        }

        // Escapes a value for use inside a quoted SQL string literal.
        internal static string SqlQuote(string value)
        {
            // Null and empty both give an empty string. Otherwise each backslash and each single
            // quote is doubled, so it's\ becomes it''s\\ inside the quotes that callers add around
            // it.
            if (string.IsNullOrEmpty(value))
                return "";
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

    }
}
