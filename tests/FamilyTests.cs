/*
 * Builds a family database from the example document, with a per-test temporary folder as the
 * template folder, and checks what Create does with and without a template there. Create reports
 * the file name it chose through its ref parameter.
 */
using System.IO;
using System.Linq;
using RebroLinkForRevit.Documents;
using Xunit;

namespace RebroLinkBimRv.Tests
{
	public class FamilyTests : System.IDisposable
	{
		/// <summary>
		/// The trailing separator lets file names be appended by plain concatenation.
		/// </summary>
		private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rebrotest-" + System.Guid.NewGuid().ToString("N"))).FullName + Path.DirectorySeparatorChar;

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		private unsafe BimRvFamilyDatabase Create(ref string fullFileName)
		{
			RevitFile revitFile = new RevitFile();
			Assert.True(revitFile.Load(ExportRun.Example("document.xml")));
			// The template folder is a static setting, so Create here always points it at this
			// test's folder first.
			BimRvSetting.ProjectTemplatesFolder = folder;
			return BimRvFamilyDatabase.Create(NativeMethods.CreateHostServices(), revitFile, 1, 1, 1, "Elbow1", ref fullFileName);
		}

		[Fact]
		public unsafe void CreateWritesThePartsGeometryFromTheCategoryTemplate()
		{
			// An empty DuctFitting-Elbow.rfa in the folder is enough for Create to succeed.
			File.WriteAllText(folder + "DuctFitting-Elbow.rfa", "");
			string fullFileName = null;

			using (BimRvFamilyDatabase family = Create(ref fullFileName))
			{
				Assert.Equal(folder + "Elbow1.rfa", fullFileName);
				Assert.Equal(OdResult.eOk, family.SaveAs(fullFileName));
			}

			string[] fields = File.ReadAllLines(fullFileName).Single().Split('\t');
			// Field 1 is left out of the comparison.
			Assert.Equal(new[] { "Element", "-2000151", "0;0,0,0 1,0,0 0,1,0 0,0,1;3,0,2,1,3,0,1,3,3,0,3,2,3,1,2,3" }, fields.Where((field, i) => i != 1));
		}

		[Fact]
		public void CreateWithoutTheTemplateGivesNullAndWritesNothing()
		{
			string fullFileName = null;

			Assert.Null(Create(ref fullFileName));

			Assert.Null(fullFileName);
			Assert.Empty(Directory.GetFiles(folder));
		}
	}
}
