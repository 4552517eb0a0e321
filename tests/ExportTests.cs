/*
 * Runs the whole export end to end through ExportRun, which each test disposes, and checks the
 * tab-separated output, the lines sent to the progress dialog and the result code. Run returns the
 * code directly, while RunWithDialog answers every dialog line through the given function and
 * collects the lines it received, so a test can pause or cancel at a chosen step by counting
 * ProgressPerformStep lines. Codes are compared with TaskMgrResult values cast to int, 0 being a
 * finished export here. Failure to read an input is checked by calling Program.Main directly while
 * capturing standard error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace RebroLinkBimRv.Tests
{
	public class ExportTests
	{
		[Fact]
		public void ExportWritesParametersMaterialsAndElementsInFeet()
		{
			using ExportRun run = new ExportRun();

			Assert.Equal(0, run.Run());

			// Each line is one record whose first field names its kind; in a Parameter record,
			// field 2 holds the name, field 6 the comma-separated category list and field 7 the
			// GUID.
			string[][] records = File.ReadAllLines(run.Output).Select(line => line.Split('\t')).ToArray();
			// The GUID parameter first, then the items in ParameterOrders order (a key without an
			// order ranks 0); Common.Name is not exported.
			string[][] parameters = records.Where(fields => fields[0] == "Parameter").ToArray();
			// The second Width parameter gets the suffix " (2)", so the exported names stay
			// distinct.
			Assert.Equal(new[] { "X_GUID", "X_Route", "X_Width", "X_Width (2)", "X_System", "X_Layer" }, parameters.Select(fields => fields[2]));
			Assert.Equal("ab30e356-772b-4614-b206-b608fe0f05ca", parameters[0][7]);
			Assert.Equal("-2008000,-2008010,-2008044", parameters[0][6]);
			// Custom.Width occurs in all three categories, Parts.Width only on the duct fitting.
			Assert.Equal("-2008000,-2008010,-2008044", parameters[2][6]);
			Assert.Equal("-2008010", parameters[3][6]);
			// Parameters other than the GUID one carry the empty GUID in field 7.
			Assert.Equal(Guid.Empty.ToString(), parameters[2][7]);
			// Colours are ordered numerically with uint.Parse, since a text order would put
			// 16711680 before 255.
			Assert.Equal(new[] { "0", "255", "65280", "16711680", "16776960" }, records.Where(fields => fields[0] == "Material").Select(fields => fields[2]).OrderBy(color => uint.Parse(color)));

			// Each mesh is written as its colour, its points as x,y,z, then its faces as a count
			// followed by that many point indices: the duct's 8 points give 6 faces of 4, and the
			// fitting's 4 points give 4 faces of 3.
			List<string> elements = run.Records().Where(line => line.StartsWith("Element")).ToList();
			Assert.Equal(new[]
			{
				// The duct's mesh has no colour and takes the element's; the fitting shows its parts.
				"Element -2008000 | color 255;0,0,0 2,0,0 2,1,0 0,1,0 0,0,1 2,0,1 2,1,1 0,1,1;4,0,3,2,1,4,4,5,6,7,4,0,1,5,4,4,1,2,6,5,4,2,3,7,6,4,3,0,4,7",
				"Element -2008010 | color 65280;0,0,0 1,0,0 0,1,0 0,0,1;3,0,2,1,3,0,1,3,3,0,3,2,3,1,2,3",
				// The solid's first mesh takes the solid's colour, its second keeps its own.
				"Element -2008044 | color 16776960;0,0,0 10,0,0 10,0,0.5 0,0,0.5;4,0,1,2,3 | color 255;10,0,0 10,0.5,0 10,0.5,0.5;3,0,1,2",
			}, elements);
		}

		[Fact]
		public void SerialExportWritesTheSameRecords()
		{
			using ExportRun parallel = new ExportRun();
			using ExportRun serial = new ExportRun(serial: true);

			Assert.Equal(0, parallel.Run());
			Assert.Equal(0, serial.Run());

			// The records compare equal whether the work runs in parallel or serially, so the
			// output doesn't depend on worker order.
			Assert.Equal(parallel.Records(), serial.Records());
		}

		[Fact]
		public void DialogReceivesSectionsEveryStepAndEnd()
		{
			using ExportRun run = new ExportRun();
			List<string> received = new List<string>();

			// Every dialog line is answered OK, so the run goes through all four sections.
			Assert.Equal(0, run.RunWithDialog(line => "OK", received));

			Assert.Equal(new[]
			{
				"RegisterSectionInfos|4",
				"Preparing the export ...|{0} % / {1} %|10|False|True",
				"Exporting elements ...|{0} points / {1} points|70|True|True",
				"Writing a project file ...||10|False|False",
				"Process of terminating ...||10|False|False",
				"SetProgressSection|0|1",
				"ProgressPerformStep",
				// 5 parameters, 5 materials and 3 elements.
				"SetProgressSection|1|13",
			}, received.Take(8));
			Assert.Equal(13, received.Skip(8).TakeWhile(line => line == "ProgressPerformStep").Count());
			Assert.Equal(new[] { "SetProgressSection|2|1", "ProgressPerformStep", "SetProgressSection|3|1", "ProgressPerformStep", "End|OK" }, received.Skip(21));
			Assert.True(File.Exists(run.Output));
		}

		[Fact]
		public void PauseWritesTheOutputSoFarAndTheNextRunFinishesTheRest()
		{
			using ExportRun run = new ExportRun();
			using ExportRun whole = new ExportRun();
			List<string> received = new List<string>();
			int steps = 0;

			// Step 13 is the second element: the first step prepares, then 5 parameters and 5 materials.
			Assert.Equal(1, run.RunWithDialog(line => line == "ProgressPerformStep" && ++steps == 13 ? "Pause" : "OK", received));

			// A pause ends with result 1, leaves a .pause file beside the output and keeps the 2
			// elements finished before it.
			Assert.Equal("End|Pause", received.Last());
			Assert.True(File.Exists(run.Output + ".pause"));
			Assert.Equal(2, File.ReadAllLines(run.Output).Count(line => line.StartsWith("Element")));

			List<string> resumed = new List<string>();
			// Starting the same run again continues after the pause, while whole is a fresh run
			// used as the reference.
			Assert.Equal(0, run.RunWithDialog(line => "OK", resumed));
			Assert.Equal(0, whole.Run());

			// The resumed run skips the 12 items already written, and writes only the last element.
			Assert.Contains("SetProgressValue|12", resumed);
			// Between the jump to 12 and section 2, exactly one step is performed: the third
			// element.
			Assert.Equal(1, resumed.SkipWhile(line => line != "SetProgressValue|12").TakeWhile(line => !line.StartsWith("SetProgressSection|2")).Count(line => line == "ProgressPerformStep"));
			Assert.Equal(whole.Records(), run.Records());
			// A finished resumed run removes the .pause file.
			Assert.False(File.Exists(run.Output + ".pause"));
		}

		[Theory]
		[InlineData("Cancel", TaskMgrResult.Cancel)]
		[InlineData("Retry", TaskMgrResult.Error)]
		public void CancelOrAnUnknownReplyEndsWithoutOutput(string reply, TaskMgrResult result)
		{
			using ExportRun run = new ExportRun();
			List<string> received = new List<string>();
			int steps = 0;

			// Step 3 falls in section 1 on the second parameter; Cancel gives
			// TaskMgrResult.Cancel, and a reply the dialog doesn't know gives Error.
			Assert.Equal((int)result, run.RunWithDialog(line => line == "ProgressPerformStep" && ++steps == 3 ? reply : "OK", received));

			Assert.Equal("End|" + result, received.Last());
			// Neither reply leaves an output or a .pause file.
			Assert.False(File.Exists(run.Output));
			Assert.False(File.Exists(run.Output + ".pause"));
		}

		[Fact]
		public void StartRefusesAnUnreadableDocumentOrSettings()
		{
			using ExportRun run = new ExportRun();
			string broken = Path.Combine(run.Folder, "broken.xml");
			// The XML is well formed, so the load fails on its content rather than on its syntax.
			File.WriteAllText(broken, "<RevitFile><Contents ID=\"1\"><Element ID=\"1\" /></Contents></RevitFile>");
			TextWriter error = Console.Error;
			StringWriter message = new StringWriter();
			// Standard error is redirected to capture the messages and is restored in finally, so
			// a failing assertion doesn't leave it redirected.
			Console.SetError(message);
			try
			{
				// Main takes the settings first and the document second, so this call breaks the
				// document and the next call breaks the settings.
				Assert.Equal((int)TaskMgrResult.Error, Program.Main(new[] { run.Settings, broken }));
				Assert.Equal((int)TaskMgrResult.Error, Program.Main(new[] { broken, ExportRun.Example("document.xml") }));
			}
			finally
			{
				Console.SetError(error);
			}
			Assert.Contains("The document can't be read", message.ToString());
			Assert.Contains("The export settings can't be read", message.ToString());
			Assert.False(File.Exists(run.Output));
		}
	}
}
