using Eto.Drawing;
using Eto.Forms;

namespace Calrero.Licensing
{
    /// <summary>Modal licence dialog: the Machine ID to send to the vendor, the status and key entry.</summary>
    public static class LicenseDialog
    {
        public static void Show()
        {
            var dialog = new Dialog { Title = "Calrero licence", Padding = new Padding(10), Resizable = false };
            // A read-only text box, so the Machine ID can be selected and copied.
            var machineId = new TextBox { Text = LicenseManager.MachineId, ReadOnly = true };
            var status = new Label { Text = LicenseManager.StatusText(), Wrap = WrapMode.Word };
            var key = new TextBox { PlaceholderText = "Paste the licence key" };
            var error = new Label { TextColor = Colors.Red, Wrap = WrapMode.Word };
            var apply = new Button { Text = "Apply" };
            var close = new Button { Text = "Close" };

            apply.Click += delegate
            {
                // A refused key keeps the stored one; its reason is shown under the key field.
                error.Text = LicenseManager.TryApplyKey(key.Text, out string reason) ? "" : reason;
                status.Text = LicenseManager.StatusText();
            };
            close.Click += delegate { dialog.Close(); };

            dialog.Content = new StackLayout
            {
                Spacing = 6,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new Label { Text = "Machine ID" },
                    machineId,
                    status,
                    new Label { Text = "Licence key" },
                    key,
                    error,
                    new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, Items = { null, apply, close } }
                }
            };
            dialog.DefaultButton = apply;
            dialog.AbortButton = close;
            dialog.ShowModal();
        }
    }
}
