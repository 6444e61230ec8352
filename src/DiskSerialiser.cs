using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Writes a segment to a stream and reads it back, for the segment files on disk and for the
/// segment content the server sends to clients. Layout, in order:
/// format version, segment version, base x/y/z, the segment's state flags, then (unless empty) the
/// 4096 cubes as type, flags, value and three light levels; then the entity records, the mobs
/// and (on disk only) the dropped items. An entity record is its type, (network only) its id, its
/// position, its data version and the byte length of its data, then the data, so a record a reader
/// cannot use is skipped whole.
/// Disk files hold only entities and mobs that want saving; network content holds all of them.
/// </summary>
public class DiskSerialiser
{
	public const int FORMAT_VERSION = 1;

	/// <summary>
	/// False (network) or SegmentUnloadedException (disk) when the segment was unloaded meanwhile.
	/// </summary>
	public bool SerialiseSegment(BinaryWriter writer, Segment segment, bool network)
	{
		ushort[] cubes = segment.maCubes;
		CubeData[] cubeData = segment.maCubeData;
		bool isEmpty = segment.mbIsEmpty;
		if (segment.mbDestroyed || (!isEmpty && (cubes == null || cubeData == null)))
		{
			if (network)
				return false;
			throw new SegmentUnloadedException();
		}

		writer.Write(FORMAT_VERSION);
		writer.Write(segment.mnVersion);
		writer.Write(segment.baseX);
		writer.Write(segment.baseY);
		writer.Write(segment.baseZ);
		writer.Write(isEmpty);
		writer.Write(segment.mbSunLit);
		writer.Write(segment.mbSegmentIsSolid);
		writer.Write(segment.mbPerlinSaysHasFaces);
		writer.Write(segment.mbHasFaces);
		writer.Write(segment.mbLightingDirty);
		writer.Write(segment.mbEverHadLightingPass);
		writer.Write(segment.mnLightStatus);
		writer.Write(segment.mnLightEdgeStatus);

		if (!isEmpty)
		{
			for (int i = 0; i < 4096; i++)
			{
				CubeData data = cubeData[i];
				writer.Write(cubes[i]);
				writer.Write(data.meFlags);
				writer.Write(data.mValue);
				writer.Write(data.mSunLightLevel);
				writer.Write(data.mTorchLightLevel);
				writer.Write(data.mLavaLightLevel);
			}
		}

		List<SegmentEntity> entities = new List<SegmentEntity>();
		List<SegmentEntity>[] entityLists = segment.mEntities;
		if (entityLists != null)
		{
			for (int i = 0; i < entityLists.Length; i++)
			{
				List<SegmentEntity> list = entityLists[i];
				if (list == null)
					continue;
				int count = list.Count;
				for (int j = 0; j < count && j < list.Count; j++)
				{
					SegmentEntity entity = list[j];
					if (entity != null && !entity.mbDelete && (network || entity.ShouldSave()))
						entities.Add(entity);
				}
			}
		}
		writer.Write(entities.Count);
		foreach (SegmentEntity entity in entities)
		{
			writer.Write((int)entity.mType);
			if (network)
				writer.Write(entity.mnID);
			writer.Write(entity.mnX);
			writer.Write(entity.mnY);
			writer.Write(entity.mnZ);
			writer.Write(entity.GetVersion());
			long lengthPosition = writer.BaseStream.Position;
			writer.Write(0);
			if (network)
				entity.WriteNetworkUpdate(writer);
			else
				entity.Write(writer);
			WriteLength(writer, lengthPosition);
		}

		List<MobEntity> mobs = new List<MobEntity>();
		List<MobEntity> mobList = segment.mMobs;
		if (mobList != null)
		{
			int count = mobList.Count;
			for (int i = 0; i < count && i < mobList.Count; i++)
			{
				MobEntity mob = mobList[i];
				if (mob != null && (network || mob.ShouldSave()))
					mobs.Add(mob);
			}
		}
		writer.Write(mobs.Count);
		foreach (MobEntity mob in mobs)
			MobFile.SerialiseMob(mob, writer, network);

		// Dropped items are kept on disk only; clients are sent them by the item messages.
		List<DroppedItemData> items = new List<DroppedItemData>();
		List<DroppedItemData> itemList = segment.mDroppedItems;
		if (!network && itemList != null)
		{
			int count = itemList.Count;
			for (int i = 0; i < count && i < itemList.Count; i++)
			{
				DroppedItemData item = itemList[i];
				if (item != null && item.mItem != null)
					items.Add(item);
			}
		}
		writer.Write(items.Count);
		foreach (DroppedItemData item in items)
		{
			ItemFile.SerialiseItem(item.mItem, writer);
			writer.Write(item.mWorldX);
			writer.Write(item.mWorldY);
			writer.Write(item.mWorldZ);
			WriteVector(writer, item.mBlockInternalOffset);
			WriteVector(writer, item.mVelocity);
			writer.Write(item.mrLifeRemaining);
		}

		return true;
	}

