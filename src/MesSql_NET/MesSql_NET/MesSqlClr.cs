/*
 * Runs inside SQL Server as CLR stored procedures over the caller's context connection, covering
 * four jobs: turning raw device readings into engineering values or strings from per-tag settings,
 * computing plan achievement rates, tracking limit violations and mailing alerts, and storing
 * alarm and sampling CSV uploads in per-action tables. A conversion runs a tag-type lookup, then
 * Mask for bit or BCD extraction, then InputRangeCheck, then linear or square-root scaling with
 * clamping, with an optional string lookup through RawValueToString or QueryToString. The save
 * procedures decode Shift_JIS CSV bytes, split each line with SplitCSVString, and use the LastId
 * and LastDatetime bookkeeping tables to skip rows stored by an earlier call. ProcDataTableClear
 * drops the generated data tables and resets that bookkeeping. Many failures come back as numeric
 * Status codes in out parameters, while others propagate as SQL errors.
 */
using System;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.SqlServer.Server;
using MesSqlClr;

public partial class StoredProcedures
{
/// <summary>
/// Computes AchievementRate as the percentage TagValue is of a plan value read from the database.
/// T_PlanValueQuery maps TagName to a Method and a Query. For TABLE the Query is "Table.Field" and
/// the selected field's scalar result is used; for QUERY the text is run as written. Status is 0 on
/// success, -1 if the lookup fails, -2 if the tag has no row, -3 if the Query has no dot, -4 if the
/// table read fails, -6 if the query fails, -7 for an unknown Method, and -8 for a non-finite rate.
/// Example: TagValue 45 with PlanValue 60 gives 75.
/// </summary>
[Microsoft.SqlServer.Server.SqlProcedure]
public static void ProcAchievementRate(string TagName, double TagValue, out int Status, out double PlanValue, out float AchievementRate)
{
	// All three outputs are assigned first because C# requires out parameters to be set before
	// every return, including the early error returns below.
	Status = 0;
	PlanValue = 0;
	AchievementRate = 0;
	string Method = "";
	string Query = "";
	// The context connection runs in the calling session and transaction, so it needs no server
	// name or credentials.
	SqlConnection connection = new SqlConnection("context connection=true");
	connection.Open();
	SqlCommand command = new SqlCommand("SELECT Method, Query " +
		"FROM T_PlanValueQuery WHERE TagName = @TagName", connection);
	command.Parameters.Add(new SqlParameter("@TagName", TagName));
	Boolean found = false;

	SqlDataReader reader;
	try
	{
		// Any failure to run the lookup becomes Status -1 instead of raising an error to the
		// caller.
		reader = command.ExecuteReader();
	}
	catch
	{
		Status = -1;
		return;
	}

	try
	{
		// Only the first matching row is read if several rows share the TagName.
		if (reader.Read())
		{
			// A NULL Method or Query fails the string cast and is caught as Status -1, with the
			// reader closed first.
			Method = (string)reader["Method"];
			Query = (string)reader["Query"];
			found = true;
		}
	}
	catch
	{
		reader.Close();
		Status = -1;
		return;
	}

	reader.Close();

	if (!found)
	{
		Status = -2;
		return;
	}

	if (Method == "TABLE")
	{
		string TableName, FieldName;
		try
		{
			int i;
			// Splits at the first dot, so "Plan.Value" gives TableName "Plan" and FieldName
			// "Value". With no dot, IndexOf returns -1, Substring throws, and Status becomes -3.
			i = Query.IndexOf(".");
			TableName = Query.Substring(0, i);
			FieldName = Query.Substring(i + 1);
		}
		catch
		{
			Status = -3;
			return;
		}
		try
		{
			// Both identifiers are bracket-quoted with any ] doubled, so a name a]b becomes
			// [a]]b]. The @TagName parameter stays attached but this text does not use it.
			command.CommandText = "SELECT [" + FieldName.Replace("]", "]]") +
				"] FROM [" + TableName.Replace("]", "]]") + "]";
			// ExecuteScalar returns the first column of the first row. An empty table yields null,
			// so ToString throws and Status becomes -4; text that double.Parse cannot read under
			// the current culture gives -4 as well.
			PlanValue = double.Parse(command.ExecuteScalar().ToString());
		}
		catch
		{
			Status = -4;
			return;
		}
	}
	else if (Method == "QUERY")
	{
		try
		{
			// The stored text runs as written on the same command, so @TagName is still bound and
			// the query may refer to it.
			command.CommandText = Query;
			PlanValue = double.Parse(command.ExecuteScalar().ToString());
		}
		catch
		{
			Status = -6;
			return;
		}
	}
	else
	{
		Status = -7;
		return;
	}

	float ret;

	try
	{
		// Double division by zero does not throw; it yields infinity or NaN. For example, TagValue
		// 10 with PlanValue 0 gives +infinity, and 0 with 0 gives NaN. Narrowing to float can also
		// overflow to infinity, so the check below turns all of these into -8.
		ret = (float)(100.0 * TagValue / PlanValue);
	}
	catch
	{
		Status = -8;
		return;
	}

	if (float.IsInfinity(ret) || float.IsNaN(ret))
	{
		Status = -8;
		return;
	}

	AchievementRate = ret;
	Status = 0;
	return;
}
/// <summary>
/// Stores a CF alarm CSV, sent as Shift_JIS bytes, into D_CfAlarm_&lt;ActionID&gt; and creates that
/// table when it is absent. The first three lines are skipped as headers. Each later line becomes
/// one record: date, a kind chosen by which time column is filled, message, count, total seconds
/// and level. D_CfAlarmLastId keeps the ID of the last inserted row per ActionID, StationName and
/// Block. On a later call that row is looked for in the new file, and only the lines above it are
/// inserted, from the bottom line upward, which treats the file as listed newest first.
/// </summary>
[Microsoft.SqlServer.Server.SqlProcedure]
public static void ProcCfAlarmSave(string ActionID, string StationName, int Block, byte[] csv, int SQLTimeout, int dateFormatID)
{
	SqlConnection connection = new SqlConnection("context connection=true");
	connection.Open();

	SqlCommand command = new SqlCommand("SELECT count(*) FROM sysobjects WHERE " +
		"name = @name", connection);
	// The sysobjects lookup is by exact name, so any existing object with that name skips
	// creation.
	command.Parameters.Add(new SqlParameter("@name", "D_CfAlarm_" + ActionID));
	// One SqlCommand is reused for every statement in this procedure, so this timeout carries to
	// all of them.
	command.CommandTimeout = SQLTimeout;

	if ((int)command.ExecuteScalar() == 0)
	{
		// Kind is nvarchar(11), which is exactly the length of the longest English kind text,
		// "Acknowledge".
		string sql = "CREATE TABLE [dbo].[" + ("D_CfAlarm_" + ActionID).Replace("]", "]]") + "](";
		sql = sql + "[ID] [int] IDENTITY(1,1) NOT NULL,";
		sql = sql + "[StationName] [nvarchar](32) NOT NULL,";
		sql = sql + "[Block] [int] NOT NULL,";
		sql = sql + "[Datetime] [datetime] NOT NULL,";
		sql = sql + "[Kind] [nvarchar](11) NOT NULL,";
		sql = sql + "[Message] [nvarchar](160) NOT NULL,";
		sql = sql + "[Count] [int] NOT NULL,";
		sql = sql + "[TotalTime] [bigint] NOT NULL,";
		sql = sql + "[Level] [int] NOT NULL,";
		sql = sql + "CONSTRAINT [PK_" + ("D_CfAlarm_" + ActionID).Replace("]", "]]") + "] PRIMARY KEY CLUSTERED ([ID] ASC)";
		sql = sql + "WITH (PAD_INDEX  = OFF, IGNORE_DUP_KEY = OFF) ON [PRIMARY]";
		sql = sql + ") ON [PRIMARY]";

		command.CommandText = sql;
		command.ExecuteNonQuery();
	}

	// The bytes are decoded as Shift_JIS, and ReadLine then splits on CR, LF or CRLF and drops the
	// terminators.
	Encoding encoding = Encoding.GetEncoding("shift_jis");
	String decodedCsv = encoding.GetString(csv, 0, csv.Length);
	StringReader reader = new StringReader(decodedCsv);

	ArrayList lines = new ArrayList();
	int lineCount = 0;
	while (true)
	{
		String line;
		line = reader.ReadLine();
		if (line == null) break;
		lines.Add(line);
		lineCount++;
	}

	int recordCount;
	// The first three lines are treated as headers. A file with fewer than three lines makes
	// recordCount negative, and the array allocations below then throw OverflowException.
	recordCount = lineCount - 3;

	DateTime[] datetime;
	string[] kind;
	string[] message;
	int[] count;
	long[] totaltime;
	int[] level;

	datetime = new DateTime[recordCount];
	kind = new string[recordCount];
	message = new string[recordCount];
	count = new int[recordCount];
	totaltime = new long[recordCount];
	level = new int[recordCount];

	// The format string for dateFormatID comes from TortaTia.DateFormatList and is passed to
	// TortaTia.DateTimeParser.Parse together with "date-time" text built from two fields.
	TortaTia.DateFormatList dateFormatList = new TortaTia.DateFormatList();
	string dateFormat = dateFormatList[(TortaTia.DateFormatID)dateFormatID];

	for (int i = 0; i < recordCount; i++)
	{
		string[] fields;
		// A comma is appended because SplitCSVString emits a field only when it reaches an
		// unquoted comma. Fields used: 0 date, 1 trigger time, 2 message, 3 acknowledge time, 4
		// recovery time, 5 count, 6 total time as H:M:S, 7 level.
		fields = StoredProcedures.SplitCSVString((string)lines[i + 3] + ",");
		// The first filled column among 1, 3 and 4 decides the kind and the time. If all three are
		// empty, datetime stays DateTime.MinValue and kind stays null for that record.
		if (fields[1].Length > 0)
		{
			datetime[i] = TortaTia.DateTimeParser.Parse(dateFormat, fields[0] + "-" + fields[1]);
			// The kind text follows the current thread culture. The same file stored under ja-JP
			// and under another culture therefore gets different Kind values, and that also
			// changes whether the LastID row matches below.
			if (Thread.CurrentThread.CurrentCulture.Name == "ja-JP")
				kind[i] = "発生";
			else
				kind[i] = "Triger";
		}
		else if (fields[3].Length > 0)
		{
			datetime[i] = TortaTia.DateTimeParser.Parse(dateFormat, fields[0] + "-" + fields[3]);
			if (Thread.CurrentThread.CurrentCulture.Name == "ja-JP")
				kind[i] = "確認";
			else
				kind[i] = "Acknowledge";
		}
		else if (fields[4].Length > 0)
		{
			datetime[i] = TortaTia.DateTimeParser.Parse(dateFormat, fields[0] + "-" + fields[4]);
			if (Thread.CurrentThread.CurrentCulture.Name == "ja-JP")
				kind[i] = "復旧";
			else
				kind[i] = "Recovery";
		}

		message[i] = fields[2];

		// Count, total time and level are read only when the line has more than five fields;
		// otherwise they keep 0.
		if (fields.Length > 5)
		{
			count[i] = int.Parse(fields[5]);
			int j, j2;
			j = fields[6].IndexOf(':');
			j2 = fields[6].IndexOf(':', j + 1);
			// Converts "H:M:S" to seconds; for example "1:02:03" gives 1*3600 + 2*60 + 3 = 3723. A
			// value without two colons makes Substring or long.Parse throw, which ends the
			// procedure with an error.
			totaltime[i] = long.Parse(fields[6].Substring(0, j)) * 3600 + long.Parse(fields[6].Substring(j + 1, j2 - j - 1)) * 60 + long.Parse(fields[6].Substring(j2 + 1));
			level[i] = int.Parse(fields[7]);
		}
	}

	long LastID;
	LastID = 0;
	string sql2;
	sql2 = "SELECT LastID FROM D_CfAlarmLastId WHERE ";
	sql2 = sql2 + "ActionID = @ActionID AND StationName = @StationName AND Block = @Block";
	command.CommandText = sql2;
	command.Parameters.Clear();
	command.Parameters.Add(new SqlParameter("@ActionID", ActionID));
	command.Parameters.Add(new SqlParameter("@StationName", StationName));
	command.Parameters.Add(new SqlParameter("@Block", Block));
	// When no bookkeeping row exists, ExecuteScalar returns null and the int cast throws, so
	// LastID falls back to 0, meaning no earlier upload is known.
	try
	{
		LastID = (int)command.ExecuteScalar();
	}
	catch
	{
		LastID = 0;
	}

	int i0;
	if (LastID != 0)
	{
		string sql3;
		sql3 = "SELECT * FROM [" + ("D_CfAlarm_" + ActionID).Replace("]", "]]") + "] WHERE ID = @ID";
		command.CommandText = sql3;
		command.Parameters.Clear();
		command.Parameters.Add(new SqlParameter("@ID", LastID));
		SqlDataReader reader2;
		reader2 = command.ExecuteReader();
		if (reader2.Read())
		{
			DateTime datetime2;
			string kind2;
			string message2;
			int level2;
			datetime2 = (DateTime)reader2["Datetime"];
			kind2 = (string)reader2["Kind"];
			message2 = (string)reader2["Message"];
			level2 = (int)reader2["Level"];
			int i;
			for (i = 0; i < recordCount; i++)
			{
				// A match needs equal date, kind, message and level; count and total time are not
				// compared.
				if (datetime[i] == datetime2 && kind[i] == kind2 && message[i] == message2 && level[i] == level2)
					break;
			}
			i0 = i - 1;
		}
		else
		{
			// The remembered ID is no longer in the data table, so the whole file is stored.
			i0 = recordCount - 1;
		}
		reader2.Close();
	}
	else
	{
		i0 = recordCount - 1;
	}

	string sql4;
	// The INSERT and a SELECT on SCOPE_IDENTITY() run as one batch, so ExecuteScalar returns the
	// ID just created in this scope.
	sql4 = "INSERT [" + ("D_CfAlarm_" + ActionID).Replace("]", "]]") + "] (StationName, Block, Datetime, Kind, Message, Count, TotalTime, Level)";
	sql4 = sql4 + " VALUES (@StationName, @Block, @Datetime, @Kind, @Message, @Count, @TotalTime, @Level)";
	sql4 = sql4 + "; SELECT ID FROM [" + ("D_CfAlarm_" + ActionID).Replace("]", "]]") + "] WHERE ID = SCOPE_IDENTITY()";
	for (int i = i0; i >= 0; i--)
	{
		command.CommandText = sql4;
		command.Parameters.Clear();
		command.Parameters.Add(new SqlParameter("@StationName", StationName));
		command.Parameters.Add(new SqlParameter("@Block", Block));
		command.Parameters.Add(new SqlParameter("@Datetime", datetime[i]));
		command.Parameters.Add(new SqlParameter("@kind", kind[i]));
		command.Parameters.Add(new SqlParameter("@Message", message[i]));
		command.Parameters.Add(new SqlParameter("@Count", count[i]));
		command.Parameters.Add(new SqlParameter("@TotalTime", totaltime[i]));
		command.Parameters.Add(new SqlParameter("@Level", level[i]));
		int newID;
		newID = (int)command.ExecuteScalar();

		string sql5;
		// The first insert for a new key adds the bookkeeping row. LastID is then non-zero, so
		// every later pass in this loop updates that row instead.
		if (LastID != 0)
		{
			sql5 = "UPDATE D_CfAlarmLastId SET LastID = @LastID";
			sql5 = sql5 + " WHERE ActionID = @ActionID AND StationName = @StationName AND Block = @Block";
		}
		else
		{
			sql5 = "INSERT D_CfAlarmLastId VALUES (@ActionID, @StationName, @Block, @LastID)";
		}
		command.CommandText = sql5;
		command.Parameters.Clear();
		command.Parameters.Add(new SqlParameter("@ActionID", ActionID));
		command.Parameters.Add(new SqlParameter("@StationName", StationName));
		command.Parameters.Add(new SqlParameter("@Block", Block));
		command.Parameters.Add(new SqlParameter("@LastID", newID));
		command.ExecuteNonQuery();

		LastID = newID;
	}
}
/// <summary>
/// Stores a CF sampling CSV into tables named
/// D_CfSamp_&lt;ActionID&gt;_&lt;StationName&gt;_&lt;Group&gt;_&lt;suffix&gt;. The header row
/// locates the Date and Time columns, titled in English or Japanese, and each column after Time
/// becomes a data column; missing table columns are added on demand. Rows whose date and time do
/// not parse are skipped. D_CfSampLastDatetime remembers the last stored timestamp per ActionID,
/// StationName and Group, and rows up to and including that timestamp are skipped, which treats the
/// file as ordered oldest first.
/// </summary>
[Microsoft.SqlServer.Server.SqlProcedure]
public static void ProcCfSamplingSave(string ActionID, string StationName, int Group, byte[] csv, int SQLTimeout, int dateFormatID, bool insertAsString)
{
	Encoding encoding = Encoding.GetEncoding("shift_jis");
	String decodedCsv = encoding.GetString(csv, 0, csv.Length);
	StringReader reader = new StringReader(decodedCsv);

	ArrayList lines = new ArrayList();
	int lineCount = 0;
	while (true)
	{
		String line;
		line = reader.ReadLine();
		if (line == null) break;
		lines.Add(line);
		lineCount++;
	}

	string[] headerFields;
	// A file with no lines makes lines[0] throw. Appending the comma lets SplitCSVString return
	// the last header cell.
	headerFields = StoredProcedures.SplitCSVString((string)lines[0] + ",");
	int nColumn;
	nColumn = headerFields.GetLength(0);
	int iDate, iTime;
	iDate = 0;
	iTime = 0;
	// Because the scan runs from right to left, the leftmost matching header wins. If there is no
	// Date or Time header, that index stays 0.
	for (int i = nColumn - 1; i >= 0; i--)
	{
		switch(headerFields[i].Trim())
		{
			case "Date":
			case "日付":
				iDate = i;
				break;

			case "Time":
			case "時刻":
				iTime = i;
				break;
		}
	}

	int nField;
	// Data columns start right after Time. For the header "Date,Time,Temp,Press", iTime is 1,
	// nField is 2 and nLastColumn is 3, which gives two data columns.
	nField = iTime + 1;

	int nLastColumn;
	nLastColumn = nColumn - 1;

	string[] fieldNames;
	fieldNames = new string[nLastColumn - nField + 1];

	char[] charsToTrim = " \"".ToCharArray();
	for (int i = 0; i < fieldNames.GetLength(0); i++)
	{
		// Header cells lose spaces and double quotes. An empty name becomes FIELD plus its 1-based
		// position among the data columns, so the third data column is named FIELD3.
		fieldNames[i] = headerFields[iTime + i + 1].Trim(charsToTrim);
		if (fieldNames[i].Length == 0)
			fieldNames[i] = "FIELD" + (i + 1).ToString();
	}

	// The arrays are sized by the total line count. Only the first valueCount slots are filled,
	// because rows that fail to parse are not counted.
	DateTime[] datetime = new DateTime[lines.Count];
	string[,] values = new string[lines.Count, nLastColumn - nField + 1];
	bool[,] valid = new bool[lines.Count, nLastColumn - nField + 1];

	int valueCount;
	valueCount = 0;
	string format = new TortaTia.DateFormatList()[(TortaTia.DateFormatID)dateFormatID];

	for (int i = 1; i < lines.Count; i++)
	{
		string[] fields;
		fields = StoredProcedures.SplitCSVString((string)lines[i] + ",");

		try
		{
			string s;
			// Text after a dot is parsed as an integer and added as milliseconds, so "12:00:01.5"
			// adds 5 ms while "12:00:01.500" adds 500 ms.
			s = fields[iTime].Trim(charsToTrim);
			int index;
			index = s.IndexOf('.');
			if (index != -1)
			{
				int frag;
				frag = int.Parse(s.Substring(index + 1, s.Length - index - 1));
				s = s.Substring(0, index);
				// Date and time are joined with a hyphen and parsed with the format chosen by
				// dateFormatID.
				datetime[valueCount] = TortaTia.DateTimeParser.Parse(format, fields[iDate].Trim(charsToTrim) + "-" + s);
				datetime[valueCount] = datetime[valueCount].AddMilliseconds(frag);
			}
			else
			{
				datetime[valueCount] = TortaTia.DateTimeParser.Parse(format, fields[iDate].Trim(charsToTrim)  + "-" + s);
			}
		}
		catch
		{
			// Any parse failure drops the row without advancing valueCount, including a row too
			// short to hold the date or time field.
			continue;
		}

		int column;
		column = 0;
		for (int j = nField; j <= nLastColumn; j++)
		{
			try
			{
				// In a row shorter than the header the index goes out of range, so that cell is
				// marked invalid and stored later as NULL.
				values[valueCount, column] = fields[nField + column].Trim(charsToTrim);
				valid[valueCount, column] = true;
			}
			catch
			{
				valid[valueCount, column] = false;
			}
			column++;
		}

		valueCount++;
	}

	// The connection opens only after the whole CSV has been parsed in memory.
	SqlConnection connection = new SqlConnection("context connection=true");
	connection.Open();

	SqlCommand command = new SqlCommand("SELECT LastDatetime FROM D_CfSampLastDatetime WHERE " +
		"ActionID = @ActionID AND StationName = @StationName AND [Group] = @Group", connection);
	command.Parameters.Add(new SqlParameter("@ActionID", ActionID));
	command.Parameters.Add(new SqlParameter("@StationName", StationName));
	command.Parameters.Add(new SqlParameter("@Group", Group));

	DateTime lastDatetime;
	lastDatetime = new DateTime(2000, 1, 1, 0, 0, 0);
	command.CommandTimeout = SQLTimeout;
	Boolean fLastDatetime;

	try
	{
		// With no bookkeeping row, ExecuteScalar returns null and the DateTime unbox throws.
		// fLastDatetime is then false, so the final bookkeeping write must INSERT rather than
		// UPDATE.
		lastDatetime = (DateTime)command.ExecuteScalar();
		fLastDatetime = true;
	}
	catch
	{
		fLastDatetime = false;
	}

	int index2;
	index2 = 0;
	if (fLastDatetime)
	{
		// Looks for the stored timestamp in this file. If it is at index 4, storing starts at
		// index 5. If it is absent, index2 stays 0 and the whole file is stored.
		for (int i = 0; i < valueCount; i++)
		{
			if (lastDatetime == datetime[i])
			{
				index2 = i + 1;
				break;
			}
		}
	}

	string SQLText;
	SQLText = "SELECT TableUnit FROM A_CfSamplingDataUpload WHERE " +
		"ActionID = @ActionID AND StationName = @StationName";
	command.CommandText = SQLText;
	command.Parameters.Clear();
	command.Parameters.Add(new SqlParameter("@ActionID", ActionID));
	command.Parameters.Add(new SqlParameter("@StationName", StationName));
	string TableUnit;
	string SingleTableName;
	TableUnit = "";
	SingleTableName = "";
	try
	{
		// TableUnit chooses how data is split: D per day, M per month, Y per year, N one table
		// without a suffix, S a configured table name. With no configuration row, ExecuteScalar
		// gives null, no case below matches, and rows go to the prefix name ending in an
		// underscore. A NULL column fails the cast and leaves TableUnit empty with the same
		// effect.
		TableUnit = (string)command.ExecuteScalar();
		if (String.Compare(TableUnit, "S") == 0)
		{
			string SQLText2;
			SQLText2 = "SELECT TableName FROM A_CfSamplingDataUpload WHERE " +
				"ActionID = @ActionID AND StationName = @StationName";
			command.CommandText = SQLText2;
			command.Parameters.Clear();
			command.Parameters.Add(new SqlParameter("@ActionID", ActionID));
			command.Parameters.Add(new SqlParameter("@StationName", StationName));
			try
			{
				SingleTableName = (string)command.ExecuteScalar();
			}
			catch
			{
				SingleTableName = "";
			}
		}
	}
	catch
	{
		TableUnit = "";
	}

	string TableName;
	TableName = "";
	for (int i = index2; i < valueCount; i++)
	{
		string oldTableName;
		oldTableName = TableName;
		// Group is padded to two digits, so ActionID A1, StationName S1, Group 3 and unit Y give
		// D_CfSamp_A1_S1_03_ followed by the four-digit year of the row.
		TableName = "D_CfSamp_" + ActionID + "_" + StationName + "_" + Group.ToString("00") + "_";
		switch (TableUnit)
		{
			case "D":
				TableName = TableName + datetime[i].ToString("yyyyMMdd");
				break;

			case "M":
				TableName = TableName + datetime[i].ToString("yyyyMM");
				break;

			case "Y":
				TableName = TableName + datetime[i].ToString("yyyy");
				break;

			case "N":
				TableName = TableName.TrimEnd('_');
				break;

			case "S":
				TableName = SingleTableName;
				break;
		}

		// The existence and column checks run only when the target name differs from the previous
		// row's. A file spanning two days under unit D therefore checks two tables.
		if (TableName != oldTableName)
		{
			string sql;
			sql = "SELECT count(*) FROM sysobjects WHERE " +
				"name = @name";
			command.CommandText = sql;
			command.Parameters.Clear();
			command.Parameters.Add(new SqlParameter("@name", TableName));
			if ((int)command.ExecuteScalar() == 0)
			{
				string sql5;
				sql5 = "CREATE TABLE [dbo].[" + TableName.Replace("]", "]]") + "](";
				sql5 = sql5 + "[ID] [int] IDENTITY(1,1) NOT NULL,";
				sql5 = sql5 + "[Datetime] [datetime] NOT NULL,";
				sql5 = sql5 + "CONSTRAINT [PK_" + TableName.Replace("]", "]]") + "] PRIMARY KEY CLUSTERED ([ID] ASC)";
				sql5 = sql5 + "WITH (PAD_INDEX  = OFF, IGNORE_DUP_KEY = OFF) ON [PRIMARY]";
				sql5 = sql5 + ") ON [PRIMARY]";
				command.CommandText = sql5;
				command.ExecuteNonQuery();
			}

			string sql3;
			// The max-ID row is selected only to read column names. FieldCount and GetName work
			// from the result schema, so this also works on an empty table.
			sql3 = "SELECT * FROM [" + TableName.Replace("]", "]]") + "] WHERE ID = (SELECT max(ID) FROM [" + TableName.Replace("]", "]]") + "])";
			command.CommandText = sql3;
			command.Parameters.Clear();
			SqlDataReader reader2;
			reader2 = command.ExecuteReader();
			bool[] exist;
			exist = new bool[nLastColumn - nField + 1];
			for (int j = 0; j < fieldNames.GetLength(0); j++)
			{
				// In tables created above, columns 0 and 1 are ID and Datetime, so the name search
				// starts at ordinal 2.
				for (int k = 2; k < reader2.FieldCount; k++)
				{
					if (reader2.GetName(k) == fieldNames[j])
					{
						exist[j] = true;
						break;
					}
				}
			}
			reader2.Close();
			for (int j = 0; j < fieldNames.GetLength(0); j++)
			{
				if (!exist[j])
				{
					string sql4;
					float f;
					string datatype;
					// A new column's type comes from the first row to be stored (index2): real if
					// that cell parses as a float and insertAsString is false, otherwise
					// nvarchar(128).
					if (float.TryParse(values[index2, j], out f) && !insertAsString)
						datatype = "[real] NULL";
					else
						datatype = "[nvarchar](128) NULL";

					sql4 = "ALTER TABLE [dbo].[" + TableName.Replace("]", "]]") + "] ADD [" + fieldNames[j].Replace("]", "]]") + "] " + datatype;
					command.CommandText = sql4;
					command.ExecuteNonQuery();
				}
			}
		}

		string sql2;
		// Column names are bracket-quoted, and values bind to positional parameters @0, @1 and so
		// on, in the same order as fieldNames.
		sql2 = "INSERT [" + TableName.Replace("]", "]]") + "] (Datetime";
		for (int j = 0; j < fieldNames.GetLength(0); j++)
		{
			sql2 = sql2 + ", ";
			sql2 = sql2 + "[" + fieldNames[j].Replace("]", "]]") + "]";
		}
		sql2 = sql2 + ") VALUES (@Datetime";
		for (int j = 0; j < fieldNames.GetLength(0); j++)
		{
			sql2 = sql2 + ", @";
			sql2 = sql2 + j.ToString();
		}
		sql2 = sql2 + ")";
		command.CommandText = sql2;
		command.Parameters.Clear();
		command.Parameters.Add(new SqlParameter("@Datetime", datetime[i]));
		for (int j = 0; j < fieldNames.GetLength(0); j++)
		{
			if (valid[i, j])
			{
				float f;
				// A cell goes as a float when it parses and insertAsString is false, otherwise as
				// its text.
				if(float.TryParse(values[i, j], out f) && !insertAsString)
					command.Parameters.Add(new SqlParameter("@" + j.ToString(), f));
				else
					command.Parameters.Add(new SqlParameter("@" + j.ToString(), values[i, j]));
			}
			else
			{
				// Cells missing from a short row are sent as a typed NULL.
				command.Parameters.Add(new SqlParameter("@" + j.ToString(), SqlSingle.Null));
			}
		}
		command.ExecuteNonQuery();

		lastDatetime = datetime[i];

		// The bookkeeping row is written once, after the last row. If every row was already
		// stored, the loop does not run and the row stays unchanged.
		if (i == valueCount - 1)
		{
			string sql4;
			if (fLastDatetime)
			{
				sql4 = "UPDATE D_CfSampLastDatetime SET LastDatetime = @LastDatetime WHERE ";
				sql4 = sql4 + "ActionID = @ActionID AND StationName = @StationName AND [Group] = @Group";
			}
			else
			{
				sql4 = "INSERT D_CfSampLastDatetime VALUES (@ActionID, @StationName, @Group, @LastDatetime)";
			}
			command.CommandText = sql4;
			command.Parameters.Clear();
			command.Parameters.Add(new SqlParameter("@LastDatetime", lastDatetime));
			command.Parameters.Add(new SqlParameter("@ActionID", ActionID));
			command.Parameters.Add(new SqlParameter("@StationName", StationName));
			command.Parameters.Add(new SqlParameter("@Group", Group));
			command.ExecuteNonQuery();
		}
	}
}

/// <summary>
/// Splits one CSV line on commas outside double quotes. A field is emitted only when an unquoted
/// comma is reached, so text after the last comma is dropped, which is why every caller appends a
/// comma. Quotes toggle the quoted state and are kept, except that a field that both starts and
/// ends with a quote loses that outer pair; doubled quotes inside are left as they are. Example:
/// a,"b,c",d with a trailing comma gives a, b,c and d.
/// </summary>
private static string[] SplitCSVString(string str)
{

	// Null input throws ArgumentNullException, and an empty string gives an empty array.
	if (str == null)
		throw new System.ArgumentNullException("str");

	int i = 0;
	int length = str.Length;
	int start = 0;
	char ch = '\0';
	bool inQuotes = false;
	ArrayList list = new ArrayList();
	while (i < length)
	{
		ch = str[i];
		if ((!inQuotes) && (ch == ','))
		{
			string s = str.Substring(start, i - start);
			if(s.StartsWith("\"") && s.EndsWith("\""))
				s = s.Substring(1, s.Length - 2);
			list.Add(s);
			start = i + 1;
		}
		else if (ch == '"')
		{
			inQuotes = !inQuotes;
		}
		i++;
	}
	return (string[])list.ToArray(typeof(string));
}

/// <summary>
/// Converts an integer raw reading into a tag value according to the tag's Type in T_TagName. For
/// analog tags (A), the T_LinearAnalog row gives SignalIO and the ranges: the raw value is masked,
/// the input range is validated, and the result is looked up as a string, passed through and
/// divided by 10^DecimalPoint (None), or scaled linearly or by square root into OutRL..OutRH and
/// clamped. For digital tags (D), bit 0 selects OnChar or OffChar. Status is 0 or 1 on success; -1
/// for a missing row, unsupported mask or other tag type; -2/-3 for a failed string lookup; -4
/// missing digital settings; -5 unknown tag; -6 bad input range; -7 non-finite result; -11 out of
/// range.
/// </summary>
[Microsoft.SqlServer.Server.SqlProcedure]
public static void ProcIntToTagValue(string TagName, string DataType, int RawValue, out int Status, out double TagValue, out string TagString)
{
	Status = -1;
	TagValue = 0;
	TagString = "";
	SqlConnection connection = new SqlConnection("context connection=true");
	connection.Open();

	// Get Data Type

	SqlCommand command = new SqlCommand("SELECT Type FROM T_TagName WHERE TagName = @TagName", connection);
	command.Parameters.Add(new SqlParameter("@TagName", TagName));
	string tagType = "";

	// ExecuteScalar returns null for an unknown tag, which gives -5. A NULL Type fails the string
	// cast and throws instead.
	tagType = (string)command.ExecuteScalar();
	if (tagType == null)
	{
		Status = -5;
		return;
	}

	SqlDataReader reader;

	if (tagType == "A")
	{
		// 1. Get Data from T_LinearAnalog

		string sql1;
		sql1 = "SELECT * FROM T_LinearAnalog WHERE TagName = @TagName";
		command.CommandText = sql1;
		command.Parameters.Clear();
		command.Parameters.Add(new SqlParameter("@TagName", TagName));

		reader = command.ExecuteReader();

		string SignalIO;
		string StringConvertMethod;
		string TableField;
		double InRL, InRH, OutRL, OutRH;
		int DecimalPoint;

		SignalIO = StringConvertMethod = TableField = "";
		InRL = InRH = OutRL = OutRH = 0;
		DecimalPoint = 0;

		// Ordinals 6, 7 and 8 are checked for NULL and the same columns are then read by name.
		// They must therefore be DecimalPoint, StringConvertMethod and EngineeringUnit, in that
		// order. EngineeringUnit carries the Table.Field or the query text used for string
		// conversion.
		if (reader.Read())
		{
			SignalIO = (string)reader["SignalIO"];
			InRL = (double)reader["InRL"];
			InRH = (double)reader["InRH"];
			OutRL = (double)reader["OutRL"];
			OutRH = (double)reader["OutRH"];
			if (!reader.IsDBNull(6))
			{
				DecimalPoint = (int)reader["DecimalPoint"];
			}
			if (!reader.IsDBNull(7))
			{
				StringConvertMethod = (string)reader["StringConvertMethod"];
			}
			if (!reader.IsDBNull(8))
			{
				TableField = (string)reader["EngineeringUnit"];
			}
			// Status 0 marks that the row was found, and it stays 0 for a successful numeric
			// result.
			Status = 0;
		}
		reader.Close();
		if (Status == -1)
			return;

		// 2. Mask RawValue

		double MaskedValue;
		// Mask returns 0 or -1, so a successful mask leaves Status at 0.
		Status = StoredProcedures.Mask(DataType, SignalIO, RawValue, out MaskedValue);
		if (Status == -1)
			return;

		// InputRange Check
		if (StoredProcedures.InputRangeCheck(DataType, SignalIO, InRL, InRH) == -1)
		{
			Status = -6;
			return;
		}

		// Range Check
		if (MaskedValue < InRL || MaskedValue > InRH)
		{
			// The range check uses the masked value before any string conversion, so String tags
			// also need InRL <= value <= InRH.
			Status = -11;
			return;
		}
		else if (SignalIO == "String")
		{
			switch (StringConvertMethod)
			{
				case "TABLE":
					// Whether the lookup succeeds or fails, TagValue carries the masked number, so
					// a caller still has it alongside Status -2.
					if (StoredProcedures.RawValueToString(connection, MaskedValue, OutRL, OutRH, TableField, out TagString) == 0)
					{
						TagValue = MaskedValue;
						Status = 1;
					}
					else
					{
						TagValue = MaskedValue;
						Status = -2;
					}
					break;

				case "QUERY":
					if (StoredProcedures.QueryToString(connection, TableField, MaskedValue, out TagString) == 0)
					{
						TagValue = MaskedValue;
						Status = 1;
					}
					else
					{
						TagValue = MaskedValue;
						Status = -3;
					}
					break;

				default:
					TagValue = MaskedValue;
					Status = -2;
					break;
			}

			return;
		}

		float RetValue;
		try
		{
			double T;

			// Linear example: InRL 0, InRH 4000, OutRL 0, OutRH 100 and masked value 1000 give
			// 1000/4000*100 = 25. Square root with the same ranges gives sqrt(1000)/sqrt(4000)*100
			// = 50.
			if (SignalIO == "SQRT")
			{
				T = System.Math.Sqrt(MaskedValue - InRL) / System.Math.Sqrt(InRH - InRL) * (OutRH - OutRL) + OutRL;
			}
			else if (SignalIO == "None")
			{
				T = MaskedValue;
			}
			else
			{
				T = (MaskedValue - InRL) / (InRH - InRL) * (OutRH - OutRL) + OutRL;
			}

			// Saturation process

			if (SignalIO != "None")
			{
				// The range check already holds InRL <= value <= InRH. This step therefore clamps
				// T into the output range and pins a value at InRL to OutRL and a value at InRH to
				// OutRH. The descending branch does the same with the comparisons flipped. When
				// OutRL equals OutRH no clamping happens.
				if (OutRL < OutRH)
				{
					if (MaskedValue <= InRL && T > OutRL)
						T = OutRL;
					else if (MaskedValue >= InRL && T < OutRL)
						T = OutRL;
					else if (MaskedValue >= InRH && T < OutRH)
						T = OutRH;
					else if (MaskedValue <= InRH && T > OutRH)
						T = OutRH;
				}
				else if (OutRL > OutRH)
				{
					if (MaskedValue <= InRL && T < OutRL)
						T = OutRL;
					else if (MaskedValue >= InRL && T > OutRL)
						T = OutRL;
					else if (MaskedValue >= InRH && T > OutRH)
						T = OutRH;
					else if (MaskedValue <= InRH && T < OutRH)
						T = OutRH;
				}
			}

			if (SignalIO == "None")
			{
				// With SignalIO None the raw value is only shifted by DecimalPoint, so raw 1234
				// with DecimalPoint 2 gives 12.34.
				RetValue = (float)(T / System.Math.Pow(10, DecimalPoint));
			}
			else
			{
				RetValue = (float)T;
			}
		}
		catch
		{
			// The double math here produces NaN or infinity instead of throwing, so non-finite
			// results reach the check below, which gives -7.
			Status = -7;
			return;
		}

		if (float.IsInfinity(RetValue) || float.IsNaN(RetValue))
		{
			Status = -7;
			return;
		}

		TagValue = RetValue;
		return;
	}
	else if (tagType == "D")
	{
		// 1. Get Data from T_LineDigital

		string sql1;
		string OnChar;
		string OffChar;

		OnChar = OffChar = "";

		try
		{
			sql1 = "SELECT * FROM T_LineDigital WHERE TagName = @TagName";
			command.CommandText = sql1;
			command.Parameters.Clear();
			command.Parameters.Add(new SqlParameter("@TagName", TagName));

			reader = command.ExecuteReader();

			// Status -4 stays if there is no T_LineDigital row, but TagValue is still set from bit
			// 0 before the return.
			Status = -4;
			if (reader.Read())
			{
				OnChar = (string)reader["OnChar"];
				OffChar = (string)reader["OffChar"];
				Status = 1;
			}
			reader.Close();

			// Only bit 0 counts: raw 6 (binary 110) is off and raw 7 is on.
			if ((RawValue & 1) == 0)
			{
				TagValue = 0;
				if (Status == -4) return;
				TagString = OffChar;
			}
			else
			{
				TagValue = 1;
				if (Status == -4) return;
				TagString = OnChar;
			}
			Status = 1;
		}
		catch
		{
			Status = -4;
		}
	}
}

/// <summary>
/// Does the same conversion as ProcIntToTagValue for a floating-point raw reading, without bit
/// masking. SignalIO must be Lin, None, SQRT or String. None passes the value through without
/// dividing by 10^DecimalPoint. DataType Double keeps double precision; any other DataType narrows
/// the result to float. Digital tags count any non-zero raw value as on.
/// </summary>
[Microsoft.SqlServer.Server.SqlProcedure]
public static void ProcDoubleToTagValue(string TagName, string DataType, double RawValue, out int Status, out double TagValue, out string TagString)
{
	Status = -1;
	TagValue = 0;
	TagString = "";
	SqlConnection connection = new SqlConnection("context connection=true");
	connection.Open();

	// Get Data Type

	SqlCommand command = new SqlCommand("SELECT Type FROM T_TagName WHERE TagName = @TagName", connection);
	command.Parameters.Add(new SqlParameter("@TagName", TagName));
	string tagType = "";

	tagType = (string)command.ExecuteScalar();
	if (tagType == null)
	{
		Status = -5;
		return;
	}

	SqlDataReader reader;

	if (tagType == "A")
	{
		// 1. Get Data from T_LinearAnalog

		string sql1;
		sql1 = "SELECT * FROM T_LinearAnalog WHERE TagName = @TagName";
		command.CommandText = sql1;
		command.Parameters.Clear();
		command.Parameters.Add(new SqlParameter("@TagName", TagName));

		reader = command.ExecuteReader();

		string SignalIO;
		string StringConvertMethod;
		string TableField;
		double InRL, InRH, OutRL, OutRH;
		int DecimalPoint;

		SignalIO = StringConvertMethod = TableField = "";
		InRL = InRH = OutRL = OutRH = 0;
		DecimalPoint = 0;

		if (reader.Read())
		{
			SignalIO = (string)reader["SignalIO"];
			InRL = (double)reader["InRL"];
			InRH = (double)reader["InRH"];
			OutRL = (double)reader["OutRL"];
			OutRH = (double)reader["OutRH"];
			if (!reader.IsDBNull(6))
			{
				DecimalPoint = (int)reader["DecimalPoint"];
			}
			if (!reader.IsDBNull(7))
			{
				StringConvertMethod = (string)reader["StringConvertMethod"];
			}
			if (!reader.IsDBNull(8))
			{
				TableField = (string)reader["EngineeringUnit"];
			}
			Status = 0;
		}
		reader.Close();
		if (Status == -1)
			return;

		// Mask Unavailable
		if (SignalIO != "Lin" && SignalIO != "None" && SignalIO != "SQRT" && SignalIO != "String")
		{
			// Without bit masking, only these four signal kinds can be applied to a floating-point
			// value, so bit-width and BCD kinds are refused with -1.
			Status = -1;
			return;
		}

		// InputRange Check
		if (StoredProcedures.InputRangeCheck(DataType, SignalIO, InRL, InRH) == -1)
		{
			Status = -6;
			return;
		}

		// Range Check
		if (RawValue < InRL || RawValue > InRH)
		{
			Status = -11;
			return;
		}
		else if (SignalIO == "String")
		{
			switch (StringConvertMethod)
			{
				case "TABLE":
					if (StoredProcedures.RawValueToString(connection, RawValue, OutRL, OutRH, TableField, out TagString) == 0)
					{
						TagValue = RawValue;
						Status = 1;
					}
					else
					{
						TagValue = RawValue;
						Status = -2;
					}
					break;

				case "QUERY":
					if (StoredProcedures.QueryToString(connection, TableField, RawValue, out TagString) == 0)
					{
						TagValue = RawValue;
						Status = 1;
					}
					else
					{
						TagValue = RawValue;
						Status = -3;
					}
					break;

				default:
					TagValue = RawValue;
					Status = -2;
					break;
			}

			return;
		}

		double T;
		try
		{
			if (SignalIO == "SQRT")
			{
				T = System.Math.Sqrt(RawValue - InRL) / System.Math.Sqrt(InRH - InRL) * (OutRH - OutRL) + OutRL;
			}
			else if (SignalIO == "None")
			{
				T = RawValue;
			}
			else
			{
				T = (RawValue - InRL) / (InRH - InRL) * (OutRH - OutRL) + OutRL;
			}

			// Saturation process

			if (SignalIO != "None")
			{
				if (OutRL < OutRH)
				{
					if (RawValue <= InRL && T > OutRL)
						T = OutRL;
					else if (RawValue >= InRL && T < OutRL)
						T = OutRL;
					else if (RawValue >= InRH && T < OutRH)
						T = OutRH;
					else if (RawValue <= InRH && T > OutRH)
						T = OutRH;
				}
				else if (OutRL > OutRH)
				{
					if (RawValue <= InRL && T < OutRL)
						T = OutRL;
					else if (RawValue >= InRL && T > OutRL)
						T = OutRL;
					else if (RawValue >= InRH && T > OutRH)
						T = OutRH;
					else if (RawValue <= InRH && T < OutRH)
						T = OutRH;
				}
			}
		}
		catch
		{
			Status = -7;
			return;
		}

		// Double keeps T unrounded. Other types narrow to float, where a finite double beyond
		// float's range becomes infinity and gives -7; for example 1e39 is finite as a double but
		// infinite as a float.
		if (DataType == "Double")
		{
			if (double.IsInfinity(T) || double.IsNaN(T))
			{
				Status = -7;
				return;
			}
		}
		else
		{
			float RetValue = (float)T;
			if (float.IsInfinity(RetValue) || float.IsNaN(RetValue))
			{
				Status = -7;
				return;
			}
			TagValue = RetValue;
			return;
		}
	
		TagValue = T;
		return;
	}
	else if(tagType == "D")
	{
		// 1. Get Data from T_LineDigital

		string sql1;
		sql1 = "SELECT * FROM T_LineDigital WHERE TagName = @TagName";
		command.CommandText = sql1;
		command.Parameters.Clear();
		command.Parameters.Add(new SqlParameter("@TagName", TagName));

		reader = command.ExecuteReader();

		string OnChar;
		string OffChar;

		OnChar = OffChar = "";

		Status = -4;
		if (reader.Read())
		{
			OnChar = (string)reader["OnChar"];
			OffChar = (string)reader["OffChar"];
			Status = 1;
		}
		reader.Close();

		// Unlike the integer version, a missing digital row returns before TagValue is set, so it
		// stays 0.
		if (Status == -4)
			return;

		// Any non-zero value counts as on, including 0.5 and negatives.
		if (RawValue == 0)
		{
			TagValue = 0;
			TagString = OffChar;
		}
		else
		{
			TagValue = 1;
			TagString = OnChar;
		}

		Status = 1;
	}
}

/// <summary>
/// Extracts the meaningful bits of RawValue for the DataType and SignalIO pair. Binary kinds keep
/// the low 8, 12, 13, 15, 16 or 32 bits through MaskBinary and sign-extend when the signed group
/// names a sign bit. 3BCD, 4BCD and BCD decode 3, 4 or 8 BCD digits through MaskBCD. It returns -1
/// for an unsupported pair or an invalid BCD digit, which the caller reports as Status -1.
/// </summary>
private static int Mask(string DataType, string SignalIO, int RawValue, out double MaskedValue)
{
	int iRet;
	iRet = 0;
	MaskedValue = 0;

	switch (DataType)
	{
		case "16Bit(Signed)":

			switch (SignalIO)
			{
				case "None":
					// In the 16Bit(Signed) group the sign bit is the top bit of each width; for
					// example, 8BN masks with 0x00FF and treats 0x0080 as negative.
					MaskedValue = StoredProcedures.MaskBinary(0xFFFF, 0x8000, RawValue);
					break;

				case "8BN":
					MaskedValue = StoredProcedures.MaskBinary(0x00FF, 0x0080, RawValue);
					break;

				case "12BN":
					MaskedValue = StoredProcedures.MaskBinary(0x0FFF, 0x0800, RawValue);
					break;

				case "13BN":
					MaskedValue = StoredProcedures.MaskBinary(0x1FFF, 0x1000, RawValue);
					break;

				case "15BN":
					MaskedValue = StoredProcedures.MaskBinary(0x7FFF, 0x4000, RawValue);
					break;

				case "3BCD":
					if (StoredProcedures.MaskBCD(3, RawValue, out MaskedValue) == -1)
						iRet = -1;
					break;

				case "4BCD":
					if (StoredProcedures.MaskBCD(4, RawValue, out MaskedValue) == -1)
						iRet = -1;
					break;

				case "Lin":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFF, 0x8000, RawValue);
					break;

				case "SQRT":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFF, 0x8000, RawValue);
					break;

				case "String":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFF, 0x8000, RawValue);
					break;

