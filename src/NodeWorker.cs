/*
 * Applies queued build orders to one world segment and keeps cube faces, neighbouring segments and
 * spawned models in step with each change. ProcessBuildOrders drains the segment's order queue
 * under its queue lock and stores the segment in targetSegment. It then sends each order by
 * command to RegenCross, RegenSingle, RegenFlags or CreateEntity, which all work on targetSegment
 * instead of taking the segment as an argument. RegenCross writes the cube, then UpdateFaces
 * recomputes whether each of the six shared faces is open or enclosed, reaching into adjacent
 * segments through parent when the cube lies on a border. Finally it replaces the models at that
 * position and asks bordering segments to redraw.
 */
using System.Diagnostics;
using System.Threading;
using UnityEngine;

/// <summary>
/// Per-call state lives in targetSegment, so one instance can work on only one segment at a time;
/// running two of its methods at once would mix segments.
/// </summary>
public class NodeWorker {
	/// <summary>
	/// Source of neighbouring segments. GetNeighbourSegment takes an offset of 0, 1 or 2 per axis,
	/// where 1 means the same position, 0 the lower neighbour and 2 the upper; UpdateFaces, for
	/// example, asks for (1,2,1) when y is at the top edge.
	/// </summary>
	private NodeWorkerThread parent;
	/// <summary>
	/// Must be assigned before ProcessBuildOrders runs, because that method reads its pending light
	/// order count to decide how lighting and redraws are handled.
	/// </summary>
	public LightWorker lightWorker;
	/// <summary>
	/// Set by ProcessBuildOrders and left in place afterwards. RegenCross, RegenSingle, RegenFlags,
	/// CreateEntity and RemoveAllModelsAtPos therefore depend on an earlier ProcessBuildOrders call
	/// that got past its early returns.
	/// </summary>
	private Segment targetSegment;

	public NodeWorker (NodeWorkerThread parent) {
		this.parent = parent;
	}

	/// <summary>
	/// Returns true when at least one order was dequeued. With no orders, the segment is marked
	/// clean, a save is requested and false is returned. If maCubeData is still null after
	/// populating an empty segment, an error is logged and no order is touched.
	/// </summary>
	public bool ProcessBuildOrders (Segment segment) {
		if (segment.maBuildOrders == null || segment.maBuildOrders.Count == 0) {
			segment.mbDirty = false;
			segment.mbSaveRequested = true;
			return false;
		}
		
		// An empty segment may have no cube arrays yet, so it is populated before any order writes
		// into it.
		if (segment.mbIsEmpty)
			segment.PopulateEmptySegment ();
		
		if (segment.maCubeData == null) {
			UnityEngine.Debug.LogError ("Segment could not process build orders because maCubeData is null");
			return false;
		}

		// Stored in the field so the handler methods below can reach the segment without a
		// parameter.
		targetSegment = segment;

		bool bDidWork = false;
		
		// The lock is held for the whole drain, so other code taking mQueueLock cannot change the
		// queue mid-loop. The finally block releases it even if a handler throws.
		Monitor.Enter (segment.mQueueLock);
		try {
			// A do-while is enough because the early return above guarantees at least one queued
			// order; the loop runs until the queue is empty.
			do {
				BuildOrder lOrder = targetSegment.maBuildOrders.Dequeue ();
				// Commands that change a cube's type, value or source all take the full RegenCross
				// path. Commands not matched by any branch are still dequeued and still count as
				// work done.
				if (lOrder.command == (int)eBuildOrderCommand.AddCube 
				    || lOrder.command == (int)eBuildOrderCommand.RemoveCube 
				    || lOrder.command == (int)eBuildOrderCommand.AddClusterCube 
				    || lOrder.command == (int)eBuildOrderCommand.AddSource 
				    || lOrder.command == (int)eBuildOrderCommand.RemoveSource
				    ) {
					RegenCross (lOrder);
				} else if (lOrder.command == (int)eBuildOrderCommand.CreateFacetSingle) {
					RegenSingle (lOrder);
				} else if (lOrder.command == (int)eBuildOrderCommand.RotateCubeData) {
					RegenFlags (lOrder);
				} else if (lOrder.command == (int)eBuildOrderCommand.CreateEntity) {
					CreateEntity (lOrder);
				}
				
				bDidWork = true;
			} while (targetSegment.maBuildOrders.Count > 0);
			
			// clear orders if empty
			if (targetSegment.maBuildOrders.Count == 0) {
				targetSegment.mbDirty = false;
				targetSegment.DropOrderBlock ();
			}
		} finally {
			Monitor.Exit (segment.mQueueLock);
		}
		
		// Pending light orders defer drawing by marking the lighting dirty. With none pending and
		// lighting already clean, a visible segment requests a redraw at once.
		if (lightWorker.maLightOrders.Count > 0) {
			targetSegment.mbLightingDirty = true;
		} else if (targetSegment.mbLightingDirty == false) {
			if (targetSegment.mbInLocalFrustrum == true) {
				targetSegment.RequestRegenerateGraphics ();
			}
		}
		
		// Records when this segment last changed, taken from the game clock.
		targetSegment.mrTimestampForLastChange = GameManager.time;
		
		// A visible segment requests a redraw here whichever lighting branch ran above.
		if (targetSegment.mbInLocalFrustrum)
			targetSegment.RequestRegenerateGraphics ();
		
		return bDidWork;
	}