	static void WriteVector(BinaryWriter writer, Vector3 v)
	{
		writer.Write(v.x);
		writer.Write(v.y);
		writer.Write(v.z);
	}

	static Vector3 ReadVector(BinaryReader reader)
	{
		return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
	}

	// Patches the length placeholder at lengthPosition with the bytes written after it.
	static void WriteLength(BinaryWriter writer, long lengthPosition)
	{
		long end = writer.BaseStream.Position;
		writer.BaseStream.Seek(lengthPosition, SeekOrigin.Begin);
		writer.Write((int)(end - lengthPosition - 4));
		writer.BaseStream.Seek(end, SeekOrigin.Begin);
	}

	/// <summary>
	/// Fills the segment from the stream. From disk the stored position must match the segment's;
	/// from the network the segment takes the stored position. Every custom block type met is added
	/// to encounteredCustoms. Entities and mobs are made and added to the segment, except for
	/// segments that are only being validated.
	/// </summary>
	public bool DeserialiseSegment(BinaryReader reader, Segment segment, bool network, HashSet<ushort> encounteredCustoms)
	{
		int format = reader.ReadInt32();
		if (format != FORMAT_VERSION)
		{
			Debug.LogWarning("Unknown segment format " + format);
			return false;
		}
		int version = reader.ReadInt32();
		long x = reader.ReadInt64();
		long y = reader.ReadInt64();
		long z = reader.ReadInt64();
		if (network)
		{
			segment.baseX = x;
			segment.baseY = y;
			segment.baseZ = z;
		}
		else if (x != segment.baseX || y != segment.baseY || z != segment.baseZ)
		{
			Debug.LogWarning("Segment data belongs to a different position than " + segment);
			return false;
		}
		segment.mnVersion = version;
		segment.mbIsEmpty = reader.ReadBoolean();
		segment.mbSunLit = reader.ReadBoolean();
		segment.mbSegmentIsSolid = reader.ReadBoolean();
		segment.mbPerlinSaysHasFaces = reader.ReadBoolean();
		segment.mbHasFaces = reader.ReadBoolean();
		segment.mbLightingDirty = reader.ReadBoolean();
		segment.mbEverHadLightingPass = reader.ReadBoolean();
		segment.mnLightStatus = reader.ReadInt32();
		segment.mnLightEdgeStatus = reader.ReadInt32();

		if (segment.mbIsEmpty)
		{
			segment.DropMemoryBlock();
		}
		else
		{
			segment.GetMemoryBlock();
			for (int i = 0; i < 4096; i++)
			{
				ushort cube = reader.ReadUInt16();
				CubeData data = default(CubeData);
				data.meFlags = reader.ReadByte();
				data.mValue = reader.ReadUInt16();
				data.mSunLightLevel = reader.ReadByte();
				data.mTorchLightLevel = reader.ReadByte();
				data.mLavaLightLevel = reader.ReadByte();
				segment.maCubes[i] = cube;
				segment.maCubeData[i] = data;
				if (CubeHelper.IsCustom(cube))
				{
					encounteredCustoms.Add(cube);
					segment.mbHasCustoms = true;
				}
			}
		}

		bool makeEntities = !segment.mbValidateOnly;
		// On the server every entity block gets its entity now; saved records then fill in their
		// data. Clients make exactly the entities the server sent.
		if (makeEntities && !network && !segment.mbIsEmpty)
			CreateBlockEntities(segment);

		int entityCount = reader.ReadInt32();
		for (int i = 0; i < entityCount; i++)
		{
			eSegmentEntity type = (eSegmentEntity)reader.ReadInt32();
			int id = network ? reader.ReadInt32() : 0;
			long ex = reader.ReadInt64();
			long ey = reader.ReadInt64();
			long ez = reader.ReadInt64();
			int entityVersion = reader.ReadInt32();
			int length = reader.ReadInt32();
			long end = reader.BaseStream.Position + length;
			if (length < 0 || end > reader.BaseStream.Length)
				throw new EndOfStreamException("Entity data length " + length + " exceeds the stream");

			if (makeEntities && (int)type >= 0 && type < eSegmentEntity.Num)
				ReadEntity(reader, segment, type, id, ex, ey, ez, entityVersion, length, network);

			if (reader.BaseStream.Position != end)
			{
				if (makeEntities)
					Debug.LogWarning("Entity read mismatch for " + type + " in " + segment);
				reader.BaseStream.Seek(end, SeekOrigin.Begin);
			}
		}

		int mobCount = reader.ReadInt32();
		for (int i = 0; i < mobCount; i++)
		{
			MobEntity mob = MobFile.DeserialiseMob(reader, network);
			if (mob == null || !makeEntities)
				continue;
			mob.mSegment = segment;
			segment.AddMob(mob, false);
			MobManager.instance.AddMob(mob);
		}

		int itemCount = reader.ReadInt32();
		for (int i = 0; i < itemCount; i++)
		{
			ItemBase item = ItemFile.DeserialiseItem(reader);
			long ix = reader.ReadInt64();
			long iy = reader.ReadInt64();
			long iz = reader.ReadInt64();
			Vector3 offset = ReadVector(reader);
			Vector3 velocity = ReadVector(reader);
			float life = reader.ReadSingle();
			if (item == null || !makeEntities)
				continue;
			DroppedItemData dropped = ItemManager.instance.DropItemServer(item, segment, ix, iy, iz, offset, velocity, -1);
			if (dropped != null)
				dropped.mrLifeRemaining = life;
		}

		return true;
	}

