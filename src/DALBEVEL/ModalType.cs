namespace DALBEVEL {

  // Use modal features to cobble together a mini system, a custom popup.
  // Define the flags as Feature and the multi-button as Type
  // Type could be things like Error, Status, Confirm etc
  // Features would define which buttons to display: ok, yes, no, cancel, accept etc.
  // This way you can construct a single modal dialog type with multiple configurations

  // Here the first 4 bits in the mask are reserved for the modal type
  //  Now up to 16 modal types are supported by the game (which I feel is plenty).

  public enum ModalType {
    Status,
    Message,
    Error,
    Sticky
  }

  // Here I have skipped a bit to make it a little easier to or 4 bit-0xF-sets
  // To provide like OK(pos) or FIT(neg) like features.

  [System.Flags]
  public enum ModalFeature {
    Ok = 1 << 0,
    Yes = 1 << 1,
    Accept = 1 << 2,
    /// <summary>
    /// 0x7 is Ok | Yes | Accept, bits 0 to 2.
    /// </summary>
    AnyPositive = 0x7, // doesn't actually exist in game
    Refuse = 1 << 3,
    Reject = 1 << 5,
    Cancel = 1 << 5,
    No = 1 << 6,
    /// <summary>
    /// 0x68 is 0x08 + 0x20 + 0x40, the Refuse, Cancel and No bits.
    /// </summary>
    AnyNegative = 0x68, // doesn't actually exist in game
    CashValue = 1 << 7,
    GoldValue = 1 << 8,
    Spinner   = 1 << 9,
    LevelValue = 1 << 10,
    TitleError = 1 << 11,
    TitlePleaseWait = 1 << 12,
    TitleConfirm = 1 << 13,
    /// <summary>
    /// TitleAny covers bits 11 to 13, which is 0x3800.
    /// </summary>
    TitleAny = TitleError | TitlePleaseWait | TitleConfirm,
    // The names ModalDialog reads for the same flags (its labels: OK, YES, NO; its titles:
    // error, please wait, confirm; ServerWarning asks Core for the spinner).
    None = 0,
    DefaultPositiveLabel = Ok,
    Affirmative = Yes,
    Negative = No,
    Error = TitleError,
    Message = TitlePleaseWait,
    Confirmation = TitleConfirm,
    ServerWarning = Spinner
  }
}
