// Stand-in for the attributes of SQL Server's CLR host (Microsoft.SqlServer.Server):
// they only mark the procedures and the trigger, which the example program finds and calls.
using System;

namespace Microsoft.SqlServer.Server
{
	[AttributeUsage(AttributeTargets.Method)]
	public class SqlProcedureAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class SqlTriggerAttribute : Attribute
	{
		public string Name { get; set; }
		public string Target { get; set; }
		public string Event { get; set; }
	}
}
