// Does SQL Server's part for the code that it loads, and no more: runs T-SQL on the context database,
// fires a [SqlTrigger] after the statements that insert or update rows of its Target table, with those
// rows in the table inserted, and EXECs a [SqlProcedure] with its arguments in order.
//   dotnet run --project example -- sql <file or T-SQL text>
//   dotnet run --project example -- exec <procedure> <arguments>
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.SqlServer.Server;

public static class Program
{
	/// <summary>
	/// Public methods of StoredProcedures and Triggers, inherited ones included; only those
	/// carrying SqlTrigger or SqlProcedure are ever called.
	/// </summary>
	private static readonly MethodInfo[] methods = typeof(StoredProcedures).GetMethods().Concat(typeof(Triggers).GetMethods()).ToArray();

	static Program()
	{
		// SQL Server の .NET Framework と同じく shift_jis と ISO-2022-JP を使えるようにする
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
	}

	public static int Main(string[] args)
	{
		if (args.Length >= 2 && args[0] == "sql")
		{
			// Read as a file path when such a file exists, otherwise used as the T-SQL itself;
			// each result row prints tab-separated.
			foreach (object[] row in Sql(File.Exists(args[1]) ? File.ReadAllText(args[1]) : args[1]))
				Console.WriteLine(string.Join("\t", row.Select(Show)));
			return 0;
		}
		if (args.Length >= 2 && args[0] == "exec")
		{
			foreach (KeyValuePair<string, object> output in Exec(args[1], args.Skip(2).ToArray()))
				Console.WriteLine(output.Key + " = " + Show(output.Value));
			return 0;
		}
		Console.Error.WriteLine("usage: example sql <file or T-SQL text> | example exec <procedure> <arguments>");
		return 2;
	}

	/// <summary>
	/// Arms each trigger whose target table exists, runs the text, then calls every armed trigger
	/// when inserted holds rows; returns the text's own result rows.
	/// </summary>
	public static List<object[]> Sql(string text)
	{
		SqlConnection connection = new SqlConnection("context connection=true");
		connection.Open();
		List<MethodInfo> armed = new List<MethodInfo>();
		foreach (MethodInfo method in methods)
		{
			SqlTriggerAttribute trigger = method.GetCustomAttribute<SqlTriggerAttribute>();
			// dbo.Orders becomes Orders; a method without SqlTrigger gets null here and is
			// skipped.
			string table = trigger == null ? null : trigger.Target.Replace("dbo.", "");
			if (table == null || (int)Run(connection, "SELECT count(*) FROM sysobjects WHERE name = '" + table + "'")[0][0] == 0)
				continue;
			// WHERE 0 copies the columns with no rows, and DELETE empties a table left from an
			// earlier call. Under IF NOT EXISTS, one inserted table serves every armed trigger.
			Run(connection, "CREATE TEMP TABLE IF NOT EXISTS inserted AS SELECT * FROM main.[" + table + "] WHERE 0; DELETE FROM inserted");
			// Contains is case-sensitive, so an Event of FOR INSERT, UPDATE arms both.
			foreach (string e in new string[] { "INSERT", "UPDATE" }.Where(trigger.Event.Contains))
				Run(connection, "CREATE TEMP TRIGGER IF NOT EXISTS [" + table + "_" + e + "] AFTER " + e + " ON main.[" + table + "] " +
					"BEGIN INSERT INTO inserted SELECT * FROM main.[" + table + "] WHERE rowid = NEW.rowid; END");
			armed.Add(method);
		}
		List<object[]> rows = Run(connection, text);
		foreach (MethodInfo method in armed)
		{
			// inserted is not cleared between methods, so each armed trigger sees every row the
			// text wrote; DoNotWrapExceptions rethrows the trigger's own exception rather than a
			// TargetInvocationException.
			if ((int)Run(connection, "SELECT count(*) FROM inserted")[0][0] > 0)
				method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null);
		}
		return rows;
	}

	public static Dictionary<string, object> Exec(string procedure, params string[] arguments)
	{
		// The name is matched ignoring case, so exec myproc finds MyProc.
		MethodInfo method = methods.FirstOrDefault(m => m.IsDefined(typeof(SqlProcedureAttribute)) && string.Equals(m.Name, procedure, StringComparison.OrdinalIgnoreCase));
		if (method == null)
			throw new ArgumentException("Could not find stored procedure '" + procedure + "'.");
		ParameterInfo[] parameters = method.GetParameters();
		object[] values = new object[parameters.Length];
		int next = 0;
		for (int i = 0; i < parameters.Length; i++)
		{
			Type type = parameters[i].ParameterType;
			// Only non-out parameters consume arguments, in order. A byte[] parameter reads the
			// named file, and others convert with invariant culture, so "3.5" gives 3.5 for a
			// double. Too few arguments throw IndexOutOfRangeException.
			if (!parameters[i].IsOut)
				values[i] = type == typeof(byte[]) ? File.ReadAllBytes(arguments[next++]) : Convert.ChangeType(arguments[next++], type, CultureInfo.InvariantCulture);
		}
		// Invoke writes the out parameter results back into values.
		method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, values, null);
		Dictionary<string, object> outputs = new Dictionary<string, object>();
		for (int i = 0; i < parameters.Length; i++)
		{
			if (parameters[i].IsOut)
				outputs.Add(parameters[i].Name, values[i]);
		}
		return outputs;
	}

	private static List<object[]> Run(SqlConnection connection, string text)
	{
		List<object[]> rows = new List<object[]>();
		SqlDataReader reader = new SqlCommand(text, connection).ExecuteReader();
		while (reader.Read())
		{
			object[] row = new object[reader.FieldCount];
			for (int i = 0; i < row.Length; i++)
				row[i] = reader[i];
			rows.Add(row);
		}
		reader.Close();
		return rows;
	}

	/// <summary>
	/// DBNull shows as NULL, a byte array as hex like 0x0A1B, and null as an empty string.
	/// </summary>
	private static string Show(object value)
	{
		if (value is DBNull)
			return "NULL";
		if (value is byte[])
			return "0x" + Convert.ToHexString((byte[])value);
		return Convert.ToString(value);
	}
}
