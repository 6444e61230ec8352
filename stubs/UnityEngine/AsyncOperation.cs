// Stands in for the engine's AsyncOperation: the handle of a background operation (a level load).
namespace UnityEngine
{
	public class AsyncOperation
	{
		internal volatile bool mbDone;

		public bool isDone { get { return mbDone; } }
	}
}
