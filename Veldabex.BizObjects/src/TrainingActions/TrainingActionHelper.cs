using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace Veldabex.BizObjects.TrainingActions
{
    public static class TrainingActionHelper
    {
        /// <summary>
        /// A table with a column per public property of T (null values as DBNull) and a row per
        /// element, in the form the training actions take their selected users.
        /// </summary>
        public static DataTable ConvertToDataTable<T>(IEnumerable<T> elements)
        {
            var table = new DataTable(typeof(T).Name);
            PropertyInfo[] properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo property in properties)
            {
                table.Columns.Add(property.Name, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
            }
            foreach (T element in elements)
            {
                DataRow row = table.NewRow();
                foreach (PropertyInfo property in properties)
                {
                    row[property.Name] = property.GetValue(element) ?? DBNull.Value;
                }
                table.Rows.Add(row);
            }
            return table;
        }
    }
}
