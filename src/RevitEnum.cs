namespace RebroLinkBimRv.RevitEnum
{
	/// <summary>
	/// The categories of the exported elements, with the values of the BIM database.
	/// </summary>
	public enum BuiltInCategory
	{
		OST_GenericModel = -2000151,
		OST_MechanicalEquipment = -2001140,
		OST_DuctCurves = -2008000,
		OST_DuctFitting = -2008010,
		OST_DuctAccessory = -2008016,
		OST_PipeCurves = -2008044,
		OST_PipeFitting = -2008049,
		OST_PipeAccessory = -2008055
	}

	public enum ParameterType
	{
		Text = 1
	}

	public enum BuiltInParameterGroup
	{
		INVALID = -1
	}
}
