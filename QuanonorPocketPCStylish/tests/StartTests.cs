/*
 * Starts the client as on a first run, with the disclaimer and welcome flags set, then checks that
 * agreeing saves both flags off and that disagreeing ends Main before any welcome form opens.
 */
using System.Windows.Forms;
using Quanonor.PocketPC.Stylish;
using Quanonor.PocketPC.Stylish.Client;
using Xunit;

public class StartTests
{
	[Fact]
	public void FirstStartShowsTheDisclaimerAndTheWelcomeTutorialOnce()
	{
		using (Client client = new Client(true))
		{
			DisclaimerForm disclaimer = Ui.Form<DisclaimerForm>();
			// Ticking this box before agreeing is what the saved ShowDisclaimer of false below
			// depends on.
			Ui.Do(disclaimer, () => Ui.Get<CheckBox>(disclaimer, "doNotShowDisclaimerCheckBox").Checked = true);
			Ui.Click(disclaimer, "agreeButton");

			WelcomeForm welcome = Ui.Form<WelcomeForm>();
			Ui.Post(welcome, welcome.Close);

			client.Form = Ui.Form<MainForm>();
			Ui.Wait(() => !Settings.Default.ShowWelcomeScreen, "welcome screen shown");
			// runs once Load has returned, after it saved the settings
			Ui.Do(client.Form, () => { });
			Assert.True(welcome.IsDisposed);
			Settings saved = Settings.LoadFrom(Settings.Default.FileName);
			Assert.False(saved.ShowDisclaimer);
			Assert.False(saved.ShowWelcomeScreen);
		}
	}

	[Fact]
	public void DisagreeingEndsTheProgram()
	{
		Client client = new Client(true);
		DisclaimerForm disclaimer = Ui.Form<DisclaimerForm>();
		Ui.Click(disclaimer, "disagreeButton");

		// Ended is set only when Main returns without an exception.
		Assert.True(client.Ended.WaitOne(5000));
		Assert.False(Ui.IsOpen(typeof(WelcomeForm)));
	}
}
