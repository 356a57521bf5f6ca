using System;
using System.IO;
using Xunit;

public unsafe class ModuleTests
{
	[Fact]
	public void DlConfigReadsBaudRateFromDataLoaderCfgInTheCurrentFolder()
	{
		string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		Directory.CreateDirectory(folder);
		string before = Environment.CurrentDirectory;
		DlConfig* dlConfig = (DlConfig*)Module.@new(8u);
		try
		{
			Environment.CurrentDirectory = folder;
			Module.DlConfigCtor(dlConfig);
			Assert.Equal(19200, Module.DlConfigGetBaudRate(dlConfig));
			File.WriteAllText("DataLoader.cfg", "# settings\nBaudRate=9600\n");
			Module.DlConfigCtor(dlConfig);
			Assert.Equal(9600, Module.DlConfigGetBaudRate(dlConfig));
		}
		finally
		{
			Environment.CurrentDirectory = before;
			Directory.Delete(folder, true);
		}
	}
}
