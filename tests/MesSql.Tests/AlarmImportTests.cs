/*
 * Imports device alarm-history CSV files through the two alarm procedures, then checks the rows,
 * kinds, durations and saved last ID. Csv builds a Shift-JIS file from three header lines plus
 * records prefixed by the year, so one record list serves both the four-digit and the two-digit
 * year form. Import passes the extra format argument 19 only to the Cf procedure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace MesSql.Tests
{
	public class AlarmImportTests
	{
		static string Csv(string year, params string[] records)
		{
			string[] header = { "アラーム履歴", "ST1", "日付,発生時刻,メッセージ,確認時刻,復旧時刻,回数,累積時間,レベル" };
			return Db.Csv(header.Concat(records.Select(r => year + r)).ToArray());
		}

		static void Import(string procedure, string actionID, string csv)
		{
			if (procedure == "ProcCfAlarmSave")
				Db.Exec(procedure, actionID, "ST1", 1, csv, 30, 19);
			else
				Db.Exec(procedure, actionID, "ST1", 1, csv, 30);
		}

		[Theory]
		[InlineData("ProcCfAlarmSave", "D_CfAlarm_", "D_CfAlarmLastId", "2024", "en-US", "Triger,Acknowledge,Recovery")]
		[InlineData("ProcSramAlarmSave", "D_SramAlarm_", "D_SramAlarmLastId", "24", "ja-JP", "発生,確認,復旧")]
		public void ImportsOldestFirstThenOnlyRowsAfterTheLastSaved(string procedure, string prefix, string lastIdTable, string year, string culture, string kinds)
		{
			CultureInfo saved = CultureInfo.CurrentCulture;
			// Each case runs under its own culture and expects kind labels that match it; the
			// finally block restores the culture even if an import throws.
			CultureInfo.CurrentCulture = new CultureInfo(culture);
			try
			{
				// The records are listed newest first, but IDs 1 to 3 below show they are stored
				// oldest first. The second import repeats them after a new record, and only that
				// record is added, as ID 4.
				string[] old = { "/01/15,,温度異常,,10:05:00,1,0:05:00,2", "/01/15,,温度異常,10:02:00,,1,0:02:00,2", "/01/15,10:00:00,温度異常,,,1,0:00:00,2" };
				Import(procedure, "ALM", Csv(year, old));
				Import(procedure, "ALM", Csv(year, new[] { "/01/16,09:00:00,圧力異常,,,3,1:02:03,1" }.Concat(old).ToArray()));
			}
			finally
			{
				CultureInfo.CurrentCulture = saved;
			}

			List<object[]> rows = Db.Sql("SELECT ID, StationName, Block, Datetime, Kind, Message, Count, TotalTime, Level FROM " + prefix + "ALM ORDER BY ID");
			string[] kind = kinds.Split(',');
			Assert.Equal(new object[] { 1, "ST1", 1, new DateTime(2024, 1, 15, 10, 0, 0), kind[0], "温度異常", 1, 0L, 2 }, rows[0]);
			// TotalTime is stored in seconds: 0:02:00 gives 120, and below, 1:02:03 gives 3600 +
			// 120 + 3 = 3723.
			Assert.Equal(new object[] { 2, "ST1", 1, new DateTime(2024, 1, 15, 10, 2, 0), kind[1], "温度異常", 1, 120L, 2 }, rows[1]);
			Assert.Equal(new object[] { 3, "ST1", 1, new DateTime(2024, 1, 15, 10, 5, 0), kind[2], "温度異常", 1, 300L, 2 }, rows[2]);
			Assert.Equal(new object[] { 4, "ST1", 1, new DateTime(2024, 1, 16, 9, 0, 0), kind[0], "圧力異常", 3, 3723L, 1 }, rows[3]);
			Assert.Equal(4, rows.Count);
			Assert.Equal(4, Db.Scalar("SELECT LastID FROM " + lastIdTable + " WHERE ActionID = 'ALM' AND StationName = 'ST1' AND Block = 1"));
		}

		[Fact]
		public void RefusesAnUnsupportedDateFormat()
		{
			// Format argument 48 in place of 19 is expected to raise FormatException.
			Assert.Throws<FormatException>(() => Db.Exec("ProcCfAlarmSave", "FMT", "ST1", 1, Csv("2024", "/01/15,10:00:00,温度異常,,,1,0:00:00,2"), 30, 48));
		}
	}
}
