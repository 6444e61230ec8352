/*
 * Serves as the base for world entities. It stores the type, integer block coordinates and a Unity
 * position, and supplies overridable hooks. By default the hooks do nothing, report the entity as
 * not passable and not saved, and give save version 0.
 */
using System.IO;
using UnityEngine;

public abstract class WorldEntity
{
	public WorldEntity(eWorldEntity type, long x, long y, long z, Vector3 position)
	{
		this.mType = type;
		this.mnX = x;
		this.mnY = y;
		this.mnZ = z;
		this.mPosition = position;
	}

	public virtual void TriggeredBy(SegmentEntity triggeringEntity)
	{
	}

	public virtual void BuiltOn(int newType)
	{
		// By default, being built over only sets the deletion flag.
		this.mbDelete = true;
	}

	public virtual void GetTransform(out Vector3 position, out Quaternion rotation, out Vector3 scale)
	{
		position = Vector3.zero;
		rotation = Quaternion.identity;
		scale = Vector3.one;
	}

	public virtual bool IsPassable()
	{
		return false;
	}

	public virtual bool ShouldSave()
	{
		return false;
	}

	public virtual void Update(float lrStep)
	{
	}

	public virtual void Read(BinaryReader reader, int entityVersion)
	{
	}

	public virtual void Write(BinaryWriter writer)
	{
	}

	public virtual int GetVersion()
	{
		return 0;
	}

	public eWorldEntity mType;

	public Vector3 mPosition;

	public long mnX;

	public long mnY;

	public long mnZ;

	public bool mbDelete;
}
