/*
 * Defines a typed DataSet of four tables: accounts, real positions, orders and order legs, with
 * every column built in code at construction. The nested Table<TRow> and Row bases carry the
 * shared machinery. Each table overrides NewRowFromBuilder so NewRow yields its own row class, and
 * each row keeps its typed table to find the column objects its properties read through Get<T>.
 * Get<T> returns null for a DBNull reference-type column and throws for a DBNull value-type one,
 * so the Is...Null methods are the way to test before reading. Only Accounts gets a primary key,
 * and no relations link the tables.
 */
using System;
using System.Data;
using AnalyzerInterface;

namespace OXDoc
{
    /// <summary>
    /// The order manager's tables: accounts, real positions, orders and their legs.
    /// </summary>
    public class OXDataSet : DataSet
    {
        /// <summary>
        /// Field initializers run before this body, so the four table fields already hold their
        /// tables when they are added. DataSetName is the name the DataSet uses as its root element
        /// when written as XML.
        /// </summary>
        public OXDataSet()
        {
            DataSetName = "OXDataSet";
            // Tables are added in this order, which becomes the order of the Tables collection.
            // Adding a table that already belongs to another DataSet throws ArgumentException.
            Tables.Add(Accounts);
            Tables.Add(RealPositions);
            Tables.Add(Orders);
            Tables.Add(Order_Legs);
        }

        /// <summary>
        /// Readonly fields, each created per OXDataSet instance; since a DataTable can belong to
        /// only one DataSet, these tables cannot also be added to another one.
        /// </summary>
        public readonly AccountsDataTable Accounts = new AccountsDataTable();
        public readonly RealPositionsDataTable RealPositions = new RealPositionsDataTable();
        public readonly OrdersDataTable Orders = new OrdersDataTable();
        public readonly Order_LegsDataTable Order_Legs = new Order_LegsDataTable();

        /// <summary>
        /// A typed table: rows are made as TRow, so LINQ and foreach see typed rows.
        /// </summary>
        public abstract class Table<TRow> : TypedTableBase<TRow> where TRow : DataRow
        {
            /// <summary>
            /// TableName is the key for Tables[name] lookups and the element name of the table's
            /// rows in XML.
            /// </summary>
            protected Table(string name) { TableName = name; }

            /// <summary>
            /// Columns.Add creates the column and returns it, so subclasses keep the object for
            /// their typed properties; a name already in the table throws DuplicateNameException.
            /// New columns allow DBNull and default to it, so every column of a fresh row is DBNull
            /// until set.
            /// </summary>
            protected DataColumn Column(string name, Type type)
            {
                return Columns.Add(name, type);
            }

            /// <summary>
            /// Reports TRow as the row type to DataTable; the rows themselves come from each
            /// subclass's NewRowFromBuilder, which has to make that same type.
            /// </summary>
            protected override Type GetRowType() { return typeof(TRow); }
        }

        /// <summary>
        /// A typed row: a null reference-type column reads as null; a null value-type column
        /// throws StrongTypingException.
        /// </summary>
        public abstract class Row : DataRow
        {
            /// <summary>
            /// DataRowBuilder is handed out only by DataTable, so rows are obtained through the
            /// table's NewRow rather than constructed directly.
            /// </summary>
            protected Row(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// Reads the column's current value and converts it to T by a plain cast. That cast
            /// unboxes only to the stored type: an int column works with Get&lt;int&gt;, but
            /// Get&lt;long&gt; on it would throw InvalidCastException.
            /// </summary>
            protected T Get<T>(DataColumn column)
            {
                object value = this[column];
                if (value is DBNull)
                {
                    // default(T) is null only for reference types and nullable value types. So
                    // Get<string> and Get<int?> return null here, while Get<int> or Get<DateTime>
                    // falls through to the throw instead of returning 0 or MinValue.
                    if (default(T) == null) return default(T);
                    // The message names the column and its table, e.g. column 'RP_Quantity' in
                    // table 'RealPositions'.
                    throw new StrongTypingException(string.Format("The value for column '{0}' in table '{1}' is DBNull.", column.ColumnName, Table.TableName), null);
                }
                return (T)value;
            }
        }

