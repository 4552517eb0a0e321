/*
 * Holds the template folder that family file creation reads from and writes to.
 */
namespace RebroLinkBimRv
{
	public class BimRvSetting
	{
		public static string ProjectTemplatesFolder;
	}
}
