/// <summary>
/// Implementers redo their text when UpdateText is called.
/// </summary>
public interface ITextBibleChangeAware {

  void UpdateText();

}
