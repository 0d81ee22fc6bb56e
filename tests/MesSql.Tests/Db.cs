using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// The context connection is one for the whole process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MesSql.Tests
{
	// A database made from Tables.sql, reached as the example program reaches it.
	static class Db
	{
		static Db()
		{
			// There is one file per process. It is deleted first so a file left by an earlier run
			// with the same process ID is not reused; File.Delete does nothing when the file is
			// missing.
			string file = Path.Combine(Path.GetTempPath(), "MesSql.Tests." + Environment.ProcessId + ".db");
			File.Delete(file);
			Environment.SetEnvironmentVariable("MESSQL_DATABASE", file);
			Program.Sql(File.ReadAllText("Tables.sql"));
		}

		public static List<object[]> Sql(string text)
		{
			return Program.Sql(text);
		}

		public static object Scalar(string text)
		{
			// Throws when the query returns no row.
			return Program.Sql(text)[0][0];
		}

		public static Dictionary<string, object> Exec(string procedure, params object[] arguments)
		{
			// Every argument is passed as invariant-culture text, so 12.5 stays 12.5 and false
			// becomes False in any culture.
			return Program.Exec(procedure, arguments.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture)).ToArray());
		}

		// A CSV file in Shift-JIS, as the devices write it.
		public static string Csv(params string[] lines)
		{
			string file = Path.GetTempFileName();
			// Every line, the last one too, ends in CRLF.
			File.WriteAllBytes(file, Encoding.GetEncoding("shift_jis").GetBytes(string.Join("\r\n", lines) + "\r\n"));
			return file;
		}
	}
}
