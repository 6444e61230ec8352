// Stands in for the Pumpkin.Collections library namespace; the scripts import it but use none of
// its types, and a namespace exists only while it holds a type.
namespace Pumpkin.Collections
{
	internal static class NamespacePlaceholder
	{
	}
}
