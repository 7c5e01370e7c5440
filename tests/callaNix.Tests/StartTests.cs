using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using dalreNor.Core;
using Xunit;

[Collection("Program")]
public class StartTests
{
	private ProgramFixture program;

	public StartTests(ProgramFixture program)
	{
		this.program = program;
	}

	[Fact]
	public void StartShowsContactsTabAndToolbarAndKeepsTheConfig()
	{
		List<string> buttons = new List<string>();
		string firstTab = null;
		program.Run(delegate
		{
			foreach (ToolBarButton b in program.Form.toolBar.Buttons)
				buttons.Add(((gsToolBarButton)b).FunctionName);
			firstTab = program.Form.tabControl.GetItem(0).Text;
		});
		Assert.Subset(new HashSet<string>(buttons), new HashSet<string> { "ICQ", "INTF_SETTINGS", "INTF_CONTACTLIST", "INTF_CLOSEWIN" });
		Assert.Equal(ConfigParser.Instance.GetLangValue("[tab]Contacts"), firstTab);

		// The first run wrote callaNix.config beside the exe; the next run reads it back.
		Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(ConfigParser).Assembly.Location), "callaNix.config")));
		ConfigParser.Instance["interface_sounds_incoming"] = "ring.wav";
		ConfigParser.Instance.Save();
		ConfigParser next = new ConfigParser();
		next.Load();
		Assert.Equal("ring.wav", next.ReadConfigValue("interface_sounds_incoming", ""));
	}
}
