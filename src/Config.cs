using System.Runtime.InteropServices;

static unsafe partial class Module1
{
	/// <summary>
	/// Reads a settings file of "key:value" lines into config. The overview defaults come first, so
	/// that keys 11 and 12 of the file override them; lines that ParseConfigLine rejects are skipped.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool LoadConfig(CConfig* config, sbyte* szPath)
	{
		var mode = stackalloc sbyte[] { 114, 0 };
		var file = fopen(szPath, mode);
		if (file == null)
		{
			return false;
		}

		SetDefaultOverviewSize(config);
		var line = stackalloc sbyte[256];
		while (fgets(line, 256, file) != null)
		{
			ParseConfigLine(config, line);
		}

		fclose(file);
		return true;
	}
}
