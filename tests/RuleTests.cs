/*
 * Checks Module1's helpers one rule at a time with small hand-made inputs. It covers config line
 * parsing, rounding and integer roots, DC-offset removal, envelope peaks, peak refinement,
 * standard deviation, byte swapping, the four-byte codec and the distance table. Several of these
 * calls pass null for the CSaft pointer.
 */
using System.Text;
using Xunit;

/// <summary>
/// The rules that the jobs rest on, each case one that Module1's comments state.
/// </summary>
public unsafe class RuleTests
{
	/// <summary>
	/// Appends a NUL and pins the ASCII bytes, so ParseConfigLine gets a C string that stays valid
	/// only for the call.
	/// </summary>
	static bool Parse(CConfig* config, string szLine)
	{
		fixed (byte* line = Encoding.ASCII.GetBytes(szLine + "\0"))
		{
			return Module1.ParseConfigLine(config, (sbyte*)line);
		}
	}

	[Fact]
	public void ParseConfigLineStoresListedKeysAndRejectsTheRest()
	{
		CConfig config = default;
		// A line with no colon, one with nothing after the colon and one with key 41 all return
		// false and leave every config byte zero.
		Assert.False(Parse(&config, "19 4"));
		Assert.False(Parse(&config, "19:"));
		Assert.False(Parse(&config, "41:5"));
		for (var i = 0; i < sizeof(CConfig); i++)
		{
			Assert.Equal(0, ((byte*)&config)[i]);
		}

		Assert.True(Parse(&config, "19:200"));
		Assert.Equal(0, Module1.GetPairCount(&config));
		Parse(&config, "19:4");
		Assert.Equal(6, Module1.GetPairCount(&config));
		// Key 30 also changes offset 84, so one line can fill more than one field.
		Parse(&config, "30:300");
		Assert.Equal(300, *(int*)((nint)(&config) + 76));
		Assert.Equal(11, *(int*)((nint)(&config) + 84));
		Parse(&config, "40:2.5");
		Assert.Equal(2.5, *(double*)((nint)(&config) + 24));
		Parse(&config, "30:50");
		Parse(&config, "31:100");
		Parse(&config, "39:3");
		Assert.Equal(35, Module1.GetStartPosition(&config));
	}

	[Fact]
	public void RoundAndSquareRoots()
	{
		Assert.Equal(3, Module1.Round(2.5));
		Assert.Equal(-3, Module1.Round(-2.5));
		// Both roots round down and give 0 for negative input; 2500000000 is past the int range,
		// so it is tried only with LongSqrt.
		Assert.Equal(new[] { 5, 3, 0, 0 }, new[] { Module1.IntSqrt(25), Module1.IntSqrt(8), Module1.IntSqrt(0), Module1.IntSqrt(-4) });
		Assert.Equal(new[] { 5L, 3, 0, 0, 50000 }, new[] { Module1.LongSqrt(25), Module1.LongSqrt(8), Module1.LongSqrt(0), Module1.LongSqrt(-4), Module1.LongSqrt(2500000000) });
	}

	[Fact]
	public void RemoveDcOffsetRoundsTheMeanAwayFromZero()
	{
		foreach (var sign in new[] { 1, -1 })
		{
			var vector = new int[2048];
			// 1536 twos and 512 zeros have a mean of 1.5, which rounds away from zero to 2. The
			// twos therefore become 0 and the zeros become -2, and the negative pass checks the
			// same rule at -1.5.
			for (var i = 0; i < 1536; i++)
			{
				vector[i] = 2 * sign;
			}

			fixed (int* pVector = vector)
			{
				Module1.RemoveDcOffset(null, pVector);
			}

			Assert.Equal(0, vector[0]);
			Assert.Equal(-2 * sign, vector[2047]);
		}
	}

	[Fact]
	public void FindEnvelopeMaximumTakesTheEarliestLargestFromMinResult()
	{
		var envelope = new int[5];
		var cos = new[] { 3, 0, 6, 0, 6 };
		var sin = new[] { 4, 5, 8, 0, 8 };
		TSPoint point;
		fixed (int* pAScan = envelope, pCos = cos, pSin = sin)
		{
			Module1.FindEnvelopeMaximum(null, &point, pAScan, 0, 5, pSin, pCos, 1);
			// Each envelope value is the hypotenuse of its cos and sin, so 6 and 8 give 10. The
			// tie between indices 2 and 4 goes to the earlier index.
			Assert.Equal(new[] { 5, 5, 10, 0, 10 }, envelope);
			Assert.Equal(new[] { 2, 10 }, new[] { *(int*)&point, *(int*)((nint)(&point) + 4) });
			Module1.FindEnvelopeMaximum(null, &point, pAScan, 3, 3, pSin, pCos, 1);
			Assert.Equal(new[] { 1, 0 }, new[] { *(int*)&point, *(int*)((nint)(&point) + 4) });
		}
	}

	[Fact]
	public void RefinePeakMovesTowardTheEcho()
	{
		var vector = new int[64];
		for (var i = 0; i < 8; i++)
		{
			// The half sine spans indices 20 to 27 and peaks at index 24, so a start at 22 moves
			// right, while index 3 lies among zeros and stays put.
			vector[20 + i] = (int)(System.Math.Sin(i * 3.1415 / 8) * 100);
		}

		fixed (int* pVector = vector)
		{
			Assert.Equal(3, Module1.RefinePeak(pVector, 3, false, 8));
			Assert.True(Module1.RefinePeak(pVector, 22, false, 8) > 22);
		}
	}

	[Fact]
	public void VectorAndByteRules()
	{
		var values = new[] { 2, 4, 4, 4, 5, 5, 7, 9 };
		fixed (int* pVector = values)
		{
			// The mean is 5 and the squared deviations sum to 32; divided by 8 that gives 4, whose
			// root is 2.
			Assert.Equal(2, Module1.StandardDeviation(null, pVector, 0, 8));
		}

		Assert.Equal(0, Module1.StandardDeviation(null, null, 0, 8));
		var samples = new short[] { 0x1234, unchecked((short)0x80FF) };
		fixed (short* pSamples = samples)
		{
			Module1.SwapByteOrder(null, pSamples, pSamples, 2);
		}

		Assert.Equal(new short[] { 0x3412, unchecked((short)0xFF80) }, samples);
		var buffer = stackalloc byte[4];
		Module1.Cipher_UInt_to_4Byte(0x89ABCDEF, buffer);
		Assert.Equal(0xEF, buffer[0]);
		Assert.Equal(0x89ABCDEFu, Module1.Decipher_4Byte_to_UInt(buffer));
		var saft = (CSaft*)Module1.NewArray((uint)sizeof(CSaft));
		Module1.BuildDistanceTable(saft);
		var table = (int*)((nint)saft + 44);
		// The table starts 44 bytes into the CSaft, and entry 3 * 256 + 4 holds 5, the 3-4-5
		// hypotenuse.
		Assert.Equal(5, table[3 * 256 + 4]);
		Assert.Equal(254, table[255 * 256 + 255]);
		Module1.DeleteArray(saft);
	}
}
