/*
 * Fills every kind of data table that the clear procedure handles, using the four import
 * procedures plus two hand-made tables. It then checks that only tables with the five D_ prefixes
 * are dropped and that the four tracking tables end up empty.
 */
using System.Linq;
using Xunit;

namespace MesSql.Tests
{
	public class DataTableClearTests
	{
		[Fact]
		public void DropsTheDataTablesAndEmptiesTheLastTables()
		{
			Db.Sql("INSERT A_CfSamplingDataUpload VALUES ('CLR', 'ST1', 'N', NULL); INSERT A_SramSamplingDataUpload VALUES ('CLR', 'ST1', 'N', NULL)");
			string alarms = Db.Csv("アラーム履歴", "ST1", "日付,発生時刻,メッセージ,確認時刻,復旧時刻,回数,累積時間,レベル", "2024/01/15,10:00:00,温度異常,,,1,0:00:00,2");
			Db.Exec("ProcCfAlarmSave", "CLR", "ST1", 1, alarms, 30, 19);
			// The SRAM import reads the same alarm file with the year cut to two digits, the form
			// that procedure takes.
			Db.Exec("ProcSramAlarmSave", "CLR", "ST1", 1, Db.Csv(System.IO.File.ReadAllLines(alarms).Select(l => l.Replace("2024/", "24/")).ToArray()), 30);
			Db.Exec("ProcCfSamplingSave", "CLR", "ST1", 1, Db.Csv("Date,Time,T", "2024/01/15,10:00:00,1"), 30, 19, false);
			Db.Exec("ProcSramSamplingSave", "CLR", "ST1", 1, Db.Csv("Date,Time,T", "24/01/15,10:00:00,1"), 30, false);
			// D_Keep has none of the listed prefixes and must survive, so the drop is limited by
			// name prefix.
			Db.Sql("CREATE TABLE D_ProcessData_1 (V int); CREATE TABLE D_Keep (V int)");

			Db.Exec("ProcDataTableClear");

			string[] tables = Db.Sql("SELECT name FROM sysobjects").Select(r => (string)r[0]).ToArray();
			Assert.DoesNotContain(tables, t => t.StartsWith("D_CfAlarm_") || t.StartsWith("D_SramAlarm_") || t.StartsWith("D_CfSamp_") || t.StartsWith("D_SramSamp_") || t.StartsWith("D_ProcessData_"));
			Assert.Contains("D_Keep", tables);
			foreach (string table in new[] { "D_CfAlarmLastId", "D_SramAlarmLastId", "D_CfSampLastDatetime", "D_SramSampLastDatetime" })
				Assert.Equal(0, Db.Scalar("SELECT count(*) FROM " + table));
		}
	}
}