        /// <summary>
        /// The account name is the primary key, so Rows.Find(name) looks an account up, and adding
        /// a second row with the same name throws ConstraintException.
        /// </summary>
        public class AccountsDataTable : Table<AccountsRow>
        {
            public AccountsDataTable() : base("Accounts")
            {
                AC_AccountNameColumn = Column("AC_AccountName", typeof(string));
                AC_AliasColumn = Column("AC_Alias", typeof(string));
                AC_ShowAliasColumn = Column("AC_ShowAlias", typeof(bool));
                // Making the column the primary key also sets it Unique and disallows DBNull, so
                // an account row needs its name before it can join the table.
                PrimaryKey = new[] { AC_AccountNameColumn };
            }

            public readonly DataColumn AC_AccountNameColumn;
            public readonly DataColumn AC_AliasColumn;
            public readonly DataColumn AC_ShowAliasColumn;

            /// <summary>
            /// Rows this table makes, whether from NewRow or from loading data, come from here,
            /// which is why its rows can be cast to AccountsRow.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new AccountsRow(builder); }
        }

        public class AccountsRow : Row
        {
            private readonly AccountsDataTable _table;
            /// <summary>
            /// The cast holds for rows made by AccountsDataTable's NewRowFromBuilder above. Caching
            /// the typed table gives each property its column object without a lookup by name.
            /// </summary>
            internal AccountsRow(DataRowBuilder builder) : base(builder) { _table = (AccountsDataTable)Table; }

            public string AC_AccountName { get { return Get<string>(_table.AC_AccountNameColumn); } set { this[_table.AC_AccountNameColumn] = value; } }
            public string AC_Alias { get { return Get<string>(_table.AC_AliasColumn); } set { this[_table.AC_AliasColumn] = value; } }
            /// <summary>
            /// A bool column with no Is...Null test here: reading it on a row where it was never
            /// set throws StrongTypingException, so test with IsNull on its column first.
            /// </summary>
            public bool AC_ShowAlias { get { return Get<bool>(_table.AC_ShowAliasColumn); } set { this[_table.AC_ShowAliasColumn] = value; } }
        }

        /// <summary>
        /// No primary key here, so the table accepts duplicate rows, and Rows.Find throws
        /// MissingPrimaryKeyException.
        /// </summary>
        public class RealPositionsDataTable : Table<RealPositionsRow>
        {
            public RealPositionsDataTable() : base("RealPositions")
            {
                RP_PARENTIDColumn = Column("RP_PARENTID", typeof(int));
                RP_SymbolColumn = Column("RP_Symbol", typeof(string));
                RP_AccountColumn = Column("RP_Account", typeof(string));
                RP_AccountAliasColumn = Column("RP_AccountAlias", typeof(string));
                RP_QuantityColumn = Column("RP_Quantity", typeof(int));
                RP_AvgPriceColumn = Column("RP_AvgPrice", typeof(double));
                RP_PercentChangeColumn = Column("RP_PercentChange", typeof(double));
                RP_OpenPLColumn = Column("RP_OpenPL", typeof(double));
                // RP_SIDE and RP_OTYPE store the enum values themselves, boxed, so Get<Side> and
                // Get<OptionType> unbox them directly.
                RP_SIDEColumn = Column("RP_SIDE", typeof(Side));
                RP_OTYPEColumn = Column("RP_OTYPE", typeof(OptionType));
                // DateTime column; RP_EXPIRATION has no Is...Null test below, so reading it unset
                // throws.
                RP_EXPIRATIONColumn = Column("RP_EXPIRATION", typeof(DateTime));
                RP_STRIKEColumn = Column("RP_STRIKE", typeof(double));
                RP_CNTRSIZEColumn = Column("RP_CNTRSIZE", typeof(int));
                RP_InstrumentTypeColumn = Column("RP_InstrumentType", typeof(int));
                RP_USYMBOLColumn = Column("RP_USYMBOL", typeof(string));
            }