	/// <summary>
	/// Writes one cube from the order and then updates the faces, neighbours, models and custom
	/// designs that depend on it. Coordinates are local to targetSegment.
	/// </summary>
	public void RegenCross (BuildOrder lOrder) {
		int xx = lOrder.x;
		int yy = lOrder.y;
		int zz = lOrder.z;
		
		// Any axis outside 0 to SEGMENT_SIZE-1 makes the order a silent no-op.
		if (xx < 0)
			return;
		if (yy < 0)
			return;
		if (zz < 0)
			return;
		if (xx >= CubeHelper.SEGMENT_SIZE)
			return;
		if (yy >= CubeHelper.SEGMENT_SIZE)
			return;
		if (zz >= CubeHelper.SEGMENT_SIZE)
			return;
		
		// A destroyed segment or one with no cube array is skipped, so nothing below writes into
		// it.
		if (targetSegment.mbDestroyed || targetSegment.maCubes == null)
			return;
		
		// Linear index into the segment arrays: y picks a 256-entry layer, z a row shifted by
		// SEGMENT_MOVE and x the cell. For x=3, y=2, z=0 this gives (2<<8) + 0 + 3 = 515.
		int cubeIndex = (yy << 8) + (zz << CubeHelper.SEGMENT_MOVE) + xx;
		
		// Placing fluid notifies the segment before the cube itself is written.
		if (CubeHelper.IsTypeConsideredFluid (lOrder.type))
			targetSegment.AddedFluid ();
		
		ushort lCube = targetSegment.maCubes [cubeIndex];
		CubeData cd = targetSegment.maCubeData [cubeIndex];
		
		// The cube is rewritten only when type, value or, for oriented types, the flags differ.
		// The flag comparison uses the existing type and the flag write uses the new one.
		if (lCube != lOrder.type || cd.mValue != lOrder.val || (CubeHelper.UsesOrientation (lCube) && cd.meFlags != lOrder.flag)) {
			lCube = lOrder.type;
			
			targetSegment.maCubes [cubeIndex] = lCube;
			cd.mValue = lOrder.val;
			if (CubeHelper.UsesOrientation (lCube))
				cd.meFlags = lOrder.flag;
			// The edited cd is written back into the array.
			targetSegment.maCubeData [cubeIndex] = cd;
		}
		
		// Faces are recomputed even when nothing changed above, so a repeated order still
		// refreshes this cube's faces and the matching faces of its six neighbours.
		UpdateFaces (ref xx, ref yy, ref zz, ref lCube, ref cubeIndex);
		
		// regen only neighbors
		if (xx == 0 || yy == 0 || zz == 0 || xx == 15 || yy == 15 || zz == 15) {
			if (xx == 0)
				RegenAdjacentSegment (0, 1, 1);
			if (xx == CubeHelper.SEGMENT_SIZE - 1)
				RegenAdjacentSegment (2, 1, 1);
			if (yy == 0)
				RegenAdjacentSegment (1, 0, 1);
			if (yy == CubeHelper.SEGMENT_SIZE - 1)
				RegenAdjacentSegment (1, 2, 1);
			if (zz == 0)
				RegenAdjacentSegment (1, 1, 0);
			if (zz == CubeHelper.SEGMENT_SIZE - 1)
				RegenAdjacentSegment (1, 1, 2);
			
			if (xx == 0 && yy == 0)
				RegenAdjacentSegment (0, 0, 1);
			if (xx == 0 && yy == CubeHelper.SEGMENT_SIZE - 1)
				RegenAdjacentSegment (0, 2, 1);
			if (xx == CubeHelper.SEGMENT_SIZE - 1 && yy == 0)
				RegenAdjacentSegment (2, 0, 1);
			if (xx == CubeHelper.SEGMENT_SIZE - 1 && yy == CubeHelper.SEGMENT_SIZE - 1)
				RegenAdjacentSegment (2, 2, 1);
			
			if (xx == 0 && zz == 0)
				RegenAdjacentSegment (0, 1, 0);
			if (xx == 0 && zz == CubeHelper.SEGMENT_SIZE - 1)
				RegenAdjacentSegment (0, 1, 2);
			if (xx == CubeHelper.SEGMENT_SIZE - 1 && zz == 0)
				RegenAdjacentSegment (2, 1, 0);
			if (xx == CubeHelper.SEGMENT_SIZE - 1 && zz == CubeHelper.SEGMENT_SIZE - 1)
				RegenAdjacentSegment (2, 1, 2);
			
			if (zz == 0 && yy == 0)
				RegenAdjacentSegment (1, 0, 0);
			if (zz == 0 && yy == CubeHelper.SEGMENT_SIZE - 1)
				RegenAdjacentSegment (1, 2, 0);
			if (zz == CubeHelper.SEGMENT_SIZE - 1 && yy == 0)
				RegenAdjacentSegment (1, 0, 2);
			if (zz == CubeHelper.SEGMENT_SIZE - 1 && yy == CubeHelper.SEGMENT_SIZE - 1)
				RegenAdjacentSegment (1, 2, 2);
			
			if (xx == 0 && yy == 0 && zz == 0)
				RegenAdjacentSegment (0, 0, 0);
			if (xx == 0 && yy == 0 && zz == CubeHelper.SEGMENT_SIZE - 1)
				RegenAdjacentSegment (0, 0, 2);
			if (xx == CubeHelper.SEGMENT_SIZE - 1 && yy == 0 && zz == 0)
				RegenAdjacentSegment (2, 0, 0);
			if (xx == CubeHelper.SEGMENT_SIZE - 1 && yy == 0 && zz == CubeHelper.SEGMENT_SIZE - 1)
				RegenAdjacentSegment (2, 0, 2);
			if (xx == 0 && yy == CubeHelper.SEGMENT_SIZE - 1 && zz == 0)
				RegenAdjacentSegment (0, 2, 0);
			if (xx == 0 && yy == CubeHelper.SEGMENT_SIZE - 1 && zz == CubeHelper.SEGMENT_SIZE - 1)
				RegenAdjacentSegment (0, 2, 2);
			if (xx == CubeHelper.SEGMENT_SIZE - 1 && yy == CubeHelper.SEGMENT_SIZE - 1 && zz == 0)
				RegenAdjacentSegment (2, 2, 0);
			if (xx == CubeHelper.SEGMENT_SIZE - 1 && yy == CubeHelper.SEGMENT_SIZE - 1 && zz == CubeHelper.SEGMENT_SIZE - 1)
				RegenAdjacentSegment (2, 2, 2);
		}
		
		// For flag-using types the order's flag is written after UpdateFaces, so it is the value
		// left stored for this cube.
		if (CubeHelper.UsesFlags (lOrder.type))
			targetSegment.maCubeData [cubeIndex].meFlags = lOrder.flag;
		
		// Models at this world position are removed before one is spawned for the new type, so a
		// replaced cube leaves no stale model behind.
		RemoveAllModelsAtPos (xx, yy, zz);
		
		AddObjectFromCube (targetSegment, xx, yy, zz, lCube, cd.meFlags, cd.mValue, false);
		
		// Cubes with an object or custom design mark the segment as having faces even when the
		// face pass found no visible sides.
		if (CubeHelper.HasObject (lCube) || CubeHelper.IsCustom (lCube)) {
			targetSegment.mbHasFaces = true;
		}
		
		// GetDesignIDFromCube returns -1 when no design is mapped, and then nothing is queued.
		// AddObjectFromCube has already run for this cube, so an uninited design may be queued
		// there as a buildable slot and here as a design load job.
		if (CubeHelper.IsCustom (lOrder.type)) {
			int designId = CustomObjectManager.instance.GetDesignIDFromCube (lOrder.type);
			
			if (designId != -1) {
				CustomObjectDesign design = CustomObjectManager.instance.GetDesign (designId);
				
				if (!design.mbInited) {
					// queue the loading operation (whether byte data is missing or not)
					CustomObjectManager.instance.QueueDesignLoadJob (design, lOrder.type, eCustomObjectLoadOrderType.Buildable);
				}
				
				if (targetSegment.mbInLocalFrustrum == true && WorldScript.instance.mPlayerFrustrum.CheckNewDesignID (designId) == true) {
				}
			}
		}
	}

