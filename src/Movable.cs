/// <summary>
/// Something that MoveController drives through its animator from its replicated speed and
/// heading.
/// </summary>
public interface Movable
{
}
