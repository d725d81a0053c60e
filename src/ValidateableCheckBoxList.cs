using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace CyraTia
{

    /// <summary>
    /// System.Web.UI.WebControls.CheckBoxList derivative that can be validated 
    /// with <see cref="System.Web.UI.WebControls.RequiredFieldValidator"/>
    /// </summary>
    [ValidationProperty("ValidateableProperty")]
    public class ValidateableCheckBoxList : CheckBoxList
    {
        /// <summary>
        /// Gets a non-blank string if at least one list item is selected.
        /// </summary>
        public string ValidateableProperty
        {
            // RequiredFieldValidator treats an empty string as missing, so returning "" when no
            // item is ticked makes validation fail; any non-blank text passes.
            get { return this.Items.Cast<ListItem>().Where(i => i.Selected).Count() > 0 ? "something was selected" : ""; }
        }
    }
}
