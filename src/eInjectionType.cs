/// <summary>
/// Injection kinds numbered from zero; the last member's value, 6, counts the members before it.
/// </summary>
public enum eInjectionType
{
  eNone,
  eTree,
  eTallTower,
  eArchWay,
  eHouse,
  eSciFi,
  eNumWorldInjectionTypes
}
