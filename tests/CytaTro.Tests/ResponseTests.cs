/*
 * Checks that response data sets survive XML round trips and that SharedUtils merges and queries
 * the result and metadata tables of many single responses. Table and Set build data sets in the
 * layout SharedUtils expects, with the result table first and a Key/Value metadata table after it.
 * Response wraps one or more sets into a successful response. UtilsTests and HelperTests reuse
 * these builders, which is why they are internal.
 */
using CytaTro.Server.DraroTec;
using CytaTro.Utils;

namespace CytaTro.Tests
{
	public class ResponseTests
	{
		/// <summary>
		/// Each column spec reads "name:type". Any third part, whatever it holds, marks the column
		/// as nullable, so "Name:System.String:null" allows DBNull.
		/// </summary>
		internal static RUDataTable Table(string name, string[] columns, params object[][] rows)
		{
			var table = new RUDataTable { Name = name };
			foreach (var column in columns)
			{
				var parts = column.Split(':');
				table.Columns.Add(new RUDataColumn { ColumnName = parts[0], DataType = parts[1], AllowDBNull = parts.Length > 2 });
			}
			foreach (var row in rows)
			{
				table.Rows.Add(new RUDataRow { Items = row.ToList() });
			}
			return table;
		}

		/// <summary>
		/// The metadata table uses the name SharedUtils.DATATABLE_METADATA, which is how the
		/// lookups below find it among the tables.
		/// </summary>
		internal static RUDataSet Set(RUDataTable result, params object[][] metadata)
		{
			var set = new RUDataSet();
			set.Tables.Add(result);
			set.Tables.Add(Table(SharedUtils.DATATABLE_METADATA, new[] { "Key:System.String", "Value:System.String" }, metadata));
			return set;
		}

		private static DraroTecResponse Response(params RUDataSet[] sets)
		{
			var response = new DraroTecResponse(Guid.NewGuid()) { ServerVersion = "7.2.1", ResponseState = ResponseStates.State_Success };
			response.Capabilities.Add(Capabilities.DocumentStore);
			foreach (var set in sets)
			{
				// Each single response carries the parent RequestID, so all parts of one response
				// share an ID.
				response.ServiceResponses.Add(new DraroTecSingleResponse(response.RequestID) { ResponseState = ResponseStates.State_Success, ResponseData = set });
			}
			return response;
		}

		[Fact]
		public void ResponseToXmlAndBack_KeepsDataRelinksRowsAndKeepsErrorInfo()
		{
			var set = Set(Table("Result", new[] { "Name:System.String", "Count:System.Int32", "Uptime:System.TimeSpan" }, new object[] { "a", 1, TimeSpan.FromMinutes(5) }),
				new object[] { SharedUtils.METADATA_TOTALRECORDS, "1" });
			var response = Response(set);
			response.ServiceExceptions.Add(new DraroTecSingleResponse(response.RequestID)
			{
				ResponseState = ResponseStates.State_ModuleError,
				ResponseErrorInfo = new SerializableException(new InvalidOperationException("failed", new TimeoutException("late")))
			});

			// The response is read back from its XML so that each assertion runs on deserialized
			// objects.
			var read = DraroTecResponse.FromXml(response.ToXml());

			var readSet = read.ServiceResponses.Single().ResponseData;
			var row = SharedUtils.GetResultTable(readSet).Rows.Single();
			// Typed values, including a TimeSpan, keep their types and are not read back as
			// strings.
			Assert.Equal(new object[] { "a", 1, TimeSpan.FromMinutes(5) }, row.Items);
			// After deserializing, each row links back to its table and each table to its set.
			// Code that walks from a row up to its set depends on these links.
			Assert.Same(SharedUtils.GetResultTable(readSet), row.Table);
			Assert.Same(readSet, row.Table.DataSet);
			Assert.Equal("1", SharedUtils.GetMetaDataTableValue(readSet, SharedUtils.METADATA_TOTALRECORDS));
			// The exception is kept as its type name and message chain rather than as a live
			// exception object.
			var error = read.ServiceExceptions.Single().ResponseErrorInfo;
			Assert.Equal(typeof(InvalidOperationException).FullName, error.ExceptionType);
			Assert.Equal("late", error.InnerException.Message);
			Assert.Equal(ResponseStates.State_ModuleError, read.ServiceExceptions.Single().ResponseState);

			// A single response read back on its own is relinked the same way as one inside a full
			// response.
			var single = DraroTecSingleResponse.FromXml(response.ServiceResponses[0].ToXml());
			Assert.Same(single.ResponseData, SharedUtils.GetResultTable(single.ResponseData).DataSet);
		}

