using System.Windows.Forms;

namespace PlasticFs.Gui
{
    internal static class ControlPacker
    {
        /// <summary>
        /// Docking is laid out from the back of the z-order forward. A Fill child brought to the
        /// front therefore takes only the space its siblings leave.
        /// </summary>
        public static void AddControl(Control parent, Control child)
        {
            parent.Controls.Add(child);

            // Bring borders and fill elements to the front. This is
            // necessary or else two fills overlap, borders are not shown,
            // and the default tab key behavior does not follow visual tab
            // stop order.
            if (child.Dock == DockStyle.Left ||
                child.Dock == DockStyle.Top ||
                child.Dock == DockStyle.Fill ||
                child.Dock == DockStyle.None)
                child.BringToFront();
        }

        public static void RemoveControl(Control parent, Control child)
        {
            parent.Controls.Remove(child);
        }
    }
}
