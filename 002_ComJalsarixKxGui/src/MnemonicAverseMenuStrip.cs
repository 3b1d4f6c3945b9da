using System.Windows.Forms;

namespace Com.Jalsarix.KxGui
{
  /// <summary>
  /// MnemonicAverseMenuStrip ignores mnemonic key.
  /// </summary>
  public class MnemonicAverseMenuStrip : MenuStrip
  {
    /// <summary>
    /// Returning true marks every mnemonic as handled, so Alt letter keys never open menus.
    /// </summary>
    protected override bool ProcessMnemonic(char charCode)
    {
      return true;
    }
  }
}
