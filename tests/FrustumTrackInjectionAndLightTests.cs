/*
 * Tests rules that run without a world. The Node stub is a track node whose only state is its
 * network, so a merge can be seen to re-point the node. Each fact builds its inputs by hand: a
 * frustum, two networks, a temporary folder of injection files, or a hand-written light record.
 * The injection test swaps the shared WorldScript.random for a seeded one and restores it
 * afterwards.
 */
using System;
using System.IO;
using Xunit;

// Rules that can be called without a world: a frustum's far edge, a
// track network merge, the weighted choice of an injection folder and a light's saved mode.
public class FrustumTrackInjectionAndLightTests
{
	/// <summary>
	/// A track node that connects to anything and reports zero coordinates and no station; only
	/// GetNetwork and SetNetwork keep state, which lets the merge test check which network the node
	/// ends up in.
	/// </summary>
	class Node : TrackNode
	{
		public TrackNetwork mNetwork;
		public bool IsPoint() { return false; }
		public bool IsTerminus() { return false; }
		public bool CanConnect(MachineEntity machine) { return true; }
		public bool RegisterConnection(MachineEntity machine, TrackSection section) { return true; }
		public void RemoveConnection(TrackSection oldSection) { }
		public TrackNetwork GetNetwork() { return mNetwork; }
		public void SetNetwork(TrackNetwork network) { mNetwork = network; }
		public TrackStation GetStation() { return null; }
		public void GetCoords(out long x, out long y, out long z) { x = y = z = 0; }
	}

	[Fact]
	public void FrustumEndsAtItsLastCubeAndMergedNetworkKeepsTheSections()
	{
		// The asserts place the last contained offset at +31 and the first excluded one at +32
		// along x and z, so the frustum covers 32 cubes from its base on those axes; y is only
		// checked at +31.
		WorldFrustrum lFrustrum = new WorldFrustrum(2, 0, 1000, 2000, 3000, false, true);
		Assert.True(lFrustrum.ContainsCoords(1000 + 31, 2000 + 31, 3000 + 31));
		Assert.False(lFrustrum.ContainsCoords(1000 + 32, 2000, 3000));
		Assert.False(lFrustrum.ContainsCoords(1000, 2000, 3000 + 32));

		TrackNetwork lKept = new TrackNetwork();
		TrackNetwork lAbsorbed = new TrackNetwork();
		TrackSection lSection = new TrackSection { mStart = new Node(), mEnd = new Node() };
		lAbsorbed.RegisterNewSection(lSection);
		// After the merge the section must be listed only in lKept, and its start node must report
		// lKept, so the merge re-points the nodes as well as moving the list entries.
		lKept.MergeNetwork(lAbsorbed);
		Assert.Contains(lSection, lKept.mSections);
		Assert.Empty(lAbsorbed.mSections);
		Assert.Same(lKept, lSection.mStart.GetNetwork());
	}

	[Fact]
	public void InjectionFolderChoosesByWeight()
	{
		// A fresh folder per run keeps runs from seeing each other's files; the finally block
		// deletes it with all its contents.
		string lDir = Path.Combine(Path.GetTempPath(), "injection-weights-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(lDir);
		// WorldScript.random is static and shared with every other test, so it is saved here and
		// put back in the finally block even when an assert fails.
		System.Random lOldRandom = WorldScript.random;
		try
		{
			string[] lNames = { "light", "heavy" };
			int[] lWeights = { 1, 3 };
			for (int i = 0; i < 2; i++)
			{
				string lFile = Path.Combine(lDir, lNames[i] + ".schematic");
				// Each entry is an empty schematic plus an XML file with the same path and ".xml"
				// appended; the count of 2 below shows the folder lists one entry for each pair.
				File.WriteAllBytes(lFile, new byte[0]);
				InjectionData lData = new InjectionData();
				lData.name = lNames[i];
				lData.rarityWeight = lWeights[i];
				XMLParser.SaveXML(lData, typeof(InjectionData), lFile + ".xml");
			}

			InjectionFolder lFolder = new InjectionFolder("weights", lDir);
			Assert.Equal(2, lFolder.list.Count);
			// A fixed seed gives the same sequence of draws on every run, so the 2800 to 3200 band
			// cannot fail by chance.
			WorldScript.random = new System.Random(7);
			int lHeavy = 0;
			for (int i = 0; i < 4000; i++)
			{
				InjectionData lChosen;
				lFolder.GetRandomEntry(out lChosen);
				if (lChosen.name == "heavy")
					lHeavy++;
			}
			// Weight 3 against 1: about 3000 of 4000.
			Assert.InRange(lHeavy, 2800, 3200);
		}
		finally
		{
			WorldScript.random = lOldRandom;
			Directory.Delete(lDir, true);
		}
	}

	[Fact]
	public void ElectricLightSavedBeforeItsModelLinksKeepsItsLoadedMode()
	{
		MemoryStream lSaved = new MemoryStream();
		BinaryWriter lWriter = new BinaryWriter(lSaved);
		// The record is written by hand as an int mode followed by three floats. Reading it into a
		// light that has no world and writing it out again must give back the same bytes, so the
		// loaded mode survives even though no model exists.
		lWriter.Write((int)ElectricLightEntity.eLightMode.Pointlight);
		lWriter.Write(5f);
		lWriter.Write(0f);
		lWriter.Write(0f);
		ElectricLightEntity lLight = new ElectricLightEntity(null, 0, 0, 0, 0, 0);
		lLight.Read(new BinaryReader(new MemoryStream(lSaved.ToArray())), 0);
		MemoryStream lResaved = new MemoryStream();
		lLight.Write(new BinaryWriter(lResaved));
		Assert.Equal(lSaved.ToArray(), lResaved.ToArray());
	}
}
