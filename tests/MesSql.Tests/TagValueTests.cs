/*
 * Converts raw device values to tag values through the int and double procedures, using tags that
 * the static constructor registers. Analog adds an analog tag with its signal conversion, input
 * range and output range, plus three further columns that default to NULL and here carry a number
 * (2 for DECIMAL), a lookup method and its source. Int, Double and Result run a procedure and
 * unpack Status, TagValue and TagString.
 */
using System.Collections.Generic;
using System.Globalization;
using Xunit;

namespace MesSql.Tests
{
	public class TagValueTests
	{
		static TagValueTests()
		{
			// FLOW maps raw 0 to 4000 linearly onto 0 to 100, so 2000 gives 50 and 1000 gives 25.
			Analog("FLOW", "Lin", 0, 4000, 0, 100);
			Db.Sql("INSERT T_TagName VALUES ('PUMP', 'D'); INSERT T_LineDigital VALUES ('PUMP', 'ON', 'OFF')");
			Db.Sql("CREATE TABLE T_Mode (Name nvarchar(16)); INSERT T_Mode VALUES ('Stop'); INSERT T_Mode VALUES ('Run'); INSERT T_Mode VALUES ('Alarm')");
			Analog("MODE", "String", 0, 3, 0, 3, "NULL, 'TABLE', 'T_Mode.Name'");
			// @VALUE takes the raw value, so 3 selects the third T_Mode row, Alarm.
			Analog("MODEQ", "String", 0, 3, 0, 3, "NULL, 'QUERY', 'SELECT Name FROM T_Mode WHERE rowid = @VALUE'");
			Analog("MODEBAD", "String", 0, 3, 0, 3, "NULL, 'QUERY', 'SELECT Name FROM T_NoSuchTable'");
			Analog("SIGNED", "None", -32768, 32767, -32768, 32767, "0, NULL, NULL");
			Analog("B12", "12BN", -2048, 2047, -2048, 2047);
			Analog("B8", "8BN", 0, 255, 0, 255);
			Analog("BCD", "4BCD", 0, 9999, 0, 9999);
			Analog("ROOT", "SQRT", 0, 100, 0, 10);
			Analog("REVERSE", "Lin", 0, 1000, 100, 0);
			Analog("DECIMAL", "None", 0, 9999, 0, 9999, "2, NULL, NULL");
			Analog("WIDE", "None", 0, 40000, 0, 40000, "0, NULL, NULL");
			Analog("FINE", "None", -1000, 1000, -1000, 1000, "0, NULL, NULL");
		}

		static void Analog(string tag, string signalIO, double inRL, double inRH, double outRL, double outRH, string rest = "NULL, NULL, NULL")
		{
			Db.Sql(string.Format(CultureInfo.InvariantCulture, "INSERT T_TagName VALUES ('{0}', 'A'); " +
				"INSERT T_LinearAnalog VALUES ('{0}', '{1}', {2}, {3}, {4}, {5}, {6})", tag, signalIO, inRL, inRH, outRL, outRH, rest));
		}

		static (int, double, string) Int(string tag, string dataType, int raw)
		{
			return Result(Db.Exec("ProcIntToTagValue", tag, dataType, raw));
		}

		static (int, double, string) Double(string tag, string dataType, double raw)
		{
			return Result(Db.Exec("ProcDoubleToTagValue", tag, dataType, raw));
		}

		static (int, double, string) Result(Dictionary<string, object> output)
		{
			return ((int)output["Status"], (double)output["TagValue"], (string)output["TagString"]);
		}

		[Fact]
		public void ConvertsAnalogDigitalAndStringTags()
		{
			// Digital and string tags give status 1 with a TagString. PUMP reads ON for 3 and 1
			// and OFF for 2, which matches reading bit 0.
			Assert.Equal((0, 50.0, ""), Int("FLOW", "16Bit(Signed)", 2000));
			Assert.Equal((1, 1.0, "ON"), Int("PUMP", "16Bit(Signed)", 3));
			Assert.Equal((1, 0.0, "OFF"), Int("PUMP", "16Bit(Signed)", 2));
			// The TABLE lookup picks the row counted from 1: 2 gives Run and 1 gives Stop.
			Assert.Equal((1, 2.0, "Run"), Int("MODE", "16Bit(Signed)", 2));
			Assert.Equal((1, 3.0, "Alarm"), Int("MODEQ", "16Bit(Signed)", 3));
			Assert.Equal((0, 25.0, ""), Double("FLOW", "Double", 1000));
			Assert.Equal((1, 1.0, "ON"), Double("PUMP", "Double", 1));
			Assert.Equal((1, 1.0, "Stop"), Double("MODE", "Double", 1));
		}

