using System;

namespace WelreTor
{
    /// <summary>
    /// The master of the portal's dashboard pages; a page sets the style of its body.
    /// </summary>
    public partial class WebAppPanel : MasterBase
    {
        public string style = "background-color: white;";
    }
}