	/// <summary>
	/// Requests a redraw from one neighbour, using the 0/1/2 offsets, only when it exists, has
	/// finished initial generation, is not empty, has cube data and is in the local frustum.
	/// </summary>
	private void RegenAdjacentSegment (int x, int y, int z) {
		Segment lNeighbourSegment = parent.GetNeighbourSegment (x, y, z);
		if (lNeighbourSegment != null && lNeighbourSegment.mbInitialGenerationComplete && !lNeighbourSegment.mbIsEmpty && lNeighbourSegment.maCubes != null && lNeighbourSegment.mbInLocalFrustrum)
			lNeighbourSegment.RequestRegenerateGraphics ();
	}

	/// <summary>
	/// Sets a single face of a single cube. lOrder.flag names the face and lOrder.type is the cube
	/// on its other side, so ShouldGenerateFacet against that type decides between enclosed and
	/// open. Only x and z are range-checked; y is used as given, so callers must keep it inside the
	/// segment.
	/// </summary>
	public void RegenSingle (BuildOrder lOrder) {
		int xx = lOrder.x;
		int yy = lOrder.y;
		int zz = lOrder.z;
		
		if (xx < 0)
			return;
		if (zz < 0)
			return;
		if (xx >= CubeHelper.SEGMENT_SIZE)
			return;
		if (zz >= CubeHelper.SEGMENT_SIZE)
			return;
		
		int cubeIndex = (yy << 8) + (zz << CubeHelper.SEGMENT_MOVE) + xx;
		ushort lCube = targetSegment.maCubes [cubeIndex];
		
		if (lOrder.command == (int)eBuildOrderCommand.CreateFacetSingle) {
			// Cubes that use flags are left unchanged, so their flag data is never overwritten by
			// face state.
			if (!CubeHelper.UsesFlags (lCube)) {
				if (CubeHelper.ShouldGenerateFacet (lCube, lOrder.type)) {
					CubeHelper.SetEnclosed (ref targetSegment.maCubeData [cubeIndex], lOrder.flag);
				} else {
					CubeHelper.SetOpen (ref targetSegment.maCubeData [cubeIndex], lOrder.flag);
				}
			}
		}
		
		// A fluid type on the other side still notifies the segment, even when no face changed.
		if (CubeHelper.IsTypeConsideredFluid (lOrder.type))
			targetSegment.AddedFluid ();
	}
	
