/*
 * A sign entity whose text is saved, synced over the network and shown on a TextMesh in its
 * spawned model. SetText, Read and ReadNetworkUpdate only mark the text dirty. UnityUpdate,
 * enabled in the constructor, copies the text into the TextMesh once the wrapper has a game
 * object. SetText also requests a network update and a delayed save through the MarkDirtyDelayed
 * override. SetTextConsole applies console input to the sign the local player has selected.
 */
using System;
using System.IO;
using UnityEngine;

public class Sign : SegmentEntity
{
	private byte flags;
	private bool stringDirty;
        
	public string mText;

	public Sign( Segment segment, long x, long y, long z, byte flags )
		: base( eSegmentEntity.Sign, x, y, z, Vector3.zero, segment )
	{
		mbNeedsUnityUpdate = true;
		this.flags = flags;
	}
	
	public override void SpawnGameObject()
	{
        mWrapper = SpawnableObjectManagerScript.instance.SpawnObject( eGameObjectWrapperType.StaticModel, SpawnableObjectEnum.Sign, mnX, mnY, mnZ, flags, null );
		// A freshly spawned model has no text yet, so the next UnityUpdate must push it.
		stringDirty = true;
	}
	
	public void SetText( string newText )
	{
		mText = newText;
		stringDirty = true;
		MarkDirtyDelayed();
	}
	
	public override void UnityUpdate()
	{
		if( stringDirty && mWrapper != null && mWrapper.mbHasGameObject )
		{
			GameObject go = mWrapper.mGameObjectList[0];
			
			TextMesh mesh = go.GetComponentInChildren<TextMesh>();
			mesh.text = mText;
			mesh.richText = true;

			stringDirty = false;
		}
	}

	public override bool ShouldSave ()
	{
		// A sign with null text is skipped, so the save path never hands Write a null string.
		return mText != null;
	}

	public override void Write (System.IO.BinaryWriter writer)
	{
		writer.Write( mText );
	}

	public override void Read (System.IO.BinaryReader reader, int entityVersion)
	{
		mText = reader.ReadString();
		stringDirty = true;
	}

	public override void MarkDirtyDelayed ()
	{
		RequestImmediateNetworkUpdate();
		base.MarkDirtyDelayed ();
	}

	public override void WriteNetworkUpdate (System.IO.BinaryWriter writer)
	{
		// A leading bool records whether text follows, which lets a cleared sign be sent;
		// ReadNetworkUpdate reads it back the same way.
		writer.Write( mText != null );

		if( mText != null )
		{
			Write( writer );	
		}
	}

	public override void ReadNetworkUpdate (System.IO.BinaryReader reader)
	{
		// When the flag is false the text is cleared.
		if( reader.ReadBoolean() == true )
		{
			Read( reader, GetVersion() );
		}
		else
		{
			mText = null;
			stringDirty = true;
		}
	}

	public static void SetTextConsole( string newText )
	{
		// A typed backslash-n becomes a real newline, and text that is empty after trimming clears
		// the sign.
		newText = newText.Trim();
        newText = newText.Replace(@"\n", "\n");

		if( GameState.PlayerSpawned == false )
		{
			return;
		}

		Sign sign = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as Sign;

		if( sign == null )
		{
			Console.LogTargetFunction( "You must have a sign selected", ConsoleMessageType.Error );
		}
		else
		{
			Console.LogTargetFunction( "Setting sign text to [" + newText + "]", ConsoleMessageType.Log );

			if( string.IsNullOrEmpty( newText ) ) newText = null;

			sign.SetText( newText );
		}	
	}
}
