// Stand-in for the native BIM database SDK, the file engine of a CAD system, which can't be had
// here and is not rebuilt. It keeps each database's records in memory and writes a database as
// plain text, one record per line (fields split by tabs), and reads that text back; an empty file
// is a valid template. It holds only the members this program calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

public struct HostServices
{
	internal int started;
}

/// <summary>
/// The first 8 bytes hold the number of the loaded database, and 0 while none is loaded.
/// </summary>
public struct DatabaseHandle
{
	internal long database;
}

public struct OdBmTransaction
{
	internal long database;

	public unsafe OdBmTransaction(DatabaseHandle* handle)
	{
		database = handle == null ? 0L : handle->database;
	}
}

public struct OdGePoint3d
{
	public double x;

	public double y;

	public double z;
}

/// <summary>
/// A node array: the address of its node handles, which have a 16-byte header (count, capacity)
/// in front of them.
/// </summary>
public struct NativeGeometryNode
{
	internal long data;
}

public enum OdResult
{
	eOk,
	eInvalidInput,
	eCantOpenFile,
	eNoDatabase,
	eNotInTransaction,
	eDuplicateRecordName
}

public static class Module1
{
	/// <summary>
	/// Frees a node array's data, from its header on, with the nodes it holds.
	/// </summary>
	public unsafe static void nj(long header)
	{
		long* handles = (long*)header + 2;
		for (long i = 0; i < ((long*)header)[0]; i++)
		{
			string node;
			NativeMethods.Nodes.TryRemove(handles[i], out node);
		}
		Marshal.FreeHGlobal((IntPtr)header);
	}

	public unsafe static void delete(void* ptr, ulong size)
	{
		Marshal.FreeHGlobal((IntPtr)ptr);
	}
}

public static class NativeMethods
{
	private class Database
	{
		public readonly List<string[]> Records = new List<string[]>();

		/// <summary>
		/// The records of the open transaction, or null when none is open.
		/// </summary>
		public List<string[]> Pending;

		public ulong NextId = 1;
	}

	private static readonly ConcurrentDictionary<long, Database> databases = new ConcurrentDictionary<long, Database>();

	private static long lastDatabase;

	/// <summary>
	/// Mesh nodes by handle, each as the text of its record field.
	/// </summary>
	internal static readonly ConcurrentDictionary<long, string> Nodes = new ConcurrentDictionary<long, string>();

	private static long lastNode;

	public unsafe static HostServices* CreateHostServices()
	{
		HostServices* svcs = (HostServices*)Marshal.AllocHGlobal(sizeof(HostServices));
		svcs->started = 1;
		return svcs;
	}

	/// <summary>
	/// Always gives a handle, which stays 0 when the file can't be read as a database.
	/// </summary>
	public unsafe static DatabaseHandle* ReadFile(HostServices* svcs, string fileName)
	{
		DatabaseHandle* handle = (DatabaseHandle*)Marshal.AllocHGlobal(sizeof(DatabaseHandle));
		handle->database = 0L;
		if (svcs == null || svcs->started == 0)
			return handle;
		Database database = new Database();
		try
		{
			foreach (string line in File.ReadAllLines(fileName, Encoding.UTF8))
			{
				string[] fields = line.Split('\t');
				ulong id = ulong.Parse(fields[1], CultureInfo.InvariantCulture);
				if (fields[0] != "Parameter" && fields[0] != "Material" && fields[0] != "Element")
					return handle;
				database.Records.Add(fields);
				database.NextId = Math.Max(database.NextId, id + 1);
			}
		}
		catch (Exception)
		{
			return handle;
		}
		handle->database = Interlocked.Increment(ref lastDatabase);
		databases[handle->database] = database;
		return handle;
	}

	public unsafe static void ReleaseDatabase(DatabaseHandle* handle)
	{
		Database database;
		databases.TryRemove(handle->database, out database);
		Marshal.FreeHGlobal((IntPtr)handle);
	}

	/// <summary>
	/// Writes the committed records.
	/// </summary>
	public unsafe static OdResult WriteFile(DatabaseHandle* handle, string fileName)
	{
		Database database;
		if (handle == null || !databases.TryGetValue(handle->database, out database))
			return OdResult.eNoDatabase;
		List<string> lines = database.Records.ConvertAll(fields => string.Join("\t", fields));
		try
		{
			File.WriteAllLines(fileName, lines, new UTF8Encoding(false));
		}
		catch (Exception)
		{
			return OdResult.eCantOpenFile;
		}
		return OdResult.eOk;
	}

	public unsafe static void StartTransaction(OdBmTransaction* transaction)
	{
		Database database;
		if (databases.TryGetValue(transaction->database, out database))
			database.Pending = new List<string[]>();
	}

	public unsafe static void CommitTransaction(OdBmTransaction* transaction)
	{
		Database database;
		if (databases.TryGetValue(transaction->database, out database) && database.Pending != null)
		{
			database.Records.AddRange(database.Pending);
			database.Pending = null;
		}
	}

	public unsafe static void RollBackTransaction(OdBmTransaction* transaction)
	{
		Database database;
		if (databases.TryGetValue(transaction->database, out database))
			database.Pending = null;
	}

