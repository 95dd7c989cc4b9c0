/*
 * Maps SQL query results onto objects by reflection, matching public property names to column
 * names. CreateHead works out which properties of a type have a matching column. CreateInstance
 * then builds one object from that list, reading each value by name through an accessor over a
 * reader or a DataRow. ConvertInto chains both steps over a whole DataTable, and IntoTable turns a
 * reader into such a table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace wsCaixa.Banco
{
    public class DataConverter
    {
        public static DataTable IntoTable(SqlDataReader reader)
        {
            var table = new DataTable();
            table.Load(reader);
            return table;
        }

        public static IEnumerable<PropertyInfo> CreateHead(Type type, IEnumerable<string> source, bool @explicit = false)
        {
            var fields = type.GetProperties();
            // Matching is by exact, case-sensitive name. Properties with no column are skipped,
            // and columns with no property are ignored.
            var candidates = fields.Where((field) => source.Contains(field.Name));
            // In explicit mode every public property needs a column. For properties A, B and C
            // with columns A and B, nothing is returned and C is named in the exception.
            if (@explicit && fields.Count() > candidates.Count())
            {
                throw new Exception($"Esses parametros não foram declarados! {string.Join(", ", fields.Where((field) => !source.Contains(field.Name)))}");
            }
            return candidates.ToList();
        }

        public static IEnumerable<PropertyInfo> CreateHead<T>(DataTable table, bool @explicit = false) => CreateHead(typeof(T), table.Columns.Cast<DataColumn>().Select(x => x.ColumnName), @explicit);

        public static IEnumerable<PropertyInfo> CreateHead<T>(SqlDataReader reader, bool @explicit = false)
        {
            var columns = Enumerable.Range(0, reader.FieldCount).Select((i) =>
            {
                var name = reader.GetName(i);
                return name;
            });
            return CreateHead(typeof(T), columns, @explicit);
        }

        /// <summary>
        /// Properties are read by name through propertyAcessor. A DBNull value leaves the property
        /// at its default. Every other value is converted to the property's type (or its
        /// underlying type when nullable); enums are built from their underlying value.
        /// </summary>
        public static E CreateInstance<E>(Func<string, object> propertyAcessor, IEnumerable<PropertyInfo> properties)
        {
            // E needs a public parameterless constructor.
            var instance = Activator.CreateInstance<E>();
            foreach (var field in properties)
            {
                // The indexer behind the accessor throws for a name that is not a column;
                // filtering the list through CreateHead keeps such names out.
                var value = propertyAcessor(field.Name);
                if (value != DBNull.Value)
                {
                    var type = Nullable.GetUnderlyingType(field.PropertyType) ?? field.PropertyType;
                    field.SetValue(instance, type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type));
                }
            }
            return instance;
        }

        /// <summary>
        /// Reads only the current row, so the reader must already be positioned by Read.
        /// </summary>
        public static E CreateInstance<E>(SqlDataReader reader, IEnumerable<PropertyInfo> properties) => CreateInstance<E>((key) => reader[key], properties);

        public static E CreateInstance<E>(DataRow row, IEnumerable<PropertyInfo> properties) => CreateInstance<E>((key) => row[key], properties);

        public static List<T> ConvertInto<T>(DataTable table)
        {
            var items = new List<T>(table.Rows.Count);
            // The head is computed once per table and reused for every row.
            var head = CreateHead<T>(table);
            foreach (DataRow row in table.Rows)
            {
                items.Add(CreateInstance<T>((key) => row[key], head));
            }
            return items;
        }
    }
}
