/*
 * Runs the export executable under mono, in a process of its own, on the example document. Its
 * settings are a copy whose output points into a fresh temporary folder, and it turns the written
 * database into text that can be compared. A test builds an ExportRun, then calls Run for a run
 * without a dialog or RunWithDialog to act as the pipe server, then reads Records. Dispose removes
 * the folder, with any output or pause file left beside it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Xml;
using RebroLinkBimRv;
using Xunit;

namespace RebroLinkBimRv.Tests
{
	/// <summary>
	/// Runs the program as the README does, in a process of its own, on the shipped example.
	/// </summary>
	public class ExportRun : IDisposable
	{
		/// <summary>
		/// A new GUID for each instance keeps parallel runs from sharing output or pause files.
		/// </summary>
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "rebrotest-" + Guid.NewGuid().ToString("N"));

		public string Output { get { return Path.Combine(Folder, "Out.rvt"); } }

		public string Settings { get { return Path.Combine(Folder, "settings.xml"); } }

		public static string Example(string name)
		{
			// Walks up from the test binaries' folder through each parent until one holds
			// example/name; past the root GetDirectoryName gives null, which ends the loop.
			for (string folder = AppDomain.CurrentDomain.BaseDirectory; folder != null; folder = Path.GetDirectoryName(folder))
			{
				if (File.Exists(Path.Combine(folder, "example", name)))
					return Path.Combine(folder, "example", name);
			}
			throw new FileNotFoundException(name);
		}

		/// <summary>
		/// The example settings with the output in this run's folder.
		/// </summary>
		public ExportRun(bool serial = false)
		{
			Directory.CreateDirectory(Folder);
			XmlDocument doc = new XmlDocument();
			doc.Load(Example("settings.xml"));
			doc.SelectSingleNode("//Value[@Key='OutputRevitProjectFileName']").InnerText = Output;
			doc.SelectSingleNode("//Value[@Key='DebugSerialTask']").InnerText = serial.ToString();
			doc.Save(Settings);
		}

		public void Dispose()
		{
			Directory.Delete(Folder, true);
		}

		public int Run(string pipeName = null)
		{
			using (Process process = Start(pipeName))
				return Wait(process);
		}

		/// <summary>
		/// Runs with a dialog on a pipe that answers each message with reply(message), and End with
		/// OK. Gives the exit code and every line the dialog received.
		/// </summary>
		public int RunWithDialog(Func<string, string> reply, List<string> received)
		{
			string pipeName = "rebrotest" + Guid.NewGuid().ToString("N");
			using (NamedPipeServerStream server = new NamedPipeServerStream(pipeName, PipeDirection.InOut))
			using (Process process = Start(pipeName))
			{
				// The program connects as the pipe client; the 60-second limit keeps a process
				// that never connects from hanging the test.
				Assert.True(server.WaitForConnectionAsync().Wait(TimeSpan.FromSeconds(60)));
				StreamReader reader = new StreamReader(server);
				StreamWriter writer = new StreamWriter(server);
				// ReadLine gives null once the program closes its end of the pipe, which ends the
				// dialog.
				for (string line; (line = reader.ReadLine()) != null; )
				{
					received.Add(line);
					if (line.StartsWith("RegisterSectionInfos|"))
					{
						// The number after the bar counts the further lines of this message; they
						// are read with it and answered once.
						for (int i = int.Parse(line.Split('|')[1]); i > 0; i--)
							received.Add(reader.ReadLine());
					}
					writer.WriteLine(line.StartsWith("End|") ? "OK" : reply(line));
					writer.Flush();
				}
				return Wait(process);
			}
		}

		private Process Start(string pipeName)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RebroLinkBimRv.exe") + "\" \"" + Settings + "\" \"" + Example("document.xml") + "\"" + (pipeName == null ? "" : " " + pipeName));
			startInfo.UseShellExecute = false;
			startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
			return Process.Start(startInfo);
		}

		private static int Wait(Process process)
		{
			if (!process.WaitForExit(120000))
			{
				process.Kill();
				Assert.Fail("the export did not end");
			}
			return process.ExitCode;
		}

		/// <summary>
		/// The output's records without their IDs, each node with its material's colour, sorted.
		/// </summary>
		public List<string> Records()
		{
			string[][] records = File.ReadAllLines(Output).Select(line => line.Split('\t')).ToArray();
			Dictionary<string, string> colorOfMaterial = records.Where(fields => fields[0] == "Material").ToDictionary(fields => fields[1], fields => fields[2]);
			List<string> lines = new List<string>();
			foreach (string[] fields in records)
			{
				// Dropping the kind and the ID leaves values that don't depend on the order in
				// which records got their IDs.
				string[] values = fields.Skip(2).ToArray();
				if (fields[0] == "Element")
				{
					// Element values are the category, then nodes "materialId;points;faces"; from
					// index 1 each material ID becomes its colour, e.g. "3;0,0,0 …" with material
					// 3 of colour 255 gives "color 255;0,0,0 …".
					for (int i = 1; i < values.Length; i++)
						values[i] = "color " + colorOfMaterial[values[i].Split(';')[0]] + values[i].Substring(values[i].IndexOf(';'));
				}
				lines.Add(fields[0] + " " + string.Join(" | ", values));
			}
			// The ordinal sort makes the result independent of the order of the records in the
			// file.
			lines.Sort(StringComparer.Ordinal);
			return lines;
		}
	}
}
