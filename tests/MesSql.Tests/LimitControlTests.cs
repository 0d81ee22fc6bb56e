using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace MesSql.Tests
{
	public class LimitControlTests
	{
		static (int, int) Control(string tag, double value)
		{
			Dictionary<string, object> output = Db.Exec("ProcLimitControl", tag, value);
			return ((int)output["Status"], (int)output["DeviceListID"]);
		}

		[Fact]
		public void CountsOutOfLimitValuesUntilRecovery()
		{
			Db.Sql("INSERT T_LimitControl VALUES ('TEMP', 10, 50, 90, 2, 'Temperature', 0, NULL, 1, 5, NULL)");
			Assert.Equal((0, 5), Control("TEMP", 95));
			Assert.Equal((1, 5), Control("TEMP", 5));
			Assert.Equal((0, 5), Control("TEMP", 95));
			Assert.Equal(3, Db.Scalar("SELECT CountNow FROM T_LimitControl WHERE TagName = 'TEMP'"));
			Assert.Equal((2, 5), Control("TEMP", 50));
			Assert.Equal((0, 5), Control("TEMP", 90));
			Assert.Equal(0, Db.Scalar("SELECT CountNow FROM T_LimitControl WHERE TagName = 'TEMP'"));
			Assert.Equal((-1, 0), Control("NOSUCHTAG", 1));
		}
	}
}
