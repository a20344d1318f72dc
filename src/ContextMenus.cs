/*
 * Builds the tray icon's right-click menu from localized resource strings and handles what each
 * item starts. Check for update opens the single UpdateCenter dialog modally, and showing it
 * starts a fresh check. Zero scale only raises ZeroClicked, so the owner that subscribes does the
 * zeroing. About builds a throwaway dialog through LayOutDialog, the same layout UpdateCenter uses
 * for itself, and Exit ends the message loops through Application.Exit.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Resources;
using System.Windows.Forms;

namespace HorizonShippingApp
{
    /// <summary>
    /// The tray icon's menu: check for update, zero scale, about and exit
    /// </summary>
    public class ContextMenus
    {
        /// <summary>
        /// The base name must match the embedded resource's name; ResourceManager.GetString gives
        /// null for a key it lacks, which leaves that item or label without text.
        /// </summary>
        private static readonly ResourceManager locResource = new ResourceManager(
            "HorizonShippingApp.Resources.Resources",
            typeof(Properties.Resources).Assembly
        );
        public event EventHandler ZeroClicked;

        public ContextMenuStrip Create()
        {
            var menu = new ContextMenuStrip();
            // Item order is relied on: tests take Items[0] as Check for update and Items[1] as
            // Zero scale. A form shown with ShowDialog is hidden, not disposed, when closed, so
            // the same instance can be opened again.
            menu.Items.Add(locResource.GetString("CheckForUpdate"), null, (s, e) => UpdateCenter.Instance.ShowDialog());
            menu.Items.Add(locResource.GetString("ZeroScale"), null, (s, e) =>
            {
                // With no subscriber, clicking Zero scale does nothing.
                if (ZeroClicked != null)
                    ZeroClicked(this, e);
            });
            menu.Items.Add(locResource.GetString("About"), Properties.Resources.About, (s, e) => ShowAbout());
            menu.Items.Add(locResource.GetString("Exit"), Properties.Resources.Exit, (s, e) => Application.Exit());
            return menu;
        }

        private static void ShowAbout()
        {
            // A missing ProductVersion setting is null and leaves only the product name and a
            // space on the first line.
            var texts = new[]
            {
                Properties.Resources.ProductName + " " + ConfigurationManager.AppSettings["ProductVersion"],
                Properties.Resources.ProductDescription,
                Properties.Resources.ProductCopyright,
                Properties.Resources.ProductWarning
            };
            // ShowDialog blocks until OK closes the form, and the using block then disposes it and
            // its controls.
            using (var about = new Form())
            {
                var logo = new PictureBox { Image = Properties.Resources.pb_logo, SizeMode = PictureBoxSizeMode.AutoSize };
                // The logo comes first, then one auto-sized label per text, in the order of the
                // array.
                LayOutDialog(about, locResource.GetString("About"),
                    new Control[] { logo }.Concat(texts.Select(text => new Label { Text = text, AutoSize = true })).ToArray());
                about.ShowDialog();
            }
        }

        /// <summary>
        /// Lays out a plain dialog: its controls one under another, then OK, which closes it
        /// </summary>
        internal static void LayOutDialog(Form dialog, string title, params Control[] controls)
        {
            // DialogResult.OK makes a click close a modal form; as AcceptButton it is also pressed
            // by Enter.
            var ok = new Button { Text = locResource.GetString("OK"), DialogResult = DialogResult.OK };
            var layout = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10) };
            layout.Controls.AddRange(controls);
            layout.Controls.Add(ok);
            dialog.Controls.Add(layout);
            dialog.AcceptButton = ok;
            dialog.Text = title;
            // AutoSize with GrowAndShrink fits the form to the top-down panel, so the dialog grows
            // or shrinks with its texts.
            dialog.AutoSize = true;
            dialog.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
