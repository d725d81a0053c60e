using System.Web.UI.WebControls;

namespace CyraTia
{
    /// <summary>
    /// System.Web.UI.WebControls.DropDownList derivative.
    /// </summary>
    public class NoValidationDropdownList : DropDownList
    {
    }
}
