/*
 * Two-button message box whose Yes and No give true and false; the default result goes to the
 * base.
 */
using TelbeZo.Core.Localized;

namespace TelbeZo.UI.Pages
{
    public class YesNoMessageBox : MessageBox<bool>
    {
        public YesNoMessageBox(bool defaultresult) : base(defaultresult)
        {
            AddButton(Localized.General.Yes, true);
            AddButton(Localized.General.No, false);
        }
    }
}