            public readonly DataColumn RP_PARENTIDColumn, RP_SymbolColumn, RP_AccountColumn, RP_AccountAliasColumn, RP_QuantityColumn,
                RP_AvgPriceColumn, RP_PercentChangeColumn, RP_OpenPLColumn, RP_SIDEColumn, RP_OTYPEColumn, RP_EXPIRATIONColumn,
                RP_STRIKEColumn, RP_CNTRSIZEColumn, RP_InstrumentTypeColumn, RP_USYMBOLColumn;

            /// <summary>
            /// NewRow builds a detached row through NewRowFromBuilder with every column DBNull; it
            /// joins the table only when passed to AddRealPositionsRow.
            /// </summary>
            public RealPositionsRow NewRealPositionsRow() { return (RealPositionsRow)NewRow(); }
            /// <summary>
            /// Rows.Add throws ArgumentException if the row already belongs to this or another
            /// table.
            /// </summary>
            public void AddRealPositionsRow(RealPositionsRow row) { Rows.Add(row); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new RealPositionsRow(builder); }
        }

        public class RealPositionsRow : Row
        {
            private readonly RealPositionsDataTable _table;
            internal RealPositionsRow(DataRowBuilder builder) : base(builder) { _table = (RealPositionsDataTable)Table; }

            /// <summary>
            /// Value-type getters like this one throw StrongTypingException when the column is
            /// DBNull; the string getters return null instead.
            /// </summary>
            public int RP_PARENTID { get { return Get<int>(_table.RP_PARENTIDColumn); } set { this[_table.RP_PARENTIDColumn] = value; } }
            public string RP_Symbol { get { return Get<string>(_table.RP_SymbolColumn); } set { this[_table.RP_SymbolColumn] = value; } }
            public string RP_Account { get { return Get<string>(_table.RP_AccountColumn); } set { this[_table.RP_AccountColumn] = value; } }
            public string RP_AccountAlias { get { return Get<string>(_table.RP_AccountAliasColumn); } set { this[_table.RP_AccountAliasColumn] = value; } }
            public int RP_Quantity { get { return Get<int>(_table.RP_QuantityColumn); } set { this[_table.RP_QuantityColumn] = value; } }
            public double RP_AvgPrice { get { return Get<double>(_table.RP_AvgPriceColumn); } set { this[_table.RP_AvgPriceColumn] = value; } }
            public double RP_PercentChange { get { return Get<double>(_table.RP_PercentChangeColumn); } set { this[_table.RP_PercentChangeColumn] = value; } }
            public double RP_OpenPL { get { return Get<double>(_table.RP_OpenPLColumn); } set { this[_table.RP_OpenPLColumn] = value; } }
            public Side RP_SIDE { get { return Get<Side>(_table.RP_SIDEColumn); } set { this[_table.RP_SIDEColumn] = value; } }
            public OptionType RP_OTYPE { get { return Get<OptionType>(_table.RP_OTYPEColumn); } set { this[_table.RP_OTYPEColumn] = value; } }
            public DateTime RP_EXPIRATION { get { return Get<DateTime>(_table.RP_EXPIRATIONColumn); } set { this[_table.RP_EXPIRATIONColumn] = value; } }
            public double RP_STRIKE { get { return Get<double>(_table.RP_STRIKEColumn); } set { this[_table.RP_STRIKEColumn] = value; } }
            public int RP_CNTRSIZE { get { return Get<int>(_table.RP_CNTRSIZEColumn); } set { this[_table.RP_CNTRSIZEColumn] = value; } }
            public int RP_InstrumentType { get { return Get<int>(_table.RP_InstrumentTypeColumn); } set { this[_table.RP_InstrumentTypeColumn] = value; } }
            public string RP_USYMBOL { get { return Get<string>(_table.RP_USYMBOLColumn); } set { this[_table.RP_USYMBOLColumn] = value; } }

