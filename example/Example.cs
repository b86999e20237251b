// The library's one example: it plays the part of a COBOL program that calls SP2CLASS.FUNC, here on
// the stand-ins in stubs/. Each block is laid out as SP2CLASS reads it: a 2-byte return code (set
// to -1 before each call), the 2-byte lengths (the first counts the bytes of all of them), the
// numeric area, the character area, then the rest.
using System;
using System.Text;
using Fujitsu.COBOL.Runtime.OmeLib;

public class Example
{
	static byte[] Block(int size, short[] head, int at, string text)
	{
		byte[] block = new byte[size];
		Buffer.BlockCopy(head, 0, block, 0, head.Length * 2);
		Encoding.ASCII.GetBytes(text, 0, text.Length, block, at);
		return block;
	}

	// SET ptr TO ADDRESS OF the block, CALL, and show the return code the caller gets back.
	static void Call(short func, byte[] block)
	{
		block[0] = block[1] = 0xFF;
		SP2CLASS.FUNC(func, (int)hPointerManager.AddressOf(block, 0));
		Console.WriteLine("func {0} -> return code {1}", func, BitConverter.ToInt16(block, 0));
	}

	public static void Main()
	{
		Console.WriteLine("1. A plain call");
		byte[] plain = new byte[40];
		Call(1, plain);

		// Lengths: 18 of lengths, a 2-byte numeric area, an 8-byte character area that starts with
		// the panel name, then the data lengths (6th, 7th, 8th) that FUNC checks.
		Console.WriteLine("2. Panel A twice on one block, panel B, then a panel with no data");
		short[] data = { 0, 18, 2, 8, 0, 0, 10, 0, 0, 0 }, nodata = { 0, 18, 2, 8, 0, 0, 0, 0, 0, 0 };
		byte[] panelA = Block(40, data, 22, "PANEL-A ");
		Call(19, panelA);
		Call(19, panelA);
		Call(19, Block(40, data, 22, "PANEL-B "));
		Call(19, Block(40, nodata, 22, "NO-DATA "));

		// Lengths: 18, a 20-byte numeric area, no character area, a 12-byte pointer area holding
		// three COBOL addresses, then the lengths of the texts behind them.
		Console.WriteLine("3. Variable-length items behind two addresses and a zero third");
		byte[] text1 = Encoding.ASCII.GetBytes("first text"), text2 = Encoding.ASCII.GetBytes("second");
		short[] head = { 0, 18, 20, 0, 12, 10, 6, 0, 0, 0 };
		byte[] varray = Block(64, head, 0, "");
		uint[] addrs = { hPointerManager.AddressOf(text1, 0), hPointerManager.AddressOf(text2, 0), 0 };
		Buffer.BlockCopy(addrs, 0, varray, 40, 12);
		Call(57, varray);
		Console.WriteLine("   pointer area after the call: {0:X8} {1:X8} {2:X8}", BitConverter.ToUInt32(varray, 40),
			BitConverter.ToUInt32(varray, 44), BitConverter.ToUInt32(varray, 48));
		head[4] = 0;
		Call(57, Block(64, head, 0, ""));

		Console.WriteLine("4. End the last panel, then all of them");
		Call(12, plain);
		Call(16, plain);
	}
}
