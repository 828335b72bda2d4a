using System;
using System.Collections.Generic;
using System.Globalization;
using CytaTro.Utils;

namespace CytaTro.Server.DraroTec
{
	/// <summary>
	/// What a module command writes its answer to: the columns and rows of the Result table, the
	/// total count and return code in the Metadata table (the tables SharedUtils reads), and the
	/// errors and warnings, all in one DraroTecSingleResponse.
	/// </summary>
	public class ResponseBuilder
	{
		private const string METADATA_KEY_COLUMN = "Key";

		private const string METADATA_VALUE_COLUMN = "Value";

		private readonly RUDataTable _result;

		private readonly RUDataTable _metadata;

		private readonly List<string> _visibleColumns = new List<string>();

		public ResponseBuilder()
		{
			_result = new RUDataTable { Name = SharedUtils.DATATABLE_RESULT };
			_metadata = new RUDataTable { Name = SharedUtils.DATATABLE_METADATA };
			_metadata.Columns.Add(CreateColumn(METADATA_KEY_COLUMN, typeof(string)));
			_metadata.Columns.Add(CreateColumn(METADATA_VALUE_COLUMN, typeof(string)));

			var dataSet = new RUDataSet();
			dataSet.Tables.Add(_result);
			dataSet.Tables.Add(_metadata);
			dataSet.FixReferences();

			Response = new DraroTecSingleResponse
			{
				ResponseState = ResponseStates.State_Success,
				ResponseData = dataSet
			};

			SetMetadata(SharedUtils.METADATA_VISIBLECOLUMNS, string.Empty);
			SetMetadata(SharedUtils.METADATA_TOTALRECORDS, SharedUtils.METADATA_TOTALRECORDS_UNINITIALIZED);
			SetMetadata(SharedUtils.METADATA_RETURNCODE, 0L);
		}

		/// <summary>
		/// The response this builder fills.
		/// </summary>
		public DraroTecSingleResponse Response { get; }

		/// <summary>
		/// The last return code written.
		/// </summary>
		public long ReturnCode { get; private set; }

		/// <summary>
		/// Declares the next column of the Result table. Visible columns are listed in the
		/// VisibleColumns metadata; the caption and the sorting and filtering flags have no place
		/// in the response set and are not carried.
		/// </summary>
		public void AddColumn(string name, string caption, Type type, bool isVisible, bool isSorting = false,
			bool isFiltering = false)
		{
			_result.Columns.Add(CreateColumn(name, type));
			if (isVisible)
			{
				_visibleColumns.Add(name);
				SetMetadata(SharedUtils.METADATA_VISIBLECOLUMNS, string.Join(";", _visibleColumns));
			}
		}

		/// <summary>
		/// Adds a row of the Result table, one value per declared column in their order.
		/// </summary>
		public void AddRow(params object[] values)
		{
			_result.Rows.Add(new RUDataRow { Table = _result, Items = new List<object>(values) });
		}

		public void SetTotalCount(long totalCount)
		{
			SetMetadata(SharedUtils.METADATA_TOTALRECORDS, totalCount);
		}

		/// <summary>
		/// Writes the command's return code.
		/// </summary>
		public void Write(long returnCode)
		{
			ReturnCode = returnCode;
			SetMetadata(SharedUtils.METADATA_RETURNCODE, returnCode);
		}

		/// <summary>
		/// Adds an error line to the response's error text and marks the response as a module
		/// error; rows already added stay.
		/// </summary>
		public void AddError(string message)
		{
			Response.ResponseErrorText = string.IsNullOrEmpty(Response.ResponseErrorText)
				? message
				: Response.ResponseErrorText + Environment.NewLine + message;
			Response.ResponseState = ResponseStates.State_ModuleError;
		}

		public void AddWarning(string message)
		{
			Response.ResponseWarningsList.Add(message);
		}

		private static RUDataColumn CreateColumn(string name, Type type)
		{
			return new RUDataColumn { ColumnName = name, DataType = type.FullName, AllowDBNull = true };
		}

		/// <summary>
		/// Sets the value of a metadata key, adding its row the first time. Values are kept as
		/// invariant text, the type of the Value column.
		/// </summary>
		private void SetMetadata(string key, object value)
		{
			var text = Convert.ToString(value, CultureInfo.InvariantCulture);
			foreach (var row in _metadata.Rows)
			{
				if (string.Equals(row.Items[0] as string, key, StringComparison.Ordinal))
				{
					row.Items[1] = text;
					return;
				}
			}

			_metadata.Rows.Add(new RUDataRow { Table = _metadata, Items = new List<object> { key, text } });
		}
	}
}