            /// <summary>
            /// These tests cover only some columns. For the int and double ones among them, call
            /// the test before the getter, since the getter throws on DBNull.
            /// </summary>
            public bool IsRP_SymbolNull() { return IsNull(_table.RP_SymbolColumn); }
            public bool IsRP_AccountNull() { return IsNull(_table.RP_AccountColumn); }
            public bool IsRP_AccountAliasNull() { return IsNull(_table.RP_AccountAliasColumn); }
            public bool IsRP_QuantityNull() { return IsNull(_table.RP_QuantityColumn); }
            public bool IsRP_AvgPriceNull() { return IsNull(_table.RP_AvgPriceColumn); }
            public bool IsRP_PercentChangeNull() { return IsNull(_table.RP_PercentChangeColumn); }
            public bool IsRP_OpenPLNull() { return IsNull(_table.RP_OpenPLColumn); }
        }

        /// <summary>
        /// OrderID is a plain column with no key, so nothing stops two rows carrying the same order
        /// id.
        /// </summary>
        public class OrdersDataTable : Table<OrdersRow>
        {
            public OrdersDataTable() : base("Orders")
            {
                AccountColumn = Column("Account", typeof(string));
                AccountAliasColumn = Column("AccountAlias", typeof(string));
                OrderIDColumn = Column("OrderID", typeof(string));
                ClientIDColumn = Column("ClientID", typeof(string));
                CategoryColumn = Column("Category", typeof(int));
                StatusColumn = Column("Status", typeof(string));
                SpreadNameColumn = Column("SpreadName", typeof(string));
                SymbolColumn = Column("Symbol", typeof(string));
                // Side is a string column here, unlike RP_SIDE's enum column, so OrdersRow.Side
                // returns text.
                SideColumn = Column("Side", typeof(string));
                QuantityColumn = Column("Quantity", typeof(int));
                FillQuantityColumn = Column("FillQuantity", typeof(int));
                QuantityLeftColumn = Column("QuantityLeft", typeof(int));
                LimitPriceColumn = Column("LimitPrice", typeof(double));
                StopPriceColumn = Column("StopPrice", typeof(double));
                FillPriceColumn = Column("FillPrice", typeof(double));
                // EnteredTime and ExpirationDate are DateTime columns whose getters throw on
                // DBNull, so IsEnteredTimeNull and IsExpirationDateNull come first.
                EnteredTimeColumn = Column("EnteredTime", typeof(DateTime));
                ExpirationDateColumn = Column("ExpirationDate", typeof(DateTime));
                DurationColumn = Column("Duration", typeof(string));
                RouteColumn = Column("Route", typeof(string));
                UnderlierColumn = Column("Underlier", typeof(string));
                OrderTypeColumn = Column("OrderType", typeof(string));
            }

            public readonly DataColumn AccountColumn, AccountAliasColumn, OrderIDColumn, ClientIDColumn, CategoryColumn, StatusColumn,
                SpreadNameColumn, SymbolColumn, SideColumn, QuantityColumn, FillQuantityColumn, QuantityLeftColumn, LimitPriceColumn,
                StopPriceColumn, FillPriceColumn, EnteredTimeColumn, ExpirationDateColumn, DurationColumn, RouteColumn, UnderlierColumn,
                OrderTypeColumn;

            /// <summary>
            /// Returns a detached row with every column DBNull; it joins the table only through
            /// AddOrdersRow.
            /// </summary>
            public OrdersRow NewOrdersRow() { return (OrdersRow)NewRow(); }
            public void AddOrdersRow(OrdersRow row) { Rows.Add(row); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new OrdersRow(builder); }
        }

        public class OrdersRow : Row
        {
            private readonly OrdersDataTable _table;
            internal OrdersRow(DataRowBuilder builder) : base(builder) { _table = (OrdersDataTable)Table; }