	/// <summary>
	/// Creates a networked entity at the order's position converted to world coordinates. Its
	/// result changes nothing here.
	/// </summary>
	public void CreateEntity (BuildOrder lOrder) {
		if( EntityManager.instance.CreateNetworkEntity( targetSegment, (eSegmentEntity)lOrder.entityType, lOrder.entityId, 
		                                                targetSegment.baseX + lOrder.x, targetSegment.baseY + lOrder.y, targetSegment.baseZ + lOrder.z  ) )
		{
		}
	}
	
	/// <summary>
	/// Stores the order's flag as the cube's new orientation, then turns whatever represents the
	/// cube in the world to match. x, y and z are not range-checked, so callers must keep them
	/// inside the segment.
	/// </summary>
	private void RegenFlags (BuildOrder order) {
		int x = order.x;
		int y = order.y;
		int z = order.z;
		int cubeIndex = (y << 8) + (z << CubeHelper.SEGMENT_MOVE) + x;
		ushort cube = targetSegment.maCubes [cubeIndex];
		targetSegment.maCubeData [cubeIndex].meFlags = order.flag;
		
		if (CubeHelper.IsTypeConsideredFluid (order.type))
			targetSegment.AddedFluid ();
		
		// Types without orientation only log. For oriented types the target is chosen in this
		// order: dynamic custom objects, then entities, then plain spawned objects.
		if (!CubeHelper.UsesOrientation (cube)) {
				UnityEngine.Debug.Log ("Nodeworker update flags");
		} else {
			if (CubeHelper.IsCustom (cube)) {
				SegmentCustomRenderState foo = SegmentCustomRenderer.GetRenderState (cube);
				// Only a dynamically rendered custom object has a game object wrapper to rotate;
				// other render states get no change here.
				if (foo == SegmentCustomRenderState.Dynamic) {
					// we need to work out the position of the parent gameobject
					GameObjectWrapper lObjectWrapper = targetSegment.GetGameObjectWrapper (targetSegment.baseX + x, targetSegment.baseY + y, targetSegment.baseZ + z);
					
					if (lObjectWrapper != null)
						SpawnableObjectManagerScript.instance.RotateObject (lObjectWrapper, order.flag);
				}
			} else if (CubeHelper.HasEntity (cube)) {
				// Entities are looked up by world position, which is the segment base plus the
				// local offset.
				SegmentEntity lEntity = targetSegment.SearchEntity (targetSegment.baseX + x, targetSegment.baseY + y, targetSegment.baseZ + z);
				
				if (lEntity != null)
					EntityManager.instance.ProcessRotateOrder (lEntity, order);
			} else {
				GameObjectWrapper wrapper = targetSegment.GetGameObjectWrapper (targetSegment.baseX + x, targetSegment.baseY + y, targetSegment.baseZ + z);
				
				if (wrapper != null)
					SpawnableObjectManagerScript.instance.RotateObject (wrapper, order.flag);
			}
		}
	}
	
