/*
 * Checks the achievement-rate procedure against plan values that the static constructor registers
 * under four tags, each using a different lookup method. Rate runs the procedure and unpacks its
 * Status, PlanValue and AchievementRate outputs.
 */
using System.Collections.Generic;
using Xunit;

namespace MesSql.Tests
{
	public class AchievementRateTests
	{
		static AchievementRateTests()
		{
			Db.Sql("CREATE TABLE T_Plan (Qty float); INSERT T_Plan VALUES (200);" +
				"INSERT T_PlanValueQuery VALUES ('OUTPUT', 'TABLE', 'T_Plan.Qty');" +
				"INSERT T_PlanValueQuery VALUES ('OUTPUTQ', 'QUERY', 'SELECT Qty * 2 FROM T_Plan');" +
				"INSERT T_PlanValueQuery VALUES ('ODD', 'FORMULA', '1 + 1');" +
				"INSERT T_PlanValueQuery VALUES ('NOPLAN', 'QUERY', 'SELECT 0');");
		}

		static (int, double, float) Rate(string tag, double value)
		{
			Dictionary<string, object> output = Db.Exec("ProcAchievementRate", tag, value);
			return ((int)output["Status"], (double)output["PlanValue"], (float)output["AchievementRate"]);
		}

		[Fact]
		public void RatesAgainstTableAndQueryPlans()
		{
			// 50 against a plan of 200 gives 25, so the rate is the value over the plan times 100.
			// The QUERY tag's plan is 200 * 2 = 400, so 200 gives 50.
			Assert.Equal((0, 200.0, 25f), Rate("OUTPUT", 50));
			Assert.Equal((0, 400.0, 50f), Rate("OUTPUTQ", 200));
		}

		[Fact]
		public void ReportsUnknownTagMethodAndZeroPlan()
		{
			// The status codes are -2 for a tag with no plan row, -7 for the FORMULA method and -8
			// for a plan of zero.
			Assert.Equal(-2, Rate("NOSUCHTAG", 1).Item1);
			Assert.Equal(-7, Rate("ODD", 1).Item1);
			Assert.Equal(-8, Rate("NOPLAN", 1).Item1);
		}
	}
}
