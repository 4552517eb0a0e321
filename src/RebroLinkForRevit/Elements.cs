using RebroLinkForRevit.Documents;

namespace RebroLinkForRevit.Elements
{
	/// <summary>
	/// An element placed from a parts definition: its parts' geometries are exported with it.
	/// </summary>
	public class RevitPartsInstance : RevitElement
	{
		public int PartsID;
	}
}