	/// <summary>
	/// For each of the six directions, decides whether the face between this cube and its neighbour
	/// is enclosed or open, and sets both this cube's face and the neighbour's opposite face. The
	/// ref parameters are only read. On a border the neighbour comes from the adjacent segment; if
	/// that segment is missing, not yet generated, empty or without cubes, the outside is treated
	/// as Air and only this cube's face is set.
	/// </summary>
	private void UpdateFaces (ref int x, ref int y, ref int z, ref ushort lCube, ref int cubeIndex) {
		int neighbourCubeIndex = -1;
		int neighbourCube = -1;
		byte neighbourFlags = 0;
		Segment lNeighbour;
		
		// +y direction: the neighbour's Bottom face pairs with this cube's Top face.
		if (y < CubeHelper.SEGMENT_SIZE - 1) {
			// SEGMENT_SIZE << SEGMENT_MOVE is used as the step between y layers.
			neighbourCubeIndex = cubeIndex + (CubeHelper.SEGMENT_SIZE << CubeHelper.SEGMENT_MOVE);
			neighbourCube = targetSegment.maCubes [neighbourCubeIndex];
			
			// A neighbour that uses flags keeps its data; only this cube's side is updated.
			if (!CubeHelper.UsesFlags (neighbourCube)) {
				if (CubeHelper.ShouldGenerateFacet (neighbourCube, lCube)) {
					CubeHelper.SetEnclosed (ref targetSegment.maCubeData [neighbourCubeIndex], eCubeFace.Bottom);
				} else {
					CubeHelper.SetOpen (ref targetSegment.maCubeData [neighbourCubeIndex], eCubeFace.Bottom);
				}
			}
			
			if (CubeHelper.ShouldGenerateFacet (lCube, neighbourCube)) {
				CubeHelper.SetEnclosed (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Top);
			} else {
				CubeHelper.SetOpen (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Top);
			}
		} else {
			// Top border: the neighbour lives in the segment above.
			lNeighbour = parent.GetNeighbourSegment (1, 2, 1);
			
			if (lNeighbour != null && lNeighbour.mbInitialGenerationComplete && !lNeighbour.mbIsEmpty && lNeighbour.maCubes != null) {
				// Same x and z on layer y = 0 of the segment above.
				neighbourCubeIndex = (z * CubeHelper.SEGMENT_SIZE) + x;
				neighbourCube = lNeighbour.maCubes [neighbourCubeIndex];
				if (!CubeHelper.UsesFlags (neighbourCube)) {
					// The neighbour's flags are saved first, so a redraw and save happen only when
					// its meFlags actually changed. An off-screen neighbour is marked as having
					// faces instead of being redrawn.
					neighbourFlags = lNeighbour.maCubeData [neighbourCubeIndex].meFlags;
					if (CubeHelper.ShouldGenerateFacet (neighbourCube, lCube)) {
						CubeHelper.SetEnclosed (ref lNeighbour.maCubeData [neighbourCubeIndex], eCubeFace.Bottom);
					} else {
						CubeHelper.SetOpen (ref lNeighbour.maCubeData [neighbourCubeIndex], eCubeFace.Bottom);
					}
					if (neighbourFlags != lNeighbour.maCubeData [neighbourCubeIndex].meFlags) {
						if (lNeighbour.mbInLocalFrustrum) {
							lNeighbour.RequestRegenerateGraphics ();
						} else {
							lNeighbour.mbHasFaces = true;
						}
						lNeighbour.mbSaveRequested = true;
					}
				}
				
				if (CubeHelper.ShouldGenerateFacet (lCube, neighbourCube)) {
					CubeHelper.SetEnclosed (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Top);
				} else {
					CubeHelper.SetOpen (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Top);
				}
			} else {
				// With no usable neighbour, the face is judged against Air, as though the space
				// above were open.
				if (CubeHelper.ShouldGenerateFacet (lCube, eCubeTypes.Air)) {
					CubeHelper.SetEnclosed (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Top);
				} else {
					CubeHelper.SetOpen (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Top);
				}
			}
		}
		
		// -y direction: the neighbour's Top face pairs with this cube's Bottom face.
		if (y > 0) {
			neighbourCubeIndex = cubeIndex - (CubeHelper.SEGMENT_SIZE << CubeHelper.SEGMENT_MOVE);
			neighbourCube = targetSegment.maCubes [neighbourCubeIndex];
			
			if (!CubeHelper.UsesFlags (neighbourCube)) {
				if (CubeHelper.ShouldGenerateFacet (neighbourCube, lCube)) {
					CubeHelper.SetEnclosed (ref targetSegment.maCubeData [neighbourCubeIndex], eCubeFace.Top);
				} else {
					CubeHelper.SetOpen (ref targetSegment.maCubeData [neighbourCubeIndex], eCubeFace.Top);
				}
			}
			
			if (CubeHelper.ShouldGenerateFacet (lCube, neighbourCube)) {
				CubeHelper.SetEnclosed (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Bottom);
			} else {
				CubeHelper.SetOpen (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Bottom);
			}
		} else {
			lNeighbour = parent.GetNeighbourSegment (1, 0, 1);
			
			if (lNeighbour != null && lNeighbour.mbInitialGenerationComplete && !lNeighbour.mbIsEmpty && lNeighbour.maCubes != null) {
				// Same x and z on the top layer of the segment below. Subtraction binds tighter
				// than shift in C#, so SEGMENT_SIZE - 1 is shifted as a whole, twice.
				neighbourCubeIndex = (CubeHelper.SEGMENT_SIZE - 1 << CubeHelper.SEGMENT_MOVE << CubeHelper.SEGMENT_MOVE) + (z << CubeHelper.SEGMENT_MOVE) + x;
				neighbourCube = lNeighbour.maCubes [neighbourCubeIndex];
				
				if (!CubeHelper.UsesFlags (neighbourCube)) {
					neighbourFlags = lNeighbour.maCubeData [neighbourCubeIndex].meFlags;
					
					if (CubeHelper.ShouldGenerateFacet (neighbourCube, lCube)) {
						CubeHelper.SetEnclosed (ref lNeighbour.maCubeData [neighbourCubeIndex], eCubeFace.Top);
					} else {
						CubeHelper.SetOpen (ref lNeighbour.maCubeData [neighbourCubeIndex], eCubeFace.Top);
					}
					
					if (neighbourFlags != lNeighbour.maCubeData [neighbourCubeIndex].meFlags) {
						if (lNeighbour.mbInLocalFrustrum) {
							lNeighbour.RequestRegenerateGraphics ();
						} else {
							lNeighbour.mbHasFaces = true;
						}
						lNeighbour.mbSaveRequested = true;
					}
				}
				if (CubeHelper.ShouldGenerateFacet (lCube, neighbourCube)) {
					CubeHelper.SetEnclosed (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Bottom);
				} else {
					CubeHelper.SetOpen (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Bottom);
				}
			} else {
				// As at the top border, a missing neighbour below counts as Air.
				if (CubeHelper.ShouldGenerateFacet (lCube, eCubeTypes.Air)) {
					CubeHelper.SetEnclosed (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Bottom);
				} else {
					CubeHelper.SetOpen (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Bottom);
				}
			}
		}
		
		// +x direction: this cube's Left face pairs with the neighbour's Right face.
		if (x < CubeHelper.SEGMENT_SIZE - 1) {
			neighbourCubeIndex = cubeIndex + 1;
			neighbourCube = targetSegment.maCubes [neighbourCubeIndex];
			
			if (!CubeHelper.UsesFlags (neighbourCube)) {
				if (CubeHelper.ShouldGenerateFacet (neighbourCube, lCube)) {
					CubeHelper.SetEnclosed (ref targetSegment.maCubeData [neighbourCubeIndex], eCubeFace.Right);
				} else {
					CubeHelper.SetOpen (ref targetSegment.maCubeData [neighbourCubeIndex], eCubeFace.Right);
				}
			}
			
			if (CubeHelper.ShouldGenerateFacet (lCube, neighbourCube)) {
				CubeHelper.SetEnclosed (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Left);
			} else {
				CubeHelper.SetOpen (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Left);
			}
		} else {
			lNeighbour = parent.GetNeighbourSegment (2, 1, 1);
			
			if (lNeighbour != null && lNeighbour.mbInitialGenerationComplete && !lNeighbour.mbIsEmpty && lNeighbour.maCubes != null) {
				// Cell x = 0 at the same y and z in the segment at +x.
				neighbourCubeIndex = (y << 8) + (z << CubeHelper.SEGMENT_MOVE);
				neighbourCube = lNeighbour.maCubes [neighbourCubeIndex];
				
				if (!CubeHelper.UsesFlags (neighbourCube)) {
					neighbourFlags = lNeighbour.maCubeData [neighbourCubeIndex].meFlags;
					
					if (CubeHelper.ShouldGenerateFacet (neighbourCube, lCube)) {
						CubeHelper.SetEnclosed (ref lNeighbour.maCubeData [neighbourCubeIndex], eCubeFace.Right);
					} else {
						CubeHelper.SetOpen (ref lNeighbour.maCubeData [neighbourCubeIndex], eCubeFace.Right);
					}
					
					if (neighbourFlags != lNeighbour.maCubeData [neighbourCubeIndex].meFlags) {
						if (lNeighbour.mbInLocalFrustrum) {
							lNeighbour.RequestRegenerateGraphics ();
						} else {
							lNeighbour.mbHasFaces = true;
						}
						lNeighbour.mbSaveRequested = true;
					}
				}
				if (CubeHelper.ShouldGenerateFacet (lCube, neighbourCube)) {
					CubeHelper.SetEnclosed (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Left);
				} else {
					CubeHelper.SetOpen (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Left);
				}
			} else {
				if (CubeHelper.ShouldGenerateFacet (lCube, eCubeTypes.Air)) {
					CubeHelper.SetEnclosed (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Left);
				} else {
					CubeHelper.SetOpen (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Left);
				}
			}
		}
		
		// -x direction: this cube's Right face pairs with the neighbour's Left face.
		if (x > 0) {
			neighbourCubeIndex = cubeIndex - 1;
			neighbourCube = targetSegment.maCubes [neighbourCubeIndex];
			
			if (!CubeHelper.UsesFlags (neighbourCube)) {
				if (CubeHelper.ShouldGenerateFacet (neighbourCube, lCube)) {
					CubeHelper.SetEnclosed (ref targetSegment.maCubeData [neighbourCubeIndex], eCubeFace.Left);
				} else {
					CubeHelper.SetOpen (ref targetSegment.maCubeData [neighbourCubeIndex], eCubeFace.Left);
				}
			}
			
			if (CubeHelper.ShouldGenerateFacet (lCube, neighbourCube)) {
				CubeHelper.SetEnclosed (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Right);
			} else {
				CubeHelper.SetOpen (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Right);
			}
		} else {
			lNeighbour = parent.GetNeighbourSegment (0, 1, 1);
			
			if (lNeighbour != null && lNeighbour.mbInitialGenerationComplete && !lNeighbour.mbIsEmpty && lNeighbour.maCubes != null) {
				// Cell x = SEGMENT_SIZE-1 at the same y and z in the segment at -x.
				neighbourCubeIndex = (y << 8) + (z << CubeHelper.SEGMENT_MOVE) + CubeHelper.SEGMENT_SIZE - 1;
				neighbourCube = lNeighbour.maCubes [neighbourCubeIndex];
				
				if (!CubeHelper.UsesFlags (neighbourCube)) {
					neighbourFlags = lNeighbour.maCubeData [neighbourCubeIndex].meFlags;
					
					if (CubeHelper.ShouldGenerateFacet (neighbourCube, lCube)) {
						CubeHelper.SetEnclosed (ref lNeighbour.maCubeData [neighbourCubeIndex], eCubeFace.Left);
					} else {
						CubeHelper.SetOpen (ref lNeighbour.maCubeData [neighbourCubeIndex], eCubeFace.Left);
					}
					
					if (neighbourFlags != lNeighbour.maCubeData [neighbourCubeIndex].meFlags) {
						if (lNeighbour.mbInLocalFrustrum) {
							lNeighbour.RequestRegenerateGraphics ();
						} else {
							lNeighbour.mbHasFaces = true;
						}
						lNeighbour.mbSaveRequested = true;
					}
				}
				if (CubeHelper.ShouldGenerateFacet (lCube, neighbourCube)) {
					CubeHelper.SetEnclosed (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Right);
				} else {
					CubeHelper.SetOpen (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Right);
				}
			} else {
				if (CubeHelper.ShouldGenerateFacet (lCube, eCubeTypes.Air)) {
					CubeHelper.SetEnclosed (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Right);
				} else {
					CubeHelper.SetOpen (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Right);
				}
			}
		}
		
		// +z direction: this cube's Backwards face pairs with the neighbour's Forwards face.
		if (z < CubeHelper.SEGMENT_SIZE - 1) {
			neighbourCubeIndex = cubeIndex + CubeHelper.SEGMENT_SIZE;
			neighbourCube = targetSegment.maCubes [neighbourCubeIndex];
			
			if (!CubeHelper.UsesFlags (neighbourCube)) {
				if (CubeHelper.ShouldGenerateFacet (neighbourCube, lCube)) {
					CubeHelper.SetEnclosed (ref targetSegment.maCubeData [neighbourCubeIndex], eCubeFace.Forwards);
				} else {
					CubeHelper.SetOpen (ref targetSegment.maCubeData [neighbourCubeIndex], eCubeFace.Forwards);
				}
			}
			
			if (CubeHelper.ShouldGenerateFacet (lCube, neighbourCube)) {
				CubeHelper.SetEnclosed (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Backwards);
			} else {
				CubeHelper.SetOpen (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Backwards);
			}
		} else {
			lNeighbour = parent.GetNeighbourSegment (1, 1, 2);
			
			if (lNeighbour != null && lNeighbour.mbInitialGenerationComplete && !lNeighbour.mbIsEmpty && lNeighbour.maCubes != null) {
				// Cell z = 0 at the same x and y in the segment at +z.
				neighbourCubeIndex = (y << 8) + x;
				neighbourCube = lNeighbour.maCubes [neighbourCubeIndex];
				
				if (!CubeHelper.UsesFlags (neighbourCube)) {
					neighbourFlags = lNeighbour.maCubeData [neighbourCubeIndex].meFlags;
					
					if (CubeHelper.ShouldGenerateFacet (neighbourCube, lCube)) {
						CubeHelper.SetEnclosed (ref lNeighbour.maCubeData [neighbourCubeIndex], eCubeFace.Forwards);
					} else {
						CubeHelper.SetOpen (ref lNeighbour.maCubeData [neighbourCubeIndex], eCubeFace.Forwards);
					}
					
					if (neighbourFlags != lNeighbour.maCubeData [neighbourCubeIndex].meFlags) {
						if (lNeighbour.mbInLocalFrustrum) {
							lNeighbour.RequestRegenerateGraphics ();
						} else {
							lNeighbour.mbHasFaces = true;
						}
						lNeighbour.mbSaveRequested = true;
					}
				}
				if (CubeHelper.ShouldGenerateFacet (lCube, neighbourCube)) {
					CubeHelper.SetEnclosed (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Backwards);
				} else {
					CubeHelper.SetOpen (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Backwards);
				}
			} else {
				if (CubeHelper.ShouldGenerateFacet (lCube, eCubeTypes.Air)) {
					CubeHelper.SetEnclosed (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Backwards);
				} else {
					CubeHelper.SetOpen (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Backwards);
				}
			}
		}
		
		// -z direction: this cube's Forwards face pairs with the neighbour's Backwards face.
		if (z > 0) {
			neighbourCubeIndex = cubeIndex - CubeHelper.SEGMENT_SIZE;
			neighbourCube = targetSegment.maCubes [neighbourCubeIndex];
			
			if (!CubeHelper.UsesFlags (neighbourCube)) {
				if (CubeHelper.ShouldGenerateFacet (neighbourCube, lCube)) {
					CubeHelper.SetEnclosed (ref targetSegment.maCubeData [neighbourCubeIndex], eCubeFace.Backwards);
				} else {
					CubeHelper.SetOpen (ref targetSegment.maCubeData [neighbourCubeIndex], eCubeFace.Backwards);
				}
			}
			
			if (CubeHelper.ShouldGenerateFacet (lCube, neighbourCube)) {
				CubeHelper.SetEnclosed (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Forwards);
			} else {
				CubeHelper.SetOpen (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Forwards);
			}
		} else {
			lNeighbour = parent.GetNeighbourSegment (1, 1, 0);
			
			if (lNeighbour != null && lNeighbour.mbInitialGenerationComplete && !lNeighbour.mbIsEmpty && lNeighbour.maCubes != null) {
				// Cell z = SEGMENT_SIZE-1 at the same x and y in the segment at -z, with the same
				// shift precedence as the layer index above.
				neighbourCubeIndex = (y << 8) + (CubeHelper.SEGMENT_SIZE - 1 << CubeHelper.SEGMENT_MOVE) + x;
				neighbourCube = lNeighbour.maCubes [neighbourCubeIndex];
				
				if (!CubeHelper.UsesFlags (neighbourCube)) {
					neighbourFlags = lNeighbour.maCubeData [neighbourCubeIndex].meFlags;
					
					if (CubeHelper.ShouldGenerateFacet (neighbourCube, lCube)) {
						CubeHelper.SetEnclosed (ref lNeighbour.maCubeData [neighbourCubeIndex], eCubeFace.Backwards);
					} else {
						CubeHelper.SetOpen (ref lNeighbour.maCubeData [neighbourCubeIndex], eCubeFace.Backwards);
					}
					
					if (neighbourFlags != lNeighbour.maCubeData [neighbourCubeIndex].meFlags) {
						if (lNeighbour.mbInLocalFrustrum) {
							lNeighbour.RequestRegenerateGraphics ();
						} else {
							lNeighbour.mbHasFaces = true;
						}
						lNeighbour.mbSaveRequested = true;
					}
				}
				
				if (CubeHelper.ShouldGenerateFacet (lCube, neighbourCube)) {
					CubeHelper.SetEnclosed (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Forwards);
				} else {
					CubeHelper.SetOpen (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Forwards);
				}
			} else {
				if (CubeHelper.ShouldGenerateFacet (lCube, eCubeTypes.Air)) {
					CubeHelper.SetEnclosed (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Forwards);
				} else {
					CubeHelper.SetOpen (ref targetSegment.maCubeData [cubeIndex], eCubeFace.Forwards);
				}
			}
		}
	}
	