	void ReadEntity(BinaryReader reader, Segment segment, eSegmentEntity type, int id, long x, long y, long z, int entityVersion, int length, bool network)
	{
		SegmentEntity entity = null;
		bool isNew = true;
		if (!network && EntityManager.IsEntitySlotBased(type))
		{
			entity = segment.FetchEntity(type, x, y, z);
			isNew = entity == null;
		}
		if (entity == null && type == eSegmentEntity.Workshop && length >= 5)
		{
			// A workshop's extent is fixed when it is made; its data starts with size and facing.
			long start = reader.BaseStream.Position;
			int dimension = reader.ReadInt32();
			byte direction = reader.ReadByte();
			reader.BaseStream.Seek(start, SeekOrigin.Begin);
			entity = new Workshop(segment, x, y, z, dimension, direction);
		}
		if (entity == null)
			entity = EntityManager.instance.CreateStoredEntity(segment, type, x, y, z, network);
		if (entity == null)
			return;

		if (length > 0)
		{
			if (network)
				entity.ReadNetworkUpdate(reader);
			else
				entity.Read(reader, entityVersion);
		}

		if (isNew && !entity.mbDelete)
			EntityManager.instance.AddLoadedEntity(segment, entity, id);
	}

	// Every block that has an entity gets it, as it would when built (loadFromDisk set).
	static void CreateBlockEntities(Segment segment)
	{
		for (int i = 0; i < 4096; i++)
		{
			ushort cube = segment.maCubes[i];
			if (!CubeHelper.HasEntity(cube))
				continue;
			eSegmentEntity type = EntityManager.GetEntityTypeFromBlock(cube);
			if (type == eSegmentEntity.Num || !EntityManager.IsEntitySlotBased(type))
				continue;
			// Cubes are stored y-major, then z, then x.
			long x = segment.baseX + (i & 15);
			long z = segment.baseZ + ((i >> 4) & 15);
			long y = segment.baseY + (i >> 8);
			if (segment.FetchEntity(type, x, y, z) != null)
				continue;
			CubeData data = segment.maCubeData[i];
			EntityManager.instance.CreateSegmentEntityFromCube(segment, x, y, z, cube, data.meFlags, data.mValue, true);
		}
	}
}