            public string Account { get { return Get<string>(_table.AccountColumn); } set { this[_table.AccountColumn] = value; } }
            public string AccountAlias { get { return Get<string>(_table.AccountAliasColumn); } set { this[_table.AccountAliasColumn] = value; } }
            public string OrderID { get { return Get<string>(_table.OrderIDColumn); } set { this[_table.OrderIDColumn] = value; } }
            public string ClientID { get { return Get<string>(_table.ClientIDColumn); } set { this[_table.ClientIDColumn] = value; } }
            /// <summary>
            /// Category is an int column read through Get&lt;int&gt;, so an unset Category throws;
            /// IsCategoryNull tests it.
            /// </summary>
            public int Category { get { return Get<int>(_table.CategoryColumn); } set { this[_table.CategoryColumn] = value; } }
            public string Status { get { return Get<string>(_table.StatusColumn); } set { this[_table.StatusColumn] = value; } }
            public string SpreadName { get { return Get<string>(_table.SpreadNameColumn); } set { this[_table.SpreadNameColumn] = value; } }
            public string Symbol { get { return Get<string>(_table.SymbolColumn); } set { this[_table.SymbolColumn] = value; } }
            public string Side { get { return Get<string>(_table.SideColumn); } set { this[_table.SideColumn] = value; } }
            public int Quantity { get { return Get<int>(_table.QuantityColumn); } set { this[_table.QuantityColumn] = value; } }
            public int FillQuantity { get { return Get<int>(_table.FillQuantityColumn); } set { this[_table.FillQuantityColumn] = value; } }
            public int QuantityLeft { get { return Get<int>(_table.QuantityLeftColumn); } set { this[_table.QuantityLeftColumn] = value; } }
            public double LimitPrice { get { return Get<double>(_table.LimitPriceColumn); } set { this[_table.LimitPriceColumn] = value; } }
            public double StopPrice { get { return Get<double>(_table.StopPriceColumn); } set { this[_table.StopPriceColumn] = value; } }
            public double FillPrice { get { return Get<double>(_table.FillPriceColumn); } set { this[_table.FillPriceColumn] = value; } }
            public DateTime EnteredTime { get { return Get<DateTime>(_table.EnteredTimeColumn); } set { this[_table.EnteredTimeColumn] = value; } }
            public DateTime ExpirationDate { get { return Get<DateTime>(_table.ExpirationDateColumn); } set { this[_table.ExpirationDateColumn] = value; } }
            public string Duration { get { return Get<string>(_table.DurationColumn); } set { this[_table.DurationColumn] = value; } }
            public string Route { get { return Get<string>(_table.RouteColumn); } set { this[_table.RouteColumn] = value; } }
            public string Underlier { get { return Get<string>(_table.UnderlierColumn); } set { this[_table.UnderlierColumn] = value; } }
            public string OrderType { get { return Get<string>(_table.OrderTypeColumn); } set { this[_table.OrderTypeColumn] = value; } }

            public bool IsAccountNull() { return IsNull(_table.AccountColumn); }
            public bool IsCategoryNull() { return IsNull(_table.CategoryColumn); }
            public bool IsStatusNull() { return IsNull(_table.StatusColumn); }
            public bool IsSpreadNameNull() { return IsNull(_table.SpreadNameColumn); }
            public bool IsSymbolNull() { return IsNull(_table.SymbolColumn); }
            public bool IsSideNull() { return IsNull(_table.SideColumn); }
            public bool IsQuantityNull() { return IsNull(_table.QuantityColumn); }
            public bool IsFillQuantityNull() { return IsNull(_table.FillQuantityColumn); }
            public bool IsQuantityLeftNull() { return IsNull(_table.QuantityLeftColumn); }
            public bool IsLimitPriceNull() { return IsNull(_table.LimitPriceColumn); }
            public bool IsStopPriceNull() { return IsNull(_table.StopPriceColumn); }
            public bool IsFillPriceNull() { return IsNull(_table.FillPriceColumn); }
            public bool IsEnteredTimeNull() { return IsNull(_table.EnteredTimeColumn); }
            public bool IsExpirationDateNull() { return IsNull(_table.ExpirationDateColumn); }
            public bool IsDurationNull() { return IsNull(_table.DurationColumn); }
            public bool IsRouteNull() { return IsNull(_table.RouteColumn); }
            public bool IsUnderlierNull() { return IsNull(_table.UnderlierColumn); }
            public bool IsOrderTypeNull() { return IsNull(_table.OrderTypeColumn); }
            /// <summary>
            /// These write DBNull back, after which the matching Is...Null test returns true and
            /// the getter throws.
            /// </summary>
            public void SetQuantityNull() { this[_table.QuantityColumn] = DBNull.Value; }
            public void SetFillQuantityNull() { this[_table.FillQuantityColumn] = DBNull.Value; }
            public void SetExpirationDateNull() { this[_table.ExpirationDateColumn] = DBNull.Value; }
        }