	/// <summary>
	/// Converts local coordinates to world coordinates, because the segment removes objects by
	/// world position.
	/// </summary>
	public void RemoveAllModelsAtPos (int x, int y, int z) {
		targetSegment.RemoveObjectsAt (targetSegment.baseX + x, targetSegment.baseY + y, targetSegment.baseZ + z) ;
	}
		
	/// <summary>
	/// Takes segment-local coordinates and adds the segment base to get world coordinates. An
	/// unknown custom design only logs a warning, but a valid ID with no design throws
	/// AssertException.
	/// </summary>
	public void AddObjectFromCube (
		Segment segment,
		long x, long y, long z,
		ushort type,
		byte flags,
		ushort lValue,
		bool loadedFromDisk) {
		x += segment.baseX;
		y += segment.baseY;
		z += segment.baseZ;
		
		if (CubeHelper.IsCustom (type)) {
			int designId = CustomObjectManager.instance.GetDesignIDFromCube (type);

			if (designId == -1) {
				UnityEngine.Debug.LogWarning("tried to add object for non-existing design!");
			} else {
				CustomObjectDesign design = CustomObjectManager.instance.GetDesign (designId);
				
				if (design == null)
					throw new AssertException("Adding object for custom failed because the design ID is valid yet the design doesn't exist");
				
				// An uninited design is queued for loading while the rest of this method still
				// runs.
				if (!design.mbInited) {
					// queue the design for loading
					CustomObjectManager.instance.QueueLoadBuildableSlot (type);
				}
			}
			
			// Set for every custom type, even when no design ID was found.
			segment.mbHasCustoms = true;
		}
		
		if (CubeHelper.HasEntity (type)) {
            // Entity cubes create an entity only on the server and then return on every machine,
            // so they never also spawn a plain object.
            if(WorldScript.mbIsServer)
    			EntityManager.instance.CreateSegmentEntityFromCube (segment, x, y, z, type, flags, lValue, loadedFromDisk, false);
			return;
		} else if (CubeHelper.HasObject (type)) {
			// Other object types spawn a wrapper at the world position, and the segment keeps it
			// so later removal by position can find it.
			GameObjectWrapper wrapper = SpawnableObjectManagerScript.instance.SpawnObject (type, x, y, z, flags, lValue);
			segment.AddGameObjectWrapper (wrapper);
		}
	}
}
