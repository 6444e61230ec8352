/*
 * Three alignments, numbered implicitly from zero: left 0, center 1, right 2.
 */
namespace Handbook
{
  public enum AlignmentEnum
  {
	  Left,
	  Center,
	  Right,
  }
}