				default:
					iRet = -1;
					break;

			}
			break;

		case "16Bit(UnSigned)":
		
			switch (SignalIO)
			{
				case "None":
					// The unsigned and HEX groups pass a zero sign mask, so the bits read as a
					// non-negative number; raw -1 under 16Bit(UnSigned) with None gives 65535.
					MaskedValue = StoredProcedures.MaskBinary(0xFFFF, 0x0000, RawValue);
					break;

				case "8BN":
					MaskedValue = StoredProcedures.MaskBinary(0x00FF, 0x0000, RawValue);
					break;

				case "12BN":
					MaskedValue = StoredProcedures.MaskBinary(0x0FFF, 0x0000, RawValue);
					break;

				case "13BN":
					MaskedValue = StoredProcedures.MaskBinary(0x1FFF, 0x0000, RawValue);
					break;

				case "15BN":
					MaskedValue = StoredProcedures.MaskBinary(0x7FFF, 0x0000, RawValue);
					break;

				case "3BCD":
					if (StoredProcedures.MaskBCD(3, RawValue, out MaskedValue) == -1)
						iRet = -1;
					break;

				case "4BCD":
					if (StoredProcedures.MaskBCD(4, RawValue, out MaskedValue) == -1)
						iRet = -1;
					break;

				case "Lin":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFF, 0x0000, RawValue);
					break;

				case "SQRT":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFF, 0x0000, RawValue);
					break;

				case "String":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFF, 0x0000, RawValue);
					break;

				default:
					iRet = -1;
					break;
			}
			break;

		case "16Bit(HEX)":
		
			switch (SignalIO)
			{
				case "None":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFF, 0x0000, RawValue);
					break;

				case "8BN":
					MaskedValue = StoredProcedures.MaskBinary(0x00FF, 0x0000, RawValue);
					break;

				case "12BN":
					MaskedValue = StoredProcedures.MaskBinary(0x0FFF, 0x0000, RawValue);
					break;

				case "13BN":
					MaskedValue = StoredProcedures.MaskBinary(0x1FFF, 0x0000, RawValue);
					break;

				case "15BN":
					MaskedValue = StoredProcedures.MaskBinary(0x7FFF, 0x0000, RawValue);
					break;

				case "3BCD":
					if (StoredProcedures.MaskBCD(3, RawValue, out MaskedValue) == -1)
					{
						iRet = -1;
					}
					break;

				case "4BCD":
					if (StoredProcedures.MaskBCD(4, RawValue, out MaskedValue) == -1)
					{
						iRet = -1;
					}
					break;

				case "Lin":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFF, 0x0000, RawValue);
					break;

				case "SQRT":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFF, 0x0000, RawValue);
					break;

				case "String":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFF, 0x0000, RawValue);
					break;

				default:
					iRet = -1;
					break;
			}
			break;

		// The BCD data types accept only None, Lin, SQRT and String here and mask these as plain
		// binary; BCD digit decoding is selected through the 3BCD, 4BCD or BCD signal kinds.
		case "16Bit(BCD)":
		
			switch (SignalIO)
			{
				case "None":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFF, 0x0000, RawValue);
					break;

				case "Lin":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFF, 0x0000, RawValue);
					break;

				case "SQRT":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFF, 0x0000, RawValue);
					break;

				case "String":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFF, 0x0000, RawValue);
					break;

				default:
					iRet = -1;
					break;
			}
			break;

		case "32Bit(Signed)":
		
			switch (SignalIO)
			{
				case "None":
					// With all 32 bits kept and bit 31 as sign, raw -5 comes back as -5. The
					// unsigned 32-bit groups turn the same raw value into 4294967291.
					MaskedValue = StoredProcedures.MaskBinary(0xFFFFFFFF, 0x80000000, RawValue);
					break;

				case "Lin":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFFFFFF, 0x80000000, RawValue);
					break;

				case "SQRT":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFFFFFF, 0x80000000, RawValue);
					break;

				case "BCD":
					if(StoredProcedures.MaskBCD(8, RawValue, out MaskedValue) == -1)
					{
						iRet = -1;
					}
					break;

				case "String":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFFFFFF, 0x80000000, RawValue);
					break;

				default:
					iRet = -1;
					break;
			}
			break;

		case "32Bit(UnSigned)":
		
			switch (SignalIO)
			{
				case "None":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFFFFFF, 0x00000000, RawValue);
					break;

				case "Lin":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFFFFFF, 0x00000000, RawValue);
					break;

				case "SQRT":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFFFFFF, 0x00000000, RawValue);
					break;

				case "BCD":
					if (StoredProcedures.MaskBCD(8, RawValue, out MaskedValue) == -1)
						iRet = -1;
					break;

				case "String":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFFFFFF, 0x00000000, RawValue);
					break;

				default:
					iRet = -1;
					break;
			}
			break;

		case "32Bit(HEX)":
		
			switch (SignalIO)
			{
				case "None":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFFFFFF, 0x00000000, RawValue);
					break;

				case "Lin":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFFFFFF, 0x00000000, RawValue);
					break;

				case "SQRT":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFFFFFF, 0x00000000, RawValue);
					break;

				case "BCD":
					if (StoredProcedures.MaskBCD(8, RawValue, out MaskedValue) == -1)
						iRet = -1;
					break;

				case "String":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFFFFFF, 0x00000000, RawValue);
					break;

				default:
					iRet = -1;
					break;
			}
			break;

		case "32Bit(BCD)":

			switch (SignalIO)
			{
				case "None":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFFFFFF, 0x00000000, RawValue);
					break;

				case "Lin":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFFFFFF, 0x00000000, RawValue);
					break;

				case "SQRT":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFFFFFF, 0x00000000, RawValue);
					break;

				case "String":
					MaskedValue = StoredProcedures.MaskBinary(0xFFFFFFFF, 0x00000000, RawValue);
					break;

				default:
					iRet = -1;
					break;
			}
			break;

		case "8Bit(Signed)":

			switch (SignalIO)
			{
				case "None":
					MaskedValue = StoredProcedures.MaskBinary(0x00FF, 0x0080, RawValue);
					break;

				case "Lin":
					MaskedValue = StoredProcedures.MaskBinary(0x00FF, 0x0080, RawValue);
					break;

				case "SQRT":
					MaskedValue = StoredProcedures.MaskBinary(0x00FF, 0x0080, RawValue);
					break;

				case "String":
					MaskedValue = StoredProcedures.MaskBinary(0x00FF, 0x0080, RawValue);
					break;

				default:
					iRet = -1;
					break;
			}
			break;

		case "8Bit(UnSigned)":
		
			switch (SignalIO)
			{
				case "None":
					MaskedValue = StoredProcedures.MaskBinary(0x00FF, 0x0000, RawValue);
					break;

				case "Lin":
					MaskedValue = StoredProcedures.MaskBinary(0x00FF, 0x0000, RawValue);
					break;

				case "SQRT":
					MaskedValue = StoredProcedures.MaskBinary(0x00FF, 0x0000, RawValue);
					break;

				case "String":
					MaskedValue = StoredProcedures.MaskBinary(0x00FF, 0x0000, RawValue);
					break;

				default:
					iRet = -1;
					break;
			}
			break;

		case "8Bit(HEX)":

			switch (SignalIO)
			{
				case "None":
					MaskedValue = StoredProcedures.MaskBinary(0x00FF, 0x0000, RawValue);
					break;

				case "Lin":
					MaskedValue = StoredProcedures.MaskBinary(0x00FF, 0x0000, RawValue);
					break;

				case "SQRT":
					MaskedValue = StoredProcedures.MaskBinary(0x00FF, 0x0000, RawValue);
					break;

				case "String":
					MaskedValue = StoredProcedures.MaskBinary(0x00FF, 0x0000, RawValue);
					break;

				default:
					iRet = -1;
					break;
			}
			break;

		case "8Bit(BCD)":

			switch (SignalIO)
			{
				case "None":
					MaskedValue = StoredProcedures.MaskBinary(0x00FF, 0x0000, RawValue);
					break;

				case "Lin":
					MaskedValue = StoredProcedures.MaskBinary(0x00FF, 0x0000, RawValue);
					break;

				case "SQRT":
					MaskedValue = StoredProcedures.MaskBinary(0x00FF, 0x0000, RawValue);
					break;

				case "String":
					MaskedValue = StoredProcedures.MaskBinary(0x00FF, 0x0000, RawValue);
					break;

				default:
					iRet = -1;
					break;
			}
			break;

		default:
			iRet = -1;
			break;
	}
	return iRet;
}

