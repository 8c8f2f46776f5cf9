/*
 * Starts the Windows Forms interface and supplies the C runtime imports, fixed-address statics and
 * helper routines that work on raw CConfig and CSaft memory by byte offset rather than by named
 * fields. On the configuration side, SetDefaultOverviewSize and ParseConfigLine write fields of a
 * CConfig block, and GetPairCount and GetStartPosition read some of those same offsets back. On
 * the scan side, ConvertFile and ProcessAllScans run fixed call sequences on a CSaft. The signal
 * helpers StoreAScan, RemoveDcOffset, FindEnvelopeMaximum, StandardDeviation and RefinePeak work
 * on 2048-sample vectors and build on IntSqrt and LongSqrt. Every offset used here must stay in
 * step with the memory layout of CConfig, CSaft and TSPoint.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ZenlaLio;

static unsafe partial class Module1
{
	/// <summary>
	/// Every static in this class carries FixedAddressValueType, so its storage keeps one address
	/// for the life of the process and a pointer taken to it stays valid.
	/// </summary>
	[FixedAddressValueType]
	internal static w BScanShiftSteps;

	[FixedAddressValueType]
	internal static x BScanRanges;

	/// <summary>
	/// SetDefaultOverviewSize copies the full width (416) and the height (432) into a config. The
	/// narrower width of 296 is not used by the code shown.
	/// </summary>
	[FixedAddressValueType]
	internal static int iOverview_BScan_Height = 432;

	[FixedAddressValueType]
	internal static int iOverview_BScan_Full_Width = 416;

	[FixedAddressValueType]
	internal static int iOverview_BScan_Width = 296;

	[FixedAddressValueType]
	internal static int iMap_BScan_Height = 432;

	[FixedAddressValueType]
	internal static int iMap_BScan_Width = 216;

	/// <summary>
	/// The Config, Main and Saft groups repeat one pattern: 100, then 20, then nineteen y fields,
	/// then 5, 355, 100, 260, 100 and 350. Each group owns separate copies, so changing one group
	/// leaves the others as they are.
	/// </summary>
	[FixedAddressValueType]
	internal static int iConfigConstant100 = 100;

	[FixedAddressValueType]
	internal static int iConfigConstant20 = 20;

	[FixedAddressValueType]
	internal static y ConfigShared01;

	[FixedAddressValueType]
	internal static y ConfigShared02;

	[FixedAddressValueType]
	internal static y ConfigShared03;

	[FixedAddressValueType]
	internal static y ConfigShared04;

	[FixedAddressValueType]
	internal static y ConfigShared05;

	[FixedAddressValueType]
	internal static y ConfigShared06;

	[FixedAddressValueType]
	internal static y ConfigShared07;

	[FixedAddressValueType]
	internal static y ConfigShared08;

	[FixedAddressValueType]
	internal static y ConfigShared09;

	[FixedAddressValueType]
	internal static y ConfigShared10;

	[FixedAddressValueType]
	internal static y ConfigShared11;

	[FixedAddressValueType]
	internal static y ConfigShared12;

	[FixedAddressValueType]
	internal static y ConfigShared13;

	[FixedAddressValueType]
	internal static y ConfigShared14;

	[FixedAddressValueType]
	internal static y ConfigShared15;

	[FixedAddressValueType]
	internal static y ConfigShared16;

	[FixedAddressValueType]
	internal static y ConfigShared17;

	[FixedAddressValueType]
	internal static y ConfigShared18;

	[FixedAddressValueType]
	internal static y ConfigShared19;

	[FixedAddressValueType]
	internal static int iConfigConstant5 = 5;

	[FixedAddressValueType]
	internal static int iConfigConstant355 = 355;

	[FixedAddressValueType]
	internal static int iConfigConstant100B = 100;

	[FixedAddressValueType]
	internal static int iConfigConstant260 = 260;

	[FixedAddressValueType]
	internal static int iConfigConstant100C = 100;

	[FixedAddressValueType]
	internal static int iConfigConstant350 = 350;

	/// <summary>
	/// Main group, with the same value sequence as the Config group.
	/// </summary>
	[FixedAddressValueType]
	internal static int iMainConstant100 = 100;

	[FixedAddressValueType]
	internal static int iMainConstant20 = 20;

	[FixedAddressValueType]
	internal static y MainShared01;

	[FixedAddressValueType]
	internal static y MainShared02;

	[FixedAddressValueType]
	internal static y MainShared03;

	[FixedAddressValueType]
	internal static y MainShared04;

	[FixedAddressValueType]
	internal static y MainShared05;

	[FixedAddressValueType]
	internal static y MainShared06;

	[FixedAddressValueType]
	internal static y MainShared07;

	[FixedAddressValueType]
	internal static y MainShared08;

	[FixedAddressValueType]
	internal static y MainShared09;

	[FixedAddressValueType]
	internal static y MainShared10;

	[FixedAddressValueType]
	internal static y MainShared11;

	[FixedAddressValueType]
	internal static y MainShared12;

	[FixedAddressValueType]
	internal static y MainShared13;

	[FixedAddressValueType]
	internal static y MainShared14;

	[FixedAddressValueType]
	internal static y MainShared15;

	[FixedAddressValueType]
	internal static y MainShared16;

	[FixedAddressValueType]
	internal static y MainShared17;

	[FixedAddressValueType]
	internal static y MainShared18;

	[FixedAddressValueType]
	internal static y MainShared19;

	[FixedAddressValueType]
	internal static int iMainConstant5 = 5;

	[FixedAddressValueType]
	internal static int iMainConstant355 = 355;

	[FixedAddressValueType]
	internal static int iMainConstant100B = 100;

	[FixedAddressValueType]
	internal static int iMainConstant260 = 260;

	[FixedAddressValueType]
	internal static int iMainConstant100C = 100;

	[FixedAddressValueType]
	internal static int iMainConstant350 = 350;

	[FixedAddressValueType]
	internal static int iConstant32 = 32;

	/// <summary>
	/// Saft group, with the same value sequence as the Config group.
	/// </summary>
	[FixedAddressValueType]
	internal static int iSaftConstant100 = 100;

	[FixedAddressValueType]
	internal static int iSaftConstant20 = 20;

	[FixedAddressValueType]
	internal static y SaftShared01;

	[FixedAddressValueType]
	internal static y SaftShared02;

	[FixedAddressValueType]
	internal static y SaftShared03;

	[FixedAddressValueType]
	internal static y SaftShared04;

	[FixedAddressValueType]
	internal static y SaftShared05;

	[FixedAddressValueType]
	internal static y SaftShared06;

	[FixedAddressValueType]
	internal static y SaftShared07;

	[FixedAddressValueType]
	internal static y SaftShared08;

	[FixedAddressValueType]
	internal static y SaftShared09;

	[FixedAddressValueType]
	internal static y SaftShared10;

	[FixedAddressValueType]
	internal static y SaftShared11;

	[FixedAddressValueType]
	internal static y SaftShared12;

	[FixedAddressValueType]
	internal static y SaftShared13;

	[FixedAddressValueType]
	internal static y SaftShared14;

	[FixedAddressValueType]
	internal static y SaftShared15;

	[FixedAddressValueType]
	internal static y SaftShared16;

	[FixedAddressValueType]
	internal static y SaftShared17;

	[FixedAddressValueType]
	internal static y SaftShared18;

	[FixedAddressValueType]
	internal static y SaftShared19;

	[FixedAddressValueType]
	internal static int iSaftConstant5 = 5;

	[FixedAddressValueType]
	internal static int iSaftConstant355 = 355;

	[FixedAddressValueType]
	internal static int iSaftConstant100B = 100;

	[FixedAddressValueType]
	internal static int iSaftConstant260 = 260;

	[FixedAddressValueType]
	internal static int iSaftConstant100C = 100;

	[FixedAddressValueType]
	internal static int iSaftConstant350 = 350;

	/// <summary>
	/// All imports use the cdecl convention and pass strings as null-terminated sbyte pointers and
	/// files as _iobuf pointers.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "fgets", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern sbyte* fgets(sbyte* szBuffer, int iCount, _iobuf* pFile);

	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "fclose", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern int fclose(_iobuf* pFile);

	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "fputs", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern int fputs(sbyte* szString, _iobuf* pFile);

	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "fopen", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern _iobuf* fopen(sbyte* szPath, sbyte* szMode);

	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "atof", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern double atof(sbyte* szString);

	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "atoi", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern int atoi(sbyte* szString);

	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "__iob_func", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern _iobuf* __iob_func();

	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "fflush", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern int fflush(_iobuf* pFile);

	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "strchr", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern sbyte* strchr(sbyte* szString, int iCharacter);

	/// <summary>
	/// OperatorDelete and OperatorNew are reached in this file only through DeleteArray and
	/// NewArray.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "??3@YAXPAX@Z", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void OperatorDelete(void* p);

	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "??2@YAPAXI@Z", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void* OperatorNew(uint cb);

	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "fread", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern uint fread(void* pBuffer, uint cbSize, uint iCount, _iobuf* pFile);

	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "fwrite", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern uint fwrite(void* pBuffer, uint cbSize, uint iCount, _iobuf* pFile);

	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "memmove", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void* memmove(void* pDest, void* pSource, uint cb);

	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "strcpy_s", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern int strcpy_s(sbyte* szDest, uint cbDest, sbyte* szSource);

	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "malloc", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void* malloc(uint cb);

	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "free", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void free(void* p);

	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "strlen", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern uint strlen(sbyte* szString);

	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "memcpy", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void* memcpy(void* pDest, void* pSource, uint cb);

	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "strcmp", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern int strcmp(sbyte* szString1, sbyte* szString2);

	/// <summary>
	/// Rounds half away from zero: 2.5 gives 3, -2.5 gives -3, 2.4 gives 2. A zero input takes the
	/// second branch, and (int)(-0.5) truncates to 0.
	/// </summary>
	internal static int Round(double dVal)
	{
		if (dVal > 0)
		{
			return (int)(dVal + 0.5);
		}

		return (int)(dVal - 0.5);
	}

	internal static void DestroyConfig(CConfig* config)
	{
	}

	/// <summary>
	/// Writes offsets 68 and 72. Keys 11 and 12 in ParseConfigLine write those same offsets, so a
	/// later parsed line overrides these defaults.
	/// </summary>
	internal static void SetDefaultOverviewSize(CConfig* config)
	{
		*(int*)((nint)config + 68) = iOverview_BScan_Full_Width;
		*(int*)((nint)config + 72) = iOverview_BScan_Height;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ParseConfigLine(CConfig* config, sbyte* szString)
	{
		// The key is the number at the start of the line. atoi stops at the first non-digit, so
		// "3:120" gives 3. A line that starts without digits but contains a colon parses as key 0.
		var key = atoi(szString);
		// 58 is the character code for ':'. The value is the text after the first colon.
		var value = strchr(szString, 58);
		if (value == null)
		{
			return false;
		}

		value++;
		// A colon at the end of the line, with nothing after it, is rejected and nothing is
		// written.
		if (*value == 0)
		{
			return false;
		}

		int millimeters;
		// Each key writes one field at a fixed byte offset. For example, "3:120" stores 120 as an
		// int at offset 164. Keys 41 and 42, and any key above 46, fall to the default case,
		// return false and write nothing.
		switch (key)
		{
			case 0:
				*(int*)((nint)config + 44) = atoi(value);
				break;
			case 1:
				*(int*)((nint)config + 48) = atoi(value);
				break;
			case 2:
				*(int*)((nint)config + 160) = atoi(value);
				break;
			case 3:
				*(int*)((nint)config + 164) = atoi(value);
				break;
			case 4:
				*(int*)((nint)config + 168) = atoi(value);
				break;
			case 5:
				*(int*)((nint)config + 172) = atoi(value);
				break;
			case 6:
				*(int*)((nint)config + 176) = atoi(value);
				break;
			case 7:
				*(int*)((nint)config + 52) = atoi(value);
				break;
			case 8:
				*(int*)((nint)config + 56) = atoi(value);
				break;
			case 9:
				*(int*)((nint)config + 60) = atoi(value);
				break;
			case 10:
				*(int*)((nint)config + 64) = atoi(value);
				break;
			case 11:
				*(int*)((nint)config + 68) = atoi(value);
				break;
			case 12:
				*(int*)((nint)config + 72) = atoi(value);
				break;
			case 13:
				*(int*)((nint)config + 32) = atoi(value);
				break;
			case 14:
				*(int*)((nint)config + 36) = atoi(value);
				break;
			case 15:
				*(int*)config = atoi(value);
				break;
			case 16:
				*(int*)((nint)config + 4) = atoi(value);
				break;
			case 17:
				*(int*)((nint)config + 12) = atoi(value);
				break;
			case 18:
				*(int*)((nint)config + 16) = atoi(value);
				break;
			// Keys 19 and 20 store only one signed byte, so values outside -128..127 wrap.
			// GetPairCount reads the byte written by key 19.
			case 19:
				*(sbyte*)((nint)config + 109) = (sbyte)atoi(value);
				break;
			case 20:
				*(sbyte*)((nint)config + 108) = (sbyte)atoi(value);
				break;
			case 21:
				*(int*)((nint)config + 120) = atoi(value);
				break;
			case 22:
				*(int*)((nint)config + 116) = atoi(value);
				break;
			case 23:
				*(int*)((nint)config + 112) = atoi(value);
				break;
			case 24:
				*(int*)((nint)config + 124) = atoi(value);
				break;
			case 25:
				*(int*)((nint)config + 156) = atoi(value);
				break;
			case 26:
				*(int*)((nint)config + 152) = atoi(value);
				break;
			case 27:
				*(int*)((nint)config + 180) = atoi(value);
				break;
			case 28:
				*(int*)((nint)config + 184) = atoi(value);
				break;
			// Offset 208 holds a flag: any nonzero value stores 1 and zero stores 0.
			case 29:
				*(byte*)((nint)config + 208) = atoi(value) != 0 ? (byte)1 : (byte)0;
				break;
			// Keys 30 to 33 each store the parsed value and also a copy scaled by 0.03937 and
			// truncated. For example, 100 stores 100 and 3.
			case 30:
				millimeters = atoi(value);
				*(int*)((nint)config + 76) = millimeters;
				*(int*)((nint)config + 84) = (int)(millimeters * 0.03937);
				break;
			case 31:
				millimeters = atoi(value);
				*(int*)((nint)config + 80) = millimeters;
				*(int*)((nint)config + 88) = (int)(millimeters * 0.03937);
				break;
			case 32:
				millimeters = atoi(value);
				*(int*)((nint)config + 92) = millimeters;
				*(int*)((nint)config + 100) = (int)(millimeters * 0.03937);
				break;
			case 33:
				millimeters = atoi(value);
				*(int*)((nint)config + 96) = millimeters;
				*(int*)((nint)config + 104) = (int)(millimeters * 0.03937);
				break;
			case 34:
				*(int*)((nint)config + 204) = atoi(value);
				break;
			case 35:
				*(int*)((nint)config + 132) = atoi(value);
				break;
			case 36:
				*(int*)((nint)config + 136) = atoi(value);
				break;
			case 37:
				*(int*)((nint)config + 140) = atoi(value);
				break;
			case 38:
				*(int*)((nint)config + 128) = atoi(value);
				break;
			case 39:
				*(int*)((nint)config + 40) = atoi(value);
				break;
			// Key 40 is the only one parsed with atof, and it fills an 8-byte double at offset 24.
			case 40:
				*(double*)((nint)config + 24) = atof(value);
				break;
			case 43:
				*(int*)((nint)config + 192) = atoi(value);
				break;
			case 44:
				*(int*)((nint)config + 200) = atoi(value);
				break;
			case 45:
				*(int*)((nint)config + 188) = atoi(value);
				break;
			case 46:
				*(int*)((nint)config + 196) = atoi(value);
				break;
			default:
				return false;
		}

		return true;
	}

	/// <summary>
	/// Sums 0 to count-1, giving count*(count-1)/2, where count comes from the byte set by key 19.
	/// For a count of 4 this is 0+1+2+3 = 6. A count of zero or below returns 0.
	/// </summary>
	internal static int GetPairCount(CConfig* config)
	{
		int count = *(sbyte*)((nint)config + 109);
		var sum = 0;
		for (var i = 0; i < count; i++)
		{
			sum += i;
		}

		return sum;
	}

	internal static int GetStartPosition(CConfig* config)
	{
		// Uses the fields set by keys 31 (offset 80), 39 (offset 40) and 30 (offset 76). The
		// expression evaluates as (a*b)/5 - c/2 with integer division, so a=100, b=3, c=50 gives
		// 60 - 25 = 35.
		return *(int*)((nint)config + 80) * *(int*)((nint)config + 40) / 5 - *(int*)((nint)config + 76) / 2;
	}

	/// <summary>
	/// STAThread gives the UI thread the single-threaded apartment that Windows Forms requires.
	/// </summary>
	[STAThread]
	internal static int Main(string[] args)
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		// Blocks until the main form closes, and only then returns 0.
		Application.Run(new Form1());
		return 0;
	}

	internal static void ConvertFile(CSaft* saft, sbyte* szPathOld, sbyte* szPathNew)
	{
		// The rest of the sequence runs only when auj returns true for the old path. Otherwise the
		// method returns without writing anything.
		if (auj(saft, szPathOld))
		{
			aue(saft);
			atc(saft);
			*(sbyte*)((nint)saft + 262216) = 0;
			atk(saft);
			auk(saft, szPathNew);
		}
	}

	internal static void SetColorGain(CSaft* saft, int iColorGain)
	{
	}

	/// <summary>
	/// Subtracts the rounded mean of the first 2048 samples from each sample, in place.
	/// </summary>
	internal static void RemoveDcOffset(CSaft* saft, int* pVector)
	{
		if (pVector != null)
		{
			var sum = 0;
			for (var i = 0; i < 2048; i++)
			{
				sum += pVector[i];
			}

			// Adding or subtracting 1024, which is half of 2048, before the truncating division
			// rounds the mean half away from zero. A sum of 3072 gives 2, a sum of -3072 gives -2,
			// and a sum of 0 gives -1024/2048 = 0.
			if (sum > 0)
			{
				sum += 1024;
			}
			else
			{
				sum -= 1024;
			}

			var offset = sum / 2048;
			// When the rounded mean is zero, the vector is left untouched.
			if (offset != 0)
			{
				for (var i = 0; i < 2048; i++)
				{
					pVector[i] -= offset;
				}
			}
		}
	}

	/// <summary>
	/// Fills piAScan over [iStart, iEnd) with the magnitude sqrt(cos² + sin²) of each sample pair.
	/// It also stores in result the index (offset 0) and magnitude (offset 4) of the largest value
	/// found at or after iMinResult.
	/// </summary>
	internal static TSPoint* FindEnvelopeMaximum(CSaft* saft, TSPoint* result, int* piAScan, int iStart, int iEnd, int* piSinAScan, int* piCosAScan, int iMinResult)
	{
		*(int*)result = iMinResult;
		*(int*)((nint)result + 4) = 0;
		// For an empty or reversed range, the result is (iMinResult, 0) and piAScan is not
		// written.
		if (iStart < iEnd)
		{
			uint maxAmplitude = 0;
			for (var i = iStart; i < iEnd; i++)
			{
				long cosValue = piCosAScan[i];
				long sinValue = piSinAScan[i];
				// The squares are computed as long so that large products do not overflow int
				// before the square root is taken.
				var amplitude = (int)LongSqrt(cosValue * cosValue + sinValue * sinValue);
				piAScan[i] = amplitude;
				var absAmplitude = Math.Abs(amplitude);
				// The magnitude is written for every index, but only indexes at or after
				// iMinResult compete for the maximum. The strict comparison keeps the first of
				// equal peaks, and if no magnitude is above zero the index stays at iMinResult.
				if ((uint)absAmplitude > maxAmplitude && i >= iMinResult)
				{
					maxAmplitude = (uint)absAmplitude;
					*(int*)result = i;
				}
			}

			*(int*)((nint)result + 4) = (int)maxAmplitude;
		}

		return result;
	}

	internal static void ProcessAllScans(CSaft* saft)
	{
		// Passes ato the fields at offsets 262204, 12, 262208 and 16 of saft, in that order, and
		// then calls atq.
		ato(saft, *(int*)((nint)saft + 262204), *(int*)((nint)saft + 12), *(int*)((nint)saft + 262208), *(int*)((nint)saft + 16));
		atq(saft);
	}

	/// <summary>
	/// Widens 2048 short samples into the int buffer returned by att for the given indexes and the
	/// field at offset 8. A null vector is ignored.
	/// </summary>
	internal static void StoreAScan(CSaft* saft, short* pVector, int iCurrentRec, int iCurrentTrans)
	{
		if (pVector != null)
		{
			int* target = att(saft, *(int*)((nint)saft + 8), iCurrentRec, iCurrentTrans);
			for (var i = 0; i < 2048; i++)
			{
				target[i] = pVector[i];
			}
		}
	}

	/// <summary>
	/// Fills a 256×256 int table in saft, starting at offset 44, with the integer root of row² +
	/// column². The table spans bytes 44 through 262187 of the object.
	/// </summary>
	internal static void BuildDistanceTable(CSaft* saft)
	{
		var table = (int*)((nint)saft + 44);
		for (var row = 0; row < 256; row++)
		{
			for (var column = 0; column < 256; column++)
			{
				var squared = column * column + row * row;
				// 64516 is 254², so no entry exceeds 254. For example, row 3 and column 4 give 5,
				// and row 255 and column 255 (130050) are clamped to 254.
				if (squared > 64516)
				{
					squared = 64516;
				}

				table[row * 256 + column] = IntSqrt(squared);
			}
		}
	}

	/// <summary>
	/// Stores the value least-significant byte first: 0x01020304 becomes 04 03 02 01.
	/// Decipher_4Byte_to_UInt reverses this exactly.
	/// </summary>
	internal static void Cipher_UInt_to_4Byte(uint iValue, byte* pucBuffer)
	{
		pucBuffer[0] = (byte)iValue;
		pucBuffer[1] = (byte)(iValue >> 8);
		pucBuffer[2] = (byte)(iValue >> 16);
		pucBuffer[3] = (byte)(iValue >> 24);
	}

	internal static uint Decipher_4Byte_to_UInt(byte* pucBuffer)
	{
		// Rebuilds the value with byte 3 as the most significant byte, the inverse of
		// Cipher_UInt_to_4Byte.
		return ((pucBuffer[3] * 256u + pucBuffer[2]) * 256u + pucBuffer[1]) * 256u + pucBuffer[0];
	}

	/// <summary>
	/// Swaps the two bytes of each 16-bit element, for example 0x1234 to 0x3412. Each element is
	/// read before it is written, so the source and destination may be the same array. Null
	/// pointers or a non-positive length do nothing.
	/// </summary>
	internal static void SwapByteOrder(CSaft* saft, short* psDestVector, short* psSourceVector, int iLength)
	{
		if (psDestVector != null && psSourceVector != null && iLength > 0)
		{
			for (var i = 0; i < iLength; i++)
			{
				short value = psSourceVector[i];
				// The & 255 removes the sign bits that >> copies in for negative values, and the
				// cast drops the bits that << pushes above 16. For example, 0x80FF becomes 0xFF80.
				psDestVector[i] = (short)(((value >> 8) & 255) | (value << 8));
			}
		}
	}

	/// <summary>
	/// Integer square root by Newton steps with halves rounded up. 25 gives 5 (13, 7, 5), and 24
	/// also gives 5. Values of zero or below give 0.
	/// </summary>
	internal static int IntSqrt(int value)
	{
		var result = value;
		if (value <= 0)
		{
			return 0;
		}

		// The first estimate is half of value + 1, rounded up.
		var sum = value + 1;
		var estimate = (sum >> 1) + (sum & 1);
		// For 1 and 2 the first estimate is not below the value, so the value itself is returned:
		// 1 gives 1 and 2 gives 2.
		if (value > estimate)
		{
			do
			{
				result = estimate;
				// The loop stops once the next estimate no longer falls, and returns the last
				// estimate that was reached.
				sum = value / estimate + estimate;
				estimate = (sum >> 1) + (sum & 1);
			} while (result > estimate);
		}

		return result;
	}

	/// <summary>
	/// Same method as IntSqrt on 64-bit values. FindEnvelopeMaximum and StandardDeviation use it
	/// for their larger sums of squares.
	/// </summary>
	internal static long LongSqrt(long value)
	{
		var result = value;
		if (value <= 0)
		{
			return 0;
		}

		var sum = value + 1;
		var estimate = (sum >> 1) + (sum & 1);
		if (value > estimate)
		{
			do
			{
				result = estimate;
				sum = value / estimate + estimate;
				estimate = (sum >> 1) + (sum & 1);
			} while (result > estimate);
		}

		return result;
	}

	/// <summary>
	/// Population standard deviation over [iStart, iEnd) with an integer mean. For 2,4,4,4,5,5,7,9
	/// the mean is 5, the squared deviations sum to 32, 32/8 = 4, and the result is 2. A null
	/// vector gives 0.
	/// </summary>
	internal static long StandardDeviation(CSaft* saft, int* pVector, int iStart, int iEnd)
	{
		if (pVector != null)
		{
			var sum = 0;
			for (var i = iStart; i < iEnd; i++)
			{
				sum += pVector[i];
			}

			var count = iEnd - iStart;
			var mean = sum / count;
			long squareSum = 0;
			for (var i = iStart; i < iEnd; i++)
			{
				long difference = (long)pVector[i] - mean;
				squareSum += difference * difference;
			}

			return LongSqrt(squareSum / count);
		}

		return 0;
	}

	/// <summary>
	/// Refines a peak index to tenths of a sample. It cross-correlates the samples around
	/// iRoughResult, each repeated ten times, with a half sine wave that is one period long on the
	/// tenth grid, and returns the shift with the largest positive correlation.
	/// </summary>
	internal static double RefinePeak(int* pVector, int iRoughResult, [MarshalAs(UnmanagedType.U1)] bool bNegativeSignal, double dPeriod)
	{
		// After scaling, the period is measured in tenths of a sample. For a period of 4 this
		// gives length 40, halfLength 20 and searchRange 2 whole samples.
		dPeriod *= 10;
		var length = (int)dPeriod;
		var halfLength = (int)(dPeriod * 0.5);
		var searchRange = halfLength / 10;
		// Without enough samples before the rough peak to cover searchRange, the rough index is
		// returned unchanged.
		if (iRoughResult > searchRange)
		{
			var bestSum = 0;
			// Starting bestShift at halfLength means that when no shift gives a positive sum, the
			// result equals iRoughResult.
			var bestShift = halfLength;
			int sineBytes;
			if ((uint)length <= 1073741823)
			{
				sineBytes = length << 2;
			}
			else
			{
				sineBytes = -1;
			}

			var sine = (int*)NewArray((uint)sineBytes);
			int correlationBytes;
			if ((uint)length <= 1073741823)
			{
				correlationBytes = length << 2;
			}
			else
			{
				correlationBytes = -1;
			}

			var correlation = (int*)NewArray((uint)correlationBytes);
			if (sine != null)
			{
				if (correlation != null)
				{
					for (var i = 0; i < length; i++)
					{
						// The angle runs from 0 to just under π across the length, so the template
						// is one positive half-wave scaled by 256. It is negated for a negative
						// signal, so that the correlation still peaks positive.
						var angle = i * 3.1415 / dPeriod;
						if (bNegativeSignal)
						{
							sine[i] = (int)(Math.Sin(angle) * -256);
						}
						else
						{
							sine[i] = (int)(Math.Sin(angle) * 256);
						}
					}

					var firstIndex = iRoughResult - searchRange;
					var lastIndex = searchRange + iRoughResult;
					for (var shift = 0; shift < length; shift++)
					{
						var offset = halfLength - shift;
						var accumulated = 0;
						for (var k = 0; k < length; k++)
						{
							// k/10 repeats each sample ten times on the fine grid. With rough
							// index 100 and searchRange 2, the indexes used run from 98 to 101.
							var index = k / 10 + firstIndex;
							if (index >= firstIndex && index <= lastIndex && offset + k >= 0 && offset + k < length)
							{
								accumulated += pVector[index] * sine[offset + k];
							}
						}

						correlation[shift] = accumulated;
						// The strict comparison keeps the first of equal shifts.
						if (accumulated > bestSum)
						{
							bestSum = accumulated;
							bestShift = shift;
						}
					}
				}

				DeleteArray(sine);
			}

			if (correlation != null)
			{
				DeleteArray(correlation);
			}

			// Converts the winning shift back to samples. With halfLength 20, a best shift of 25
			// on rough index 100 returns 100.5.
			return (bestShift - halfLength) / 10.0 + iRoughResult;
		}

		return iRoughResult;
	}

	/// <summary>
	/// Memory from NewArray goes through the runtime's operator new, so it has to be released here
	/// and not with free.
	/// </summary>
	internal static void DeleteArray(void* p)
	{
		OperatorDelete(p);
	}

	internal static void* NewArray(uint cb)
	{
		return OperatorNew(cb);
	}
}
