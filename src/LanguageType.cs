/*
 * Lists the language choices EN, JP and CN, valued 0 to 2.
 */
namespace RebroLinkBimRv
{
	public enum LanguageType
	{
		EN,
		JP,
		CN
	}
}
