using System;
using System.Linq;
using Fujitsu.COBOL.Runtime.OmeLib;
using Xunit;

// FUNC and the native stand-in keep static state, so every test that calls FUNC stays in this class.
public class FUNCTests
{
	// Calls FUNC on block[offset] and checks that only the return code there changed, to 0.
	static void CallChangesOnlyReturnCode(short func, byte[] block, int offset)
	{
		byte[] before = (byte[])block.Clone();
		SP2CLASS.FUNC(func, (int)hPointerManager.AddressOf(block, offset));
		before[offset] = before[offset + 1] = 0;
		Assert.Equal(before, block);
	}

	// A function 57 block: lengths 18, 20 (numeric), 0 (character), the pointer area's, then the
	// text lengths; the pointer area at byte 40 and 12 more bytes after it.
	static byte[] VarrayBlock(short ptrlen, params uint[] addrs)
	{
		byte[] block = Enumerable.Repeat((byte)0x5A, 64).ToArray();
		short[] head = { 99, 18, 20, 0, ptrlen, 5, 5, 0, 0, 0 };
		Buffer.BlockCopy(head, 0, block, 0, 20);
		Buffer.BlockCopy(addrs, 0, block, 40, addrs.Length * 4);
		return block;
	}

	[Fact]
	public void PlainCallWritesOnlyTheReturnCodeAtItsOffset()
	{
		CallChangesOnlyReturnCode(1, Enumerable.Repeat((byte)0x5A, 64).ToArray(), 24);
	}

	[Fact]
	public void VarrayToOccTranslatesAddressesAndRestoresTheBlock()
	{
		uint text1 = hPointerManager.AddressOf("HELLO"u8.ToArray(), 0);
		uint text2 = hPointerManager.AddressOf("WORLD"u8.ToArray(), 0);
		CallChangesOnlyReturnCode(57, VarrayBlock(12, text1, text2, 0), 0);
	}

	[Fact]
	public void VarrayToOccWithNoPointerAreaTranslatesNothing()
	{
		// Not addresses of any storage: the pointer manager would refuse them.
		CallChangesOnlyReturnCode(57, VarrayBlock(0, 0x7FFFFFF0, 0x7FFFFFF0, 0x7FFFFFF0), 0);
	}
}
