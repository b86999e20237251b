using System;
using System.Linq;
using System.Reflection;
using System.Text;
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

	// A function 19 block: lengths 18, 2 (numeric), 8 (character: the panel name), then the 6th
	// length, one of the data lengths that FUNC checks.
	static byte[] PanelBlock(string name, short data)
	{
		byte[] block = new byte[40];
		short[] head = { 99, 18, 2, 8, 0, 0, data, 0, 0, 0 };
		Buffer.BlockCopy(head, 0, block, 0, 20);
		Encoding.ASCII.GetBytes(name.PadRight(8), 0, 8, block, 22);
		return block;
	}

	// How many of SP2CLASS's pinned slots hold the block.
	static int SlotsOf(byte[] block)
	{
		object[] savobj = (object[])typeof(SP2CLASS).GetField("savobj", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		return savobj.Count(o => o != null && ((COBOLData)o).Block == block);
	}

	// The pinned objects that a full collection finds, the least of three, as other threads pin
	// buffers for a moment.
	static long Pins()
	{
		return Enumerable.Range(0, 3).Min(ij => { GC.Collect(); return GC.GetGCMemoryInfo().PinnedObjectsCount; });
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

	[Fact]
	public void PanelWithDataKeepsOneSlotAndPanelWithoutDataNone()
	{
		byte[] data = PanelBlock("DATA", 10), nodata = PanelBlock("NODATA", 0);
		int address = (int)hPointerManager.AddressOf(data, 0);
		SP2CLASS.FUNC(19, address);
		SP2CLASS.FUNC(19, address);
		SP2CLASS.FUNC(19, (int)hPointerManager.AddressOf(nodata, 0));
		Assert.Equal(1, SlotsOf(data));
		Assert.Equal(0, SlotsOf(nodata));
		SP2CLASS.FUNC(16, address);
	}

	[Fact]
	public void EndingScreensReleasesOnlyTheSlotsOfPanelsNoLongerKnown()
	{
		byte[] a = PanelBlock("PANELA", 10), b = PanelBlock("PANELB", 10);
		SP2CLASS.FUNC(19, (int)hPointerManager.AddressOf(a, 0));
		SP2CLASS.FUNC(19, (int)hPointerManager.AddressOf(b, 0));
		SP2CLASS.FUNC(12, (int)hPointerManager.AddressOf(b, 0));
		Assert.Equal(1, SlotsOf(a));
		Assert.Equal(0, SlotsOf(b));
		SP2CLASS.FUNC(16, (int)hPointerManager.AddressOf(a, 0));
		Assert.Equal(0, SlotsOf(a));
	}

	[Fact]
	public void PanelWithAllSlotsTakenFailsAndKeepsNoPin()
	{
		byte[][] blocks = Enumerable.Range(0, 51).Select(ij => PanelBlock("P" + ij, 10)).ToArray();
		for (int ij = 0; ij < 50; ij++) SP2CLASS.FUNC(19, (int)hPointerManager.AddressOf(blocks[ij], 0));
		long pinned = Pins();
		Assert.Throws<InvalidOperationException>(() => SP2CLASS.FUNC(19, (int)hPointerManager.AddressOf(blocks[50], 0)));
		Assert.Equal(pinned, Pins());
		SP2CLASS.FUNC(16, (int)hPointerManager.AddressOf(blocks[0], 0));
		Assert.Equal(0, SlotsOf(blocks[0]));
	}
}
