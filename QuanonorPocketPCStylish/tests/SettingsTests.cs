using System.IO;
using System.Net;
using System.Threading.Tasks;
using Quanonor.PocketPC.Stylish;
using Xunit;

public class SettingsTests
{
	[Fact]
	public void AHandWrittenFileIsReadAndSavedBack()
	{
		string fileName = Path.Combine(Path.GetTempPath(), "Stylish.SettingsTests.xml");
		// line breaks and an element the client does not know, as a user may write them
		File.WriteAllText(fileName, "<Settings>\n  <Theme>dark</Theme>\n  <ShowWelcomeScreen>False</ShowWelcomeScreen>\n  <BroadcastAddress>127.255.255.255</BroadcastAddress>\n</Settings>\n");

		Task<Settings> load = Task.Run(() => Settings.LoadFrom(fileName));
		Assert.True(load.Wait(5000), "LoadFrom returned");
		Assert.True(load.Result.ShowDisclaimer);
		Assert.False(load.Result.ShowWelcomeScreen);
		Assert.Equal(IPAddress.Parse("127.255.255.255"), load.Result.BroadcastAddress);

		load.Result.BroadcastAddress = IPAddress.Loopback;
		load.Result.Save();
		Assert.Equal(IPAddress.Loopback, Settings.LoadFrom(fileName).BroadcastAddress);

		// a file cut off mid-write gives the defaults, which are written back in its place
		File.WriteAllText(fileName, "<Settings>\n  <ShowWelcomeScreen>False</Show");
		load = Task.Run(() => Settings.LoadFrom(fileName));
		Assert.True(load.Wait(5000), "LoadFrom returned");
		Assert.True(load.Result.ShowWelcomeScreen);
		Assert.EndsWith("</Settings>", File.ReadAllText(fileName));
		File.Delete(fileName);
	}
}
