/*
 * Four delegate shapes, each taking a float duration followed by the Cell, MaskStamp or clan row
 * it acts on.
 */
namespace DALBEVEL
{

  public delegate void CellAction(float duration, Cell cell);
  public delegate void StampAction(float duration, MaskStamp stamp);
  public delegate void ClanMemberRowAction( float duration, ClanMemberRow clanRow );
  public delegate void JoinClanRowAction( float duration, JoinClanRow clanRow );

}