		[Fact]
		public void MasksSignBitsAndBcdDigits()
		{
			// SIGNED reads 0xFFFF as -1. B12 sign-extends 12 bits, so 0xF800 gives -2048, and B8
			// keeps only the low 8 bits of 0x1FF. 4BCD reads each hex digit as a decimal digit, so
			// the A in 0x12A4 gives -1, as does an unknown data type.
			Assert.Equal((0, -1.0, ""), Int("SIGNED", "16Bit(Signed)", 0xFFFF));
			Assert.Equal((0, -2048.0, ""), Int("B12", "16Bit(Signed)", 0xF800));
			Assert.Equal((0, 255.0, ""), Int("B8", "16Bit(UnSigned)", 0x1FF));
			Assert.Equal((0, 1234.0, ""), Int("BCD", "16Bit(HEX)", 0x1234));
			Assert.Equal(-1, Int("BCD", "16Bit(HEX)", 0x12A4).Item1);
			Assert.Equal(-1, Int("FLOW", "16Bit(NoSuchType)", 1).Item1);
		}

		[Fact]
		public void ScalesBySquareRootReversedRangeAndDecimalPoint()
		{
			// SQRT scales by the square root of the input share: 25 of 100 is 0.25, whose root 0.5
			// times 10 is 5. REVERSE maps 250 of 0 to 1000 onto 100 down to 0, giving 100 - 25 =
			// 75.
			Assert.Equal((0, 5.0, ""), Int("ROOT", "16Bit(Signed)", 25));
			Assert.Equal((0, 75.0, ""), Int("REVERSE", "16Bit(Signed)", 250));
			Assert.Equal((0, 0.0, ""), Int("REVERSE", "16Bit(Signed)", 1000));
			// Two decimal places turn 1234 into 12.34, which passes through float.
			Assert.Equal((0, (double)12.34f, ""), Int("DECIMAL", "16Bit(UnSigned)", 1234));
			Assert.Equal((0, 5.0, ""), Double("ROOT", "Double", 25));
		}

		[Fact]
		public void GivesDoubleOnlyForDoubleData()
		{
			// Only the Double data type keeps the full double; Float data is rounded to float, and
			// B12 with Double data gives -1.
			Assert.Equal((0, 0.1, ""), Double("FINE", "Double", 0.1));
			Assert.Equal((0, (double)0.1f, ""), Double("FINE", "Float", 0.1));
			Assert.Equal(-1, Double("B12", "Double", 1).Item1);
		}

		[Fact]
		public void ReportsUnknownTagsRangesAndFailedLookups()
		{
			// The codes are -5 for an unknown tag, and -6 for WIDE (input up to 40000) with 16-bit
			// data or FLOW (up to 4000) with 8-bit data. A raw value outside the input range gives
			// -11, a lookup with no matching row gives -2, and a failing lookup query gives -3
			// with TagValue still set.
			Assert.Equal(-5, Int("NOSUCHTAG", "16Bit(Signed)", 1).Item1);
			Assert.Equal(-5, Double("NOSUCHTAG", "Double", 1).Item1);
			Assert.Equal(-6, Int("WIDE", "16Bit(Signed)", 1).Item1);
			Assert.Equal(-6, Double("FLOW", "8Bit(UnSigned)", 1).Item1);
			Assert.Equal(-11, Int("FLOW", "16Bit(Signed)", 4001).Item1);
			Assert.Equal(-11, Double("FLOW", "Double", -0.5).Item1);
			Assert.Equal((-2, 0.0, ""), Int("MODE", "16Bit(Signed)", 0));
			Assert.Equal((-3, 1.0, ""), Int("MODEBAD", "16Bit(Signed)", 1));
		}
	}
}