	/// <summary>
	/// Names are unique among the database's parameters. Guid.Empty makes a project parameter,
	/// any other GUID a shared one.
	/// </summary>
	public unsafe static OdResult CreateProjectParameter(DatabaseHandle* handle, string name, string description, int parameterType, int parameterGroup, int[] categories, Guid guid, ulong* parameterId)
	{
		if (string.IsNullOrEmpty(name))
			return OdResult.eInvalidInput;
		Database database;
		if (handle != null && databases.TryGetValue(handle->database, out database))
		{
			foreach (List<string[]> records in new[] { database.Records, database.Pending ?? new List<string[]>() })
			{
				if (records.Exists(fields => fields[0] == "Parameter" && fields[2] == name))
					return OdResult.eDuplicateRecordName;
			}
		}
		string[] categoryTexts = Array.ConvertAll(categories, category => category.ToString(CultureInfo.InvariantCulture));
		return AddRecord(handle, parameterId, "Parameter", name, description, parameterType.ToString(CultureInfo.InvariantCulture), parameterGroup.ToString(CultureInfo.InvariantCulture), string.Join(",", categoryTexts), guid.ToString());
	}

	public unsafe static OdResult CreateMaterial(DatabaseHandle* handle, uint color, ulong* materialId)
	{
		return AddRecord(handle, materialId, "Material", color.ToString(CultureInfo.InvariantCulture));
	}

	/// <summary>
	/// The element takes a copy of the nodes, so the node array may be freed after.
	/// </summary>
	public unsafe static OdResult CreateElement(DatabaseHandle* handle, int category, NativeGeometryNode* nodes, ulong* elementId)
	{
		if (nodes == null)
			return OdResult.eInvalidInput;
		long* handles = (long*)nodes->data;
		List<string> fields = new List<string>();
		fields.Add(category.ToString(CultureInfo.InvariantCulture));
		for (long i = 0; i < handles[-2]; i++)
			fields.Add(Nodes[handles[i]]);
		return AddRecord(handle, elementId, "Element", fields.ToArray());
	}

	public unsafe static NativeGeometryNode* CreateGeometryNodeArray()
	{
		NativeGeometryNode* nodes = (NativeGeometryNode*)Marshal.AllocHGlobal(sizeof(NativeGeometryNode));
		long* header = (long*)Marshal.AllocHGlobal(16 + 8 * 4);
		header[0] = 0L;
		header[1] = 4L;
		nodes->data = (long)(header + 2);
		return nodes;
	}

	/// <summary>
	/// Adds a mesh node: its points, and its faces as a face list in which each face is its
	/// vertex count followed by that many point indices. Safe from several threads at once, each
	/// with its own node array.
	/// </summary>
	public unsafe static OdResult AddMeshNode(NativeGeometryNode* nodes, OdGePoint3d* points, int pointCount, int* faceList, int faceListLength, ulong materialId)
	{
		if (nodes == null || points == null || faceList == null || pointCount < 3)
			return OdResult.eInvalidInput;
		for (int i = 0; i < faceListLength; i += faceList[i] + 1)
		{
			if (faceList[i] < 3 || i + faceList[i] >= faceListLength)
				return OdResult.eInvalidInput;
			for (int j = 1; j <= faceList[i]; j++)
			{
				if (faceList[i + j] < 0 || pointCount <= faceList[i + j])
					return OdResult.eInvalidInput;
			}
		}
		string[] pointTexts = new string[pointCount];
		for (int i = 0; i < pointCount; i++)
			pointTexts[i] = string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R},{2:R}", points[i].x, points[i].y, points[i].z);
		string[] faceTexts = new string[faceListLength];
		for (int i = 0; i < faceListLength; i++)
			faceTexts[i] = faceList[i].ToString(CultureInfo.InvariantCulture);
		long node = Interlocked.Increment(ref lastNode);
		Nodes[node] = materialId.ToString(CultureInfo.InvariantCulture) + ";" + string.Join(" ", pointTexts) + ";" + string.Join(",", faceTexts);

		long* header = (long*)nodes->data - 2;
		if (header[0] == header[1])
		{
			long* grown = (long*)Marshal.AllocHGlobal((IntPtr)(16 + 16 * header[1]));
			Buffer.MemoryCopy(header, grown, 16 + 16 * header[1], 16 + 8 * header[1]);
			grown[1] = 2 * header[1];
			Marshal.FreeHGlobal((IntPtr)header);
			header = grown;
			nodes->data = (long)(header + 2);
		}
		header[2 + header[0]] = node;
		header[0]++;
		return OdResult.eOk;
	}

	/// <summary>
	/// Records are made only inside a transaction, with the next free ID of the database.
	/// </summary>
	private unsafe static OdResult AddRecord(DatabaseHandle* handle, ulong* id, string kind, params string[] values)
	{
		Database database;
		if (handle == null || !databases.TryGetValue(handle->database, out database))
			return OdResult.eNoDatabase;
		if (database.Pending == null)
			return OdResult.eNotInTransaction;
		*id = database.NextId++;
		List<string> fields = new List<string>();
		fields.Add(kind);
		fields.Add(id->ToString(CultureInfo.InvariantCulture));
		fields.AddRange(values);
		database.Pending.Add(fields.ToArray());
		return OdResult.eOk;
	}
}
