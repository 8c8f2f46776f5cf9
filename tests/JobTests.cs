/*
 * Runs both jobs end to end on temporary files: loading a settings file and converting a
 * two-channel old file. Each job is checked once while its input exists and once after the input
 * is deleted. Without the input, LoadConfig returns false and ConvertFile writes nothing.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

/// <summary>
/// The program's jobs, through the calls that Form1 makes.
/// </summary>
public unsafe class JobTests
{
	[Fact]
	public void LoadConfigReadsASettingsFile()
	{
		var path = Path.GetTempFileName();
		File.WriteAllText(path, "19:4\n30:50\n31:100\n39:3\n12:500\nno colon here\n");
		CConfig config = default;
		var szPath = Marshal.StringToHGlobalAnsi(path);
		Assert.True(Module1.LoadConfig(&config, (sbyte*)szPath));
		File.Delete(path);
		Assert.Equal(6, Module1.GetPairCount(&config));
		Assert.Equal(35, Module1.GetStartPosition(&config));
		Assert.Equal(416, *(int*)((nint)(&config) + 68));
		Assert.Equal(500, *(int*)((nint)(&config) + 72));
		Assert.False(Module1.LoadConfig(&config, (sbyte*)szPath));
		Marshal.FreeHGlobal(szPath);
	}

	[Fact]
	public void ConvertFileWritesTheImage()
	{
		var pathOld = Path.GetTempFileName();
		var pathNew = Path.GetTempFileName();
		var old = new byte[4 + 4 * 4096];
		old[0] = 2;
		// Big-endian spikes at sample 100 of the pairs (0, 0) and (1, 1).
		old[4 + 200] = 16;
		old[4 + 3 * 4096 + 200] = 16;
		File.WriteAllBytes(pathOld, old);
		// GetTempFileName creates the file, so deleting it here is what lets the second run prove
		// that no output is written.
		File.Delete(pathNew);
		var saft = (CSaft*)Module1.NewArray((uint)sizeof(CSaft));
		var szPathOld = Marshal.StringToHGlobalAnsi(pathOld);
		var szPathNew = Marshal.StringToHGlobalAnsi(pathNew);
		Module1.ConvertFile(saft, (sbyte*)szPathOld, (sbyte*)szPathNew);
		var image = File.ReadAllBytes(pathNew);
		// Two channels give an image 2 wide and 256 high: 8 header bytes plus 512 pixel bytes. The
		// height 256 is stored little-endian as 0, 1, 0, 0.
		Assert.Equal(8 + 2 * 256, image.Length);
		Assert.Equal(new byte[] { 2, 0, 0, 0, 0, 1, 0, 0 }, image.Take(8));
		Assert.Equal(255, image.Skip(8).Max());
		File.Delete(pathNew);
		File.Delete(pathOld);
		Module1.ConvertFile(saft, (sbyte*)szPathOld, (sbyte*)szPathNew);
		Assert.False(File.Exists(pathNew));
		Marshal.FreeHGlobal(szPathOld);
		Marshal.FreeHGlobal(szPathNew);
		Module1.DeleteArray(saft);
	}
}
