using System;
using System.Reflection;
using System.Runtime.InteropServices; 

public class SP2CLASS 
{
	private static object[] savobj;
	private static GCHandle[] savhparm;
	private static int[] savoff;

	#region Declarations 
	struct paneldef 
	{
	public short ret_code,
		 len_len,
		 num_len,
		 char_len,
		 var_len,
		 desc_len,
		 titl_len,
		 curs_len,
		 cntr_len,
		 syns_len,
		 width;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
	public byte[] name;
	} 

	[DllImport("sp2reg", EntryPoint = "SP2", CallingConvention = CallingConvention.Cdecl)]
	public static extern int sp2reg([In][MarshalAs(UnmanagedType.LPArray)] short[] pfunc, [In] IntPtr pparm);

	[DllImport("sp2reg64", EntryPoint = "SP2", CallingConvention = CallingConvention.Cdecl)]
	public static extern int sp2reg64([In][MarshalAs(UnmanagedType.LPArray)] short[] pfunc, [In] IntPtr pparm);

	[DllImport("sp2reg", EntryPoint = "SP2", CallingConvention = CallingConvention.Cdecl)]
	private static extern int getpaneldef([In] ref short func,[In,Out] ref paneldef pd);

	[DllImport("sp2reg64", EntryPoint = "SP2", CallingConvention = CallingConvention.Cdecl)]
	private static extern int getpaneldef64([In] ref short func,[In,Out] ref paneldef pd);
        
	#endregion
	
	private static MethodInfo pointerToData = null;
	private static Type dataType = null;
	private static FieldInfo blockField = null;
	private static FieldInfo offsetField = null;
        