        public class Order_LegsDataTable : Table<Order_LegsRow>
        {
            /// <summary>
            /// Each leg row points to an order by OrderID value only. No DataRelation joins this
            /// table to Orders, so a leg's order id is not checked against any order.
            /// </summary>
            public Order_LegsDataTable() : base("Order_Legs")
            {
                LegIDColumn = Column("LegID", typeof(int));
                // AutoIncrement with the default seed 0 and step 1 numbers rows 0, 1, 2 in the
                // order they are created; the column is neither a key nor unique.
                LegIDColumn.AutoIncrement = true;
                OrderIDColumn = Column("OrderID", typeof(string));
                SymbolColumn = Column("Symbol", typeof(string));
                TypeColumn = Column("Type", typeof(string));
                UnderlierColumn = Column("Underlier", typeof(string));
                QuantityColumn = Column("Quantity", typeof(int));
                QuantityFilledColumn = Column("QuantityFilled", typeof(int));
                ExpirationDateColumn = Column("ExpirationDate", typeof(DateTime));
            }

            public readonly DataColumn LegIDColumn, OrderIDColumn, SymbolColumn, TypeColumn, UnderlierColumn, QuantityColumn,
                QuantityFilledColumn, ExpirationDateColumn;

            /// <summary>
            /// Returns a detached row; LegID is filled by auto-increment, and the other columns
            /// start DBNull until set.
            /// </summary>
            public Order_LegsRow NewOrder_LegsRow() { return (Order_LegsRow)NewRow(); }
            public void AddOrder_LegsRow(Order_LegsRow row) { Rows.Add(row); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new Order_LegsRow(builder); }
        }

        public class Order_LegsRow : Row
        {
            private readonly Order_LegsDataTable _table;
            internal Order_LegsRow(DataRowBuilder builder) : base(builder) { _table = (Order_LegsDataTable)Table; }

            /// <summary>
            /// No setter: auto-increment supplies the value.
            /// </summary>
            public int LegID { get { return Get<int>(_table.LegIDColumn); } }
            public string OrderID { get { return Get<string>(_table.OrderIDColumn); } set { this[_table.OrderIDColumn] = value; } }
            public string Symbol { get { return Get<string>(_table.SymbolColumn); } set { this[_table.SymbolColumn] = value; } }
            public string Type { get { return Get<string>(_table.TypeColumn); } set { this[_table.TypeColumn] = value; } }
            public string Underlier { get { return Get<string>(_table.UnderlierColumn); } set { this[_table.UnderlierColumn] = value; } }
            public int Quantity { get { return Get<int>(_table.QuantityColumn); } set { this[_table.QuantityColumn] = value; } }
            /// <summary>
            /// QuantityFilled has no Is...Null test, so an unset value throws; test it with IsNull
            /// on its column.
            /// </summary>
            public int QuantityFilled { get { return Get<int>(_table.QuantityFilledColumn); } set { this[_table.QuantityFilledColumn] = value; } }
            public DateTime ExpirationDate { get { return Get<DateTime>(_table.ExpirationDateColumn); } set { this[_table.ExpirationDateColumn] = value; } }

            public bool IsOrderIDNull() { return IsNull(_table.OrderIDColumn); }
            public bool IsSymbolNull() { return IsNull(_table.SymbolColumn); }
            public bool IsTypeNull() { return IsNull(_table.TypeColumn); }
            public bool IsUnderlierNull() { return IsNull(_table.UnderlierColumn); }
            /// <summary>
            /// IsQuantityNull guards the Quantity getter, which throws on DBNull.
            /// </summary>
            public bool IsQuantityNull() { return IsNull(_table.QuantityColumn); }
            public bool IsExpirationDateNull() { return IsNull(_table.ExpirationDateColumn); }
        }
    }
}
