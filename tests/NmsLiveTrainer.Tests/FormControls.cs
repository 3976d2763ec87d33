using System.Linq;
using System.Windows.Forms;

namespace NmsLiveTrainer.Tests
{
    internal static class FormControls
    {
        /// <summary>
        /// The one control of that name anywhere inside the window.
        /// </summary>
        public static T Find<T>(Control form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }
    }
}
