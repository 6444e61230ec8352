using UnityEngine;

public class HandbookTwoColumnScript : MonoBehaviour
{
	public	UILabel	Left;
	/// <summary>
	/// Each column is its own label, so left and right text are set separately.
	/// </summary>
	public	UILabel	Right;
}
