/*
 * Holds one native BIM database handle read from a file and changes it through native calls.
 * LoadFile replaces the handle. Each Create method wraps a single native call in its own
 * transaction, which EndTransaction commits on eOk and rolls back otherwise. SaveAs writes the
 * database out, and ReleaseDatabase or Dispose frees the handle. The Create methods and SaveAs all
 * pass the held handle, so LoadFile has to run first.
 */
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
				// Valid only when the handle is non-null and its first 64-bit word is non-zero.
				return ptr != null && *(long*)ptr != 0L;
			}
		}

		public unsafe BimRvDatabase(HostServices* svcs)
		{
			this.svcs = svcs;
			databasePtr = null;
		}

		protected static string GetFamilyTemplateName(RevitEnum.BuiltInCategory builtInCategory, string partType)
		{
			// Drops the first four characters of the enum name and appends the part type:
			// OST_GenericModel with "Standard" gives "GenericModel-Standard", the template file's
			// base name.
			return builtInCategory.ToString().Substring(4) + "-" + partType;
		}

		protected static string GetFamilyTemplateName(RevitMEPFamily revitFamily)
		{
			return GetFamilyTemplateName((RevitEnum.BuiltInCategory)revitFamily.CategoryID, revitFamily.PartType);
		}

		public unsafe OdResult CreateProjectParameter(string name, string description, RevitEnum.ParameterType parameterType, RevitEnum.BuiltInParameterGroup parameterGroup, System.Collections.Generic.List<RevitEnum.BuiltInCategory> categories, ulong* parameterId)
		{
			return CreateProjectParameter(name, description, parameterType, parameterGroup, categories, Guid.Empty, parameterId);
		}

		/// <summary>
		/// Guid.Empty makes a project parameter, any other GUID a shared parameter with that GUID.
		/// </summary>
		public unsafe OdResult CreateProjectParameter(string name, string description, RevitEnum.ParameterType parameterType, RevitEnum.BuiltInParameterGroup parameterGroup, System.Collections.Generic.List<RevitEnum.BuiltInCategory> categories, Guid guid, ulong* parameterId)
		{
			// Categories go to native code as their integer values.
			int[] categoryIDs = categories.ConvertAll(category => (int)category).ToArray();
			// The transaction lives in this stack frame and is passed by address, so
			// EndTransaction must start and finish it before the method returns.
			OdBmTransaction transaction = new OdBmTransaction(databasePtr);
			BimRvBmUtils.TransactionStart(&transaction);
			return EndTransaction(&transaction, NativeMethods.CreateProjectParameter(databasePtr, name, description, (int)parameterType, (int)parameterGroup, categoryIDs, guid, parameterId));
		}

		public unsafe OdResult CreateMaterial(uint color, ulong* materialId)
		{
			OdBmTransaction transaction = new OdBmTransaction(databasePtr);
			BimRvBmUtils.TransactionStart(&transaction);
			return EndTransaction(&transaction, NativeMethods.CreateMaterial(databasePtr, color, materialId));
		}

		/// <summary>
		/// One element of the category from the nodes, which the caller still releases.
		/// </summary>
		public unsafe OdResult CreateElement(RevitEnum.BuiltInCategory category, NativeGeometryNode* nodes, ulong* elementId)
		{
			OdBmTransaction transaction = new OdBmTransaction(databasePtr);
			BimRvBmUtils.TransactionStart(&transaction);
			return EndTransaction(&transaction, NativeMethods.CreateElement(databasePtr, (int)category, nodes, elementId));
		}

		/// <summary>
		/// Commits what the transaction made when the SDK call succeeded, else rolls it back.
		/// </summary>
		private unsafe static OdResult EndTransaction(OdBmTransaction* transaction, OdResult result)
		{
			if (result == OdResult.eOk)
			{
				BimRvBmUtils.TransactionCommit(transaction);
			}
			else
			{
				ExportLogger.WriteLine("Failed: " + result);
				BimRvBmUtils.TransactionRollBack(transaction);
			}
			return result;
		}

		/// <summary>
		/// Replaces the database held so far. IsValidDatabase tells whether the file was read.
		/// </summary>
		public unsafe void LoadFile(string fileName)
		{
			// Frees any database already held, so the old handle is not lost when the pointer is
			// overwritten.
			ReleaseDatabase();
			ExportLogger.Write("Load file [" + fileName + "] ... ");
			databasePtr = NativeMethods.ReadFile(svcs, fileName);
			ExportLogger.WriteLine(IsValidDatabase ? "OK!" : "failed");
		}

		public unsafe OdResult SaveAs(string fileName)
		{
			ExportLogger.WriteLine("Save as [" + fileName + "]");
			// Writes without a transaction; the Create methods have already committed their
			// changes.
			return NativeMethods.WriteFile(databasePtr, fileName);
		}

		public unsafe void ReleaseDatabase()
		{
			// Clearing the pointer makes a second release, or a later Dispose, do nothing.
			if (databasePtr != null)
			{
				NativeMethods.ReleaseDatabase(databasePtr);
				databasePtr = null;
			}
		}

		/// <summary>
		/// Only the disposing path releases the native database; with false, nothing is freed here.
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
