using System.IO;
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
		Marshal.FreeHGlobal(szPath);
		File.Delete(path);
		Assert.Equal(6, Module1.GetPairCount(&config));
		Assert.Equal(35, Module1.GetStartPosition(&config));
		Assert.Equal(416, *(int*)((nint)(&config) + 68));
		Assert.Equal(500, *(int*)((nint)(&config) + 72));
		szPath = Marshal.StringToHGlobalAnsi(path);
		Assert.False(Module1.LoadConfig(&config, (sbyte*)szPath));
		Marshal.FreeHGlobal(szPath);
	}
}
