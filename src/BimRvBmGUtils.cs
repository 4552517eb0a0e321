/*
 * Declares an empty public class in the RebroLinkBimRv namespace, with no members.
 */
namespace RebroLinkBimRv
{
	public class BimRvBmGUtils
	{
	}
}