/// <summary>
/// Validates the configured input range for the DataType and SignalIO pair and returns 0 when it is
/// acceptable, -1 otherwise. Integer data types first require whole-number limits, even for String.
/// Each signal kind then requires the limits to fit its bit width or BCD digit count and InRL to be
/// strictly below InRH. String skips the limit check, Float bounds the limits by float's finite
/// range, and Double only needs InRL &lt; InRH. A DataType not listed matches no case and returns
/// 0.
/// </summary>
private static int InputRangeCheck(string DataType, string SignalIO, double InRL, double InRH)
{
	int iRet;
	iRet = 0;

	switch (DataType)
	{
		case "16Bit(Signed)":

			// Math.Round(x) != x flags a fractional limit, so 10.5 fails and 10.0 passes.
			if (System.Math.Round(InRL) != InRL || System.Math.Round(InRH) != InRH)
			{
				iRet = -1;
				break;
			}

			switch (SignalIO)
			{
				case "String":
					break;

				case "None":
					// Unary minus binds tighter than the shift, so -1 << 15 is (-1) << 15 =
					// -32768, and (1 << 15) - 1 is 32767.
					if (InRL < -1 << 15 || InRH > (1 << 15) - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "8BN":
					// Under the signed group, 8BN allows -128..127, 12BN -2048..2047, 13BN
					// -4096..4095 and 15BN -16384..16383.
					if (InRL < -1 << 7 || InRH > (1 << 7) - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "12BN":
					if (InRL < -1 << 11 || InRH > (1 << 11) - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "13BN":
					if (InRL < -1 << 12 || InRH > (1 << 12) - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "15BN":
					if (InRL < -1 << 14 || InRH > (1 << 14) - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "3BCD":
					if (InRL < 0 || InRH > 999 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "4BCD":
					if (InRL < 0 || InRH > 9999 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "Lin":
					if (InRL < -1 << 15 || InRH > (1 << 15) - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "SQRT":
					if (InRL < -1 << 15 || InRH > (1 << 15) - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				default:
					iRet = -1;
					break;
			}

			break;

		case "16Bit(UnSigned)":
		
			if (System.Math.Round(InRL) != InRL || System.Math.Round(InRH) != InRH)
			{
				iRet = -1;
				break;
			}

			switch (SignalIO)
			{
				case "String":
					break;

				case "None":
					// (1 << 15) * 2 - 1 is 65535. The unsigned limits for 8BN, 12BN, 13BN and 15BN
					// work out to 255, 4095, 8191 and 32767.
					if (InRL < 0 || InRH > (1 << 15) * 2 - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "8BN":
					if (InRL < 0 || InRH > (1 << 7) * 2 - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "12BN":
					if (InRL < 0 || InRH > (1 << 11) * 2 - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "13BN":
					if (InRL < 0 || InRH > (1 << 12) * 2 - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "15BN":
					if (InRL < 0 || InRH > (1 << 14) * 2 - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "3BCD":
					if (InRL < 0 || InRH > 999 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "4BCD":
					if (InRL < 0 || InRH > 9999 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "Lin":
					if (InRL < 0 || InRH > (1 << 15) * 2 - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "SQRT":
					if (InRL < 0 || InRH > (1 << 15) * 2 - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				default:
					iRet = -1;
					break;
			}
			break;

		case "16Bit(HEX)":
		
			if (System.Math.Round(InRL) != InRL || System.Math.Round(InRH) != InRH)
			{
				iRet = -1;
				break;
			}

			switch (SignalIO)
			{
				case "String":
					break;

				case "None":
					if (InRL < 0 || InRH > (1 << 15) * 2 - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "8BN":
					if (InRL < 0 || InRH > (1 << 7) * 2 - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "12BN":
					if (InRL < 0 || InRH > (1 << 11) * 2 - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "13BN":
					if (InRL < 0 || InRH > (1 << 12) * 2 - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "15BN":
					if (InRL < 0 || InRH > (1 << 14) * 2 - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "3BCD":
					if (InRL < 0 || InRH > 999 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "4BCD":
					if (InRL < 0 || InRH > 9999 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "Lin":
					if (InRL < 0 || InRH > (1 << 15) * 2 - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "SQRT":
					if (InRL < 0 || InRH > (1 << 15) * 2 - 1 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				default:
					iRet = -1;
					break;
			}
			break;

		case "16Bit(BCD)":
		
			if (System.Math.Round(InRL) != InRL || System.Math.Round(InRH) != InRH)
			{
				iRet = -1;
				break;
			}

			switch (SignalIO)
			{
				case "String":
					break;

				default:

					// 16Bit(BCD) accepts four decimal digits, 0..9999, for every signal kind
					// except String.
					if (InRL < 0 || InRH > 9999 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}
			}
			break;

		case "32Bit(Signed)":
		
			if (System.Math.Round(InRL) != InRL || System.Math.Round(InRH) != InRH)
			{
				iRet = -1;
				break;
			}

			switch (SignalIO)
			{
				case "None":
					// int.MinValue and int.MaxValue bound the signed 32-bit kinds, while BCD
					// allows eight digits, 0..99999999.
					if (InRL < int.MinValue || InRH > int.MaxValue || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "Lin":
					if (InRL < int.MinValue || InRH > int.MaxValue || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "SQRT":
					if (InRL < int.MinValue || InRH > int.MaxValue || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "BCD":
					if (InRL < 0 || InRH > 99999999D || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "String":
					break;

				default:
					iRet = -1;
					break;
			}
			break;

		case "32Bit(UnSigned)":
		
			if (System.Math.Round(InRL) != InRL || System.Math.Round(InRH) != InRH)
			{
				iRet = -1;
				break;
			}

			switch (SignalIO)
			{
				case "None":
					if (InRL < 0 || InRH > 4294967296D || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "Lin":
					if (InRL < 0 || InRH > 4294967296D || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "SQRT":
					if (InRL < 0 || InRH > 4294967296D || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "BCD":
					if (InRL < 0 || InRH > 99999999D || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "String":
					break;

				default:
					iRet = -1;
					break;
			}
			break;

		case "32Bit(HEX)":
		
			if (System.Math.Round(InRL) != InRL || System.Math.Round(InRH) != InRH)
			{
				iRet = -1;
				break;
			}

			switch (SignalIO)
			{
				case "None":
					if (InRL < 0 || InRH > 4294967296D || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "Lin":
					if (InRL < 0 || InRH > 4294967296D || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "SQRT":
					if (InRL < 0 || InRH > 4294967296D || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "BCD":
					if (InRL < 0 || InRH > 99999999D || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "String":
					break;

				default:
					iRet = -1;
					break;
			}
			break;

		case "32Bit(BCD)":
		
			if (System.Math.Round(InRL) != InRL || System.Math.Round(InRH) != InRH)
			{
				iRet = -1;
				break;
			}

			switch (SignalIO)
			{
				case "String":
					break;

				default:

					if (InRL < 0 || InRH > 99999999D || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

			}
			break;

		case "Float":
		
			switch (SignalIO)
			{
				case "String":
					break;

				default:

					// float.MinValue is the most negative finite float, about -3.4e38, so both
					// limits must lie within float's finite range.
					if (InRL < float.MinValue || InRH > float.MaxValue || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}
			}
			break;

		case "Double":
		
			switch (SignalIO)
			{
				case "String":
					break;

				default:
					if (InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

			}
			break;

		case "8Bit(Signed)":

			if (System.Math.Round(InRL) != InRL || System.Math.Round(InRH) != InRH)
			{
				iRet = -1;
				break;
			}

			switch (SignalIO)
			{
				case "None":
					if (InRL < -128 || InRH > 127 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "Lin":
					if (InRL < -128 || InRH > 127 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "SQRT":
					if (InRL < -128 || InRH > 127 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "String":
					break;

				default:
					iRet = -1;
					break;
			}
			break;

		case "8Bit(UnSigned)":
		
			if (System.Math.Round(InRL) != InRL || System.Math.Round(InRH) != InRH)
			{
				iRet = -1;
				break;
			}

			switch (SignalIO)
			{
				case "None":
					if (InRL < 0 || InRH > 255 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "Lin":
					if (InRL < 0 || InRH > 255 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "SQRT":
					if (InRL < 0 || InRH > 255 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "String":
					break;

				default:
					iRet = -1;
					break;
			}
			break;

		case "8Bit(HEX)":
		
			if (System.Math.Round(InRL) != InRL || System.Math.Round(InRH) != InRH)
			{
				iRet = -1;
				break;
			}

			switch (SignalIO)
			{
				case "None":
					if (InRL < 0 || InRH > 255 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "Lin":
					if (InRL < 0 || InRH > 255 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "SQRT":
					if (InRL < 0 || InRH > 255 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

				case "String":
					break;

				default:
					iRet = -1;
					break;

			}
			break;

		case "8Bit(BCD)":

			if (System.Math.Round(InRL) != InRL || System.Math.Round(InRH) != InRH)
			{
				iRet = -1;
				break;
			}

			switch (SignalIO)
			{
				case "String":
					break;

				default:
					if (InRL < 0 || InRH > 99 || InRL >= InRH)
					{
						iRet = -1;
						break;
					}
					else
					{
						break;
					}

			}
			break;
	}
	return iRet;
}

/// <summary>
/// Keeps the bits selected by Mask and, if SignBitMask is set in the result, reads them as a two's
/// complement negative of that width. Example: Mask 0x00FF, sign 0x0080 and raw 0xF0 (240) has the
/// sign bit set, so (0xF0 ^ 0xFF) + 1 = 0x10 and the result is -16. With a zero SignBitMask the
/// result is the unsigned masked value.
/// </summary>
private static double MaskBinary(uint Mask, uint SignBitMask, int RawValue)
{
	uint Unsigned32Value;
	double Double64Value;

	Unsigned32Value = (uint)RawValue;
	Unsigned32Value = Unsigned32Value & Mask;

	if ((Unsigned32Value & SignBitMask) == 0)
	{
		Double64Value = Unsigned32Value;
	}
	else
	{
		// + binds tighter than &, so this computes ((x ^ Mask) + 1) & Mask, and the final & keeps
		// the negation within the width. For 32 bits and raw int.MinValue, uint arithmetic gives
		// 0x80000000, so the result is -2147483648.
		Double64Value = -1.0d * ((Unsigned32Value ^ Mask) + 1 & Mask);
	}

	return Double64Value;
}

/// <summary>
/// Decodes Digit BCD nibbles from the low end of RawValue into a decimal Result and returns -1 if
/// any nibble is above 9. Example: Digit 3 and raw 0x0123 give 3 + 2*10 + 1*100 = 123. Nibbles
/// beyond Digit are ignored. Result is filled even on error; for example, 0x00A gives 10 with a
/// return of -1.
/// </summary>
private static int MaskBCD(int Digit, int RawValue, out double Result)
{
	double Accumulator;
	int LsdMask, BcdValue;
	int Mark;
	bool BcdError;
	Mark = 1;
	Accumulator = 0;
	BcdError = false;

	// Extract from lowest
	for (int I = 1; I <= Digit; I++)
	{
		BcdValue = RawValue & 0x0F;
		if (BcdValue > 9)
			BcdError = true;
		Accumulator = Accumulator + BcdValue * Mark;
		Mark = Mark * 10;
		// The shift brings the next nibble into the low four bits for the next pass.
		RawValue = RawValue >> 4;
	}

	Result = Accumulator;

	if (BcdError)
		return -1;
	else
		return 0;
}

/// <summary>
/// Turns a value into text by picking a row from a table. TableField is "Table.Field". The value is
/// rounded to the nearest integer, wrapped by a remainder into the span starting at OutRL, and used
/// as a 1-based row position among the rows returned by selecting that field. Returns 0 with
/// TagString set when that row exists, otherwise -1 and an empty string.
/// </summary>
private static int RawValueToString(SqlConnection connection, double MaskedValue, double OutRL, double OutRH, string TableField, out string TagString)
{
	int iRet;

	int tagOutRL;
	int tagOutRH;
	int index;

	string TableName;
	string FieldName;

	try
	{
		index = (int)(System.Math.Floor(MaskedValue + 0.5));
		tagOutRL = (int)(System.Math.Floor(OutRL + 0.5));
		tagOutRH = (int)(System.Math.Floor(OutRH + 0.5));
		// Example: OutRL 1, OutRH 5 and value 7 give (7 - 1) % 4 + 1 = 3, so the third row is
		// taken. The C# remainder keeps the sign of the dividend, so value 0 gives -1 % 4 + 1 = 0,
		// which finds nothing. OutRL equal to OutRH makes the remainder divide by zero, which is
		// caught as -1.
		index = (index - tagOutRL) % (tagOutRH - tagOutRL) + tagOutRL;

		int i;
		i = TableField.IndexOf(".");
		TableName = TableField.Substring(0, i);
		FieldName = TableField.Substring(i + 1);
	}
	catch
	{
		TagString = "";
		return -1;
	}

	SqlCommand command = new SqlCommand("SELECT [" + FieldName.Replace("]", "]]") + "] FROM [" +
		TableName.Replace("]", "]]") + "]", connection);
	SqlDataReader reader;
	try
	{
		reader = command.ExecuteReader();
	}
	catch
	{
		TagString = "";
		return -1;
	}

	bool found;
	// Positions below 1 can never be found.
	if (index < 1)
	{
		found = false;
	}
	else
	{
		found = true;
	}

	// Reads index rows. Once Read returns false the flag stays false, so asking for row 6 of a
	// 5-row result fails.
	for (int i = 1; i <= index; i++)
	{
		if (!reader.Read())
			found = false;
	}

	if (found)
	{
		// The cell is cast to string, so a NULL or non-string value throws out of this method.
		TagString = (string)reader[0];
		iRet = 0;
	}
	else
	{
		TagString = "";
		iRet = -1;
	}

	reader.Close();
	return iRet;
}

private static int QueryToString(SqlConnection connection, string QueryString, double MaskedValue, out string TagString)
{
	SqlCommand command = new SqlCommand(QueryString, connection);
	command.Parameters.Add(new SqlParameter("@VALUE", MaskedValue));
	TagString = "";
	bool succeeded;
	try
	{
		TagString = command.ExecuteScalar().ToString();
		succeeded = true;
	}
	catch
	{
		succeeded = false;
	}
	if(succeeded)
	{
		return 0;
	}
	else
	{
		return -1;
	}
}
/// <summary>
/// Drops every object whose name starts with one of the data prefixes the save procedures use,
/// empties the four bookkeeping tables, then shrinks the current database, targeting 10 percent
/// free space. Errors in the listing, the truncates and the shrink are swallowed, but an error from
/// a DROP is not caught and stops the procedure.
/// </summary>
[Microsoft.SqlServer.Server.SqlProcedure]
public static void ProcDataTableClear()
{
	SqlConnection connection = new SqlConnection("context connection=true");
	connection.Open();

	SqlCommand command;
	string sql;

	// Each substring length equals the length of its prefix (for example, 'D_CfAlarm_' is 10
	// characters), so names are matched by prefix.
	command = new SqlCommand(
		"SELECT name FROM sysobjects WHERE " +
		"substring(name, 1, 14) = 'D_ProcessData_'" +
		" OR substring(name, 1, 13) = 'D_ActualData_'" +
		" OR substring(name, 1, 12) = 'D_SramAlarm_'" +
		" OR substring(name, 1, 10) = 'D_CfAlarm_'" +
		" OR substring(name, 1, 11) = 'D_SramSamp_'" +
		" OR substring(name, 1, 9) = 'D_CfSamp_'" +
		" OR substring(name, 1, 15) = 'D_CfScreenFile_'",
		connection);

	ArrayList TableLists;
	TableLists = new ArrayList();
	try
	{
		SqlDataReader reader;
		reader = command.ExecuteReader();
		while (reader.Read())
		{
			TableLists.Add((string)reader["name"]);
		}
		reader.Close();
	}
	catch
	{
	}
	
	// The names are collected and the reader closed before any DROP runs, because the context
	// connection cannot run another command while a reader is open.
	SqlCommand command2;
	command2 = new SqlCommand();
	command2.Connection = connection;

	for (int i = 0; i < TableLists.Count; i++)
	{
		command2.CommandText = "drop table [" + ((string)TableLists[i]).Replace("]", "]]") + "]";
		command2.ExecuteNonQuery();
	}

	SqlCommand command3;
	command3 = new SqlCommand();
	command3.Connection = connection;

	// TRUNCATE errors, such as a missing table, are ignored so the remaining steps still run.
	command3.CommandText = "truncate table D_CfAlarmLastId";
	try
	{
		command3.ExecuteNonQuery();
	}
	catch
	{
	}

	command3.CommandText = "truncate table D_CfSampLastDatetime";
	try
	{
		command3.ExecuteNonQuery();
	}
	catch
	{
	}

	command3.CommandText = "truncate table D_SramAlarmLastId";
	try
	{
		command3.ExecuteNonQuery();
	}
	catch
	{
	}

	command3.CommandText = "truncate table D_SramSampLastDatetime";
	try
	{
		command3.ExecuteNonQuery();
	}
	catch
	{
	}

	SqlCommand command4;
	command4 = new SqlCommand();
	command4.Connection = connection;

	// Database id 0 means the current database, and 10 is the percentage of free space to leave
	// after shrinking.
	command4.CommandText = "DBCC SHRINKDATABASE(0, 10)";
	try
	{
		command4.ExecuteNonQuery();
	}
	catch
	{
	}
}
/// <summary>
/// Tracks consecutive out-of-limit readings for a tag in T_LimitControl.CountNow and reports edges
/// through Status. Status is 1 when the count first reaches Count, 2 when a reading returns inside
/// after the count had reached Count, 0 otherwise, and -1 if the tag has no row. On Status 1 with
/// e-mail enabled, Message is sent as the subject to each address in EMailListID, and Status
/// becomes -2 if any send fails or no address exists. DeviceListID is returned to the caller.
/// </summary>
[Microsoft.SqlServer.Server.SqlProcedure]
public static void ProcLimitControl(string TagName, double TagValue, out int Status, out int DeviceListID)
{
	Status = -1;
	DeviceListID = 0;

	double LCL, CL, UCL;
	int Count, EMailListID;
	int CountNow;
	string Message;
	Boolean EMailEnabled, DeviceEnabled;

	LCL = CL = UCL = 0;
	Count = EMailListID = 0;
	CountNow = 0;
	Message = "";
	EMailEnabled = DeviceEnabled = false;

	SqlConnection connection = new SqlConnection("context connection=true");
	connection.Open();
	SqlCommand command = new SqlCommand("SELECT * FROM T_LimitControl WHERE TagName = @TagName", connection);
	command.Parameters.Add(new SqlParameter("@TagName", TagName));
	SqlDataReader reader;
	reader = command.ExecuteReader();

	if (reader.Read())
	{
		LCL = (double)reader["LCL"];
		CL = (double)reader["CL"];
		UCL = (double)reader["UCL"];
		Count = (int)reader["Count"];
		Message = (string)reader["Message"];
		EMailEnabled = (Boolean)reader["EMailEnabled"];
		// Ordinals 7, 9 and 10 are checked as the nullable EMailListID, DeviceListID and CountNow
		// columns, so the table's column order must match.
		if (!reader.IsDBNull(7))
		{
			EMailListID = (int)reader["EMailListID"];
		}
		DeviceEnabled = (Boolean)reader["DeviceEnabled"];
		if (!reader.IsDBNull(9))
		{
			DeviceListID = (int)reader["DeviceListID"];
		}
		if (!reader.IsDBNull(10))
		{
			CountNow = (int)reader["CountNow"];
		}
		Status = 0;
	}
	reader.Close();

	if (Status == -1)
		return;

	int OldCount;
	OldCount = CountNow;
	// A reading equal to LCL or UCL counts as inside. Example with Count 3: three out-of-limit
	// readings move CountNow 0, 1, 2, 3, and the third gives Status 1. A fourth gives 0, and the
	// next inside reading resets CountNow to 0 with Status 2. With Count 0, Status 1 never occurs
	// and every inside reading gives 2.
	if (TagValue < LCL || UCL < TagValue)
	{
		CountNow = CountNow + 1;
		if (OldCount < Count && CountNow >= Count)
			Status = 1;
		else
			Status = 0;
	}
	else
	{
		CountNow = 0;
		if (OldCount >= Count)
			Status = 2;
		else
			Status = 0;
	}

	// CountNow is written back only when it changed, so a run of inside readings at 0 causes no
	// update.
	if (CountNow != OldCount)
	{
		command.CommandText = "UPDATE T_LimitControl SET CountNow = @CountNow WHERE TagName = @TagName";
		command.Parameters.Clear();
		command.Parameters.Add(new SqlParameter("@CountNow", CountNow));
		command.Parameters.Add(new SqlParameter("@TagName", TagName));
		command.ExecuteNonQuery();
	}

	if (EMailEnabled && Status == 1)
	{

		// The SMTP settings come from the lowest-ID C_CommonInfo row. The password is decrypted in
		// SQL by DecryptByPassPhrase and converted to nvarchar.
		command.CommandText = "SELECT SMTPServer, SMTPPort, SMTPAuth, SMTPUserName, CONVERT(nvarchar, DecryptByPassPhrase('ENCRYPTION_PASSPHRASE_PLACEHOLDER', CodedSMTPPassWord)) AS SMTPPassword, MailFrom FROM C_CommonInfo WHERE ID = (SELECT MIN(ID) FROM C_CommonInfo)";
		string SMTPServer, UserName, Password, MailFrom;
		int SMTPPort;
		Boolean SMTPAuth;

		SMTPServer = UserName = Password = MailFrom = "";
		SMTPPort = 0;
		SMTPAuth = false;

		reader = command.ExecuteReader();
		if (reader.Read())
		{
			SMTPServer = (string)reader["SMTPServer"];
			SMTPPort = (int)reader["SMTPPort"];
			SMTPAuth = (Boolean)reader["SMTPAuth"];
			if (!reader.IsDBNull(3))
			{
				UserName = (string)reader["SMTPUserName"];
			}
			if (!reader.IsDBNull(4))
			{
				Password = (string)reader["SMTPPassword"];
			}
			MailFrom = (string)reader["MailFrom"];
		}
		reader.Close();

		command.CommandText = "SELECT Address FROM T_EMailList WHERE ID = @ID";
		command.Parameters.Clear();
		command.Parameters.Add(new SqlParameter("@ID", EMailListID));
		reader = command.ExecuteReader();

		// SmtpMailMessage and Smtp come from the MesSqlClr namespace. One message object is
		// reused, and only its To changes for each address.
		SmtpMailMessage message = new SmtpMailMessage();
		message.From = MailFrom;
		message.Subject = Message;
		message.Body = TagName + " = " + TagValue.ToString();
		
		Smtp smtp = new Smtp();
		smtp.SmtpServer = SMTPServer;
		smtp.SmtpPort = SMTPPort;
		// With SMTPAuth set, the stored user name and password go with the Plain method; otherwise
		// no authentication is used.
		if (SMTPAuth)
		{
			smtp.AuthMethod = Smtp.SmtpAuthMethod.Plain;
			smtp.AuthUserName = UserName;
			smtp.AuthPassword = Password;
		}
		else
		{
			smtp.AuthMethod = Smtp.SmtpAuthMethod.None;
		}

		string EMailAddress;
		Boolean addressFound = false;
		// Each address gets its own Send. A failure sets -2, but the loop goes on to the remaining
		// addresses.
		while (reader.Read())
		{
			addressFound = true;
			EMailAddress = (string)reader["Address"];
			message.To = EMailAddress;
			try
			{
				smtp.Send(message);
			}
			catch
			{
				Status = -2;
			}
		}
		reader.Close();
		if (!addressFound)
			Status = -2;
	}
}
/// <summary>
/// Stores SRAM alarm uploads into D_SramAlarm_&lt;ActionID&gt;, using D_SramAlarmLastId for the
/// last stored ID, in the same flow as ProcCfAlarmSave. Dates are parsed here with fixed ja-JP
/// formats rather than a selectable format: "20" is prefixed to a yy/MM/dd date in column 0, so
/// only years 2000 to 2099 can be read.
/// </summary>
[Microsoft.SqlServer.Server.SqlProcedure]
public static void ProcSramAlarmSave(string ActionID, string StationName, int Block, byte[] csv, int SQLTimeout)
{
	SqlConnection connection = new SqlConnection("context connection=true");
	connection.Open();

	SqlCommand command = new SqlCommand("SELECT count(*) FROM sysobjects WHERE " +
		"name = @name", connection);
	command.Parameters.Add(new SqlParameter("@name", "D_SramAlarm_" + ActionID));
	command.CommandTimeout = SQLTimeout;

	if ((int)command.ExecuteScalar() == 0)
	{
		string sql = "CREATE TABLE [dbo].[" + ("D_SramAlarm_" + ActionID).Replace("]", "]]") + "](";
		sql = sql + "[ID] [int] IDENTITY(1,1) NOT NULL,";
		sql = sql + "[StationName] [nvarchar](32) NOT NULL,";
		sql = sql + "[Block] [int] NOT NULL,";
		sql = sql + "[Datetime] [datetime] NOT NULL,";
		sql = sql + "[Kind] [nvarchar](11) NOT NULL,";
		sql = sql + "[Message] [nvarchar](160) NOT NULL,";
		sql = sql + "[Count] [int] NOT NULL,";
		sql = sql + "[TotalTime] [bigint] NOT NULL,";
		sql = sql + "[Level] [int] NOT NULL,";
		sql = sql + "CONSTRAINT [PK_" + ("D_SramAlarm_" + ActionID).Replace("]", "]]") + "] PRIMARY KEY CLUSTERED ([ID] ASC)";
		sql = sql + "WITH (PAD_INDEX  = OFF, IGNORE_DUP_KEY = OFF) ON [PRIMARY]";
		sql = sql + ") ON [PRIMARY]";

		command.CommandText = sql;
		command.ExecuteNonQuery();
	}

	Encoding encoding = Encoding.GetEncoding("shift_jis");
	String decodedCsv = encoding.GetString(csv, 0, csv.Length);
	StringReader reader = new StringReader(decodedCsv);

	ArrayList lines = new ArrayList();
	int lineCount = 0;
	while (true)
	{
		String line;
		line = reader.ReadLine();
		if (line == null) break;
		lines.Add(line);
		lineCount++;
	}

	int recordCount;
	// The three header lines are skipped as in the CF version; fewer than three lines makes the
	// allocations below throw.
	recordCount = lineCount - 3;

	DateTime[] datetime;
	string[] kind;
	string[] message;
	int[] count;
	long[] totaltime;
	int[] level;

	datetime = new DateTime[recordCount];
	kind = new string[recordCount];
	message = new string[recordCount];
	count = new int[recordCount];
	totaltime = new long[recordCount];
	level = new int[recordCount];

	IFormatProvider ifp;
	// The ja-JP DateTimeFormat provides the / and : separators for ParseExact, whatever the thread
	// culture is.
	ifp = (new CultureInfo("ja-JP", false)).DateTimeFormat;
	string[] format;
	format = new string[2];
	// The first format expects two spaces and a one- or two-digit hour; the second expects one
	// space and a two-digit hour. A time matching neither throws and ends the procedure.
	format[0] = "yyyy/MM/dd  H:mm:ss";
	format[1] = "yyyy/MM/dd HH:mm:ss";
	for (int i = 0; i < recordCount; i++)
	{
		string[] fields;
		fields = StoredProcedures.SplitCSVString((string)lines[i + 3] + ",");
		if (fields[1].Length > 0)
		{
			datetime[i] = DateTime.ParseExact("20" + fields[0] + " " + fields[1], format, ifp, DateTimeStyles.None);
			if (Thread.CurrentThread.CurrentCulture.Name == "ja-JP")
				kind[i] = "発生";
			else
				kind[i] = "Triger";
		}
		else if (fields[3].Length > 0)
		{
			datetime[i] = DateTime.ParseExact("20" + fields[0] + " " + fields[3], format, ifp, DateTimeStyles.None);
			if (Thread.CurrentThread.CurrentCulture.Name == "ja-JP")
				kind[i] = "確認";
			else
				kind[i] = "Acknowledge";
		}
		else if (fields[4].Length > 0)
		{
			datetime[i] = DateTime.ParseExact("20" + fields[0] + " " + fields[4], format, ifp, DateTimeStyles.None);
			if (Thread.CurrentThread.CurrentCulture.Name == "ja-JP")
				kind[i] = "復旧";
			else
				kind[i] = "Recovery";
		}

		message[i] = fields[2];

		if (fields.Length > 5)
		{
			count[i] = int.Parse(fields[5]);
			int j, j2;
			j = fields[6].IndexOf(':');
			j2 = fields[6].IndexOf(':', j + 1);
			totaltime[i] = long.Parse(fields[6].Substring(0, j)) * 3600 + long.Parse(fields[6].Substring(j + 1, j2 - j - 1)) * 60 + long.Parse(fields[6].Substring(j2 + 1));
			level[i] = int.Parse(fields[7]);
		}
	}

	long LastID;
	LastID = 0;
	string sql2;
	sql2 = "SELECT LastID FROM D_SramAlarmLastId WHERE ";
	sql2 = sql2 + "ActionID = @ActionID AND StationName = @StationName AND Block = @Block";
	command.CommandText = sql2;
	command.Parameters.Clear();
	command.Parameters.Add(new SqlParameter("@ActionID", ActionID));
	command.Parameters.Add(new SqlParameter("@StationName", StationName));
	command.Parameters.Add(new SqlParameter("@Block", Block));
	try
	{
		// No row makes the cast of a null scalar throw, which resets LastID to 0, so every line is
		// inserted and the bookkeeping row is added.
		LastID = (int)command.ExecuteScalar();
	}
	catch
	{
		LastID = 0;
	}

	int i0;
	if (LastID != 0)
	{
		string sql3;
		sql3 = "SELECT * FROM [" + ("D_SramAlarm_" + ActionID).Replace("]", "]]") + "] WHERE ID = @ID";
		command.CommandText = sql3;
		command.Parameters.Clear();
		command.Parameters.Add(new SqlParameter("@ID", LastID));
		SqlDataReader reader2;
		reader2 = command.ExecuteReader();
		if (reader2.Read())
		{
			DateTime datetime2;
			string kind2;
			string message2;
			int level2;
			datetime2 = (DateTime)reader2["Datetime"];
			kind2 = (string)reader2["Kind"];
			message2 = (string)reader2["Message"];
			level2 = (int)reader2["Level"];
			int i;
			for (i = 0; i < recordCount; i++)
			{
				if (datetime[i] == datetime2 && kind[i] == kind2 && message[i] == message2 && level[i] == level2)
					break;
			}
			i0 = i - 1;
		}
		else
		{
			i0 = recordCount - 1;
		}
		reader2.Close();
	}
	else
	{
		i0 = recordCount - 1;
	}

	string sql4;
	sql4 = "INSERT [" + ("D_SramAlarm_" + ActionID).Replace("]", "]]") + "] (StationName, Block, Datetime, Kind, Message, Count, TotalTime, Level)";
	sql4 = sql4 + " VALUES (@StationName, @Block, @Datetime, @Kind, @Message, @Count, @TotalTime, @Level)";
	sql4 = sql4 + "; SELECT ID FROM [" + ("D_SramAlarm_" + ActionID).Replace("]", "]]") + "] WHERE ID = SCOPE_IDENTITY()";
	for (int i = i0; i >= 0; i--)
	{
		command.CommandText = sql4;
		command.Parameters.Clear();
		command.Parameters.Add(new SqlParameter("@StationName", StationName));
		command.Parameters.Add(new SqlParameter("@Block", Block));
		command.Parameters.Add(new SqlParameter("@Datetime", datetime[i]));
		command.Parameters.Add(new SqlParameter("@kind", kind[i]));
		command.Parameters.Add(new SqlParameter("@Message", message[i]));
		command.Parameters.Add(new SqlParameter("@Count", count[i]));
		command.Parameters.Add(new SqlParameter("@TotalTime", totaltime[i]));
		command.Parameters.Add(new SqlParameter("@Level", level[i]));
		int newID;
		newID = (int)command.ExecuteScalar();

		string sql5;
		if (LastID != 0)
		{
			sql5 = "UPDATE D_SramAlarmLastId SET LastID = @LastID";
			sql5 = sql5 + " WHERE ActionID = @ActionID AND StationName = @StationName AND Block = @Block";
		}
		else
		{
			sql5 = "INSERT D_SramAlarmLastId VALUES (@ActionID, @StationName, @Block, @LastID)";
		}
		command.CommandText = sql5;
		command.Parameters.Clear();
		command.Parameters.Add(new SqlParameter("@ActionID", ActionID));
		command.Parameters.Add(new SqlParameter("@StationName", StationName));
		command.Parameters.Add(new SqlParameter("@Block", Block));
		command.Parameters.Add(new SqlParameter("@LastID", newID));
		command.ExecuteNonQuery();

		LastID = newID;
	}
}
/// <summary>
/// Stores SRAM sampling uploads into D_SramSamp_ tables, using D_SramSampLastDatetime and
/// A_SramSamplingDataUpload, in the same flow as ProcCfSamplingSave. The date is parsed as "20"
/// plus yy/MM/dd and the time as HH:mm:ss under ja-JP formatting, with no dateFormatID.
/// </summary>
[Microsoft.SqlServer.Server.SqlProcedure]
public static void ProcSramSamplingSave(string ActionID, string StationName, int Group, byte[] csv, int SQLTimeout, bool insertAsString)
{
	Encoding encoding = Encoding.GetEncoding("shift_jis");
	String decodedCsv = encoding.GetString(csv, 0, csv.Length);
	StringReader reader = new StringReader(decodedCsv);

	ArrayList lines = new ArrayList();
	int lineCount = 0;
	while (true)
	{
		String line;
		line = reader.ReadLine();
		if (line == null) break;
		lines.Add(line);
		lineCount++;
	}

	string[] headerFields;
	headerFields = StoredProcedures.SplitCSVString((string)lines[0] + ",");
	int nColumn;
	nColumn = headerFields.GetLength(0);
	int iDate, iTime;
	iDate = 0;
	iTime = 0;
	// As in the CF version, the leftmost Date or Time header wins, and an absent header leaves
	// index 0.
	for (int i = nColumn - 1; i >= 0; i--)
	{
		switch(headerFields[i].Trim())
		{
			case "Date":
			case "日付":
				iDate = i;
				break;

			case "Time":
			case "時刻":
				iTime = i;
				break;
		}
	}

	int nField;
	nField = iTime + 1;

	int nLastColumn;
	nLastColumn = nColumn - 1;

	string[] fieldNames;
	fieldNames = new string[nLastColumn - nField + 1];

	char[] charsToTrim = " \"".ToCharArray();
	for (int i = 0; i < fieldNames.GetLength(0); i++)
	{
		fieldNames[i] = headerFields[iTime + i + 1].Trim(charsToTrim);
		if (fieldNames[i].Length == 0)
			fieldNames[i] = "FIELD" + (i + 1).ToString();
	}

	DateTime[] datetime = new DateTime[lines.Count];
	string[,] values = new string[lines.Count, nLastColumn - nField + 1];
	bool[,] valid = new bool[lines.Count, nLastColumn - nField + 1];

	int valueCount;
	valueCount = 0;
	IFormatProvider ifp;
	ifp = (new CultureInfo("ja-JP", false)).DateTimeFormat;

	for (int i = 1; i < lines.Count; i++)
	{
		string[] fields;
		fields = StoredProcedures.SplitCSVString((string)lines[i] + ",");

		try
		{
			string s;
			s = fields[iTime].Trim(charsToTrim);
			int index;
			index = s.IndexOf('.');
			if (index != -1)
			{
				int frag;
				frag = int.Parse(s.Substring(index + 1, s.Length - index - 1));
				s = s.Substring(0, index);
				// ParseExact needs a two-digit hour and one space between date and time; the
				// fractional part was split off above and is added as milliseconds by its integer
				// value.
				datetime[valueCount] = DateTime.ParseExact("20" + fields[iDate].Trim(charsToTrim) + " " + s, "yyyy/MM/dd HH:mm:ss", ifp);
				datetime[valueCount] = datetime[valueCount].AddMilliseconds(frag);
			}
			else
			{
				datetime[valueCount] = DateTime.ParseExact("20" + fields[iDate].Trim(charsToTrim) + " " + s, "yyyy/MM/dd HH:mm:ss", ifp);
			}
		}
		catch
		{
			continue;
		}

		int column;
		column = 0;
		for (int j = nField; j <= nLastColumn; j++)
		{
			try
			{
				values[valueCount, column] = fields[nField + column].Trim(charsToTrim);
				valid[valueCount, column] = true;
			}
			catch
			{
				valid[valueCount, column] = false;
			}
			column++;
		}

		valueCount++;
	}

	SqlConnection connection = new SqlConnection("context connection=true");
	connection.Open();

	SqlCommand command = new SqlCommand("SELECT LastDatetime FROM D_SramSampLastDatetime WHERE " +
		"ActionID = @ActionID AND StationName = @StationName AND [Group] = @Group", connection);
	command.Parameters.Add(new SqlParameter("@ActionID", ActionID));
	command.Parameters.Add(new SqlParameter("@StationName", StationName));
	command.Parameters.Add(new SqlParameter("@Group", Group));
	// The timeout is set before the first query, and the reused command keeps it for every later
	// statement.
	command.CommandTimeout = SQLTimeout;

	DateTime lastDatetime;
	lastDatetime = new DateTime(2000, 1, 1, 0, 0, 0);
	bool fLastDatetime;

	try
	{
		lastDatetime = (DateTime)command.ExecuteScalar();
		fLastDatetime = true;
	}
	catch
	{
		fLastDatetime = false;
	}

	int index2;
	index2 = 0;
	if (fLastDatetime)
	{
		for (int i = 0; i < valueCount; i++)
		{
			if (lastDatetime == datetime[i])
			{
				index2 = i + 1;
				break;
			}
		}
	}

	string SQLText;
	SQLText = "SELECT TableUnit FROM A_SramSamplingDataUpload WHERE " +
		"ActionID = @ActionID AND StationName = @StationName";
	command.CommandText = SQLText;
	command.Parameters.Clear();
	command.Parameters.Add(new SqlParameter("@ActionID", ActionID));
	command.Parameters.Add(new SqlParameter("@StationName", StationName));
	string TableUnit;
	string SingleTableName;
	TableUnit = "";
	SingleTableName = "";
	try
	{
		TableUnit = (string)command.ExecuteScalar();
		if (String.Compare(TableUnit, "S") == 0)
		{
			string SQLText2;
			SQLText2 = "SELECT TableName FROM A_SramSamplingDataUpload WHERE " +
				"ActionID = @ActionID AND StationName = @StationName";
			command.CommandText = SQLText2;
			command.Parameters.Clear();
			command.Parameters.Add(new SqlParameter("@ActionID", ActionID));
			command.Parameters.Add(new SqlParameter("@StationName", StationName));
			try
			{
				SingleTableName = (string)command.ExecuteScalar();
			}
			catch
			{
				SingleTableName = "";
			}
		}
	}
	catch
	{
		TableUnit = "";
	}


	string TableName;
	TableName = "";
	for (int i = index2; i < valueCount; i++)
	{
		string oldTableName;
		oldTableName = TableName;
		// Group is padded to two digits, and the D, M, Y, N or S unit then appends a date suffix,
		// trims the trailing underscore, or swaps in the configured name.
		TableName = "D_SramSamp_" + ActionID + "_" + StationName + "_" + Group.ToString("00") + "_";
		switch (TableUnit)
		{
			case "D":
				TableName = TableName + datetime[i].ToString("yyyyMMdd");
				break;

			case "M":
				TableName = TableName + datetime[i].ToString("yyyyMM");
				break;

			case "Y":
				TableName = TableName + datetime[i].ToString("yyyy");
				break;

			case "N":
				TableName = TableName.TrimEnd('_');
				break;

			case "S":
				TableName = SingleTableName;
				break;
		}

		if (TableName != oldTableName)
		{
			string sql;
			sql = "SELECT count(*) FROM sysobjects WHERE " +
				"name = @name";
			command.CommandText = sql;
			command.Parameters.Clear();
			command.Parameters.Add(new SqlParameter("@name", TableName));
			if ((int)command.ExecuteScalar() == 0)
			{
				string sql5;
				sql5 = "CREATE TABLE [dbo].[" + TableName.Replace("]", "]]") + "](";
				sql5 = sql5 + "[ID] [int] IDENTITY(1,1) NOT NULL,";
				sql5 = sql5 + "[Datetime] [datetime] NOT NULL,";
				sql5 = sql5 + "CONSTRAINT [PK_" + TableName.Replace("]", "]]") + "] PRIMARY KEY CLUSTERED ([ID] ASC)";
				sql5 = sql5 + "WITH (PAD_INDEX  = OFF, IGNORE_DUP_KEY = OFF) ON [PRIMARY]";
				sql5 = sql5 + ") ON [PRIMARY]";
				command.CommandText = sql5;
				command.ExecuteNonQuery();
			}

			string sql3;
			sql3 = "SELECT * FROM [" + TableName.Replace("]", "]]") + "] WHERE ID = (SELECT max(ID) FROM [" + TableName.Replace("]", "]]") + "])";
			command.CommandText = sql3;
			command.Parameters.Clear();
			SqlDataReader reader2;
			reader2 = command.ExecuteReader();
			bool[] exist;
			exist = new bool[nLastColumn - nField + 1];
			for (int j = 0; j < fieldNames.GetLength(0); j++)
			{
				for (int k = 2; k < reader2.FieldCount; k++)
				{
					if (reader2.GetName(k) == fieldNames[j])
					{
						exist[j] = true;
						break;
					}
				}
			}
			reader2.Close();
			for (int j = 0; j < fieldNames.GetLength(0); j++)
			{
				if (!exist[j])
				{
					string sql4;
					float f;
					string datatype;
					// The column type follows the first row to be stored, so a column whose first
					// cell is text stays nvarchar even if later cells are numeric.
					if (float.TryParse(values[index2, j], out f) && !insertAsString)
						datatype = "[real] NULL";
					else
						datatype = "[nvarchar](128) NULL";

					sql4 = "ALTER TABLE [dbo].[" + TableName.Replace("]", "]]") + "] ADD [" + fieldNames[j].Replace("]", "]]") + "] " + datatype;
					command.CommandText = sql4;
					command.ExecuteNonQuery();
				}
			}
		}

		string sql2;
		sql2 = "INSERT [" + TableName.Replace("]", "]]") + "] (Datetime";
		for (int j = 0; j < fieldNames.GetLength(0); j++)
		{
			sql2 = sql2 + ", ";
			sql2 = sql2 + "[" + fieldNames[j].Replace("]", "]]") + "]";
		}
		sql2 = sql2 + ") VALUES (@Datetime";
		for (int j = 0; j < fieldNames.GetLength(0); j++)
		{
			sql2 = sql2 + ", @";
			sql2 = sql2 + j.ToString();
		}
		sql2 = sql2 + ")";
		command.CommandText = sql2;
		command.Parameters.Clear();
		command.Parameters.Add(new SqlParameter("@Datetime", datetime[i]));
		for (int j = 0; j < fieldNames.GetLength(0); j++)
		{
			if (valid[i, j])
			{
				float f;
				if (float.TryParse(values[i, j], out f) && !insertAsString)
					command.Parameters.Add(new SqlParameter("@" + j.ToString(), f));
				else
					command.Parameters.Add(new SqlParameter("@" + j.ToString(), values[i, j]));
			}
			else
			{
				command.Parameters.Add(new SqlParameter("@" + j.ToString(), SqlSingle.Null));
			}
		}
		command.ExecuteNonQuery();

		lastDatetime = datetime[i];

		if (i == valueCount - 1)
		{
			string sql4;
			if (fLastDatetime)
			{
				sql4 = "UPDATE D_SramSampLastDatetime SET LastDatetime = @LastDatetime WHERE ";
				sql4 = sql4 + "ActionID = @ActionID AND StationName = @StationName AND [Group] = @Group";
			}
			else
			{
				sql4 = "INSERT D_SramSampLastDatetime VALUES (@ActionID, @StationName, @Group, @LastDatetime)";
			}
			command.CommandText = sql4;
			command.Parameters.Clear();
			command.Parameters.Add(new SqlParameter("@LastDatetime", lastDatetime));
			command.Parameters.Add(new SqlParameter("@ActionID", ActionID));
			command.Parameters.Add(new SqlParameter("@StationName", StationName));
			command.Parameters.Add(new SqlParameter("@Group", Group));
			command.ExecuteNonQuery();
		}
	}
}
}
