/*
 * Loads export settings from the example file and from edited copies, expecting Load to return
 * false on bad input.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace RebroLinkBimRv.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void LoadReadsTheExampleSettings()
		{
			RvtExportSettings settings = new RvtExportSettings();

			Assert.True(settings.Load(ExportRun.Example("settings.xml")));

			Assert.Equal("example/Example.rvt", settings.OutputRevitProjectFileName);
			Assert.Equal("X_", settings.ParameterPrefix);
			Assert.False(settings.DebugSerialTask);
			Assert.False(settings.DebugOutputLog);
		}

		[Theory]
		[InlineData("DebugOutputLog", null)]
		[InlineData("DebugSerialTask", "yes")]
		public void LoadRefusesAMissingKeyOrAValueThatIsNoBoolean(string key, string value)
		{
			using ExportRun run = new ExportRun();
			XmlDocument doc = new XmlDocument();
			doc.Load(run.Settings);
			// The XPath finds the Value element whose Key attribute names the setting; a null
			// value removes it, otherwise its text is replaced.
			XmlNode node = doc.SelectSingleNode("//Value[@Key='" + key + "']");
			if (value == null)
				node.ParentNode.RemoveChild(node);
			else
				node.InnerText = value;
			// Load reads the edited copy; "yes" is refused because Convert.ToBoolean accepts only
			// true or false text.
			doc.Save(run.Settings);

			Assert.False(new RvtExportSettings().Load(run.Settings));
		}
	}
}
