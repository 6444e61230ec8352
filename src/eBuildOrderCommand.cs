/// <summary>
/// BuildOrder.command values. They match the numbers WorldScript.GetBuildCommand gives: 0 build,
/// 1 delete, 2 source, 3 replace, 4 model, 5 regen, 6 update flags, 7 create entity.
/// </summary>
public enum eBuildOrderCommand
{
	AddCube = 0,
	RemoveCube = 1,
	AddSource = 2,
	RemoveSource = 3,
	AddClusterCube = 4,
	CreateFacetSingle = 5,
	RotateCubeData = 6,
	CreateEntity = 7,
}
