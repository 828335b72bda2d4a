using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace CytaTro.Utils
{
	/// <summary>
	/// A set of named tables carried in server responses; XML-serialisable. The links from rows to
	/// their table and from tables to their set are not serialised: FixReferences restores them.
	/// </summary>
	public class RUDataSet
	{
		public List<RUDataTable> Tables { get; set; } = new List<RUDataTable>();

		/// <summary>
		/// The first table with the given name, or null.
		/// </summary>
		public RUDataTable GetTable(string name)
		{
			return Tables.FirstOrDefault(table => table.Name == name);
		}

		public void FixReferences()
		{
			foreach (var table in Tables)
			{
				table.DataSet = this;
				foreach (var row in table.Rows)
				{
					row.Table = table;
				}
			}
		}
	}

	public class RUDataTable
	{
		public string Name { get; set; }

		public List<RUDataColumn> Columns { get; set; } = new List<RUDataColumn>();

		public List<RUDataRow> Rows { get; set; } = new List<RUDataRow>();

		[XmlIgnore]
		public RUDataSet DataSet { get; set; }

		/// <summary>
		/// Appends the other table's rows, matching values to columns by name; columns this table
		/// lacks are added, and cells a row has no value for are null.
		/// </summary>
		public void Merge(RUDataTable other)
		{
			if (other == null)
			{
				return;
			}

			foreach (var column in other.Columns.Where(column => !Columns.Any(own => own.ColumnName == column.ColumnName)))
			{
				Columns.Add(column);
				foreach (var row in Rows)
				{
					row.Items.Add(null);
				}
			}

			var targetIndexes = other.Columns.Select(column => Columns.FindIndex(own => own.ColumnName == column.ColumnName)).ToList();
			foreach (var otherRow in other.Rows)
			{
				var row = new RUDataRow { Table = this, Items = Enumerable.Repeat<object>(null, Columns.Count).ToList() };
				for (int i = 0; i < targetIndexes.Count && i < otherRow.Items.Count; i++)
				{
					row.Items[targetIndexes[i]] = otherRow.Items[i];
				}
				Rows.Add(row);
			}
		}
	}

	public class RUDataRow
	{
		public List<object> Items { get; set; } = new List<object>();

		[XmlIgnore]
		public RUDataTable Table { get; set; }

		public object this[int index] => Items[index];
	}

	public class RUDataColumn
	{
		public string ColumnName { get; set; }

		public bool AllowDBNull { get; set; }

		public bool ReadOnly { get; set; }

		/// <summary>
		/// Assembly-qualified or full type name, as read by Type.GetType.
		/// </summary>
		public string DataType { get; set; }
	}
}
