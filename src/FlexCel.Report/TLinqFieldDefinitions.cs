using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Reflection;

namespace FlexCel.Report
{
    //Creates a compiled delegate than makes x => x.field fast by avoiding reflection.

    /// <summary>
    /// A generic class that will create compiled lambda expressions to set and get properties or fields of a class T with field name given as a string,
    /// without using reflection.
    /// </summary>
    /// <typeparam name="T">Entity type in which to set fields / properties</typeparam>
    public class TFieldExpressions<T>
    {
        private Func<T, object>[] FFieldCompiledGet;
        private PropertyInfo[] FFields;

        public TFieldExpressions(PropertyInfo[] aFields)
        {
            FFields = aFields;
            FFieldCompiledGet = new Func<T, object>[aFields.Length];
        }


        public Func<T, object> this[int index]
        {
            get
            {
                // Each getter is compiled on first use and cached, so later calls for the same
                // index reuse the delegate.
                if (FFieldCompiledGet[index] == null)
                    FFieldCompiledGet[index] = CreateGetExpression(index);

                return FFieldCompiledGet[index];
            }
        }


        /// <summary>
        /// The conversion to object boxes value-type properties so every getter shares the
        /// Func&lt;T, object&gt; signature.
        /// </summary>
        private Func<T, object> CreateGetExpression(int index)
        {
            //Create parameter for entity
            var entityParameter = Expression.Parameter(typeof(T), "x");

            //Access a property of the entity
            var fieldExpression = Expression.Property(entityParameter, FFields[index]);

            //Convert Expression<Func<T, prop type>> to Expression<Func<T, Object>>
            var convertExpression = Expression.Convert(fieldExpression, typeof(object));

            //Compile to Func<T,Object>
            return Expression.Lambda<Func<T, object>>(convertExpression, entityParameter).Compile();
        }

        /// <summary>
        /// Props must hold at least one item: Props[0] is read from T, and each later property is
        /// read from the type of the one before it.
        /// </summary>
        public static Func<T, object> GetNestedProp(PropertyInfo[] Props)
        {
            Type T = typeof(T);
            //Create parameter for entity
            var entityParameter = Expression.Parameter(T, "x");

            //Access a property of the entity
            var fieldExpression = Expression.Property(entityParameter, Props[0]);
            for (int i = 1; i < Props.Length; i++)
            {
                fieldExpression = Expression.Property(fieldExpression, Props[i]);
            }

            //Convert Expression<Func<T, prop type>> to Expression<Func<T, Object>>
            var convertExpression = Expression.Convert(fieldExpression, typeof(object));

            //Compile to Func<T,Object>
            return Expression.Lambda<Func<T, object>>(convertExpression, entityParameter).Compile();
        }

    }


    /// <summary>
    /// This class will store the PropertyInfo and lambda expressions to easily find a field by index or field name. There should be no need to create more than
    /// one of these, as they will be shared by all report datasources of a given type.
    /// </summary>
    /// <typeparam name="T">Entity type of the datasource.</typeparam>
    public class TLinqFieldDefinitions<T>
    {
        private PropertyInfo[] FFields;
        private IList<PropertyInfo> FExtraFields;

        /// <summary>
        /// A list of the typed class properties.
        /// </summary>
        public PropertyInfo[] Fields { get => FFields; private set => FFields = value; }

        /// <summary>
        /// A list of extra properties added when they are not part of the original class declarations.  
        /// </summary>
        public IList<PropertyInfo> ExtraFields { get => FExtraFields; private set => FExtraFields = value; }
        protected TFieldExpressions<T> FieldExpressions { get; private set; }
        protected IList<Func<T, object>> ExtraExpressions { get; private set; }

        protected Dictionary<string, int> FieldsByName { get; private set; }

        /// <summary>
        /// Creates a class that will contain the definition of all column names in a dataset.
        /// </summary>
        public TLinqFieldDefinitions()
        {
            // Direct properties take indexes 0 to Length-1 in the order GetProperties returns
            // them; nested columns are numbered after them.
            Fields = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public);
            FieldExpressions = new TFieldExpressions<T>(Fields);
            ExtraExpressions = new List<Func<T, object>>();

            ExtraFields = new List<PropertyInfo>();

