/*
 * Checks two pure helpers: exception codes get names only where listed, and device 2's register 5
 * keys as 65541 while device 1 keeps the plain register. Tests here run serially, since several
 * suites use fixed ports.
 */
using ModbusLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class ModbusRulesTests
	{
		[Fact]
		public void ExceptionCodeNamesListedCodesOnly()
		{
			Assert.Equal("ILLEGAL DATA ADDRESS", Modbus.GetExceptionCode(2));
			Assert.Equal("", Modbus.GetExceptionCode(7));
		}

		[Fact]
		public void KeyForReceivedValueSeparatesDevices()
		{
			Assert.Equal(41500, Modbus.GetKeyForRecVal(1, 41500));
			Assert.Equal(65536 + 5, Modbus.GetKeyForRecVal(2, 5));
		}
	}
}
