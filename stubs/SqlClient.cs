// Stand-in for System.Data.SqlClient as SQL Server's CLR host gives it to the code that it loads.
// "context connection=true" is the calling session: here one SQLite connection (Microsoft.Data.Sqlite),
// shared by every SqlConnection of the process, to the file named by MESSQL_DATABASE (default MesSql.db).
// The T-SQL sent is translated in the fewest ways that make it run on SQLite, parameter names match
// without regard to case, and values come back typed as SQL Server gives them.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
	public class SqlConnection
	{
		private static SqliteConnection context;

		/// <summary>
		/// The connection string is ignored, unlike the library's SqlConnection, which reads it;
		/// every instance shares the one static SQLite connection.
		/// </summary>
		public SqlConnection(string connectionString)
		{
		}

		internal SqliteConnection Context
		{
			get { return context; }
		}

		public void Open()
		{
			// A second Open returns quietly here, where the library's SqlConnection throws
			// InvalidOperationException for a connection already open.
			if (context != null)
				return;
			SqliteConnection connection = new SqliteConnection("Data Source=" + (Environment.GetEnvironmentVariable("MESSQL_DATABASE") ?? "MesSql.db"));
			connection.Open();
			connection.CreateFunction<string, string, byte[]>("EncryptByPassPhrase", PassPhrase.Encrypt, false);
			connection.CreateFunction<string, byte[], byte[]>("DecryptByPassPhrase", PassPhrase.Decrypt);
			connection.CreateFunction<byte[], string>("CONVERT_nvarchar", b => b == null ? null : Encoding.Unicode.GetString(b));
			new SqliteCommand("CREATE TEMP VIEW sysobjects AS SELECT name FROM main.sqlite_master WHERE type = 'table'", connection).ExecuteNonQuery();
			context = connection;
		}
	}

	public class SqlCommand
	{
		private static readonly string[,] translations = {
			{ @"\[dbo\]\.", "" },
			{ @"\[?int\]?\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "INTEGER" },
			{ @"\bCLUSTERED\b", "" },
			{ @"\bWITH\s*\(\s*PAD_INDEX[^)]*\)", "" },
			{ @"\bON\s+\[PRIMARY\]", "" },
			{ @"(^|;)(\s*)INSERT\s+(?!INTO\b)", "$1$2INSERT INTO " },
			{ @"\bSCOPE_IDENTITY\(\)", "last_insert_rowid()" },
			{ @"\btruncate\s+table\b", "DELETE FROM" },
			{ @"\bCONVERT\(\s*nvarchar\s*,", "CONVERT_nvarchar(" },
		};

		public SqlCommand() : this(null, null)
		{
		}

		public SqlCommand(string cmdText, SqlConnection connection)
		{
			CommandText = cmdText;
			Connection = connection;
			Parameters = new SqlParameterCollection();
		}

		public string CommandText { get; set; }
		public SqlConnection Connection { get; set; }
		/// <summary>
		/// CommandTimeout is stored but never applied to the SQLite command, unlike the library's
		/// SqlCommand.
		/// </summary>
		public int CommandTimeout { get; set; }
		public SqlParameterCollection Parameters { get; private set; }

		public SqlDataReader ExecuteReader()
		{
			return new SqlDataReader(Translate().ExecuteReader());
		}

		public object ExecuteScalar()
		{
			SqlDataReader reader = ExecuteReader();
			try
			{
				return reader.Read() ? reader[0] : null;
			}
			finally
			{
				reader.Close();
			}
		}

		public int ExecuteNonQuery()
		{
			using (SqliteCommand command = Translate())
				return command.ExecuteNonQuery();
		}

		private SqliteCommand Translate()
		{
			string sql = CommandText;
			for (int i = 0; i < translations.GetLength(0); i++)
				sql = Regex.Replace(sql, translations[i, 0], translations[i, 1], RegexOptions.IgnoreCase);
			SqliteCommand command = new SqliteCommand(sql, Connection.Context);
			foreach (Match m in Regex.Matches(sql, @"@\w+"))
			{
				SqlParameter p = Parameters.Find(x => string.Equals(x.ParameterName, m.Value, StringComparison.OrdinalIgnoreCase));
				if (p != null && !command.Parameters.Contains(m.Value))
					command.Parameters.AddWithValue(m.Value, p.Value == null || (p.Value is INullable && ((INullable)p.Value).IsNull) ? DBNull.Value : p.Value);
			}
			return command;
		}
	}

	public class SqlParameter
	{
		public SqlParameter(string parameterName, object value)
		{
			ParameterName = parameterName;
			Value = value;
		}

		public string ParameterName { get; private set; }
		/// <summary>
		/// Value has a private setter here, while the library's SqlParameter lets callers set it.
		/// </summary>
		public object Value { get; private set; }
	}

	public class SqlParameterCollection : List<SqlParameter>
	{
		public SqlParameter AddWithValue(string parameterName, object value)
		{
			SqlParameter parameter = new SqlParameter(parameterName, value);
			Add(parameter);
			return parameter;
		}
	}

	public class SqlDataReader
	{
		private readonly SqliteDataReader reader;

		internal SqlDataReader(SqliteDataReader reader)
		{
			this.reader = reader;
		}

		public int FieldCount
		{
			get { return reader.FieldCount; }
		}

		public object this[string name]
		{
			get { return this[reader.GetOrdinal(name)]; }
		}

		public object this[int i]
		{
			get
			{
				object value = reader.GetValue(i);
				if (value is DBNull)
					return value;
				switch (reader.GetDataTypeName(i).Trim('[', ']').ToLowerInvariant())
				{
					case "int":
					case "integer":
						return Convert.ToInt32(value);
					case "bigint":
						return Convert.ToInt64(value);
					case "bit":
						return Convert.ToBoolean(value);
					case "float":
						return Convert.ToDouble(value);
					case "real":
						return Convert.ToSingle(value);
					case "datetime":
						return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
					default:
						return value;
				}
			}
		}

		public bool Read()
		{
			return reader.Read();
		}

		public bool IsDBNull(int i)
		{
			return reader.IsDBNull(i);
		}

		public string GetName(int i)
		{
			return reader.GetName(i);
		}

		public void Close()
		{
			reader.Dispose();
		}
	}
}
