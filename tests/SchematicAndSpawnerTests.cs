// Rules of legacy schematics and the spawner, called directly with no world.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class SchematicAndSpawnerTests
{
	/// <summary>
	/// Writes a length-prefixed string and three int sizes (sizeX, 1, 1). Then, for each cube, it
	/// writes a ushort, a byte and a ushort. Only sizeX differs between files, so the test can tell
	/// which file was loaded from mnX.
	/// </summary>
	static void WriteSchematic(string path, int sizeX)
	{
		using (BinaryWriter lWriter = new BinaryWriter(File.Create(path)))
		{
			lWriter.Write("s");
			lWriter.Write(sizeX);
			lWriter.Write(1);
			lWriter.Write(1);
			for (int i = 0; i < sizeX; i++)
			{
				lWriter.Write((ushort)1);
				lWriter.Write((byte)0);
				lWriter.Write((ushort)0);
			}
		}
	}

	[Fact]
	public void LegacySchematicsAreListedAtOnceAndNeverReplaceACurrentOne()
	{
		string lDir = Path.Combine(Game.DataFolder, "schematics-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(lDir);
		// "a" exists both with the current extension (size 1) and as a legacy .custom file (size
		// 2). "b" exists only as a legacy file (size 3).
		WriteSchematic(Path.Combine(lDir, "a" + CopyPasteManager.COPY_PASTE_EXT), 1);
		WriteSchematic(Path.Combine(lDir, "a.custom"), 2);
		WriteSchematic(Path.Combine(lDir, "b.custom"), 3);

		SchematicLibraryFolder lFolder = new SchematicLibraryFolder();
		lFolder.Load(lDir, "test");

		// Each name is listed once. "a" keeps size 1 from the current file, while "b" is read from
		// its legacy file.
		Assert.Equal(new[] { "a", "b" }, lFolder.maSchematics.Select(e => e.mName).OrderBy(n => n).ToArray());
		Assert.Equal(1, lFolder.maSchematics.First(e => e.mName == "a").mnX);
		Assert.Equal(3, lFolder.maSchematics.First(e => e.mName == "b").mnX);
	}

	[Fact]
	public void SpawnerMakesTotalObjectsAndAClearBeforeSpawningCancelsTheModel()
	{
		using (Game.Domain lDomain = new Game.Domain())
		{
			lDomain.Run(() =>
			{
				GameObject lParent = new GameObject("spawner parent");
				GameObject lSpawnerObject = new GameObject("spawner");
				lSpawnerObject.transform.parent = lParent.transform;
				SpawnAndDelete lSpawner = lSpawnerObject.AddComponent<SpawnAndDelete>();
				lSpawner.SpawnPos = lSpawnerObject.transform;
				lSpawner.SpawnObject = new GameObject("spawned");
				lSpawner.Rate = 1;
				lSpawner.Total = 2;
				// Update is private, so it is called through reflection, five times at rate 1 with
				// a total of 2.
				MethodInfo lUpdate = typeof(SpawnAndDelete).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
				for (int i = 0; i < 5; i++) lUpdate.Invoke(lSpawner, null);
				// The children are the spawner itself plus two spawned objects, so spawning
				// stopped at Total despite five updates.
				Assert.Equal(1 + 2, lParent.transform.childCount);

				SpawnableObjectManagerScript lManager = new GameObject("spawnable objects").AddComponent<SpawnableObjectManagerScript>();
				GameObjectWrapper lWrapper = lManager.SpawnObject(eGameObjectWrapperType.StaticModel, SpawnableObjectEnum.UnknownItem, 0, 0, 0, 0, null);
				// The clear comes before the manager's first Update. After that Update, the
				// wrapper has no pending spawn order and no game object.
				lManager.ClearObject(lWrapper);
				typeof(SpawnableObjectManagerScript).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(lManager, null);
				Assert.Null(lWrapper.mSpawnOrder);
				Assert.False(lWrapper.mbHasGameObject);
			});
		}
	}
}
