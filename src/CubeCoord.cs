/*
 * Holds a cube position as three 64-bit components, with equality that compares all three, a hash
 * built from them, and text output such as "[1:2:3]". Invalid sets every component to -1.
 */
using UnityEngine;
using System;

public struct CubeCoord : IEquatable<CubeCoord>
{
	public long x;
	public long y;
	public long z;
	public static readonly CubeCoord Invalid = new CubeCoord (-1L, -1L, -1L);
	
	public CubeCoord (long x, long y, long z)
	{
		this.x = x;
		this.y = y;
		this.z = z;
	}

	public bool Equals( CubeCoord other ){
		return this == other ;
	}
	
	public override bool Equals(object obj)
	{
		return obj is CubeCoord && this == (CubeCoord) obj;
	}
	
	public override int GetHashCode()
	{
		unchecked
		{
			int hash = 17;
			// Each step multiplies the running hash by 23 and adds one component's hash inside
			// unchecked, so overflow wraps instead of throwing; equal coordinates always give
			// equal hashes, which dictionary and set lookups rely on.
			hash = hash * 23 + this.x.GetHashCode();
			hash = hash * 23 + this.y.GetHashCode();
			hash = hash * 23 + this.z.GetHashCode();
			return hash;
		}
	}

	public override string ToString()
	{
		return string.Format( "[{0}:{1}:{2}]", this.x, this.y, this.z );
	}
	
	public static bool operator == (CubeCoord a, CubeCoord b)
	{
		return a.x == b.x  &&  a.y == b.y  &&  a.z == b.z;
	}

	public static bool operator != (CubeCoord a, CubeCoord b)
	{
		return a.x != b.x  ||  a.y != b.y  ||  a.z != b.z;
	}
}
