using System;
using System.Runtime.InteropServices;
using RebroLinkForRevit.Documents;

namespace RebroLinkBimRv
{
	public abstract partial class BimRvDatabase : IDisposable
	{
		protected unsafe HostServices* svcs;

		private unsafe DatabaseHandle* databasePtr;

		public unsafe bool IsValidDatabase
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				DatabaseHandle* ptr = databasePtr;
				// Valid only when the handle pointer is non-null and the 8 bytes it points to are
				// non-zero.
				return ptr != null && *(long*)ptr != 0L;
			}
		}

		public unsafe BimRvDatabase(HostServices* svcs)
		{
			this.svcs = svcs;
			// Stays invalid until a database is loaded.
			databasePtr = null;
		}

		protected static string GetFamilyTemplateName(RevitEnum.BuiltInCategory builtInCategory, string partType)
		{
			// Drops the first four characters of the enum name, so a name such as
			// "OST_DuctFitting" with part type "Elbow" gives "DuctFitting-Elbow". An unnamed value
			// formats as digits, and Substring throws if it is shorter than four characters.
			return ((builtInCategory.ToString()).Substring(4) + "-") + partType;
		}

		protected static string GetFamilyTemplateName(RevitMEPFamily revitFamily)
		{
			int categoryID = revitFamily.CategoryID;
			string partType = revitFamily.PartType;
			return GetFamilyTemplateName((RevitEnum.BuiltInCategory)categoryID, partType);
		}

		public unsafe OdResult CreateProjectParameter(string name, string description, RevitEnum.ParameterType parameterType, RevitEnum.BuiltInParameterGroup parameterGroup, System.Collections.Generic.List<RevitEnum.BuiltInCategory> categories, ulong* parameterId)
		{
			return CreateProjectParameter(name, description, parameterType, parameterGroup, categories, Guid.Empty, parameterId);
		}

		/// <summary>
		/// When disposing is false, nothing is released here.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				ReleaseDatabase();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
