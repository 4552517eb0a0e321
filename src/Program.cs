using System;
using System.IO;
using RebroLinkForRevit.Documents;

namespace RebroLinkBimRv
{
	/// <summary>
	/// The start: RebroLinkBimRv.exe &lt;settings.xml&gt; &lt;document.xml&gt; [pipeName]. The exit code is
	/// the TaskMgrResult, 0 for OK.
	/// </summary>
	public class Program
	{
		[STAThread]
		public unsafe static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("Usage: RebroLinkBimRv.exe <settings.xml> <document.xml> [pipeName]");
				return (int)TaskMgrResult.Error;
			}
			RvtExportSettings exportSettings = new RvtExportSettings();
			if (!exportSettings.Load(args[0]))
			{
				Console.Error.WriteLine("The export settings can't be read: " + args[0]);
				return (int)TaskMgrResult.Error;
			}
			if (exportSettings.DebugOutputLog)
			{
				ExportLogger.Initialize(Path.GetFileNameWithoutExtension(exportSettings.OutputRevitProjectFileName));
			}
			// Without a pipe name there is no dialog, and every message counts as OK.
			if (args.Length > 2)
			{
				TaskMgrProcess.Initialize(args[2]);
			}
			else
			{
				TaskMgrProcess.Initialize();
			}
			BimRvSetting.ProjectTemplatesFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates") + Path.DirectorySeparatorChar;
			TaskMgrResult result = TaskMgrResult.Error;
			RevitFile revitFile = new RevitFile();
			if (!revitFile.Load(args[1]))
			{
				Console.Error.WriteLine("The document can't be read: " + args[1]);
			}
			else
			{
				BimRvExportFile exportFile = new BimRvExportFile(exportSettings);
				exportFile.Services = NativeMethods.CreateHostServices();
				// A paused export leaves this file beside its output, and the next run goes on from it.
				string pauseFileName = exportSettings.OutputRevitProjectFileName + ".pause";
				if (File.Exists(pauseFileName) && !exportFile.LoadPauseFile(pauseFileName))
				{
					Console.Error.WriteLine("The pause file can't be read: " + pauseFileName);
				}
				else
				{
					result = exportFile.RvtSave(revitFile);
				}
				if (result == TaskMgrResult.Pause)
				{
					exportFile.SavePauseFile(pauseFileName);
				}
				else if (result == TaskMgrResult.OK)
				{
					File.Delete(pauseFileName);
				}
			}
			TaskMgrProcess.End(result);
			return (int)result;
		}
	}
}
