// Stand-in for the pointer manager of the Fujitsu COBOL runtime for .NET, which can't be had here.
// It maps COBOL addresses to bytes of managed storage blocks, as SP2CLASS.FUNC asks of it.
using System;
using System.Collections.Generic;

namespace Fujitsu.COBOL.Runtime.OmeLib
{
	public class COBOLData
	{
		public byte[] Block;
		public int Offset;
	}

	public class hPointerManager
	{
		private static List<byte[]> blocks = new List<byte[]>();
		private static List<uint> bases = new List<uint>();
		private static Dictionary<uint, COBOLData> datas = new Dictionary<uint, COBOLData>();
		private static uint next = 0x1000;

		// The caller's side, as SET ptr TO ADDRESS OF item: the COBOL address of block[offset].
		// Each block gets its own range, with a gap after it; 0 is never an address.
		public static uint AddressOf(byte[] block, int offset)
		{
			int ij = blocks.IndexOf(block);
			if (ij < 0)
			{
				ij = blocks.Count;
				blocks.Add(block);
				bases.Add(next);
				next += (uint)(block.Length + 16) & ~15u;
			}
			return bases[ij] + (uint)offset;
		}

		// The storage behind a COBOL address; the same address gives back the same object.
		public static COBOLData hPointerToCOBOLData(uint address)
		{
			COBOLData data;
			if (datas.TryGetValue(address, out data)) return data;
			for (int ij = 0; ij < blocks.Count; ij++)
			{
				if (address >= bases[ij] && address - bases[ij] < blocks[ij].Length)
				{
					data = new COBOLData();
					data.Block = blocks[ij];
					data.Offset = (int)(address - bases[ij]);
					datas[address] = data;
					return data;
				}
			}
			throw new ArgumentOutOfRangeException("address", "No COBOL storage holds this address.");
		}
	}
}