		[Fact]
		public void SharedUtils_MergesResultsAndReadsMetadataAcrossResponses()
		{
			var columns = new[] { "Name:System.String:null", "Count:System.Int32" };
			var first = Set(Table("Result", columns, new object[] { "a", 1 }),
				new object[] { SharedUtils.METADATA_VISIBLECOLUMNS, "Name;;Count" }, new object[] { "CredentialsUsed", "True" });
			// This set has the same columns in another order plus one more, and an empty string in
			// the nullable Name column.
			var second = Set(Table("Result", new[] { "Count:System.Int32", "Name:System.String:null", "Extra:System.String:null" }, new object[] { 2, "", "x" }),
				new object[] { "HyperVNamespaceVersion", "2" });
			var response = DraroTecResponse.FromXml(Response(first, second).ToXml());

			var merged = SharedUtils.GetMergedResultTables(response);
			var metadata = SharedUtils.GetMergedMetadataTables(response);

			// Merged columns are a union in first-seen order: Name and Count come from the first
			// set, and Extra is added from the second.
			Assert.Equal(new[] { "Name", "Count", "Extra" }, merged.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
			Assert.Equal(new object[] { "a", 1, DBNull.Value }, merged.Rows[0].ItemArray);
			// Rows are matched by column name, not position. A column a set lacks becomes DBNull,
			// and the empty Name string is expected as DBNull too.
			Assert.Equal(new object[] { DBNull.Value, 2, "x" }, merged.Rows[1].ItemArray);
			// The visible-column list is split on ';' with empty entries dropped, so "Name;;Count"
			// gives two names. A set without that key gives an empty list.
			Assert.Equal(new[] { "Name", "Count" }, SharedUtils.GetVisibleColumns(response.ServiceResponses[0].ResponseData));
			Assert.Empty(SharedUtils.GetVisibleColumns(response.ServiceResponses[1].ResponseData));
			// Both lookups search the metadata of every response, even though each key sits in
			// only one of them.
			Assert.True(SharedUtils.FindIfCredentialsUsed(metadata));
			Assert.Equal(2, SharedUtils.FindHyperVNamespaceVersion(metadata));
			// The two lookups disagree on a missing key: FindMetaDataValue returns an empty string
			// and GetMetaDataTableValue returns null.
			Assert.Equal("", SharedUtils.FindMetaDataValue(SharedUtils.GetMergedMetadataRUDataTables(response), "Missing"));
			Assert.Null(SharedUtils.GetMetaDataTableValue(response.ServiceResponses[0].ResponseData, "Missing"));

			// Listed columns move to the front in the given order, an unknown name is skipped, and
			// the rest follow. So Extra and Count lead and Name ends up last.
			SharedUtils.ReorderTable(ref merged, new[] { "Extra", "Missing", "Count" });
			Assert.Equal(new[] { "Extra", "Count", "Name" }, merged.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
		}

		[Fact]
		public void ToSystemDataTable_ReadsSchemaTypedDurations_AndRejectsRowsThatDoNotFitTheColumns()
		{
			// A duration typed in a namespace this reader does not know arrives as its XML nodes.
			var xml = SharedUtils.Serialize(Set(Table("Result", new[] { "Uptime:System.TimeSpan" }, new object[] { TimeSpan.FromMinutes(5) })))
				.Replace("http://microsoft.com/wsdl/types/", "http://example.test/types/");
			// The expected value is still a TimeSpan, so the reader rebuilds the duration from the
			// raw nodes.
			var durations = SharedUtils.GetResultTable(SharedUtils.Deserialize<RUDataSet>(xml)).ToSystemDataTable();
			Assert.Equal(TimeSpan.FromMinutes(5), durations.Rows[0][0]);

			var table = Table("Result", new[] { "Name:System.String", "Count:System.Int32" }, new object[] { "only one" });

			// A row with fewer items than the table has columns is rejected with an
			// ApplicationException.
			Assert.Throws<ApplicationException>(() => table.ToSystemDataTable());
		}
	}
}