	public static void FUNC(short func, int parm)
	{
		short[] ffunc = new short[1];
		ffunc[0] = func;

		if (pointerToData == null)
		{
			// Search for the Fujitsu COBOL runtime in the list of loaded assemblies
			Assembly[] assems = AppDomain.CurrentDomain.GetAssemblies();
		
			int ij;
			for (ij=0; ij < assems.Length; ij++)
			{
				// Look for the Fujitsu COBOL runtime assembly specifically
				if (assems[ij].FullName.Contains("Fujitsu.COBOL,"))
				{
					break;
				}
			}

			Type helper = assems[ij].GetType("Fujitsu.COBOL.Runtime.OmeLib.hPointerManager");
		
			pointerToData = helper.GetMethod("hPointerToCOBOLData");

			// Set up areas to save GCHandles and pointers and offsets for save-warnings
			savobj   = new object[50];
			savhparm = new GCHandle[50];
			savoff = new int[50];
		}

		object[] tmparm = new object[1];
		uint uiparm = (uint)parm;
		tmparm[0] = uiparm;
		object cobdata = pointerToData.Invoke(null, tmparm);
		
		if (dataType == null)
		{
			dataType = cobdata.GetType();
			blockField = dataType.GetField("Block");
			offsetField = dataType.GetField("Offset");
		}
		object cblock = blockField.GetValue(cobdata);
		object offset = offsetField.GetValue(cobdata);
		// The COBOL storage block is pinned so its address stays valid while the native library
		// reads or writes it; every path below must free this handle or keep it in a slot.
		GCHandle hparm = GCHandle.Alloc(cblock,GCHandleType.Pinned);
		IntPtr ptr = IntPtr.Add(hparm.AddrOfPinnedObject(), (Int32)offset);

		// Handle functions requiring in-line pointers directly.         
		if (func == 19)  // sp2-xzr-length 
		{
			int   ss;
			Int16[] hdr;
			ss = -1;
			
			// Check we weren't called with zero length
			hdr = new Int16[20];
			Marshal.Copy(ptr,hdr,0,20);
			if (!(hdr[6] == 0 && hdr[7] == 0 && hdr[8] == 0 && 
				(hdr[1] < 38 || (hdr[14] == 0 && hdr[15] == 0 && hdr[16] == 0 && hdr[17] == 0 && hdr[18] == 0 && hdr[19] == 0))))
			{
				int iok;
		
				// Look for free slot 
				iok = -1;
				for (ss=0; ss<50; ss++)
				{
					// The same COBOL pointer already has a pinned slot, so the new handle is
					// dropped and the saved one is reused, keeping one pin per block.
					if (savobj[ss] == cobdata)
					{
						hparm.Free();
						hparm = savhparm[ss];
						ptr = IntPtr.Add(hparm.AddrOfPinnedObject(), (Int32)offset);
						break;
					}
					else if (iok == -1 && savobj[ss] == null)
					{
						iok = ss;
					}
				}
				// The loop ran out without a match, so iok holds the first empty slot; with all 50
				// slots taken iok stays -1, and the new handle is freed before the call fails.
				if (ss >= 50)
				{
					if (iok == -1)
					{
						hparm.Free();
						throw new InvalidOperationException("All 50 slots for pinned blocks are taken.");
					}
					// No slot has same pointer, so allocate free one
					savobj[iok] = cobdata;
					savhparm[iok] = hparm;
					savoff[iok] = (Int32) offset;
				}

			}
		
			// Call SP2
			callsp2(ffunc,ptr);
		
			// ss stays -1 only when the zero-length check skipped slot handling; otherwise the
			// handle is owned by a slot and stays pinned after the call.
			if (ss == -1)
			{
				// Unlock the array from memory 
				hparm.Free();
			}
		
		}
		else if (func == 57) // sp2-varray-to-occ
		{       	
			int argptr1, argptr2, argptr3;
			IntPtr nativeptr, sav1 = IntPtr.Zero, sav2 = IntPtr.Zero, sav3 = IntPtr.Zero;
        
			argptr1 = 0;
			argptr2 = 0;
			argptr3 = 0;
			GCHandle hparm1 = new GCHandle();
			GCHandle hparm2 = new GCHandle();
			GCHandle hparm3 = new GCHandle();

			Int16[] hdr;
        	
			int off2 = 0;
        
			// Check there are any variable length items 
			hdr = new Int16[5]; 
			Marshal.Copy(ptr,hdr,0,5);
			if (hdr[4] != 0)
			{
				int[] saddr;
				int cnt;

				// off2 is the byte offset of the address list, the 2-byte return code plus the three
				// lengths in the header; for example lengths 10, 20 and 6 give 38.
				off2 = hdr[1]+hdr[2]+hdr[3]+2;
		
				saddr = new int[3];
		   
				// Each COBOL address takes 4 bytes, so at most three addresses are read from the
				// address list.
				cnt = (hdr[4]/4);
				if (cnt > 3) cnt = 3;
				Marshal.Copy(IntPtr.Add(ptr,off2),saddr,0,cnt);
		
				argptr1 = saddr[0];
				if (hdr[4] > 4) argptr2 = saddr[1];
				if (hdr[4] > 8) argptr3 = saddr[2];
		
				if (argptr1 != 0) 
				{
					uiparm = (uint)argptr1;
					tmparm[0] = uiparm;
					cobdata = pointerToData.Invoke(null, tmparm);
					cblock = blockField.GetValue(cobdata);
					offset = offsetField.GetValue(cobdata);
					hparm1 = GCHandle.Alloc(cblock,GCHandleType.Pinned);
					nativeptr = IntPtr.Add(hparm1.AddrOfPinnedObject(), (int)offset);
					// The 4-byte COBOL address is replaced in place with a native pointer, which
					// takes 8 bytes in a 64-bit process, so the later slots step by IntPtr.Size; the
					// bytes each one covers are saved first.
					sav1 = Marshal.ReadIntPtr(ptr,off2);
					Marshal.WriteIntPtr(ptr,off2,nativeptr); 
				}

				cnt = IntPtr.Size;
				if (argptr2 != 0) 
				{
					uiparm = (uint)argptr2;
					tmparm[0] = uiparm;
					cobdata = pointerToData.Invoke(null, tmparm);
					cblock = blockField.GetValue(cobdata);
					offset = offsetField.GetValue(cobdata);
					hparm2 = GCHandle.Alloc(cblock,GCHandleType.Pinned);
					nativeptr = IntPtr.Add(hparm2.AddrOfPinnedObject(), (int)offset);
					sav2 = Marshal.ReadIntPtr(ptr,off2+cnt);
					Marshal.WriteIntPtr(ptr,off2+cnt,nativeptr); 
				}
				cnt += IntPtr.Size;

				if (argptr3 != 0) 
				{
					uiparm = (uint)argptr3;
					tmparm[0] = uiparm;
					cobdata = pointerToData.Invoke(null, tmparm);
					cblock = blockField.GetValue(cobdata);
					offset = offsetField.GetValue(cobdata);
					hparm3 = GCHandle.Alloc(cblock,GCHandleType.Pinned);
					nativeptr = IntPtr.Add(hparm3.AddrOfPinnedObject(), (int)offset);
					sav3 = Marshal.ReadIntPtr(ptr,off2+cnt);
					Marshal.WriteIntPtr(ptr,off2+cnt,nativeptr); 
				}
			}
	    
			// Call SP2-VARRAY-TO-OCC 
			callsp2(ffunc,ptr);

			// The bytes saved under each native pointer are written back, so the block is as it
			// was before the call; it stays pinned until then.
			if (argptr1 != 0)
			{
				Marshal.WriteIntPtr(ptr,off2,sav1);
				hparm1.Free();
			}
			if (argptr2 != 0)
			{
				Marshal.WriteIntPtr(ptr,off2+IntPtr.Size,sav2);
				hparm2.Free();
			}
			if (argptr3 != 0)
			{
				Marshal.WriteIntPtr(ptr,off2+2*IntPtr.Size,sav3);
				hparm3.Free();
			}

			// Unlock array
			hparm.Free();
		}
		else if (func == 11 || func == 12 || func == 16 || func == 71) // FREE,PANEL,PAGE,DIRECTION
		{	      
			// FREE, PANEL, PAGE, DIRECTION are any extra functions that should cause array to be unpinned 
			callsp2(ffunc,ptr);
			
			// Unlock array 
			hparm.Free();

			// Now check whether any pinned arrays can now be released
			for (int ij=0; ij<50; ij++)
			{
				// A saved block is released only when the panel lookup returns nonzero for it, so
				// blocks whose screen is still known stay pinned.
				if (savobj[ij] != null)
				{
					hparm = savhparm[ij];
					ptr = IntPtr.Add(hparm.AddrOfPinnedObject(), savoff[ij]);

					if (getpandef(ptr) != 0) 
					{
						hparm.Free();
						savobj[ij] = null;
					}
				}
			}
		}
		else
		{
			// Default - call SP2 and free the array
			callsp2(ffunc,ptr);

			// Unlock array from memory 
			hparm.Free();
		}
	}

	private static void callsp2(short[] pfunc, IntPtr pparm)
	{
		// The 64-bit or 32-bit native library is chosen from the process pointer size.
		if (IntPtr.Size == 8) sp2reg64(pfunc,pparm);
		else sp2reg(pfunc,pparm);
	}

	private static int getpandef(IntPtr pparm)
	{
		short getpfunc = 6;
		short[] hdr = new short[3];

		Marshal.Copy(pparm,hdr,0,3);

		// The panel name is read 2 bytes past the two lengths in the header, and 8 bytes of it are
		// copied into the lookup request.
		int offs = hdr[1]+hdr[2]+2;
		paneldef pd = new paneldef();
		pd.len_len = 18;
		pd.num_len = 2;
		pd.char_len = 8;
		pd.syns_len = pd.cntr_len = pd.curs_len = pd.titl_len = pd.desc_len = pd.var_len = 0;
		pd.width = -2;
		pd.name = new byte[8];
		Marshal.Copy(IntPtr.Add(pparm,offs),pd.name,0,8);

		if (IntPtr.Size == 8)  getpaneldef64(ref getpfunc,ref pd);
		else getpaneldef(ref getpfunc,ref pd);

		return pd.ret_code;
	}

}
