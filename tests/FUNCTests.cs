using System;
using System.Linq;
using Fujitsu.COBOL.Runtime.OmeLib;
using Xunit;

// FUNC and the native stand-in keep static state, so every test that calls FUNC stays in this class.
public class FUNCTests
{
	[Fact]
	public void PlainCallWritesOnlyTheReturnCodeAtItsOffset()
	{
		byte[] block = Enumerable.Repeat((byte)0x5A, 64).ToArray();
		byte[] before = (byte[])block.Clone();

		SP2CLASS.FUNC(1, (int)hPointerManager.AddressOf(block, 24));

		before[24] = before[25] = 0;
		Assert.Equal(before, block);
	}
}
