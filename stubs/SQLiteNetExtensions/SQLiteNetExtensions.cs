// Stand-in for the SQLiteNetExtensions library (not served by the package registry): the relation
// attributes and the *WithChildren calls that SylaLor's SQLiteDataProvider uses, on top of sqlite-net.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;
using SQLite;

namespace SQLiteNetExtensions.Attributes
{
    /// <summary>Keeps a list property in the named text column, as JSON.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class TextBlobAttribute(string textProperty) : IgnoreAttribute
    {
        public string TextProperty { get; } = textProperty;
    }

    /// <summary>A list of child rows whose [ForeignKey] points back at this row's primary key.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OneToManyAttribute : IgnoreAttribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class ForeignKeyAttribute(Type foreignType) : IndexedAttribute
    {
        public Type ForeignType { get; } = foreignType;
    }
}

namespace SQLiteNetExtensions.Extensions
{
    using SQLiteNetExtensions.Attributes;

    public static class ReadOperations
    {
        /// <summary>
        /// The recursive argument is ignored in this stub: LoadChildren always fills one-to-many
        /// lists and text blobs at every depth, whereas in SQLiteNetExtensions a call with
        /// recursive false loads only the element's own relationships.
        /// </summary>
        public static List<T> GetAllWithChildren<T>(this SQLiteConnection conn, Expression<Func<T, bool>> filter = null, bool recursive = false) where T : new()
        {
            var rows = filter == null ? conn.Table<T>().ToList() : conn.Table<T>().Where(filter).ToList();
            rows.ForEach(r => WriteOperations.LoadChildren(conn, r));
            return rows;
        }

        public static T FindWithChildren<T>(this SQLiteConnection conn, object pk, bool recursive = false) where T : new()
        {
            var row = conn.Find<T>(pk);
            if (row != null)
                WriteOperations.LoadChildren(conn, row);
            return row;
        }
    }

    public static class WriteOperations
    {
        /// <summary>
        /// recursive is ignored here too: the rows of every one-to-many list are always inserted or
        /// replaced with their foreign key set, whereas the library writes the children themselves
        /// only when recursive is true.
        /// </summary>
        public static void InsertWithChildren(this SQLiteConnection conn, object element, bool recursive = false)
        {
            WriteBlobs(element);
            conn.Insert(element);
            SaveChildren(conn, element);
        }

        public static void InsertAllWithChildren(this SQLiteConnection conn, IEnumerable elements, bool recursive = false)
        {
            foreach (var element in elements)
                conn.InsertWithChildren(element, recursive);
        }

        public static void UpdateWithChildren(this SQLiteConnection conn, object element)
        {
            WriteBlobs(element);
            conn.Update(element);
            SaveChildren(conn, element);
        }

        private static IEnumerable<(PropertyInfo prop, T attr)> Props<T>(Type type) where T : Attribute =>
            type.GetProperties().Select(p => (p, p.GetCustomAttribute<T>())).Where(x => x.Item2 != null);

        private static object PrimaryKey(SQLiteConnection conn, object element) =>
            conn.GetMapping(element.GetType()).PK.GetValue(element);

        private static PropertyInfo ForeignKeyTo(Type childType, Type parentType) =>
            Props<ForeignKeyAttribute>(childType).First(x => x.attr.ForeignType == parentType).prop;

        private static void WriteBlobs(object element)
        {
            foreach (var (prop, attr) in Props<TextBlobAttribute>(element.GetType()))
                element.GetType().GetProperty(attr.TextProperty).SetValue(element, JsonConvert.SerializeObject(prop.GetValue(element)));
        }

        private static void SaveChildren(SQLiteConnection conn, object element)
        {
            object pk = PrimaryKey(conn, element);
            foreach (var (prop, _) in Props<OneToManyAttribute>(element.GetType()))
            {
                Type childType = prop.PropertyType.GetGenericArguments()[0];
                PropertyInfo fk = ForeignKeyTo(childType, element.GetType());
                var mapping = conn.GetMapping(childType);
                var children = ((IEnumerable)prop.GetValue(element) ?? Array.Empty<object>()).Cast<object>().ToList();
                var keep = children.Select(c => mapping.PK.GetValue(c)).ToList();
                foreach (var stale in conn.Query(mapping, $"select * from \"{mapping.TableName}\" where \"{fk.Name}\" = ?", pk))
                    if (!keep.Contains(mapping.PK.GetValue(stale)))
                        conn.Delete(stale);
                foreach (var child in children)
                {
                    fk.SetValue(child, pk);
                    WriteBlobs(child);
                    if (mapping.PK.IsAutoInc && Convert.ToInt64(mapping.PK.GetValue(child)) == 0)
                        conn.Insert(child, childType); // a new row: the database assigns its key
                    else
                        conn.InsertOrReplace(child, childType);
                }
            }
        }

        internal static void LoadChildren(SQLiteConnection conn, object element)
        {
            foreach (var (prop, attr) in Props<TextBlobAttribute>(element.GetType()))
            {
                string text = (string)element.GetType().GetProperty(attr.TextProperty).GetValue(element);
                if (!string.IsNullOrEmpty(text))
                    prop.SetValue(element, JsonConvert.DeserializeObject(text, prop.PropertyType));
            }
            object pk = PrimaryKey(conn, element);
            foreach (var (prop, _) in Props<OneToManyAttribute>(element.GetType()))
            {
                Type childType = prop.PropertyType.GetGenericArguments()[0];
                var mapping = conn.GetMapping(childType);
                var list = (IList)Activator.CreateInstance(prop.PropertyType);
                foreach (var child in conn.Query(mapping, $"select * from \"{mapping.TableName}\" where \"{ForeignKeyTo(childType, element.GetType()).Name}\" = ?", pk))
                {
                    LoadChildren(conn, child);
                    list.Add(child);
                }
                prop.SetValue(element, list);
            }
        }
    }
}
