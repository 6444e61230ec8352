/*
 * Attaches one EntryType value to a game object through a public field on this component.
 */
using UnityEngine;

public class HandbookEntryScript : MonoBehaviour
{
	public enum EntryType
	{
		Title,
		Heading,
		Paragraph,
		Quote,
		TwoColumnParagraph,
		Link,
		Icon,
		HelpImage,
		BulletList,
		TOCBackground,
		TOCIcon,
		TOCNumber,
		TOCTitle
	}

	public EntryType type;
}
