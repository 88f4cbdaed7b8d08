namespace SeeThrough
{
    /// <summary>
    /// Special case of ConfigDescription's tags parameter: when the tags object is an instance of
    /// this class, the Configuration Manager reads Category, DispName, Order and other fields from it.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// The Configuration Manager reads these by field name, so the names must stay. Unset
        /// fields keep its defaults.
        /// </summary>
        public string Category;
        public string DispName;
        public int? Order;
    }
}
