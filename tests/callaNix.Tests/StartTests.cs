/*
 * Checks on the shared running program that the toolbar holds the ICQ, settings, contact list and
 * close buttons with ICQ laid out, that the first tab holds the contact tree, and that a saved
 * setting is written to callaNix.config under its plugins_ name.
 */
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
		List<string> shown = new List<string>();
		bool contactsTab = false;
		program.Run(delegate
		{
			foreach (ToolBarButton b in program.Form.toolBar.Buttons)
			{
				buttons.Add(((gsToolBarButton)b).FunctionName);
				// A button with an empty rectangle has no place on the toolbar, so only laid-out
				// ones count as shown.
				if (!b.Rectangle.IsEmpty) shown.Add(((gsToolBarButton)b).FunctionName);
			}
			contactsTab = program.Form.tabControl[0].Controls.Contains(program.Form.treeView);
		});
		Assert.Subset(new HashSet<string>(buttons), new HashSet<string> { "ICQ", "INTF_SETTINGS", "INTF_CONTACTLIST", "INTF_CLOSEWIN" });
		Assert.Contains("ICQ", shown);
		Assert.True(contactsTab);

		// The start wrote callaNix.config beside the exe; a setting saved later is written into it.
		string config = Path.Combine(Path.GetDirectoryName(typeof(ConfigParser).Assembly.Location), "callaNix.config");
		Assert.True(File.Exists(config));
		ConfigParser.Instance["interface_sounds_incoming"] = "ring.wav";
		ConfigParser.Instance.Save();
		Assert.Contains("plugins_interface_sounds_incoming=ring.wav\r\n", File.ReadAllText(config));
	}
}
