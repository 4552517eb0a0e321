/*
 * Wraps the native transaction start, commit and rollback calls in export log messages; each
 * writes its label, makes the call, then ends the line with OK!.
 */
namespace RebroLinkBimRv
{
	public class BimRvBmUtils
	{
		public unsafe static void TransactionStart(OdBmTransaction* transaction)
		{
			ExportLogger.Write("Transaction start ... ");
			NativeMethods.StartTransaction(transaction);
			ExportLogger.WriteLine("OK!");
		}

		public unsafe static void TransactionCommit(OdBmTransaction* transaction)
		{
			ExportLogger.Write("Transaction commit ... ");
			NativeMethods.CommitTransaction(transaction);
			ExportLogger.WriteLine("OK!");
		}

		public unsafe static void TransactionRollBack(OdBmTransaction* transaction)
		{
			ExportLogger.Write("Transaction rollback... ");
			NativeMethods.RollBackTransaction(transaction);
			ExportLogger.WriteLine("OK!");
		}
	}
}
