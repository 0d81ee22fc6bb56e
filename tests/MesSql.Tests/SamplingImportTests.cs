/*
 * Imports sampling CSV files through the Cf and SRAM sampling procedures and checks the tables
 * they create, their typed columns and the last imported time. The A_ upload row inserted first
 * decides how the target table is named. Each CSV holds a date, a time and data columns, and rows
 * are numbered by ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace MesSql.Tests
{
	public class SamplingImportTests
	{
		[Fact]
		public void CfImportsIntoDailyTablesThenOnlyNewerRows()
		{
			// Unit D splits the rows into one table per day, named with that date: 20240115 and
			// 20240116.
			Db.Sql("INSERT A_CfSamplingDataUpload VALUES ('SMP', 'ST1', 'D', NULL)");
			string[] lines = { "日付,時刻,温度,状態", "2024/01/15,10:00:00.250,12.5,運転", "2024/01/16,08:00:00,13,停止" };
			Db.Exec("ProcCfSamplingSave", "SMP", "ST1", 1, Db.Csv(lines), 30, 19, false);
			// The second file repeats the first two rows, and only the 09:00 row, newer than the
			// saved last time, is added.
			Db.Exec("ProcCfSamplingSave", "SMP", "ST1", 1, Db.Csv(lines.Append("2024/01/16,09:00:00,14,運転").ToArray()), 30, 19, false);

			List<object[]> day1 = Db.Sql("SELECT * FROM D_CfSamp_SMP_ST1_01_20240115");
			List<object[]> day2 = Db.Sql("SELECT * FROM D_CfSamp_SMP_ST1_01_20240116 ORDER BY ID");
			// Milliseconds in the time are kept, and 12.5 is stored as a float.
			Assert.Equal(new object[] { 1, new DateTime(2024, 1, 15, 10, 0, 0, 250), 12.5f, "運転" }, Assert.Single(day1));
			Assert.Equal(new object[] { 1, new DateTime(2024, 1, 16, 8, 0, 0), 13f, "停止" }, day2[0]);
			Assert.Equal(new object[] { 2, new DateTime(2024, 1, 16, 9, 0, 0), 14f, "運転" }, day2[1]);
			Assert.Equal(2, day2.Count);
			Assert.Equal(new DateTime(2024, 1, 16, 9, 0, 0), Db.Scalar("SELECT LastDatetime FROM D_CfSampLastDatetime WHERE ActionID = 'SMP' AND StationName = 'ST1' AND [Group] = 1"));
		}

		[Theory]
		[InlineData("M", "NULL", "D_SramSamp_SMP_M_02_202401", false)]
		[InlineData("Y", "NULL", "D_SramSamp_SMP_Y_02_2024", false)]
		[InlineData("N", "NULL", "D_SramSamp_SMP_N_02", false)]
		[InlineData("S", "'D_SramSamp_Single'", "D_SramSamp_Single", true)]
		public void SramNamesTheTableByUnitAndTypesTheColumns(string unit, string tableName, string expected, bool insertAsString)
		{
			// The unit sets the name suffix: M adds yyyyMM, Y adds yyyy, N adds nothing, and S
			// uses the given TableName as is. Group 2 appears as 02.
			Db.Sql("INSERT A_SramSamplingDataUpload VALUES ('SMP', '" + unit + "', '" + unit + "', " + tableName + ")");
			string csv = Db.Csv("日付,時刻,温度,状態", "24/01/15,10:00:00.250,12.5,運転", "24/01/15,10:00:01,13");
			Db.Exec("ProcSramSamplingSave", "SMP", unit, 2, csv, 30, insertAsString);

			List<object[]> rows = Db.Sql("SELECT * FROM " + expected + " ORDER BY ID");
			Assert.Equal(new object[] { 1, new DateTime(2024, 1, 15, 10, 0, 0, 250), insertAsString ? "12.5" : 12.5f, "運転" }, rows[0]);
			// A record missing its last field gets NULL there, and with insertAsString the value
			// keeps its CSV text.
			Assert.Equal(new object[] { 2, new DateTime(2024, 1, 15, 10, 0, 1), insertAsString ? "13" : 13f, DBNull.Value }, rows[1]);
		}
	}
}