            FieldsByName = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            for (int i = 0; i < Fields.Length; i++)
            {
				// Assigning by indexer instead of Add means that, when two properties differ only
				// in case, the later index wins rather than throwing.
				FieldsByName[Fields[i].Name] = i;
            }
        }

        /// <summary>
        /// Total Number of columns in the result.
        /// </summary>
        public int ColumnCount => Fields.Length;


        /// <summary>
        /// Gets the column index for a given column name. The name can also contain the nested properties of an object.
        /// For example "Status.Id", will return the index of the property "Id" in Status.
        /// </summary>
        /// <param name="columnName">Name of the column to get</param>
        /// <param name="ResultValue">Index of the column. Will be -1 if not found.</param>
        /// <returns>Returns true if success.</returns>
        public bool TryGetColumn(string columnName, out int ResultValue)
        {
            if (FieldsByName.TryGetValue(columnName, out ResultValue))
                return true;
			
            // On a miss, a dotted path is resolved and registered as a new extra column, so later
            // lookups find it in the dictionary.
            return FindColumn(columnName, out ResultValue);
		}


		/// <summary>
		/// Finds a nested property. If it is found, it will return true and add a column to this object.
		/// </summary>
		/// <param name="s">Full column name.</param>
		/// <param name="v">Index value.</param>
		/// <returns>True if it found a column at this or deeper level.</returns>
		private bool FindColumn(string s, out int v)
		{
			v = -1;
			string[] ColPath = s.Split(new string[] { ReportTag.DbSeparator }, StringSplitOptions.None);
			if (ColPath.Length < 2)
				return false;

			int intType;
			// Registered nested names always contain the separator, so a single segment can match
			// only a direct property.
			if (!FieldsByName.TryGetValue(ColPath[0], out intType))
				return false;

			PropertyInfo Type = this.Fields[intType];
			PropertyInfo[] ColumnPath = new PropertyInfo[ColPath.Length];
            ColumnPath[0] = Type;

			for (int i = 1; i < ColPath.Length; i++)
			{
				Type = Type.PropertyType.GetProperty(ColPath[i], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
				if (Type == null)
					return false;

				ColumnPath[i] = Type;
			}

			// Taken before the Add calls. For example, with 5 fields and 2 extras the new column
			// is 7, and this[7] reads ExtraFields[2].
			v = Fields.Length + ExtraFields.Count;

			// The leaf property is stored, so "Status.Id" maps to Id; ExtraFields and
			// ExtraExpressions stay aligned by position.
			ExtraFields.Add(Type);
			FieldsByName.Add(s, v);
			ExtraExpressions.Add(TFieldExpressions<T>.GetNestedProp(ColumnPath));
            return true;
		}


		/// <summary>
		/// Returns the property for a given column index.
		/// </summary>
		public PropertyInfo this[int index]
        {
            get
            {
                if (index < Fields.Length)
                    return Fields[index];
				
				return ExtraFields[index - Fields.Length];
			}
		}

        /// <summary>
        /// True if the dataset contains a column with name or label <paramref name="columnName"/>.
        /// </summary>
        /// <param name="columnName">Name or label of the column.</param>
        /// <returns>True if a column is found. False if not.</returns>
        public bool ContainsColumn(string columnName)
        {
            if (FieldsByName.ContainsKey(columnName))
                return true;
			
			return FindColumn(columnName, out _);
		}

        /// <summary>
        /// Returns the index of a column in the current data table.
        /// </summary>
        /// <param name="columnName">Name or Label of the column we want the index.</param>
        /// <returns>Index of the column.</returns>
		public int GetColumn(string columnName)
		{
			// Nested names are not resolved here: they must first be registered through
			// TryGetColumn or ContainsColumn, or a KeyNotFoundException is thrown.
			return FieldsByName[columnName];
		}

        /// <summary>
        /// Returns the value of a property with <paramref name="column"/> index in the object <paramref name="obj"/>.
        /// If the index points to an "extra column" not in the original class. This function will return the value
        /// of the sub-property represented by this column.
        /// </summary>
        /// <param name="obj">Object we want to get the value.</param>
        /// <param name="column">Index of the column.</param>
        /// <returns>Value of the property.</returns>
        public object GetValue(T obj, int column)
        {
            // Indexes past the direct properties go to the compiled nested-path getters.
            if(column < Fields.Length)
                return FieldExpressions[column](obj);
			
			return ExtraExpressions[column - Fields.Length](obj);
		}
	}
}
